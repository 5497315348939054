using System.Collections.Generic;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client.Utils.Clipping
{
    /// <summary>
    /// Clips polygons to a rectangle (Sutherland-Hodgman, one ring at a time). LayerCanvas uses it
    /// to keep very large shapes within a drawable pixel range.
    /// </summary>
    internal sealed class PolygonClip
    {
        private readonly Envelope clipBox;

        internal PolygonClip(Envelope clipBox)
        {
            this.clipBox = clipBox;
        }

        /// <summary>
        /// Returns a polygon holding the parts of each ring inside the box. A ring wholly outside
        /// is dropped, so a polygon outside the box gives a polygon with no rings (and no extent).
        /// A ring that covers the box becomes the box itself.
        /// </summary>
        internal Geometry.Geometry Clip(Polygon polygon)
        {
            var result = new Polygon { SpatialReference = polygon.SpatialReference };
            foreach (PointCollection ring in polygon.Rings)
            {
                if (ring == null || ring.Count < 3)
                    continue;
                List<MapPoint> points = new List<MapPoint>(ring);
                // Each pass keeps the side of one box edge: left, right, bottom, top.
                for (int edge = 0; edge < 4 && points.Count > 0; edge++)
                    points = ClipToEdge(points, edge);
                if (points.Count < 3)
                    continue;
                var clipped = new PointCollection();
                foreach (MapPoint p in points)
                    clipped.Add(p);
                MapPoint first = points[0], last = points[points.Count - 1];
                if (first.X != last.X || first.Y != last.Y)
                    clipped.Add(new MapPoint(first.X, first.Y)); // rings stay closed
                result.Rings.Add(clipped);
            }
            return result;
        }

        private List<MapPoint> ClipToEdge(List<MapPoint> input, int edge)
        {
            var output = new List<MapPoint>(input.Count + 4);
            MapPoint previous = input[input.Count - 1];
            foreach (MapPoint current in input)
            {
                bool currentInside = Inside(current, edge);
                bool previousInside = Inside(previous, edge);
                if (currentInside)
                {
                    if (!previousInside)
                        output.Add(Intersect(previous, current, edge));
                    output.Add(new MapPoint(current.X, current.Y));
                }
                else if (previousInside)
                {
                    output.Add(Intersect(previous, current, edge));
                }
                previous = current;
            }
            return output;
        }

        private bool Inside(MapPoint p, int edge)
        {
            switch (edge)
            {
                case 0: return p.X >= clipBox.XMin;
                case 1: return p.X <= clipBox.XMax;
                case 2: return p.Y >= clipBox.YMin;
                default: return p.Y <= clipBox.YMax;
            }
        }

        /// <summary>
        /// The point where segment a-b crosses the line of the given edge.
        /// </summary>
        private MapPoint Intersect(MapPoint a, MapPoint b, int edge)
        {
            if (edge < 2)
            {
                double x = edge == 0 ? clipBox.XMin : clipBox.XMax;
                return new MapPoint(x, a.Y + (b.Y - a.Y) * (x - a.X) / (b.X - a.X));
            }
            double y = edge == 2 ? clipBox.YMin : clipBox.YMax;
            return new MapPoint(a.X + (b.X - a.X) * (y - a.Y) / (b.Y - a.Y), y);
        }
    }

    /// <summary>
    /// Clips polylines to a rectangle (Liang-Barsky, one segment at a time). A path that leaves
    /// and re-enters the box is split into separate paths.
    /// </summary>
    internal sealed class PolylineClip
    {
        private readonly Envelope clipBox;

        internal PolylineClip(Envelope clipBox)
        {
            this.clipBox = clipBox;
        }

        /// <summary>
        /// Returns a polyline holding the parts of each path inside the box; a polyline outside
        /// the box gives a polyline with no paths.
        /// </summary>
        internal Geometry.Geometry Clip(Polyline polyline)
        {
            var result = new Polyline { SpatialReference = polyline.SpatialReference };
            foreach (PointCollection path in polyline.Paths)
            {
                if (path == null)
                    continue;
                PointCollection current = null;
                for (int i = 1; i < path.Count; i++)
                {
                    MapPoint a = path[i - 1], b = path[i];
                    double t0, t1;
                    if (!ClipSegment(a, b, out t0, out t1))
                    {
                        current = null;
                        continue;
                    }
                    MapPoint start = Along(a, b, t0), end = Along(a, b, t1);
                    // A segment continues the current path only when it starts where that path
                    // ended, i.e. the line did not leave the box in between.
                    if (current == null || t0 > 0)
                    {
                        current = new PointCollection();
                        current.Add(start);
                        result.Paths.Add(current);
                    }
                    current.Add(end);
                    if (t1 < 1)
                        current = null;
                }
            }
            return result;
        }

        private static MapPoint Along(MapPoint a, MapPoint b, double t)
        {
            if (t <= 0) return new MapPoint(a.X, a.Y);
            if (t >= 1) return new MapPoint(b.X, b.Y);
            return new MapPoint(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
        }

        /// <summary>
        /// Liang-Barsky: narrows [t0, t1] of the segment a-b to the part inside the box; false
        /// when no part is inside.
        /// </summary>
        private bool ClipSegment(MapPoint a, MapPoint b, out double t0, out double t1)
        {
            t0 = 0;
            t1 = 1;
            double dx = b.X - a.X, dy = b.Y - a.Y;
            return ClipTest(-dx, a.X - clipBox.XMin, ref t0, ref t1) &&
                   ClipTest(dx, clipBox.XMax - a.X, ref t0, ref t1) &&
                   ClipTest(-dy, a.Y - clipBox.YMin, ref t0, ref t1) &&
                   ClipTest(dy, clipBox.YMax - a.Y, ref t0, ref t1);
        }

        private static bool ClipTest(double p, double q, ref double t0, ref double t1)
        {
            if (p == 0)
                return q >= 0; // parallel to this edge: inside only if on the inner side
            double r = q / p;
            if (p < 0)
            {
                if (r > t1) return false;
                if (r > t0) t0 = r;
            }
            else
            {
                if (r < t0) return false;
                if (r < t1) t1 = r;
            }
            return true;
        }
    }
}
