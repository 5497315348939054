using System;
using System.Collections.Generic;
using System.Linq;

namespace ESRI.ArcGIS.Client.Geometry
{

    /// <summary>
    /// Provide a class that implements geodesic mapping projection to a WGS84 geographic coordinate system and to an equal area projection.
    /// Equations based on: 
    /// E.M. Mikhail, F. Ackermann. Observations and Least Squares. Harper & Row Publishers, New York, Hagerstown, Philadelphia, San Francisco, London, 1976
    /// </summary>
    public class Geodesic
    {
        // Local definition of a class that serves as an equal area projection.
        // Its center is at the equator-prime meridian intersection
        private class EqualAreaProjection
        {
            private double a;    // semimajor axis
            private double b;    // semiminor axis
            private double eSq;  // eccentricity sq
            private double e;    // eccentricity

            /// <summary>Initializes the projection to WGS84 earth dimensions</summary>
            internal EqualAreaProjection()
                : this(Geodesic.Wgs84SemiMajor, 6356752.314245)
            { }
            /// <summary>Initializes the projection to earth dimensions</summary>
            /// <param name="semiMajor">semimajor axis of the earth</param>
            /// <param name="semiMinor">semiminor axis of the earth</param>
            internal EqualAreaProjection(double semiMajor, double semiMinor)
            {
                a = semiMajor;
                b = semiMinor;
                eSq = 1.0 - (b * b) / (a * a);
                e = Math.Sqrt(eSq);
            }
            /// <summary>
            /// Project a point.
            /// </summary>
            /// <param name="p">The point to project.</param>
            /// <returns>A MapPoint with x and y values of the projected location.</returns>
            public MapPoint FromGeographic(MapPoint p)
            {
                if (p == null) return null;

                // Convert from radians to meters
                // FE = a * lam * π/180; where lam is longitude and a is semimajor axis
                // FN = a * φ * π/180; where φ is latitude

                var sinPhi = Math.Sin(p.Y * Geodesic.D2R);
                // Authalic q(φ): from 0 at the equator to about 1.993 at the poles, so y = a * q /
                // 2 gives equal areas.
                var qPhi = (1.0 - eSq) * (sinPhi / (1.0 - eSq * (sinPhi * sinPhi)) - (1.0 / (2.0 * e)) * Math.Log((1.0 - e * sinPhi) / (1.0 + e * sinPhi)));

                // x is linear in longitude, so equal steps in longitude give equal areas at any
                // one latitude.
                var fe = a * p.X * Geodesic.D2R;
                var fn = a * qPhi * 0.5; // limits to area of 4π
                return new MapPoint(fe, fn);

            }
        }

        #region Class Members
        /// <summary>
        /// Provide conversion from degrees to radians
        /// </summary>
        private const double D2R = Math.PI / 180.0;

        /// <summary>
        /// WGS84 semimajor axis in meters
        /// </summary>
        private const double Wgs84SemiMajor = 6378137.0;

        /// <summary>
        /// WGS84 semiminor axis in meters
        /// </summary>
        private const double Wgs84SemiMinor = 6356752.31424518;
        #endregion

        double a; // semimajor axis in meters
        double b; // semiminor axis in meters
        double f; // flattening

        private EqualAreaProjection _eqProj;
        private EqualAreaProjection equalAreaProjection
        {
            get
            {
                // Created on first use from this instance's axes, so every area on one ellipsoid
                // shares one projection.
                if (_eqProj == null)
                {
                    _eqProj = new EqualAreaProjection(a, b);
                }
                return _eqProj;
            }
        }

        static Geodesic _wgs84;
        static Geodesic Wgs84
        {
            get
            {
                // Lazy creation has no lock; two threads can each build one, which only costs a
                // second copy of immutable numbers.
                if (_wgs84 == null)
                {
                    _wgs84 = new Geodesic(Wgs84SemiMajor, Wgs84SemiMinor);
                }
                return _wgs84;
            }
        }

        // Initialize a new Geodesic with the semiMajor and semiMinor Ellipsoidal properties of the planet
        private Geodesic(double semiMajor, double semiMinor)
        {
            a = semiMajor;
            b = semiMinor;
            // About 1/298.257 for WGS84.
            f = (a - b) / a; //flattening
        }

        /// <summary>
        /// Process an input Polygon, Polyline or Envelope using the geodesic projection 
        /// injecting points into the output geometry so the linear distance between any adjacent points cannot exceed
        /// the specified maximum segment length (in meters).
        /// </summary>
        /// <param name="geom">An input Polygon or Polyline.</param>
        /// <param name="maxSegmentLength">Maximum distance in meters between adjacent points in a line segment.
        /// It specifies a circular arc whose diameter is the segment between the two points.</param>
        /// <returns>Returns a Polygon or Polyline with interior points inserted into the paths of the geometry making only the clearance along the paths of the output
        /// geometry equal to or less than maxSegmentLength</returns>
        public static Geometry Densify(Geometry geom, double maxSegmentLength)
        {
            return Wgs84.GeodesicDensify(geom, maxSegmentLength);
        }
        private Geometry GeodesicDensify(Geometry geom, double maxSegmentLength)
        {
            if (geom == null) return null;

            // Mean earth radius in meters, about 6371 km. It is used only to set the minimum
            // spacing.
            var right = (2 * a + b) / 3.0; // approximate 1 degree in meters
            // Sets a floor on the spacing so a zero, negative or tiny value cannot produce an
            // enormous number of points; right / 10000 comes to about 637 m on WGS84.
            if (maxSegmentLength < (right / 10000.0)) maxSegmentLength = right / 10000.0;

            // Check for acceptable geometry types
            if (!(geom is Polyline) && !(geom is Polygon) && !(geom is Envelope)) throw new ArgumentException("Input geometry is neither Polyline, Polygon nor Envelope.");

            //create the same Geometry type as the input (Either Polyline or Polygon)
            var isPolyline = geom is Polyline;
            var result = (isPolyline ? (Geometry)new Polyline() : new Polygon());

            //set the spatialreference to the same as the original
            result.SpatialReference = geom.SpatialReference;

            //convert envelop to a polygon
            if (geom is Envelope) geom = ((Envelope)geom).AsPolygon();

            //get the geometry paths (Polyline) or rings (Polygon)
            var geomPMC = (isPolyline ? (geom as Polyline).Paths : (geom as Polygon).Rings);
            var outPMC = (isPolyline ? (result as Polyline).Paths : (result as Polygon).Rings);
            PointCollection outPC;
            foreach (var geomPC in geomPMC)
            {
                /// 
                /// Iterate through Paths (Polyline) or Rings (Polygon)
                /// Process each of these pieces separately.
                /// 
                if (geomPC.Count == 0) continue;

                //find first non-null point in the PointCollection of this path/ring
                int n = 0;
                // Leading null points are skipped; a path made only of nulls adds no output path
                // at all.
                MapPoint mp = null;
                while (mp == null && n < geomPC.Count) mp = geomPC[n++];  //n incremented to the next point
                if (mp == null) continue;

                // initialize start and end points of the segment and generate the outPath/outRing
                outPC = new PointCollection();
                // The output path is added before it is filled, so a path with a single usable
                // point still gives a one-point path.
                outPMC.Add(outPC);

                // copy the starting point to the output geometry
                outPC.Add(mp);

                // set the initial start point of the segment to poing[0] after conversion to radians
                // longitude as lon1 and latitude as lat1
                double lon1 = mp.X * D2R;
                double lat1 = mp.Y * D2R;

                ///
                /// if this Path/Ring has at least 2 points
                /// 
                /// Process each segment by working from the end point of the previously processed point and creating additional intermediate points
                /// to densify the geometry 
                for (; n < geomPC.Count; n++)
                {
                    // initialize the start/end points of the segment to be processed
                    mp = geomPC[n];

                    //if this point is empty, then move to the next
                    if (mp == null) continue;

                    // generate the leading point on the segment
                    // Convert x into the normalized frame containing the start point
                    // and converting degrees into radians where longitude is lon2 and latitude is lat2
                    int frame = Envelope.GetFrame(lon1 / D2R, 180.0); //longitude of start in the L0 meridian frame
                    // Shifts the end longitude into the same 360-degree frame as the start so the
                    // solver sees the short crossing of the antimeridian rather than a trip almost
                    // all the way round.
                    double x = Envelope.NormalizeX(mp.X, 180.0) + frame * 360.0; // x at end in the L0 meridian frame
                    double lon2 = x * D2R;
                    double lat2 = mp.Y * D2R;

                    // compute the azimuth and ellipsoidal distance geodesically
                    double alpha1;  // forward azimuth
                    double s;       // ellipsoidal distance
                    double alpha2;  // reverse azimuth

                    inverseGeodeticSolver(lat1, lon1, lat2, lon2, out alpha1, out s, out alpha2);

                    // determine the number of intermediate points to be added
                    double nPoints = s / maxSegmentLength;

                    // build a new MapPoint along the geodesic SCHD from mp(lon, lat) on the ellipsoid at a distance
                    // equal to maxSegmentLength along the curve
                    if (nPoints > 1)
                    {
                        // redefine maxSegmentLength such that it is slightly smaller than the original value
                        maxSegmentLength = s / Math.Ceiling(nPoints);
                        // Adds only the interior points: i runs while i < nPoints, so for nPoints
                        // 3.4 (4 parts after rounding up) it writes i = 1, 2 and 3; the segment
                        // end is appended after this loop.
                        for (int i = 1; i < nPoints; i++)
                        {
                            var d = i * maxSegmentLength;

                            // Create the geodesic point at distance d from the lead point.
                            var mp2 = directGeodeticSolver(lat1, lon1, alpha1, d);

                            // insert the MapPoint at the next location
                            // with normalized x and converting from degrees in longitude and latitude
                            outPC.Add(mp2);
                        }
                    }

                    // Create the geodesic point at distance s from the lead point of the segment.
                    var mp1 = directGeodeticSolver(lat1, lon1, alpha1, s);

                    // Convert this last point into the correct frame relative to the start point of this path
                    int hold = Envelope.GetFrame(mp1.X, 180.0);

                    // insert the MapPoints into the newGeom at the next location at end of the segment
                    // with normalized x and converting from degrees in longitude and latitude
                    double newX = Envelope.NormalizeX(mp.X, 180.0) + hold * 360.0;
                    lon1 = newX * D2R; // convert to radians
                    lat1 = lat2;     // already in radians

                    // Writes the input latitude unchanged and only moves the longitude by whole
                    // turns, so vertex positions are kept exactly and only the points between them
                    // are computed.
                    outPC.Add(new MapPoint(newX, mp.Y)); //add the end of the segment point to the output path/ring
                }
            }

            return result;

        }


        /// <summary>
        /// Return the geodesic length of ring of the Polygon provided
        /// </summary>
        /// <param name="polygon">The input polygon.</param>
        /// <returns>The length in meters.</returns>
        public static double Length(Polygon polygon)
        {
            if (polygon == null || polygon.Rings == null) return 0;
            return Wgs84.GeodesicLength(polygon);
        }
        private double GeodesicLength(Polygon polygon)
        {
            return GeodesicLength(polygon.Rings);
        }


        /// <summary>
        /// Return the geodesic length of the Path of the Polyline provided
        /// </summary>
        /// <param name="polyline">The input polyline.</param>
        /// <returns>The length in meters.</returns>
        public static double Length(Polyline polyline)
        {
            if (polyline == null || polyline.Paths == null) return 0;
            return Wgs84.GeodesicLength(polyline);
        }
        private double GeodesicLength(Polyline polyline)
        {
            return GeodesicLength(polyline.Paths);
        }


        private double GeodesicLength(IEnumerable<PointCollection> paths)
        {
            double result = 0.0;

            foreach (var path in paths)
            {
                // A path needs two points to have any length; null and short paths add nothing.
                if (path == null || path.Count < 2) continue;

                double partResult = 0.0;

                // get the start point and convert from degrees to radians
                MapPoint mp = null;
                int n = 0;
                while (mp == null && n < path.Count) mp = path[n++];
                if (mp == null) continue;

                // set the initial start point of the segment to poing[0] after conversion to radians
                // longitude as lon1 and latitude as lat1
                double lon1 = mp.X * D2R;
                double lat1 = mp.Y * D2R;


                for (; n < path.Count; n++)
                {
                    // initialize the start/end points of the segment to be processed
                    mp = path[n];

                    //if this point is empty, then move to the next
                    if (mp == null) continue;

                    ///
                    /// For each segment, use the geodesic distance function to compute the distance on the ellipsoid
                    /// accumulating the result as we go along
                    /// 

                    var lon2 = mp.X * D2R;
                    var lat2 = mp.Y * D2R;

                    // compute the azimuth and ellipsoidal distance geodesically
                    double alpha1;  // forward azimuth
                    double geodesicDistance;       // ellipsoidal distance
                    double alpha2;  // reverse azimuth

                    inverseGeodeticSolver(lat1, lon1, lat2, lon2, out alpha1, out geodesicDistance, out alpha2);

                    // The solver gives NaN for coincident points (sinSigma == 0), which counts as
                    // zero length rather than spoiling the total.
                    if (!double.IsNaN(geodesicDistance)) partResult += geodesicDistance;

                    lat1 = lat2;
                    lon1 = lon2;

                }
                result += partResult;
            }
            return result;
        }


        /// <summary>
        /// Return the geodesic area of Polygon provided in square meters.
        /// </summary>
        /// <param name="polygon">The input polygon (holes point in a counter clockwise direction).</param>
        /// <param name="maxSegmentLength">Specifies the scale to use adding intermediate points.</param>
        /// <returns>Returns the total area inside the outer ring and, subtracts the areas of the inner rings if any. </returns>
        public static double Area(Polygon polygon, double maxSegmentLength = 10000)
        {
            if (polygon == null || polygon.Rings == null) return 0;
            return Wgs84.GeodesicArea(polygon, maxSegmentLength);
        }
        private double GeodesicArea(Polygon polygon, double maxSegmentLength = 10000)
        {
            // remove trailing and leading nulls and remove any empty rings
            var newPoly = new Polygon();

            foreach (var ring in polygon.Rings.Where(a => a != null))
            {
                var _ring = new PointCollection(ring.Where(a => a != null));
                // Fewer than three points encloses no area, so such rings are dropped before
                // densifying.
                if (_ring.Count > 2) newPoly.Rings.Add(_ring);
            }

            if (newPoly.Rings.Count == 0) return 0;

            // densify the ring so that it is a geodesic curve
            var densifiedPoly = (GeodesicDensify(newPoly, maxSegmentLength) as Polygon);

            // parse through the remaining rings
            MapPoint lp, p, mp;
            int n;
            p = null;
            lp = null;
            double result = 0.0;
            foreach (PointCollection ring in densifiedPoly.Rings)
            {
                if (ring == null || ring.Count < 3) continue;

                double ringResult;

                // get the area of ring
                n = 0;
                var m = ring.Count;
                p = null;
                lp = null;
                // if areaRing has at least 2 points and it is not equal in the range specified by [n...m-1]
                while (p == null && n < ring.Count) p = ring[n++]; //n incremented to the next point, point at n-1 = n - 1
                if (p == null) continue;

                while (lp == null && m > n) lp = ring[--m]; //m decremented to index the last point, m possibly = n-1
                if (lp == null) continue;

                p = toEqualAreaPoint(p); // n-1;
                lp = toEqualAreaPoint(lp); // m;

                // Initial computation
                ringResult = -((p.X * lp.Y) - (lp.X * p.Y));

                // for the rest of the vertices
                for (; n <= m; n++)
                {
                    mp = ring[n];
                    if (mp == null) continue;

                    // convert longitude latitude into easting and northing
                    mp = toEqualAreaPoint(mp);
                    // computation
                    ringResult -= (p.X * mp.Y) - (mp.X * p.Y);
                    p = mp;         // seed replacement
                }
                result += ringResult;
            }

            // complete the area calculation by multiplying the accumulated result by 0.5
            return result * 0.5;
        }

        private MapPoint toEqualAreaPoint(MapPoint p)
        {
            return equalAreaProjection.FromGeographic(p);
        }

        // Implement the direct geodetic algorithm.
        // Based on Vincenty’s Forward solution (also known as the Direct Geodetic solution), computes the end point on the ellipsoidal surface from a start point, an azimuth and a distance
        private MapPoint directGeodeticSolver(double lat1, double lon1, double alpha1, double s)
        {
            double sinAlpha1 = Math.Sin(alpha1);
            double cosAlpha1 = Math.Cos(alpha1);

            // Find the reduced latitude, where U = arctan((1-f)tanφ)
            double tanU1 = (1.0 - f) * Math.Tan(lat1);
            double cosU1 = 1.0 / Math.Sqrt(1.0 + tanU1 * tanU1);
            double sinU1 = tanU1 * cosU1;

            // Angular distance on the auxiliary sphere from the equator crossing to the start
            // point.
            double sigma1 = Math.Atan2(tanU1, cosAlpha1);
            double sinAlpha = cosU1 * sinAlpha1;
            double cosSqAlpha = 1.0 - sinAlpha * sinAlpha;
            double uSq = cosSqAlpha * (a * a - b * b) / (b * b);

            // internal constants
            double bigA = 1.0 + uSq / 16384.0 * (4096.0 + uSq * (-768.0 + uSq * (320.0 - 175.0 * uSq)));
            double bigB = uSq / 1024.0 * (256.0 + uSq * (-128.0 + uSq * (74.0 - 47.0 * uSq)));

            // retrieve sigma
            double sigma = s / (b * bigA);

            // set a tolerance for comparison
            double sigmaP = 2.0 * Math.PI;
            double sinSigma = double.NaN, cosSigma = double.NaN, cosTwoSigmaM = double.NaN;
            double deltaSigma;

            // sigmaP starts at 2π so the first pass always runs, since sigma is never that value
            // for distances on this ellipsoid.
            while (Math.Abs(sigma - sigmaP) > 1e-12)
            {
                cosTwoSigmaM = Math.Cos(2 * sigma1 + sigma);
                sinSigma = Math.Sin(sigma);
                cosSigma = Math.Cos(sigma);
                deltaSigma = bigB * sinSigma * (cosTwoSigmaM + bigB / 4.0 * (cosSigma * (-1.0 + 2.0 * cosTwoSigmaM * cosTwoSigmaM) -
                    bigB / 6.0 * cosTwoSigmaM * (-3.0 + 4.0 * sinSigma * sinSigma) * (-3.0 + 4.0 * cosTwoSigmaM * cosTwoSigmaM)));

                sigmaP = sigma;
                sigma = s / (b * bigA) + deltaSigma;

            }

            double tmp = sinU1 * sinSigma - cosU1 * cosSigma * cosAlpha1;
            // solve for latitude at the end of the azimuth distance
            double lat2 = Math.Atan2(sinU1 * cosSigma + cosU1 * sinSigma * cosAlpha1,
                (1.0 - f) * Math.Sqrt(sinAlpha * sinAlpha + tmp * tmp));

            // solve for lambda difference at the end of the azimuth distance
            double lam = Math.Atan2(sinSigma * sinAlpha1,
                    cosU1 * cosSigma - sinU1 * sinSigma * cosAlpha1);

            double bigC = f / 16.0 * cosSqAlpha * (4.0 + f * (4.0 - 3.0 * cosSqAlpha));
            double omega = lam - (1.0 - bigC) * f * sinAlpha * (sigma + bigC * sinSigma *
                (cosTwoSigmaM + bigC * cosSigma * (-1.0 + 2.0 * cosTwoSigmaM * cosTwoSigmaM)));

            // convert to degrees
            double lat2Out = lat2 / D2R;
            // omega is the change in longitude, added to the start longitude; the result is not
            // wrapped and can fall outside ±180.
            double lon2Out = (lon1 + omega) / D2R;

            return new MapPoint(lon2Out, lat2Out);
        }


        // Based on Vincenty’s Inverse solution (also known as the Inverse Geodetic solution), computes the distances and azimuths between two points held fixed on the ellipsoidal surface
        private void inverseGeodeticSolver(double lat1, double lon1, double lat2, double lon2, out double azimuth, out double geodesicDistance, out double reverseAzimuth)
        {
            double deltaLon = lon2 - lon1; // L in paper
            double U1 = Math.Atan((1.0 - f) * Math.Tan(lat1));
            double U2 = Math.Atan((1.0 - f) * Math.Tan(lat2));

            double sinU1 = Math.Sin(U1);
            double cosU1 = Math.Cos(U1);
            double sinU2 = Math.Sin(U2);
            double cosU2 = Math.Cos(U2);
            double lamOld;

            var lamDiff = deltaLon;
            const int maxRecursion = 1000;

            int count = maxRecursion;

            double sinSigma, cosSigma, sigma, sinAlpha, cosSqAlpha, cos2SigmaM, C, sinLam, cosLam;

            do
            {
                sinLam = Math.Sin(lamDiff);
                cosLam = Math.Cos(lamDiff);

                sinSigma = Math.Sqrt((cosU2 * sinLam) * (cosU2 * sinLam) +
                    (cosU1 * sinU2 - sinU1 * cosU2 * cosLam) * (cosU1 * sinU2 - sinU1 * cosU2 * cosLam));

                // Equal or coincident points have zero angular distance; the NaN results tell
                // callers there is no azimuth.
                if (sinSigma == 0)
                {
                    geodesicDistance = double.NaN;
                    azimuth = double.NaN;
                    reverseAzimuth = double.NaN;
                    return;
                }

                cosSigma = sinU1 * sinU2 + cosU1 * cosU2 * cosLam;
                sigma = Math.Atan2(sinSigma, cosSigma);
                sinAlpha = cosU1 * cosU2 * sinLam / sinSigma;
                cosSqAlpha = 1.0 - sinAlpha * sinAlpha;
                cos2SigmaM = cosSigma - 2.0 * sinU1 * sinU2 / cosSqAlpha;

                // Along the equator cosSqAlpha is 0 and the division yields NaN or infinity; using
                // 0 is the equatorial limit.
                if (double.IsNaN(cos2SigmaM) || double.IsInfinity(cos2SigmaM))
                {
                    cos2SigmaM = 0.0;  // Spherical line
                }

                C = f / 16.0 * cosSqAlpha * (4.0 + f * (4.0 - 3.0 * cosSqAlpha));

                lamOld = lamDiff;
                // Iterates the longitude on the auxiliary sphere until it changes by under 1e-12
                // rad, or 1000 passes have run.
                lamDiff = deltaLon + (1.0 - C) * f * sinAlpha *
                    (sigma + C * sinSigma *
                    (cos2SigmaM + C * cosSigma * (-1.0 + 2.0 * cos2SigmaM * cos2SigmaM)));

            } while ((Math.Abs(lamDiff - lamOld) > 1e-12) && (0 < --count));

            // check for no values
            if (count == 0)
            {
                double rn = (a + b) / 2.0;

                // probably at antipodal point
                // Bennett (1996) Technique, which is easier (and a good idea) to put in separate code
                var arg0 = Math.Sin(lat1) * Math.Sin(lat2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Cos(lon2 - lon1);
                // Acos needs its argument within [-1, 1]; rounding just outside that gives NaN,
                // which length sums skip.
                var arc = Math.Acos(arg0);
                var aziDist = arc * rn;

                var lt = lon2 - lon1;

                var arg1 = Math.Sin(lt) * Math.Cos(lat2);
                var arg2 = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(lt);

                var az1 = Math.Atan2(arg1, arg2);

                azimuth = az1;
                geodesicDistance = aziDist;
                reverseAzimuth = double.NaN;
                return;
            }


            // Var[sigma] 
            // int constants A and B
            double uSq = cosSqAlpha * (a * a - b * b) / (b * b);
            double A = 1.0 + uSq / 16384.0 * (4096.0 + uSq * (-768.0 + uSq * (320.0 - 175.0 * uSq)));
            double B = uSq / 1024.0 * (256.0 + uSq * (-128.0 + uSq * (74.0 - 47.0 * uSq)));
            double deltaSigma = B * sinSigma * (cos2SigmaM + B / 4.0 * (cosSigma * (-1.0 + 2.0 * cos2SigmaM * cos2SigmaM) -
                B / 6.0 * cos2SigmaM * (-3.0 + 4.0 * sinSigma * sinSigma) * (-3.0 + 4.0 * cos2SigmaM * cos2SigmaM)));

            // Note that ds = b(Var[sigma])

            geodesicDistance = b * A * (sigma - deltaSigma);

            // calculate the azimuth between the two points
            double az = Math.Atan2(cosU2 * Math.Sin(lamDiff), cosU1 * sinU2 - sinU1 * cosU2 * Math.Cos(lamDiff));

            double rk = Math.Atan2(cosU1 * Math.Sin(lamDiff), cosU1 * sinU2 * Math.Cos(lamDiff) - sinU1 * cosU2);

            // values already in radians
            azimuth = az;
            reverseAzimuth = rk;
        }
    }
}
