using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client.Projection {
    /// <summary>
    /// Projection from geographic coordinates to the web map projection used by Google, Microsoft and OpenStreetMap tiled maps
    /// </summary>
    /// <remarks>All Bing tiled maps are in the Web Mercator projection. 
    /// Most Google Tiled Maps are in a modified version of this projection.
    /// The modification is minor, the projection scale factor used by Google is 
    /// 0.9996 and not 1, which is the value used worldwide. 
    /// OpenStreetMap tiles are also in the Web Mercator version used by Google.
    /// </remarks>
    /// <history>
    /// We basically taken the transverse mercator projection and pushed it all the way to the ends of the earth. 
    /// Basically, ArcGIS still does do transverse mercator projections, but they are limited by a finite distance 
    /// measured out from the center meridian. In this case, there's no transformation, 
    /// since the math is the same for both projections 
    /// (switching between spherical and ellipsoidal representation of a sphere is only what we call a unit conversion, 
    /// because in each case geographic units area is degrees, but the projected units is still meters). 
    /// The only difference is that we allow Norings, Eastings to go infinitely away from the center meridian.
    /// We refer to WKID:102100 which describes the Google/Bing/OSM projection. 
    /// The actual EPSG code that is typically used for this is 3857, 
    /// which is an expanded version of this and is a layback over a spheroidal protion to allow proper topological relationships.
    /// </history>
    public class WebMercator : IProjection {
        // ReSharper disable InconsistentNaming
        internal const int WKID = 102100;
        /// <summary>
        /// These constants convert between degrees and radians. The radius is the WGS84 semi-major
        /// axis in metres, used here as a sphere.
        /// </summary>
        private const double radiansPrDegrees = System.Math.PI / 180;
        private const double degreesPrRadians = 180 / System.Math.PI;
        private const double wgs84EarthRadius = 6378137;
        // ReSharper restore InconsistentNaming

        #region IProjection Members

        /// <summary>
        /// Projects a Geometry from geographic to proj
        /// </summary>
        /// <param name="geo">Geometry in geographic (WGS84) coordinates.</param>
        /// <returns>
        /// The projection of geo to proj coordinates.
        /// </returns>
        /// <exception cref="System.ArgumentException">can only project geometries with geographic spatial reference</exception>
        public ESRI.ArcGIS.Client.Geometry.Geometry FromGeographic(Geometry.Geometry geo) {
            if (geo == null) return null;

            // Input with no spatial reference is assumed to be geographic. Only WKID 4326 is
            // accepted otherwise.
            if (geo.SpatialReference != null && geo.SpatialReference.WKID != 4326) {
                throw new System.ArgumentException( Properties.Resources.WebMercator_InvalidSpatialReference );
            }
            return Project(geo, GeographicToWebMercator, WKID);
        }

        /// <summary>
        /// Projects a Geometry from proj to geographic
        /// </summary>
        /// <param name="proj">Geometry in proj coordinates.</param>
        /// <returns>
        /// The projection of geo to geographic coordinates.
        /// </returns>
        /// <exception cref="System.ArgumentException">can only project geometries with a spatial reference of WKID 102100</exception>
        public ESRI.ArcGIS.Client.Geometry.Geometry ToGeographic(Geometry.Geometry proj) {
            if (proj == null) return null;

            // The comparison is made against 102100 through AreEqual rather than by raw WKID.
            if (proj.SpatialReference != null && !SpatialReference.AreEqual(proj.SpatialReference, new SpatialReference(WKID), false)) {
                throw new System.ArgumentException(Properties.Resources.WebMercator_InvalidSpatialReference);
            }
            return Project(proj, WebMercatorToGeographic, 4326);
        }

        private static ESRI.ArcGIS.Client.Geometry.Geometry Project(ESRI.ArcGIS.Client.Geometry.Geometry g, ProjectionMethod method, int wkid) {
            ESRI.ArcGIS.Client.Geometry.Geometry result = null;
            if (g is MapPoint) {
                result = method(g as MapPoint);
            } else if (g is Envelope) {
                Envelope env = g as Envelope;
                // Only the two corners are projected. Both formulas are monotonic, so min stays
                // below max.
                result = new Envelope(method( new MapPoint(env.XMin, env.YMin, env.ZMin, env.MMin)),
                                      method( new MapPoint(env.XMax, env.YMax, env.ZMax, env.MMax)));
            } else if (g is Polygon) {
                Polygon poly = g as Polygon;
                Polygon newPoly = new Polygon();
                foreach (PointCollection r in poly.Rings) {
                    newPoly.Rings.Add(ProjectCollection(r, method));
                }
                result = newPoly;
            } else if (g is Polyline) {
                Polyline line = g as Polyline;
                Polyline newLine = new Polyline();
                foreach (PointCollection p in line.Paths) {
                    newLine.Paths.Add(ProjectCollection(p, method));
                }
                result = newLine;
            } else if (g is MultiPoint) {
                result = new MultiPoint(ProjectCollection((g as MultiPoint).Points, method));
            } else {
                // Any other geometry type is rejected instead of being passed through unprojected.
                throw new System.NotSupportedException(Properties.Resources.Generic_GeometryTypeNotSupported);
            }
            if (result != null) {
                // The output is tagged with the target WKID, so it is never left with the input
                // reference.
                result.SpatialReference = new SpatialReference(wkid);
            }
            return result;
        }

        private static PointCollection ProjectCollection(PointCollection pnts, ProjectionMethod method) {
            PointCollection res = new PointCollection();
            foreach (var mp in pnts) {
                res.Add(method(mp));
            }
            return res;
        }

        #endregion

        private static MapPoint WebMercatorToGeographic(MapPoint mercatorPoint) {
            if (mercatorPoint == null) return null;

            double x = mercatorPoint.X;
            double y = mercatorPoint.Y;

            var a = x / wgs84EarthRadius;
            var b = a * degreesPrRadians;
            // c counts whole 360 degree turns, but d + c * 360 below gives back b. Longitudes
            // beyond ±180 are kept and not wrapped. For example, x 20037508.34 gives 180.
            var c = System.Math.Floor((b + 180) / 360);
            var d = b - (c * 360);
            // This is the inverse Mercator latitude, 90° - 2·atan(e^(-y/R)). y = 0 gives latitude
            // 0.
            var e = (System.Math.PI / 2 - 2 * System.Math.Atan(System.Math.Exp(-1 * y / wgs84EarthRadius)));
            var f = e * degreesPrRadians;
            return new MapPoint(d + c * 360, f, mercatorPoint.Z, mercatorPoint.M);
        }

        private static MapPoint GeographicToWebMercator(MapPoint geographicPoint) {
            if (geographicPoint == null) return null;

            double y = 0;
            // Latitudes outside the range map to infinities instead of NaN. Exactly 90 also gives
            // +infinity, because 1 - sin(a) is 0.
            if (geographicPoint.Y <= -90) {
                y = double.NegativeInfinity;
            } else if (geographicPoint.Y > 90) {
                y = double.PositiveInfinity;
            } else {
                var a = geographicPoint.Y * radiansPrDegrees;
                // 3189068.5 is R / 2, so this is R·atanh(sin φ) = R·ln tan(45° + φ/2). For
                // example, latitude 0 gives 0, and latitude 85.0511 gives about 20037508.
                y = 3189068.5 * System.Math.Log( (1 + System.Math.Sin(a)) / (1 - System.Math.Sin(a)));
            }

            // This gives x = R·λ, so longitude 180 gives about 20037508.34 metres. X is not
            // wrapped.
            var x = wgs84EarthRadius * (geographicPoint.X * radiansPrDegrees);

            return new MapPoint(x, y, geographicPoint.Z, geographicPoint.M);
        }

        #region Nested Type: ProjectionMethod

        private delegate MapPoint ProjectionMethod(MapPoint input);

        #endregion
    }
}
