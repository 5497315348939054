/*
 * Builds polygon outlines for drawn shapes by fitting a fixed template ring to two map points.
 * Four templates (arrow, triangle, ellipse, circle) are built on first access and then kept in
 * static fields, so every DrawShape of one kind holds the same collection. Each factory pairs a
 * template with a ScaleMode. ScaleFromBaseShape wraps the ring in a new Polygon and hands it to
 * Transform, which either fits the template's extent into the envelope spanned by the points or
 * scales it with both points.
 */
using System;

using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Client
{
    internal class DrawShape
    {
        /// <summary>
        /// Template caches; each stays null until its property first builds it.
        /// </summary>
        private static PointCollection arrow;
        private static PointCollection triangle;
        private static PointCollection ellipse;
        private static PointCollection circle;

        /// <summary>
        /// Closed ten-point arrow inside the unit square: a shaft from x 0 to 0.5 between y 0.25
        /// and 0.75, and a head that widens to y 0 and 1 with its tip at (1, 0.5). The last point
        /// repeats the first.
        /// </summary>
        private static PointCollection ArrowBase
        {
            get
            {
                if (arrow == null)
                {
                    arrow = new PointCollection
                                {
                                    new MapPoint(0, 0.75),
                                    new MapPoint(0.5, 0.75),
                                    new MapPoint(0.5, 1.0),
                                    new MapPoint(0.75, 0.75),
                                    new MapPoint(1, 0.5),
                                    new MapPoint(0.75, 0.25),
                                    new MapPoint(0.5, 0.0),
                                    new MapPoint(0.5, 0.25),
                                    new MapPoint(0, 0.25),
                                    new MapPoint(0, 0.75)
                                };
                }
                return arrow;
            }
        }

        /// <summary>
        /// Closed triangle with apex (0, -2) and base corners (1, 1) and (-1, 1), so its extent
        /// runs from -1 to 1 in x and from -2 to 1 in y.
        /// </summary>
        private static PointCollection TriangleBase
        {
            get
            {
                if (triangle == null)
                {
                    triangle = new PointCollection
                                   {
                                       new MapPoint(0, -2),
                                       new MapPoint(1, 1),
                                       new MapPoint(-1, 1),
                                       new MapPoint(0, -2)
                                   };
                }
                return triangle;
            }
        }

        private static PointCollection EllipseBase
        {
            get
            {
                if (ellipse == null)
                {
                    PointCollection points = new PointCollection();
                    // Every vertex is turned by minus one degree, so the first one lies just below
                    // the positive x axis rather than on it.
                    double angleOffset = -(Math.PI / 180);
                    double degree = 0;
                    MapPoint startPoint = null;
                    for (int i = 0; i < 360; i += 10)
                    {
                        degree = i * (Math.PI / 180);
                        // These are the angle-sum formulas for cos(d + offset) and sin(d +
                        // offset), scaled by the square root of two; for i = 0 they give about
                        // (1.4140, -0.0247).
                        double x = (Math.Cos(degree) * Math.Cos(angleOffset) - Math.Sin(degree) * Math.Sin(angleOffset)) * Math.Sqrt(2);
                        double y = (Math.Cos(degree) * Math.Sin(angleOffset) + Math.Sin(degree) * Math.Cos(angleOffset)) * Math.Sqrt(2);

                        MapPoint point = new MapPoint(x, y);
                        if (startPoint == null)
                        {
                            startPoint = point;
                        }
                        points.Add(point);
                    }
                    // The 36 points sampled at 10-degree steps are closed by repeating the first
                    // one, giving 37 entries.
                    points.Add(startPoint);
                    ellipse = points;
                }
                return ellipse;
            }
        }

        /// <summary>
        /// Gives the same ring as EllipseBase up to rounding, with the radius held in rad; the two
        /// differ only in the ScaleMode their factories pair them with.
        /// </summary>
        private static PointCollection CircleBase
        {
            get
            {
                if (circle == null)
                {
                    PointCollection points = new PointCollection();
                    double angleOffset = -(Math.PI / 180);
                    double degree = 0;
                    // This radius equals the square-root-of-two factor that ScaleFromBaseShape
                    // passes to Transform.Scale in Distance mode.
                    double rad = Math.Sqrt(2);
                    MapPoint startPoint = null;
                    for (int i = 0; i < 360; i += 10)
                    {
                        degree = i * (Math.PI / 180);
                        double x = rad * Math.Cos(degree) * Math.Cos(angleOffset) - rad * Math.Sin(degree) * Math.Sin(angleOffset);
                        double y = rad * Math.Cos(degree) * Math.Sin(angleOffset) + rad * Math.Sin(degree) * Math.Cos(angleOffset);
                        MapPoint point = new MapPoint(x, y);
                        if (startPoint == null)
                        {
                            startPoint = point;
                        }
                        points.Add(point);
                    }
                    points.Add(startPoint);
                    circle = points;
                }
                return circle;
            }
        }

        internal static DrawShape Triangle()
        {
            return new DrawShape(TriangleBase, ScaleMode.Envelope);
        }

        internal static DrawShape Arrow()
        {
            return new DrawShape(ArrowBase, ScaleMode.Envelope);
        }

        internal static DrawShape Ellipse()
        {
            return new DrawShape(EllipseBase, ScaleMode.Envelope);
        }

        internal static DrawShape Circle()
        {
            return new DrawShape(CircleBase, ScaleMode.Distance);
        }

        internal DrawShape(PointCollection vertices, ScaleMode scaleMode)
        {
            Vertices = vertices;
            ScaleMode = scaleMode;
        }

        private PointCollection Vertices { get; set; }

        private ScaleMode ScaleMode { get; set; }

        /// <summary>
        /// Returns a polygon for the drag from startPoint to endPoint, or null when either point is
        /// null or when ScaleMode matches neither case.
        /// </summary>
        internal Geometry.Geometry ScaleFromBaseShape(MapPoint startPoint, MapPoint endPoint)
        {
            if (startPoint == null || endPoint == null)
            {
                return null;
            }

            Polygon polygon = new Polygon();
            // The polygon takes the start point's spatial reference only when it has one; the end
            // point's reference is not consulted.
            if (startPoint.SpatialReference != null)
            {
                polygon.SpatialReference = startPoint.SpatialReference;
            }

            // The template is the only ring, so polygon.Extent below is the template's own extent.
            polygon.Rings.Add(Vertices);

            switch (ScaleMode)
            {
                case ScaleMode.Envelope:
                    {
                        // Normalises the two corners into an envelope with the given anchoring,
                        // then maps the template's own extent onto it.
                        Envelope envelope = Transform.UpdateEnvelope(startPoint, endPoint, System.Windows.VerticalAlignment.Bottom, System.Windows.HorizontalAlignment.Left);
                        return Transform.Scale(polygon.Extent, envelope, polygon, null, false);
                    }
                case ScaleMode.Distance:
                    {
                        // Distance mode passes the template's radius, the square root of two,
                        // together with both points to Transform.Scale.
                        return Transform.Scale(polygon, Math.Sqrt(2), startPoint, endPoint);
                    }
            }
            return null;
        }
    }
}
