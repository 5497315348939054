/*
 * Checks the polygon and polyline clippers against one fixed 10 by 10 box. Shapes wholly inside
 * must come back unchanged, shapes wholly outside must come back empty, and shapes that cross the
 * box must be cut at its edges. Small helpers build rings and paths from flat coordinate lists,
 * and flatten results back so that whole point lists can be compared in order.
 */
using System.Linq;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Utils.Clipping;
using Xunit;

namespace ESRI.ArcGIS.Mapping.Tests.Client
{
    /// <summary>LayerCanvas clips very large polygons and polylines to a box around the view.</summary>
    public class ClippingTests
    {
        /// <summary>
        /// Runs from (0,0) to (10,10), so every cut point expected below lies on x or y equal to 0
        /// or 10.
        /// </summary>
        static readonly Envelope Box = new Envelope(0, 0, 10, 10);

        /// <summary>
        /// Reads its arguments as x,y pairs, so the count must be even.
        /// </summary>
        static PointCollection Points(params double[] xy)
        {
            var points = new PointCollection();
            for (int i = 0; i < xy.Length; i += 2)
                points.Add(new MapPoint(xy[i], xy[i + 1]));
            return points;
        }

        /// <summary>
        /// Gives the polygon WKID 102100 so the first test can check that the clip keeps the
        /// spatial reference; Path sets none.
        /// </summary>
        static Polygon Ring(params double[] xy)
        {
            var polygon = new Polygon { SpatialReference = new SpatialReference(102100) };
            polygon.Rings.Add(Points(xy));
            return polygon;
        }

        static Polyline Path(params double[] xy)
        {
            var polyline = new Polyline();
            polyline.Paths.Add(Points(xy));
            return polyline;
        }

        /// <summary>
        /// Flattens to x,y,x,y,… so a single Assert.Equal checks every vertex and their order.
        /// </summary>
        static double[] Coordinates(PointCollection points)
        {
            return points.SelectMany(p => new[] { p.X, p.Y }).ToArray();
        }

        [Fact]
        public void PolygonInsideStaysOutsideGoesCoveringBecomesTheBox()
        {
            var inside = (Polygon)new PolygonClip(Box).Clip(Ring(2, 2, 2, 4, 4, 4, 2, 2));
            Assert.Equal(new double[] { 2, 2, 2, 4, 4, 4, 2, 2 }, Coordinates(inside.Rings.Single()));
            Assert.Equal(102100, inside.SpatialReference.WKID);

            var outside = (Polygon)new PolygonClip(Box).Clip(Ring(20, 20, 20, 30, 30, 30, 20, 20));
            Assert.Empty(outside.Rings);
            // An empty clip result has no extent at all, not a zero-sized one.
            Assert.Null(outside.Extent);

            // A square far larger than the box must reduce to a closed ring (first point equals
            // last) whose every vertex is a corner of the box.
            var covering = (Polygon)new PolygonClip(Box).Clip(Ring(-100, -100, -100, 100, 100, 100, 100, -100, -100, -100));
            var ring = covering.Rings.Single();
            Assert.Equal(ring.First().X, ring.Last().X);
            Assert.Equal(ring.First().Y, ring.Last().Y);
            Assert.Equal(new[] { 0.0, 0, 10, 10 }, new[] { covering.Extent.XMin, covering.Extent.YMin, covering.Extent.XMax, covering.Extent.YMax });
            Assert.All(ring, p => Assert.True((p.X == 0 || p.X == 10) && (p.Y == 0 || p.Y == 10)));
        }

        [Fact]
        public void PolygonCrossingAnEdgeIsCutAtIt()
        {
            // This rectangle spans x 5 to 15; the part past x=10 is cut off, leaving an extent of
            // 5,2 to 10,4.
            var clipped = (Polygon)new PolygonClip(Box).Clip(Ring(5, 2, 5, 4, 15, 4, 15, 2, 5, 2));
            var extent = clipped.Extent;
            Assert.Equal(new[] { 5.0, 2, 10, 4 }, new[] { extent.XMin, extent.YMin, extent.XMax, extent.YMax });
        }

        [Fact]
        public void PolylineKeepsInsideDropsOutsideAndSplitsWhereItLeaves()
        {
            var inside = (Polyline)new PolylineClip(Box).Clip(Path(1, 1, 5, 5, 9, 1));
            Assert.Equal(new double[] { 1, 1, 5, 5, 9, 1 }, Coordinates(inside.Paths.Single()));

            Assert.Empty(((Polyline)new PolylineClip(Box).Clip(Path(20, 0, 30, 5))).Paths);

            // In at x=0 and out at x=10; the next segment comes back in at x=10.
            var crossing = (Polyline)new PolylineClip(Box).Clip(Path(-5, 5, 15, 5, 5, 8));
            Assert.Equal(2, crossing.Paths.Count);
            Assert.Equal(new double[] { 0, 5, 10, 5 }, Coordinates(crossing.Paths[0]));
            // The segment (15,5) to (5,8) crosses x=10 halfway along, so y = 5 + 0.5 × 3 = 6.5.
            Assert.Equal(new double[] { 10, 6.5, 5, 8 }, Coordinates(crossing.Paths[1]));
        }
    }
}
