/*
 * Static helpers for editing geometry on screen: finding an element's root visual so its
 * coordinates can be transformed, building an envelope from two points, and scaling or rotating
 * polygons, polylines and envelopes. Each geometry operation builds a new polygon or polyline ring
 * by ring, or path by path, with new points, keeping the input's spatial reference and each
 * point's Z and M. An envelope is turned into a polygon, transformed and returned as that
 * polygon's extent. Unsupported types give null. The root visual found by walking the visual tree
 * is kept in a static field shared by all callers.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace ESRI.ArcGIS.Client.Utils
{
    internal static class Transform
    {
        /// <summary>
        /// The top of the visual tree found by the last walk; reused only when the element descends
        /// from it.
        /// </summary>
        private static Visual rootVisual;

        internal static GeneralTransform GetTransformToRoot(FrameworkElement child)
        {
            // Gives a transform from the element's coordinates into those of its root visual.
            return child.TransformToVisual(GetRootVisual(child));
        }

        internal static Visual GetRootVisual(UIElement element)
        {
            // Inside the main window, the root is the window's content rather than the window
            // itself, and no walk or caching happens.
            if (Application.Current != null && Application.Current.MainWindow != null && element.IsDescendantOf(Application.Current.MainWindow))
            {
                return ((ContentControl)Application.Current.MainWindow).Content as Visual;
            }

            if (rootVisual != null && element.IsDescendantOf(rootVisual))
            {
                return rootVisual;
            }

            // Otherwise the code climbs to the topmost ancestor and caches it. An element with no
            // parent is its own root and is not cached.
            DependencyObject parent = VisualTreeHelper.GetParent(element);
            if (parent == null) return element;

            while (VisualTreeHelper.GetParent(parent) != null)
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            rootVisual = parent as Visual;
            return rootVisual;
        }
       
        /// <summary>
        /// Builds an envelope from two corners, with the alignments telling which corner startPoint
        /// is; Bottom and Left mean lower-left. Start (10, 20) and end (30, 50) with the defaults
        /// give XMin 10, YMin 20, XMax 30 and YMax 50, while HorizontalAlignment.Right swaps the X
        /// values. Any alignment other than the two named for an axis puts endPoint's coordinate on
        /// both sides of that axis. Null input gives null.
        /// </summary>
        internal static Geometry.Envelope UpdateEnvelope(Geometry.MapPoint startPoint, Geometry.MapPoint endPoint, VerticalAlignment vA = VerticalAlignment.Bottom, HorizontalAlignment hA = HorizontalAlignment.Left)
        {
            if (startPoint == null || endPoint == null) return null;

            return new Geometry.Envelope()
            {
                XMin = hA == HorizontalAlignment.Left ? startPoint.X : endPoint.X,
                YMin = vA == VerticalAlignment.Bottom ? startPoint.Y : endPoint.Y,
                XMax = hA == HorizontalAlignment.Right ? startPoint.X : endPoint.X,
                YMax = vA == VerticalAlignment.Top ? startPoint.Y : endPoint.Y
            };
        }

        /// <summary>
        /// Maps the geometry from the scaleFrom box onto the scaleTo box, one point collection at a
        /// time through the PointCollection overload.
        /// </summary>
        internal static Geometry.Geometry Scale(Geometry.Envelope scaleFrom, Geometry.Envelope scaleTo, Geometry.Geometry geom, Geometry.MapPoint fixedPoint = null, bool maintainAspectRatio = false)
        {
            if (geom is Geometry.Polygon)
            {
                Geometry.Polygon p = new Geometry.Polygon() { SpatialReference = geom.SpatialReference };
                foreach (Geometry.PointCollection ring in (geom as Geometry.Polygon).Rings)
                {
                    p.Rings.Add(Scale(scaleFrom, scaleTo, ring, fixedPoint, maintainAspectRatio));
                }
                return p;
            }
            else if (geom is Geometry.Polyline)
            {
                Geometry.Polyline p = new Geometry.Polyline() { SpatialReference = geom.SpatialReference };
                foreach (Geometry.PointCollection path in (geom as Geometry.Polyline).Paths)
                {
                    p.Paths.Add(Scale(scaleFrom, scaleTo, path, fixedPoint, maintainAspectRatio));
                }
                return p;
            }
                
            else if (geom is Geometry.Envelope)
            {
                Geometry.Polygon p = new Geometry.Polygon() { SpatialReference = geom.SpatialReference };
                Geometry.Polygon poly = (geom as Geometry.Envelope).AsPolygon();
                foreach (Geometry.PointCollection ring in poly.Rings)
                {
                    p.Rings.Add(Scale(scaleFrom, scaleTo, ring, fixedPoint, maintainAspectRatio));
                }
                return p.Extent.Clone();
            }      
            return null;
        }

        private static Geometry.PointCollection Scale(Geometry.Envelope scaleFrom, Geometry.Envelope scaleTo, Geometry.PointCollection pntColl, Geometry.MapPoint fixedPoint, bool maintainAspectRatio)
        {
            // The per-axis factors are the ratios of the box widths and heights, falling back to 1
            // when the source side is zero or negative. Mapping from width 100 at XMin 100 to
            // width 150 at XMin 80 takes X 120 to (120 - 100) * 1.5 + 80 = 110.
            double sx = scaleFrom.Width > 0 ? scaleTo.Width / scaleFrom.Width : 1;
            double sy = scaleFrom.Height > 0 ? scaleTo.Height / scaleFrom.Height : 1;

            // A fixed point takes effect only together with maintainAspectRatio; points then scale
            // about the fixed point instead of mapping corner to corner.
            bool fix = fixedPoint == null ? false : maintainAspectRatio;
            
            if (fix)
            {
                UpdateScaleValues(scaleFrom, scaleTo, fixedPoint, ref sx, ref sy);
                
            }

            Geometry.PointCollection newPointCollection = new Geometry.PointCollection();
            foreach (Geometry.MapPoint pt in pntColl)
            {
                if (fix)
                    newPointCollection.Add(new Geometry.MapPoint((pt.X - fixedPoint.X) * sx + fixedPoint.X, (pt.Y - fixedPoint.Y) * sy + fixedPoint.Y, pt.Z, pt.M));
                else
                    newPointCollection.Add(new Geometry.MapPoint((pt.X - scaleFrom.XMin) * sx + scaleTo.XMin, (pt.Y - scaleFrom.YMin) * sy + scaleTo.YMin, pt.Z, pt.M));
            }
            return newPointCollection;
        }

        /// <summary>
        /// Uses one factor for both axes, the ratio of the longer sides: a 100 x 50 box resized to
        /// 60 x 200 scales by 200 / 100 = 2. A zero-size source keeps the per-axis factors. Each
        /// axis is then negated when the fixed point lies strictly between the source and target
        /// corners opposite it, which mirrors the shape when it is dragged across the fixed point.
        /// </summary>
        private static void UpdateScaleValues(Geometry.Envelope scaleFrom, Geometry.Envelope scaleTo, Geometry.MapPoint fixedPoint, ref double sx, ref double sy)
        {
            double maxSide = Math.Max(Math.Abs(scaleFrom.Width), Math.Abs(scaleFrom.Height));

            double newMaxSide = Math.Max(Math.Abs(scaleTo.Width), Math.Abs(scaleTo.Height));

            double scale = maxSide != 0 ? newMaxSide / maxSide : 0;

            if (scale != 0)
                sx = sy = scale;

            var sFromP = GetEndPoint(scaleFrom, fixedPoint);
            var sToP = GetEndPoint(scaleTo, fixedPoint);

            // With fixed X 0, source corner X 100 and target corner X -50, both 0 < 100 and 0 >
            // -50 hold, so the X factor is -1.
            int xFactor = (fixedPoint.X < sFromP.X && fixedPoint.X > sToP.X) || (fixedPoint.X > sFromP.X && fixedPoint.X < sToP.X) ? -1 : 1;

            sx = sx * xFactor;

             int yFactor = (fixedPoint.Y < sFromP.Y && fixedPoint.Y > sToP.Y) || (fixedPoint.Y > sFromP.Y && fixedPoint.Y < sToP.Y) ? -1 : 1;

             sy = sy * yFactor;
        }

        /// <summary>
        /// Picks the corner coordinates away from the fixed point: XMax when the fixed X equals
        /// XMin, otherwise XMin, and the same for Y.
        /// </summary>
        private static Geometry.MapPoint GetEndPoint(Geometry.Envelope env, Geometry.MapPoint fixedPoint)
        {
            return new Geometry.MapPoint()
            {
                X = env.XMin == fixedPoint.X ? env.XMax : env.XMin,
                Y = env.YMin == fixedPoint.Y ? env.YMax : env.YMin
            };
        }

        // It is assumed that the geometries are represented in the same units.
        internal static Geometry.Geometry Scale(Geometry.Geometry geom, double oldDistance, Geometry.MapPoint startPoint, Geometry.MapPoint endPoint)
        {
            // Scales by the ratio of the start-to-end distance to oldDistance, building its
            // results the same way as the envelope-to-envelope overload.
            if (geom is Geometry.Polygon)
            {
                Geometry.Polygon p = new Geometry.Polygon() { SpatialReference = geom.SpatialReference };
                foreach (Geometry.PointCollection ring in (geom as Geometry.Polygon).Rings)
                {
                    p.Rings.Add(Scale(ring, oldDistance, startPoint, endPoint));
                }
                return p;
            }
            else if (geom is Geometry.Polyline)
            {
                Geometry.Polyline p = new Geometry.Polyline() { SpatialReference = geom.SpatialReference };
                foreach (Geometry.PointCollection path in (geom as Geometry.Polyline).Paths)
                {
                    p.Paths.Add(Scale(path, oldDistance, startPoint, endPoint));
                }
                return p;
            }
            else if (geom is Geometry.Envelope)
            {
                Geometry.Polygon p = new Geometry.Polygon() { SpatialReference = geom.SpatialReference };
                Geometry.Polygon poly = (geom as Geometry.Envelope).AsPolygon();
                foreach (Geometry.PointCollection ring in poly.Rings)
                {
                    p.Rings.Add(Scale(ring, oldDistance, startPoint, endPoint));
                }
                return p.Extent.Clone();
            }
            else
                return null;
        }

        private static Geometry.PointCollection Scale(Geometry.PointCollection pntColl, double oldDistance, Geometry.MapPoint startPoint, Geometry.MapPoint endPoint)
        {
            // With oldDistance 10, start (0, 0) and end (12, 16), the new distance is 20 and s =
            // 2, so point (3, 4) becomes (6, 8). Coordinates are scaled about the origin and then
            // offset by startPoint. An oldDistance of zero gives an infinite or NaN factor.
            double newDistance = Math.Sqrt(Math.Pow((endPoint.X - startPoint.X), 2) + Math.Pow((endPoint.Y - startPoint.Y), 2));
            // Scale factor
            double s = newDistance / oldDistance;
            Geometry.PointCollection newPointCollection = new Geometry.PointCollection();
            foreach (Geometry.MapPoint pt in pntColl)
            {
                newPointCollection.Add(new Geometry.MapPoint(startPoint.X + pt.X * s, startPoint.Y + pt.Y * s,pt.Z, pt.M));
            }
            return newPointCollection;
        }

        /// <summary>
        /// Rotates every point about center; envelopes and other types give null.
        /// </summary>
        internal static Geometry.Geometry Rotate(Geometry.Geometry geom, double angle, Geometry.MapPoint center)
        {
            if (geom is Geometry.Polygon)
            {
                Geometry.Polygon p = new Geometry.Polygon() { SpatialReference = geom.SpatialReference };
                foreach (Geometry.PointCollection ring in (geom as Geometry.Polygon).Rings)
                {
                    p.Rings.Add(Rotate(ring, angle, center));
                }
                return p;
            }
            else if (geom is Geometry.Polyline)
            {
                Geometry.Polyline p = new Geometry.Polyline() { SpatialReference = geom.SpatialReference };
                foreach (Geometry.PointCollection path in (geom as Geometry.Polyline).Paths)
                {
                    p.Paths.Add(Rotate(path, angle, center));
                }
                return p;
            }
            else
                return null;
        }

        internal static Geometry.PointCollection Rotate(Geometry.PointCollection pntColl, double angle, Geometry.MapPoint center)
        {
            Geometry.PointCollection newPointCollection = new Geometry.PointCollection();
            foreach (Geometry.MapPoint pt in pntColl)
            {
                newPointCollection.Add(pt.Rotate(center, angle));
            }
            return newPointCollection;
        }

        /// <summary>
        /// Rotates by angle in radians, since Math.Sin and Math.Cos take radians; the turn is
        /// counter-clockwise when Y points up, so point (1, 0) about (0, 0) by pi/2 becomes (0, 1).
        /// Z, M and the point's spatial reference carry over.
        /// </summary>
        internal static Geometry.MapPoint Rotate(this Geometry.MapPoint point, Geometry.MapPoint center, double angle)
        {
            double s = Math.Sin(angle);
            double c = Math.Cos(angle);

            Geometry.MapPoint pt = new Geometry.MapPoint(point.X - center.X, point.Y - center.Y);
            double xnew = pt.X * c - pt.Y * s + center.X;
            double ynew = pt.Y * c + pt.X * s + center.Y;

            return new Geometry.MapPoint(xnew, ynew, point.Z, point.M, point.SpatialReference);
        }
    }
}
