using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using static System.Math;
using System.Runtime.Serialization;
using System.Windows;
using ESRI.ArcGIS.Client.Properties;

namespace ESRI.ArcGIS.Client.Geometry
{
    /// <summary>
    /// An Envelope is defined by its upper-left and lower-right coordinates.
    /// </summary>
    [TypeConverter(typeof(EnvelopeConverter))]
    [DataContract]
    public class Envelope : Geometry, IEquatable<Envelope>
    {
        /// <summary>
        /// Z and M ranges live in a lazily created array, so an envelope that never touches Z or M
        /// carries no array.
        /// </summary>
        double[] zm;

        private double[] ZMs
        {
            get
            {
                // On first access all four slots start as NaN, which reads as "no Z/M range".
                if (zm == null)
                    zm = new[] { double.NaN, double.NaN, double.NaN, double.NaN };
                return zm;
            }
        }

        /// <summary>
        /// Constructs a new Envelope.
        /// </summary>
        public Envelope()
        {
        }

        /// <summary>
        /// Constructs a new Envelope with the given coordinates.
        /// </summary>
        /// <param name="x1">x-coordinate of upper-left corner</param>
        /// <param name="y1">y-coordinate of upper-left corner</param>
        /// <param name="x2">x-coordinate of lower-right corner</param>
        /// <param name="y2">y-coordinate of lower-right corner</param>
        public Envelope(double x1, double y1, double x2, double y2)
        {
            // Corners are normalized, so any two opposite corners give the same envelope. For
            // example (10, 5, 2, 8) gives xmin 2, xmax 10, ymin 5, ymax 8.
            xmin = Min(x1, x2); //normalize
            ymin = Min(y1, y2);
            xmax = Max(x1, x2);
            ymax = Max(y1, y2);
        }

        /// <summary>
        /// Constructs a new Envelope with the corners at the specified points.
        /// </summary>
        /// <param name="p1">Upper-left corner</param>
        /// <param name="p2">Lower-right corner</param>
        public Envelope(MapPoint p1, MapPoint p2)
        {
            // With both points null, every bound stays NaN and the envelope is empty.
            if ((p1 == null) && (p2 == null))
                return;
            if ((p1 != null) && (p2 != null))
            {
                xmin = Min(p1.X, p2.X);
                ymin = Min(p1.Y, p2.Y);
                xmax = Max(p1.X, p2.X);
                ymax = Max(p1.Y, p2.Y);
                // A Z range is recorded only when both points carry Z. If either is NaN, the range
                // stays NaN. The M range below follows the same rule.
                if (!(double.IsNaN(p1.Z) || double.IsNaN(p2.Z)))
                {
                    ZMs[0] = Min(p1.Z, p2.Z);
                    ZMs[1] = Max(p1.Z, p2.Z);
                }
                if (!(double.IsNaN(p1.M) || double.IsNaN(p2.M)))
                {
                    ZMs[2] = Min(p1.M, p2.M);
                    ZMs[3] = Max(p1.M, p2.M);
                }
            }
            else if (p1 == null)
            {
                // With a single point, the result is a zero-size envelope at that point.
                xmin = xmax = p2.X;
                ymin = ymax = p2.Y;
                if (!double.IsNaN(p2.Z))
                    ZMs[0] = ZMs[1] = p2.Z;
                if (!double.IsNaN(p2.M))
                    ZMs[2] = ZMs[3] = p2.M;
            }
            else if (p2 == null)
            {
                xmin = xmax = p1.X;
                ymin = ymax = p1.Y;
                if (!double.IsNaN(p1.Z))
                    ZMs[0] = ZMs[1] = p1.Z;
                if (!double.IsNaN(p1.M))
                    ZMs[2] = ZMs[3] = p1.M;
            }
        }

        /// <summary>
        /// Gets or sets the maximum x-coordinate of this Envelope.
        /// </summary>
        [DataMember(Name = "xmax")]
        public double XMax
        {
            get { return xmax; }
            set
            {
                xmax = value;
                raiseGeometryChanged();
            }
        }

        /// <summary>
        /// Gets or sets the maximum y-coordinate of this Envelope.
        /// </summary>
        [DataMember(Name = "ymax")]
        public double YMax
        {
            get { return ymax; }
            set
            {
                ymax = value;
                raiseGeometryChanged();
            }
        }

        /// <summary>
        /// Gets or sets the minimum x-coordinate of this Envelope.
        /// </summary>
        [DataMember(Name = "xmin")]
        public double XMin
        {
            get { return xmin; }
            set
            {
                xmin = value;
                raiseGeometryChanged();
            }
        }

        /// <summary>
        /// NaN marks an unset bound. Union, GetCenter and Extent test for it. The setters do not
        /// reorder bounds, so min can end up greater than max.
        /// </summary>
        double xmin = double.NaN;
        double xmax = double.NaN;
        double ymin = double.NaN;
        double ymax = double.NaN;

        /// <summary>
        /// Gets or sets the minimum y-coordinate of this Envelope.
        /// </summary>
        [DataMember(Name = "ymin")]
        public double YMin
        {
            get { return ymin; }
            set
            {
                ymin = value;
                raiseGeometryChanged();
            }
        }

        /// <summary>
        /// Gets or sets the minimum z-coordinate of this Envelope.
        /// </summary>
        [DataMember(Name = "zmin")]
        public double ZMin
        {
            get { return ZMs == null ? double.NaN : ZMs[0]; }
            set { ZMs[0] = value; }
        }

        /// <summary>
        /// Gets or sets the maximum z-coordinate of this Envelope.
        /// </summary>
        [DataMember(Name = "zmax")]
        public double ZMax
        {
            get { return ZMs == null ? double.NaN : ZMs[1]; }
            set { ZMs[1] = value; }
        }

        /// <summary>
        /// Gets or sets the minimum m-coordinate of this Envelope.
        /// </summary>
        [DataMember(Name = "mmin")]
        public double MMin
        {
            get { return ZMs == null ? double.NaN : ZMs[2]; }
            set { ZMs[2] = value; }
        }

        /// <summary>
        /// Gets or sets the maximum m-coordinate of this Envelope.
        /// </summary>
        [DataMember(Name = "mmax")]
        public double MMax
        {
            get { return ZMs == null ? double.NaN : ZMs[3]; }
            set { ZMs[3] = value; }
        }

        /// <summary>
        /// Gets the width of this Envelope.
        /// </summary>
        public double Width
        {
            // This is NaN when either bound is unset. It goes negative if XMin was set above XMax
            // through the properties.
            get { return xmax - xmin; }
        }

        /// <summary>
        /// Gets the height of this Envelope.
        /// </summary>
        public double Height
        {
            get { return ymax - ymin; }
        }

        /// <summary>
        /// Returns a copy of this envelope
        /// </summary>
        /// <returns></returns>
        public Envelope Clone()
        {
            // The constructor reorders the corners again. The copy gets its own clone of the
            // spatial reference, so changing one does not affect the other.
            var retVal = new Envelope(XMin, YMin, XMax, YMax) { ZMin = ZMin, ZMax = ZMax, MMin = MMin, MMax = MMax };
            if (SpatialReference != null)
                retVal.SpatialReference = SpatialReference.Clone();
            return retVal;
        }

        /// <summary>
        /// Gets the center of the current envelope.
        /// </summary>
        /// <returns></returns>
        public MapPoint GetCenter()
        {
            var retVal = new MapPoint();
            if (!double.IsNaN(xmin) && !double.IsNaN(xmax))
                retVal.X = (xmin + xmax) / 2.0;
            if (!double.IsNaN(ymin) && !double.IsNaN(ymax))
                retVal.Y = (ymin + ymax) / 2.0;
            // Unlike Clone and Expand, the center shares this envelope's spatial reference object.
            // An axis with an unset bound keeps the MapPoint default.
            retVal.SpatialReference = SpatialReference;
            return retVal;
        }

        /// <summary>
        /// Calculates the intersection of two extents. If the two do not intersect return null.
        /// </summary>
        /// <param name="extent"></param>
        /// <returns></returns>
        public Envelope Intersection(Envelope extent)
        {
            // Intersects is false for a null extent or a different spatial reference, so both
            // cases return null. Edges that only touch still intersect and give a zero-width or
            // zero-height result.
            return Intersects(extent) == false ? null :
                new Envelope(Max(xmin, extent.XMin), Max(ymin, extent.YMin), Min(xmax, extent.XMax), Min(ymax, extent.YMax))
                    { SpatialReference = SpatialReference ?? extent.SpatialReference };
        }

        /// <summary>
        /// Determines if the current extent is fully contained in the given envelope.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        internal bool Within(Envelope other)
        {
            return XMin >= other.XMin && XMax <= other.XMax && YMin >= other.YMin && YMax <= other.YMax;
        }

        /// <summary>
        /// Determines if this extent intersects another.
        /// </summary>
        public bool Intersects(Envelope other)
        {
            if (other == null)
                return false;
            // Envelopes in different spatial references never intersect here.
            if (!SpatialReference.AreEqual(SpatialReference, other.SpatialReference, true))
                return false;
            return !(other.XMin > xmax ||
                   other.XMax < xmin || other.YMin > ymax || other.YMax < ymin);
        }

        /// <summary>
        /// Gets the union of this Envelope with another.
        /// </summary>
        /// <param name="extent">The other envelope.</param>
        /// <returns>A new Envelope.</returns>
        public Envelope Union(Envelope extent)
        {
            var newExtent = new Envelope();
            // A null argument is treated as this envelope, so the result copies its own bounds.
            if (extent == null)
                extent = this;
            if (!SpatialReference.AreEqual(extent.SpatialReference, SpatialReference, true))
                throw new ArgumentException(Resources.Generic_MixSpatialReferenceNotSupported, "Envelope.Union");
            newExtent.SpatialReference = SpatialReference ?? extent.SpatialReference;
            // Each bound comes from whichever side has it set. It is NaN only when both sides are
            // unset.
            if (double.IsNaN(xmin))
                newExtent.XMin = extent.XMin;
            else if (double.IsNaN(extent.XMin))
                newExtent.XMin = XMin;
            else
                newExtent.XMin = Min(extent.XMin, xmin);
            if (double.IsNaN(xmax))
                newExtent.XMax = extent.XMax;
            else if (double.IsNaN(extent.XMax))
                newExtent.XMax = XMax;
            else
                newExtent.XMax = Max(extent.XMax, xmax);
            if (double.IsNaN(ymin))
                newExtent.YMin = extent.YMin;
            else if (double.IsNaN(extent.YMin))
                newExtent.YMin = YMin;
            else
                newExtent.YMin = Min(extent.YMin, ymin);
            if (double.IsNaN(ymax))
                newExtent.YMax = extent.YMax;
            else if (double.IsNaN(extent.YMax))
                newExtent.YMax = YMax;
            else
                newExtent.YMax = Max(extent.YMax, ymax);
            return newExtent;
        }

        /// <summary>
        /// The geometric bounding box.
        /// </summary>
        public override Envelope Extent
        {
            get
            {
                // Returns null if any bound is unset. The Min/Max pairs repair bounds that were
                // inverted through the setters.
                if (double.IsNaN(xmin) || double.IsNaN(ymin) || double.IsNaN(xmax) || double.IsNaN(ymax))
                    return null;
                return new Envelope
                {
                    XMin = Min(xmin, xmax),
                    YMin = Min(ymin, ymax),
                    XMax = Max(xmin, xmax),
                    YMax = Max(ymin, ymax),
                    SpatialReference = SpatialReference != null ? SpatialReference.Clone() : null
                };
            }
        }

        /// <summary>
        /// Returns a string representation.
        /// </summary>
        public override String ToString()
        {
            return String.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", xmin, ymin, xmax, ymax);
        }

        /// <summary>
        /// Compares one Envelope with another for approximate equality.
        /// </summary>
        /// <param name="other">An Envelope to be compared with this Envelope.</param>
        public bool Equals(Envelope other)
        {
            if (other == null)
                return false;
            if (!SpatialReference.AreEqual(SpatialReference, other.SpatialReference, true))
                return false;
            // Bounds are compared exactly, with no tolerance.
            return XMin == other.XMin && YMin == other.YMin && XMax == other.XMax && YMax == other.YMax;
        }

        /// <summary>
        /// Converts this envelope into an equivalent polygon.
        /// </summary>
        /// <returns></returns>
        internal Polygon AsPolygon()
        {
            var polygon = new Polygon();
            var points = new PointCollection();
            points.Add(new MapPoint(XMin, YMin));
            points.Add(new MapPoint(XMin, YMax));
            points.Add(new MapPoint(XMax, YMax));
            points.Add(new MapPoint(XMax, YMin));
            points.Add(new MapPoint(XMin, YMin)); // rings must be closed.
            polygon.Rings.Add(points);
            return polygon;
        }

        /// <summary>
        /// Converts this envelope into an equivalent polyline
        /// </summary>
        /// <returns></returns>
        internal Polyline AsPolyline()
        {
            var polyline = new Polyline();
            var points = new PointCollection();
            points.Add(new MapPoint(XMin, YMin));
            points.Add(new MapPoint(XMin, YMax));
            points.Add(new MapPoint(XMax, YMax));
            points.Add(new MapPoint(XMax, YMin));
            points.Add(new MapPoint(XMin, YMin)); // rings must be closed.
            polyline.Paths.Add(points);
            return polyline;
        }

        /// <summary>
        /// Expand this Envelope by a specified factor. 
        /// </summary>
        public Envelope Expand(double factor)
        {
            // A factor of 1 keeps the size, 2 doubles it and 0 collapses to the center. Width 10
            // with factor 1.5 gives xoffset 7.5, so the new width is 15.
            if (factor < 0)
                throw new ArgumentOutOfRangeException("factor", Resources.Generic_NumberCannotBeLessThanZero);

            var c = GetCenter();
            var xoffset = Width * .5 * factor;
            var yoffset = Height * .5 * factor;
            return new Envelope(c.X - xoffset, c.Y - yoffset, c.X + xoffset, c.Y + yoffset)
            {
                SpatialReference = SpatialReference != null ? SpatialReference.Clone() : null
            };
        }

        /// <summary>
        /// Wraps x into the range from -dateline to dateline. There are two branches because C# %
        /// keeps the sign of the dividend. With dateline 180: x 200 gives 20 % 360 - 180 = -160,
        /// and x -200 gives -20 % 360 + 180 = 160.
        /// </summary>
        internal static double NormalizeX(double x, double dateline)
        {
            if (x < -dateline)
                return (x + dateline) % (dateline * 2) + dateline;
            if (x > dateline)
                return (x - dateline) % (dateline * 2) - dateline;
            return x;
        }

        /// <summary>
        /// Normalizes an extent based on a dateline
        /// </summary>
        /// <param name="e1">Extent</param>
        /// <param name="dateline">Dateline of SpatialReference</param>
        /// <returns>List of extents that has been normalized, length will be 1 or 2 dependant on if extent crosses the dateline.</returns>
        internal static List<Envelope> NormalizeExtent(Envelope e1, double dateline)
        {
            var extents = new List<Envelope>();

            // A null extent yields a list holding a single null, not an empty list.
            if (e1 == null)
            {
                extents.Add(e1);
                return extents;
            }

            double xmin = NormalizeX(e1.XMin, dateline);
            double xmax = NormalizeX(e1.XMax, dateline);

            //-180 to 180 envelopes come back as -180 to -180 to add in num wraps going onto map here
            if(e1.Width >= dateline*2)
            {
                extents.Add(new Envelope(xmin, e1.YMin, dateline, e1.YMax));

                for(double x = e1.Width - (dateline - xmin); x > dateline*2; x -= dateline*2)
                {
                    extents.Add(new Envelope(-dateline, e1.YMin, dateline, e1.YMax));
                }

                extents.Add(new Envelope(-dateline, e1.YMin, xmax, e1.YMax));

                return extents;
            }

            // After wrapping, xmin greater than xmax means the extent crosses the dateline, so it
            // is split into two pieces, one on each side.
            if (xmin > xmax)
            {
                extents.Add(new Envelope(xmin, e1.YMin, dateline, e1.YMax));
                extents.Add(new Envelope(-dateline, e1.YMin, xmax, e1.YMax));
            }
            else
            {
                extents.Add(new Envelope(xmin, e1.YMin, xmax, e1.YMax));
            }

            return extents;
        }

        /// <summary>
        /// Determins if two envelopes intersect at the dateline, tests both sides of the dateline.
        /// Normalizes extents.
        /// </summary>
        /// <param name="e1">First Envelope</param>
        /// <param name="e2">Second Envelope</param>
        /// <param name="dateline">Dateline property of spatial reference</param>
        /// <returns>True if extents intersect</returns>
        internal static bool IntersectsWrapAround(Envelope e1, Envelope e2, double dateline)
        {
            if (e1 == null || e2 == null)
                return false; // these kind of cose below assume there is an extent to work.

            var lExtents1 = NormalizeExtent(e1, dateline);
            var lExtents2 = NormalizeExtent(e2, dateline);

            // The envelopes intersect if any piece of one touches any piece of the other.
            for (int i = 0; i < lExtents2.Count; i++)
            {
                Envelope e2e = lExtents2[i];

                for (int j = 0; j < lExtents1.Count; j++)
                {
                    Envelope e1e = lExtents1[j];

                    if (e1e.Intersects(e2e))
                        return true;
                }
            }

            return false;
        }

        internal static int GetFrame(double x, double Dateline)
        {
            var frame = (x + Dateline) / (Dateline * 2);
            if (frame % 2 == 1) frame--;  // move down to even frame, only need to track the left side
            return (int)System.Math.Floor(frame);
        }

        /// <summary>
        /// Shifts the central meridian of the current extent.
        /// </summary>
        /// <param name="extent">The extent object that needs to be normalized.</param>
        public static Envelope ShiftCentralMeridian(Envelope extent)
        {
            // The checks run in this order so each failure names its own cause before FixWrap uses
            // Dateline.
            if (extent == null)
                throw new ArgumentNullException("Extent", Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (extent.SpatialReference == null)
                throw new ArgumentNullException("Extent.SpatialReference", Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (double.IsNaN(extent.SpatialReference.Dateline))
                throw new ArgumentException("Extent.SpatialReference", Resources.WebMercator_InvalidSpatialReference);

            var t1 = SpatialReference.FixWrap(extent, extent.SpatialReference.Dateline);
            return t1;
        }

    }
}
