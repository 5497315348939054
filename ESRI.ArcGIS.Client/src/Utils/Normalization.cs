/*
 * Wraps the x coordinates of geometries around the dateline value of their spatial reference.
 * Normalize is the entry point: points and envelopes are moved with the Envelope frame helpers,
 * while polylines and polygons are cut at every dateline edge they span, and each resulting part
 * is shifted back by whole world widths in FixOffset. Split does the cutting. For polygons, Split
 * also adds vertical pieces along the edge and rejoins everything into closed rings through
 * MergeSegments, which matches pieces by shared end points.
 */
using System;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Tasks;
using System.Collections.Generic;

namespace ESRI.ArcGIS.Client.Utils
{
    /// <summary>
    /// Can normalize projected coordinates and geometry.
    /// </summary>
    internal static class Normalization
    {
        #region Geometry
        /// <summary>
        /// Returns null for null input and for geometry types not handled below, and returns the
        /// input unchanged when it has no spatial reference or a NaN dateline. Polylines and
        /// polygons that cross no edge come back as the same instance with shifted vertices; other
        /// results are new objects with a cloned spatial reference.
        /// </summary>
        public static Geometry.Geometry Normalize(Geometry.Geometry g)
        {
            if (g == null) return null;
            if (g.SpatialReference == null) return g;
            double dateline = g.SpatialReference.Dateline;

            // If SpatialReference doesn't have a dateline (e.g. it's a Transverse Mercator projection), 
            // or it's already normalized, we don't need to normalize
            if (Double.IsNaN(dateline)) return g;

            if (g is Polygon)
                return Normalize(g as Polygon, dateline);
            if (g is MapPoint)
            {
                MapPoint point = g as MapPoint;
                point = NormalizePoint(dateline, point);
                // NormalizePoint builds a point from X and Y only, so the spatial reference has to
                // be set again here.
                point.SpatialReference = g.SpatialReference.Clone() as SpatialReference;
                return point;
            }
            if (g is Envelope)
            {
                Envelope extent = g as Envelope;
                int fromFrame = Envelope.GetFrame(extent.XMin, dateline);
                int toFrame = Envelope.GetFrame(extent.XMax, dateline);
                // Both x sides fall in the same frame, so the whole envelope moves by one shift
                // and keeps its width.
                if (fromFrame == toFrame)
                {
                    double x = Envelope.NormalizeX(extent.XMin, dateline);
                    return new Envelope(x, extent.YMin, x + extent.Width, extent.YMax) { SpatialReference = g.SpatialReference.Clone() as SpatialReference };
                }
                // An envelope at least one world wide covers everything; with dateline 180 and
                // width 400 the result spans -180 to 180.
                if (extent.Width >= dateline * 2)
                    return new Envelope(-dateline, extent.YMin, dateline, extent.YMax) { SpatialReference = g.SpatialReference.Clone() as SpatialReference };
                else
                {
                    // A narrower envelope that straddles an edge is split into pieces, and their
                    // rings become the rings of one polygon.
                    List<Envelope> split = Envelope.NormalizeExtent(extent, dateline);
                    var p = new Polygon() { SpatialReference = g.SpatialReference.Clone() as SpatialReference };
                    foreach (var item in split)
                        foreach (var r in item.AsPolygon().Rings)
                            p.Rings.Add(r);
                    return p;
                }
            }
            if (g is Polyline)
                return Normalize(g as Polyline, dateline);
            else if (g is MultiPoint)
            {
                var points = new MultiPoint() { SpatialReference = g.SpatialReference.Clone() as SpatialReference };
                foreach (var p in (g as MultiPoint).Points)
                    points.Points.Add(NormalizePoint(dateline, p));
                return points;
            }
            return null;
        }

        /// <summary>
        /// Copies only X and Y into a new point; callers that need the spatial reference set it
        /// themselves.
        /// </summary>
        private static MapPoint NormalizePoint(double dateline, MapPoint p)
        {
            return new MapPoint(Envelope.NormalizeX(p.X, dateline), p.Y);
        }
        #endregion
        #region Normalize
        /// <summary>
        /// Cuts the line at each dateline edge from its XMin up to its XMax, collects the pieces
        /// into one polyline and then shifts each piece into its frame.
        /// </summary>
        private static Polyline Normalize(Polyline splitPoly, double dateline)
        {
            Polyline l = null;
            Polyline r = null;
            Polyline output = new Polyline() { SpatialReference = splitPoly.SpatialReference.Clone() as SpatialReference };
            double xMin = splitPoly.Extent.XMin;
            // First dateline edge at or above xMin: edges sit at odd multiples of dateline. With
            // dateline 180 and xMin 200, ceil(20/360)=1, so edge is 1*360+180=540; with xMin -100,
            // ceil(-280/360)=0, edge is 180.
            double edge = Math.Ceiling((xMin - dateline) / (dateline * 2)) * (dateline * 2) + dateline;
            // When no edge lies below XMax, nothing is cut; output is the input itself, so
            // FixOffset shifts the input's own paths in place.
            if (edge < splitPoly.Extent.XMax)
            {
                for (double xMax = splitPoly.Extent.XMax; edge < xMax; edge += dateline * 2)
                {
                    // The left part lies between the previous edge and this one, so it belongs to
                    // a single frame; the right part is cut again at the next edge.
                    Split(splitPoly, edge, out l, out r);
                    if (l != null) foreach (var item in l.Paths)
                            output.Paths.Add(item);
                    // A null right part means nothing reaches past this edge, so the remaining
                    // edges need no cut.
                    if (r == null)
                        break;
                    splitPoly = r;
                }
                // After the last edge the piece beyond it is still pending and is added here.
                if (r != null)
                    foreach (var item in r.Paths)
                        output.Paths.Add(item);
            }
            else
                output = splitPoly;
            FixOffset(dateline, output.Paths);
            return output;
        }
        /// <summary>
        /// Uses the same edge stepping as the polyline version, but the polygon Split closes the
        /// cut pieces back into rings, so every part in output is a ring.
        /// </summary>
        private static Polygon Normalize(Polygon splitPoly, double dateline)
        {
            Polygon l = null;
            Polygon r = null;
            Polygon output = new Polygon() { SpatialReference = splitPoly.SpatialReference.Clone() as SpatialReference };
            double xMin = splitPoly.Extent.XMin;
            double edge = Math.Ceiling((xMin - dateline) / (dateline * 2)) * (dateline * 2) + dateline;
            if (edge < splitPoly.Extent.XMax)
            {
                for (double xMax = splitPoly.Extent.XMax; edge < xMax; edge += dateline * 2)
                {
                    Split(splitPoly, edge, out l, out r);
                    if (l != null) 
                        foreach (var item in l.Rings)
                            output.Rings.Add(item);
                    if (r == null)
                        break;
                    splitPoly = r;
                }
                if (r != null)
                    foreach (var item in r.Rings)
                        output.Rings.Add(item);
            }
            else
                output = splitPoly;
            FixOffset(dateline, output.Rings); 
            return output;
        }
        #endregion

        #region FixOffset
        /// <summary>
        /// Moves every path or ring by a whole number of world widths, taken from the frame of its
        /// envelope center. If GetFrame gives 1 for a ring centered at x=200 with dateline 180,
        /// each x drops by 360, so 200 becomes -160.
        /// </summary>
        private static void FixOffset(double dateline, IEnumerable<PointCollection> pntsColl)
        {
            foreach (var item in pntsColl)
            {
                int frame = Envelope.GetFrame(item.GetEnvelope().GetCenter().X, dateline);
                for (int i = 0; i < item.Count; i++)
                    item[i] = new MapPoint(item[i].X - (frame * 2 * dateline), item[i].Y);
            }
        }
        #endregion
        #region Split
        /// <summary>
        /// Divides the paths at a vertical line x = edge. If the whole input is on one side, that
        /// side gets the input itself and the other stays null; otherwise both get new polylines.
        /// </summary>
        static void Split(this Polyline input, double edge, out Polyline left, out Polyline right)
        {
            left = null;
            right = null;

            Envelope extent = input.Extent;

            if (extent.XMax <= edge)
            {
                left = input;
                return;
            }

            if (extent.XMin >= edge)
            {
                right = input;
                return;
            }

            left = new Polyline();
            right = new Polyline();

            IList<PointCollection> leftPaths = left.Paths;
            IList<PointCollection> rightPaths = right.Paths;

            foreach (var path in input.Paths)
            {
                Envelope e = path.GetEnvelope();
                if (e.XMax <= edge)
                {
                    // A copy is stored, so later changes to the output do not reach the input
                    // path.
                    leftPaths.Add(new PointCollection(path));
                    continue;
                }
                if (e.XMin >= edge)
                {
                    rightPaths.Add(new PointCollection(path));
                    continue;
                }
                MapPoint p0 = path[0];
                // OnLeft is strict, so a vertex exactly on the edge counts as right.
                bool isLeft0 = OnLeft(p0, edge);
                PointCollection segment = new PointCollection();
                segment.Add(p0);
                for (int i = 1; i < path.Count; i++)
                {
                    MapPoint p1 = path[i];
                    bool isLeft1 = OnLeft(p1, edge);
                    if (isLeft1 == isLeft0)
                        segment.Add(p1);
                    else
                    {
                        // For (170,0) to (190,10) with edge 180, the crossing is (180,5); the left
                        // piece ends there and the right piece starts there.
                        MapPoint edgeXing = EdgeIntersection(p0, p1, edge);
                        segment.Add(edgeXing);
                        if (isLeft0)
                            leftPaths.Add(segment);
                        else
                            rightPaths.Add(segment);
                        segment = new PointCollection();
                        // A separate point instance is used so the two pieces do not share one
                        // MapPoint.
                        segment.Add(new MapPoint(edgeXing.X, edgeXing.Y));
                        segment.Add(p1);
                        isLeft0 = isLeft1;
                    }
                    p0 = p1;
                }
                if (isLeft0)
                    leftPaths.Add(segment);
                else
                    rightPaths.Add(segment);
            }
        }

        /// <summary>
        /// Works like the polyline Split, but cut rings are open pieces, so vertical pieces along
        /// the edge are added and MergeSegments joins them back into closed rings.
        /// </summary>
        static void Split(this Polygon input, double edge, out Polygon left, out Polygon right)
        {
            left = null;
            right = null;

            Envelope extent = input.Extent;

            if (extent.XMax <= edge)
            {
                left = input;
                return;
            }

            if (extent.XMin >= edge)
            {
                right = input;
                return;
            }

            var leftRings = new List<PointCollection>();
            var rightRings = new List<PointCollection>();
            var crossings = new List<double>(); // Y-intercepts of segments along the right

            foreach (var ring in input.Rings)
            {
                Envelope e = ring.GetEnvelope();
                if (e.XMax <= edge)
                {
                    leftRings.Add(new PointCollection(ring));
                    continue;
                }
                if (e.XMin >= edge)
                {
                    rightRings.Add(new PointCollection(ring));
                    continue;
                }
                // Starting from the last vertex makes the closing side from the last vertex back
                // to the first one get tested. The piece starts empty because the first vertex is
                // added in the first loop pass.
                MapPoint p0 = ring[ring.Count - 1];
                bool isLeft0 = OnLeft(p0, edge);
                PointCollection segment = new PointCollection();
                for (int i = 0; i < ring.Count; i++)
                {
                    MapPoint p1 = ring[i];
                    bool isLeft1 = OnLeft(p1, edge);
                    if (isLeft1 == isLeft0)
                        segment.Add(p1);
                    else
                    {
                        MapPoint edgeXing = EdgeIntersection(p0, p1, edge);
                        segment.Add(edgeXing);
                        if (isLeft0)
                            leftRings.Add(segment);
                        else
                            rightRings.Add(segment);
                        // Each crossing height is kept so the cut can later be closed along the
                        // edge.
                        crossings.Add(edgeXing.Y);
                        segment = new PointCollection();
                        segment.Add(new MapPoint(edgeXing.X, edgeXing.Y));
                        segment.Add(p1);
                        isLeft0 = isLeft1;
                    }
                    p0 = p1;
                }
                if (isLeft0)
                    leftRings.Add(segment);
                else
                    rightRings.Add(segment);
            }

            // After sorting, crossings are paired bottom up: heights 0 and 10 give the edge piece
            // (edge,0) to (edge,10). The same collection is added to both sides when each side has
            // pieces.
            crossings.Sort();
            for (int i = 0; i < crossings.Count - 1; i += 2)
            {
                PointCollection seg = new PointCollection();
                seg.Add(new MapPoint(edge, crossings[i]));
                seg.Add(new MapPoint(edge, crossings[i + 1]));
                if (leftRings.Count > 0) leftRings.Add(seg);
                if (rightRings.Count > 0) rightRings.Add(seg);
            }

            if (leftRings.Count > 0)
                left = MergeSegments(leftRings);
            if (rightRings.Count > 0)
                right = MergeSegments(rightRings);
        }

        /// <summary>
        /// Convenience overloads that wrap their arguments in an array for the general merge below.
        /// </summary>
        private static Polygon MergePolygons(Polygon p1)
        {
            return MergePolygons(new Polygon[] { p1 });
        }

        private static Polygon MergePolygons(Polygon p1, Polygon p2)
        {
            return MergePolygons(new Polygon[] { p1, p2 });
        }

        /// <summary>
        /// Breaks every ring into open pieces at each vertical step, where two neighbors share X.
        /// Each step becomes its own two-point piece, and the pieces are then joined by
        /// MergeSegments. Null polygons are skipped.
        /// </summary>
        private static Polygon MergePolygons(IEnumerable<Polygon> polys)
        {
            var segments = new List<PointCollection>();

            foreach (var item in polys)
            {
                if (item != null)
                    foreach (var ring in item.Rings)
                    {
                        PointCollection seg = new PointCollection();
                        if (ring.Count > 0)
                            seg.Add(ring[0]);
                        for (int j = 1; j < ring.Count; j++)
                        {
                            // The piece so far ends at ring[j-1]; the step ring[j-1] to ring[j] is
                            // stored alone, and a new piece starts at ring[j].
                            if (ring[j].X == ring[j - 1].X) // In dateline case we will have vertical segment
                            {
                                segments.Add(seg);
                                seg = new PointCollection();
                                seg.Add(ring[j - 1]);
                                seg.Add(ring[j]);
                                segments.Add(seg);
                                seg = new PointCollection();
                           }
                           seg.Add(ring[j]);
                       }
                       segments.Add(seg);
                   }
            }

            for (int i = segments.Count - 1; i >= 0; i--)
            {
                PointCollection seg = segments[i];
                // Zero-width pieces are moved behind all others, so joining starts from pieces
                // that have width.
                if (seg.GetEnvelope().Width == 0) // We have vertical segment or a point here
                {
                    segments.Remove(seg);
                    segments.Add(seg);
                }
            }

            return MergeSegments(segments);
        }

        /// <summary>
        /// Takes the first piece and joins at most one other piece to it per pass, whenever the two
        /// share an end point. In the square cut at 180 the left side has [(170,0),(180,0)],
        /// [(180,10),(170,10),(170,0)] and the edge piece [(180,0),(180,10)]. The first pass
        /// prepends to give (180,10)…(180,0), and the next appends (180,10), which closes the ring.
        /// </summary>
        private static Polygon MergeSegments(List<PointCollection> segments)
        {
            Polygon result = new Polygon();

            while (segments.Count > 0)
            {
                PointCollection head = segments[0];
                bool foundOne = false;

                MapPoint hp = head[0];
                MapPoint tp = head[head.Count - 1];

                // Degenerate rings come from gluing back together at an edge of the box
                if (hp.X != tp.X || hp.Y != tp.Y)
                    for (int i = 1; i < segments.Count; i++)
                    {
                        var seg = segments[i];
                        MapPoint sHp = seg[0];
                        MapPoint sTp = seg[seg.Count - 1];

                        // Four matches are tried in order: tail to head (append), tail to tail
                        // (append reversed), head to tail (prepend), head to head (prepend
                        // reversed). Point copies are added, never the other piece's instances.
                        if (tp.Y == sHp.Y && tp.X == sHp.X)
                        {
                            for (int j = 1; j < seg.Count; j++)
                                head.Add(new MapPoint(seg[j].X, seg[j].Y));
                            foundOne = true;
                        }
                        else if (tp.Y == sTp.Y && tp.X == sTp.X)
                        {
                            // From the second-to-last point backward, because the last point
                            // equals the current tail.
                            for (int j = seg.Count - 2; j >= 0; j--)
                                head.Add(new MapPoint(seg[j].X, seg[j].Y));
                            foundOne = true;
                        }
                        else if (hp.Y == sTp.Y && hp.X == sTp.X)
                        {
                            for (int j = 0; j < seg.Count - 1; j++)
                                head.Insert(j, new MapPoint(seg[j].X, seg[j].Y));
                            foundOne = true;
                        }
                        else if (hp.Y == sHp.Y && hp.X == sHp.X)
                        {
                            for (int j = 1; j < seg.Count; j++)
                                head.Insert(0, new MapPoint(seg[j].X, seg[j].Y));
                            foundOne = true;
                        }
                        if (foundOne)
                        {
                            // found lines that go together, collapse the two lines into one 
                            segments.Remove(seg);
                            // Once both ends meet, the ring leaves the work list; rings of zero
                            // width are dropped.
                            if (head[0].Equals(head[head.Count - 1]))
                            {
                                segments.Remove(head);
                                if (head.GetEnvelope().Width > 0)
                                    result.Rings.Add(head);
                            }
                            break;
                        }
                    }

                // A head that is already closed, or that has no partner, goes into the result as
                // it is.
                if (!foundOne) // degenerate ring
                {
                    segments.Remove(head);
                    result.Rings.Add(head);
                }
            }
            return result;
        }
        #endregion
        #region ExtentUtils
        static bool OnLeft(MapPoint p0, double edge)
        {
            return (p0.X < edge);
        }
        /// <summary>
        /// This is only called for points on opposite sides, so their X values differ and the slope
        /// never divides by zero. For (170,0) and (190,10) at edge 180, y = 0 + (10/20)·10 = 5.
        /// </summary>
        static MapPoint EdgeIntersection(MapPoint p0, MapPoint p1, double edge)
        {
            double normal_y = p0.Y + ((p1.Y - p0.Y) / (p1.X - p0.X)) * (edge - p0.X);
            return new MapPoint(edge, normal_y);
        }
        #endregion
    }
}
