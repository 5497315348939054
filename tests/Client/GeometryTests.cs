/*
 * Exercises the geometry model as the library calls it. The tests cover deep cloning and extents,
 * change events after edits, ring orientation and reversal, Web Mercator projection both ways,
 * geodesic and planar measures, and splitting shapes at the dateline. Points and Square build the
 * inputs, and the spatial references are shared static instances.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Projection;
using Xunit;

namespace ESRI.ArcGIS.Mapping.Tests.Client
{
    /// <summary>The geometry model, projection, measures and normalization, as the library itself calls them.</summary>
    public class GeometryTests
    {
        /// <summary>
        /// WKID 4326 is geographic WGS 84; 102100 is Web Mercator.
        /// </summary>
        static readonly SpatialReference Wgs84 = new SpatialReference(4326);
        static readonly SpatialReference Mercator = new SpatialReference(102100);

        static PointCollection Points(params double[] xy)
        {
            var points = new PointCollection();
            for (int i = 0; i < xy.Length; i += 2)
                points.Add(new MapPoint(xy[i], xy[i + 1]));
            return points;
        }

        /// <summary>
        /// Walks up, right, down and back to the start, a clockwise ring when y grows upward;
        /// RingOrientationAndReverse relies on this.
        /// </summary>
        static Polygon Square(double x, double y, double size, SpatialReference sr)
        {
            var polygon = new Polygon { SpatialReference = sr };
            polygon.Rings.Add(Points(x, y, x, y + size, x + size, y + size, x + size, y, x, y));
            return polygon;
        }

        [Fact]
        public void EachTypeClonesDeepAndKeepsItsExtent()
        {
            var polyline = new Polyline { SpatialReference = Wgs84 };
            polyline.Paths.Add(Points(0, 0, 2, 1));
            polyline.Paths.Add(Points(5, -3, 9, 4));
            var shapes = new Geometry[]
            {
                new MapPoint(3, 4, Wgs84),
                new MultiPoint(Points(1, 1, -2, 5), Wgs84),
                polyline,
                Square(10, 20, 5, Wgs84),
                new Envelope(4, 3, -1, 8) { SpatialReference = Wgs84 },
            };
            // Same order as shapes. The envelope built as (4,3,-1,8) is expected as (-1,3,4,8), so
            // min and max must come out sorted.
            var extents = new[] { new Envelope(3, 4, 3, 4), new Envelope(-2, 1, 1, 5), new Envelope(0, -3, 9, 4), new Envelope(10, 20, 15, 25), new Envelope(-1, 3, 4, 8) };
            for (int i = 0; i < shapes.Length; i++)
            {
                Geometry clone = Geometry.Clone(shapes[i]);
                Assert.IsType(shapes[i].GetType(), clone);
                Assert.NotSame(shapes[i], clone);
                // The spatial reference is checked too, so a clone must not share it with its
                // source.
                Assert.NotSame(shapes[i].SpatialReference, clone.SpatialReference);
                Envelope e = clone.Extent;
                Assert.Equal(new[] { extents[i].XMin, extents[i].YMin, extents[i].XMax, extents[i].YMax }, new[] { e.XMin, e.YMin, e.XMax, e.YMax });
            }
        }

        [Fact]
        public void MovingAPointRaisesGeometryChangedAndRecomputesTheExtent()
        {
            var polyline = new Polyline();
            polyline.Paths.Add(Points(0, 0, 2, 1));
            Assert.Equal(2, polyline.Extent.XMax);
            int changes = 0;
            double seen = 0;
            // The handler reads Extent while the event runs, so the extent must already be
            // recomputed when the event is raised.
            polyline.GeometryChanged += (s, e) => { changes++; seen = polyline.Extent.XMax; };
            polyline.Paths[0][1].X = 7;
            Assert.Equal(1, changes);
            Assert.Equal(7, seen);
            // Replacing the whole Paths collection must also reset the extent, not only edits to
            // points already in it.
            polyline.Paths = new ObservableCollection<PointCollection> { Points(0, 0, 9, 9) };
            Assert.Equal(9, polyline.Extent.XMax);

            var polygon = Square(0, 0, 1, null);
            Assert.Equal(1, polygon.Extent.XMax);
            polygon.GeometryChanged += (s, e) => seen = polygon.Extent.XMax;
            // Rings[0][2] is the corner (1,1); moving its X to 7 stretches XMax to 7.
            polygon.Rings[0][2].X = 7;
            Assert.Equal(7, seen);
            polygon.Rings = new ObservableCollection<PointCollection> { Points(0, 0, 0, 9, 9, 9, 0, 0) };
            Assert.Equal(9, polygon.Extent.XMax);
        }

        [Fact]
        public void RingOrientationAndReverse()
        {
            PointCollection ring = Square(0, 0, 1, null).Rings[0];
            Assert.True(ring.IsClockwise);
            PointCollection reversed = ring.Reverse();
            Assert.False(reversed.IsClockwise);
            Assert.Equal(ring.Select(p => p.X).Reverse(), reversed.Select(p => p.X));
        }

        [Fact]
        public void WebMercatorProjectsBothWaysAndRefusesOtherReferences()
        {
            var projection = new WebMercator();
            var projected = (MapPoint)projection.FromGeographic(new MapPoint(180, 0, Wgs84));
            // Longitude 180 maps to half the Web Mercator world width; the check holds to 3
            // decimals.
            Assert.Equal(20037508.3427892, projected.X, 3);
            Assert.Equal(102100, projected.SpatialReference.WKID);
            // These metres are the Web Mercator position of longitude -10, latitude 10.
            var back = (MapPoint)projection.ToGeographic(new MapPoint(-1113194.9079, 1118889.9748, Mercator));
            Assert.Equal(-10, back.X, 6);
            Assert.Equal(10, back.Y, 6);
            // WKID 2229 is neither geographic nor Web Mercator, so it is refused.
            Assert.Throws<ArgumentException>(() => projection.FromGeographic(new MapPoint(1, 1, new SpatialReference(2229))));
        }

        [Fact]
        public void GeodesicAndPlanarMeasures()
        {
            var equator = new Polyline { SpatialReference = Wgs84 };
            equator.Paths.Add(Points(0, 0, 1, 0));
            // One degree of longitude along the equator is about 111319.49 m, while the planar
            // length of the same raw coordinates is 1.
            Assert.Equal(111319.49, Geodesic.Length(equator), 0);
            Assert.Equal(1, Euclidian.Length(equator));

            Assert.Equal(25, Euclidian.Area(Square(10, 20, 5, null)));
            var square = Square(10, 20, 5, null);
            // A null vertex inside the ring must be skipped, so the area stays 25.
            square.Rings[0].Insert(2, null);
            Assert.Equal(25, Euclidian.Area(square));
            var line = new Polyline();
            line.Paths.Add(Points(0, 0, 10, 0));
            // With at most 3 per step, the expected points go 0, 3, 6, then split the last 4 units
            // into two pieces of 2.
            Assert.Equal(new double[] { 0, 3, 6, 8, 10 }, ((Polyline)Euclidian.Densify(line, 3)).Paths[0].Select(p => p.X));
            // One degree square at the equator: about 12,308 km².
            Assert.Equal(12308.8, Geodesic.Area(Square(0, 0, 1, Wgs84)) / 1e6, 0);
        }

        [Fact]
        public void NormalizationMovesAndSplitsAtTheDateline()
        {
            // 190 lies past the dateline and is expected at 190 − 360 = −170.
            var point = (MapPoint)Geometry.NormalizeCentralMeridian(new MapPoint(190, 5, Wgs84));
            Assert.Equal(-170, point.X, 9);

            var line = new Polyline { SpatialReference = Wgs84 };
            line.Paths.Add(Points(170, 0, 190, 10));
            // The path from 170 to 190 crosses 180, so it must come back as two paths with every X
            // inside −180 to 180.
            var split = (Polyline)Geometry.NormalizeCentralMeridian(line);
            Assert.Equal(2, split.Paths.Count);
            Assert.All(split.Paths.SelectMany(p => p), p => Assert.InRange(p.X, -180, 180));

            // An envelope from 170 to 200 is expected back as a polygon with one ring on each side
            // of the dateline.
            var wide = (Polygon)Geometry.NormalizeCentralMeridian(new Envelope(170, 0, 200, 10) { SpatialReference = Wgs84 });
            Assert.Equal(2, wide.Rings.Count);

            // A shape that ends on the dateline stays whole.
            var toEdge = new Polyline { SpatialReference = Wgs84 };
            toEdge.Paths.Add(Points(170, 0, 180, 10));
            Assert.Single(((Polyline)Geometry.NormalizeCentralMeridian(toEdge)).Paths);
            Assert.Single(((Polygon)Geometry.NormalizeCentralMeridian(Square(170, 0, 10, Wgs84))).Rings);
        }
    }
}
