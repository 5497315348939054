/*
 * Planar geometry helpers that work directly on the point collections of polylines and polygons:
 * densifying segments, summing segment lengths, and computing signed ring area. Every method is
 * static and keeps no state. All three skip null entries in a point collection instead of failing,
 * though Densify copies leading nulls through unchanged.
 */
using System.Collections.Generic;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client.Geometry
{
    /// <summary>
    /// Provides methods for measuring planar distance between geometries in a 
    /// spatial reference system. Current operations include length 
    /// and area measurements and constructing densified geometries.
    /// </summary>
    public class Euclidian
    {
        /// <summary>
        /// Adds additional vertices to a geometry if two adjacent vertices are 
        /// further apart than the given maximum segment length.
        /// </summary>
        /// <param name="geom">The base geometry.</param>
        /// <param name="maxSegmentLength">The maximum segment length.</param>
        /// <returns>The densified geometry.</returns>
        public static Geometry Densify(Geometry geom, double maxSegmentLength)
        {
            var toReturn = default(Geometry);

            if (geom == null)
                return toReturn;

            // An Envelope is accepted but turned into a polygon below, so its densified result is
            // always a Polygon.
            if (!(geom is Polyline || geom is Polygon || geom is Envelope))
                throw new System.ArgumentException("Input geometry is neither Polyline, Polygon nor Envelope.");

            bool isPolyline = geom is Polyline ? true : false;
            toReturn = isPolyline ? new Polyline() as Geometry : new Polygon() as Geometry;
            toReturn.SpatialReference = geom.SpatialReference;

            if (geom is Envelope)
                geom = (geom as Envelope).AsPolygon();

            IList<PointCollection> srcPaths = isPolyline ? (geom as Polyline).Paths : (geom as Polygon).Rings;
            IList<PointCollection> destPaths = isPolyline ? (toReturn as Polyline).Paths : (toReturn as Polygon).Rings;

            foreach (PointCollection path in srcPaths)
            {
                PointCollection dpath = new PointCollection();
                destPaths.Add(dpath);

                // Leading null points are copied to the output unchanged; a path made only of
                // nulls yields an output path of the same nulls.
                int j = -1;
                while (++j < path.Count && path[j] == null)
                    dpath.Add(path[j]);

                if (j >= path.Count)
                    continue;

                double x0 = path[j].X;
                double y0 = path[j].Y;
                dpath.Add(new MapPoint(x0, y0));

                for (; j < path.Count - 1; j++)
                {
                    MapPoint pt2 = path[j + 1];
                    // A null point after the first is dropped, and the next segment runs from the
                    // last non-null point kept in x0/y0.
                    if (pt2 == null) continue;

                    double x1 = pt2.X;
                    double y1 = pt2.Y;
                    double len = System.Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));

                    double sinA = (y1 - y0) / len;
                    double cosA = (x1 - x0) / len;

                    // For a zero-length segment parts is 0 (with a positive maxSegmentLength), so
                    // the NaN sine and cosine are never used and only the endpoint is added.
                    double parts = len / maxSegmentLength;

                    if (parts > 1)
                    {
                        // Points go at whole multiples of maxSegmentLength from the segment start.
                        // For len 10 and max 3, parts is 3.33, so points go at 3 and 6.
                        for (int i = 1; i <= parts - 1; i++)
                        {
                            double d = i * maxSegmentLength;
                            double x = cosA * d + x0;
                            double y = sinA * d + y0;
                            dpath.Add(new MapPoint(x, y));
                        }

                        // One more point is placed halfway between the last inserted point and the
                        // segment end. For len 10 and max 3 it lands at (10 + 6) / 2 = 8, giving
                        // pieces 3, 3, 2, 2. For 1 < parts < 2 it is simply the midpoint.
                        double dn = (len + System.Math.Floor(parts - 1) * maxSegmentLength) / 2;
                        double xn = cosA * dn + x0;
                        double yn = sinA * dn + y0;
                        dpath.Add(new MapPoint(xn, yn));
                    }

                    dpath.Add(new MapPoint(x1, y1));
                    x0 = x1;
                    y0 = y1;
                }
            }

            return toReturn;
        }

        /// <summary>
        /// Returns the length of a polygon.
        /// </summary>
        /// <param name="polygon">The polygon.</param>
        /// <returns>The planar length of the rings.</returns>
        public static double Length (Polygon polygon)
        {
            if (polygon == null || polygon.Rings == null)
                return 0;

            return Length(polygon.Rings);
        }

        /// <summary>
        /// Returns the length of a polyline.
        /// </summary>
        /// <param name="polyline">The polyline.</param>
        /// <returns>The planar length of the paths.</returns>
        public static double Length (Polyline polyline)
        {
            if (polyline == null || polyline.Paths == null)
                return 0;

            return Length(polyline.Paths);
        }

        /// <summary>
        /// Sums the straight distances between consecutive non-null points of each path. Rings are
        /// measured as listed, so a closing edge counts only if the ring repeats its first point.
        /// </summary>
        static double Length(IEnumerable<PointCollection> paths)
        {
            MapPoint p1 = null;
            MapPoint p2;
            double length = 0, partLength;
            foreach (var path in paths)
            {
                if (path.Count == 0) continue;
                partLength = 0;
                p1 = null;

                int j = 0;
                // Starts from the first non-null point; a path of only nulls adds 0.
                while (p1 == null && j < path.Count)
                    p1 = path[j++];

                for (; j < path.Count; j++)
                {
                    p2 = path[j];
                    if (p2 == null) continue;
                    partLength += System.Math.Sqrt(System.Math.Pow(p1.X - p2.X, 2) + System.Math.Pow(p1.Y - p2.Y, 2));
                    p1 = p2;
                }
                length += partLength;
            }

            return length;
        }

        /// <summary>
        /// Returns the planar area of a polygon.
        /// </summary>
        /// <param name="polygon">The polygon.</param>
        /// <returns>The planar area.</returns>
        public static double Area(Polygon polygon)
        {
            if (polygon == null || polygon.Rings == null)
                return 0;

            MapPoint p1 = null;
            MapPoint p2 = null;
            double area = 0;
            foreach (var ring in polygon.Rings)
            {
                // Rings with fewer than three entries cannot enclose area and are skipped.
                if (ring == null || ring.Count < 3)
                    continue;

                p1 = null;
                p2 = null;

                int i = 0;
                int j = ring.Count;

                while (p1 == null && i < ring.Count)
                    p1 = ring[i++];

                if (p1 == null)
                    continue;

                // Finds the last non-null point, scanning back no further than the first one, so
                // the closing edge from last to first can be counted.
                while (p2 == null && j > i) 
                    p2 = ring[--j];

                if (p2 == null) 
                    continue;

                // This is the closing-edge term. It is 0 when the ring already repeats its first
                // point at the end.
                double partArea = (p2.X * p1.Y - p1.X * p2.Y);
                
                // Walks up to and including index j, so every edge between consecutive non-null
                // points gets one shoelace term.
                for (; i <= j; i++)
                {
                    p2 = ring[i];
                    if (p2 == null) continue;
                    partArea += (p2.X * p1.Y - p1.X * p2.Y);
                    p1 = p2;
                }

                area += partArea;
            }

            // The result is signed. Clockwise (0,0),(0,1),(1,1),(1,0) gives terms 0+0+1+1 = 2, so
            // the area is 1, while the reverse order gives -1. Rings of opposite winding therefore
            // subtract from each other.
            return area * 0.5;
        }
    }
}
