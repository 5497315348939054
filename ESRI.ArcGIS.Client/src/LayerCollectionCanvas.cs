/*
 * Holds layers on a canvas whose render transform, built in the constructor, is a scale followed
 * by a translation; the two transform properties reach these by position, and the offset, scale
 * and target values are stored numbers only.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Projection;

namespace ESRI.ArcGIS.Client {
    internal sealed class LayerCollectionCanvas : Canvas {
        public LayerCollectionCanvas() {
            TargetScale = 1.0;
            // Children apply in order, so the translation acts on scaled coordinates; the getters
            // below rely on index 0 being the scale and index 1 the translation.
            TransformGroup tg = new TransformGroup();
            tg.Children.Add(new ScaleTransform { ScaleX = 1.0, ScaleY = 1.0 });
            tg.Children.Add(new TranslateTransform());
            RenderTransform = tg;
            ScaleX = ScaleY = 1;
        }
        public ScaleTransform ScaleTransform {
            get { return (RenderTransform as TransformGroup).Children[0] as ScaleTransform; }
        }
        public TranslateTransform TranslateTransform {
            get { return (RenderTransform as TransformGroup).Children[1] as TranslateTransform; }
        }

        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public double ScaleX { get; set; }
        public double ScaleY { get; set; }
        public double TargetScale { get; set; }

        public double TargetX { get; set; }
        public double TargetY { get; set; }

        internal void Dispose() {
            // Detaches the canvas from its parent canvas; nothing happens when there is no parent.
            if (Parent != null)
                (Parent as Canvas).Children.Remove(this);
        }
    }
}
