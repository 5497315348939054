/*
 * Hosts one layer's visual elements in a panel and places them in pixels from map coordinates,
 * using an origin (OriginX, OriginY) and a Resolution in map units per pixel. For group layers the
 * canvas arranges nothing itself: origin, resolution, arrange, cleanup and animation calls are
 * passed down to each child layer's canvas. Every other element carries an Extent attached
 * property, which ArrangeOverride turns into a pixel rectangle, while graphic elements are scaled
 * and clipped against a box around the origin in ArrangeGraphic. Replaced content is flagged with
 * the Outdated attached property and removed once the layer's Progress reaches 100, unless
 * MarkOutdated asked to wait. When Layer.Dateline is a number, positions shift by whole
 * world-width frames to wrap around the dateline.
 */
using System;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Symbols;
using ESRI.ArcGIS.Client.Utils.Clipping;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Handles layer clipping, visibility, opacity, etc.
    /// </summary>
    internal sealed class LayerCanvas : Panel
    {
        #region constructor

        /// <summary>
        /// Initializes a new instance of the LayerCanvas class.
        /// </summary>
        /// <param name="layer">The Layer.</param>
        internal LayerCanvas(Layer layer)
        {
            // Opacity and progress are copied now so the canvas starts in step with the layer; the
            // two subscriptions then keep opacity and visibility in step and run CleanUp when
            // loading finishes.
            Layer = layer;
            Opacity = layer.Opacity;
            progress = layer.progress;

            layer.Progress += layer_Progress;
            layer.PropertyChanged += layer_PropertyChanged;
        }
        #endregion
        #region methods

        /// <summary>
        /// Only children flagged by MarkOutdated are removed; unflagged ones read the attached
        /// property's default of false and stay.
        /// </summary>
        private void CleanUp()
        {
            // if the layer is a group layer, then recurse
            if (Layer is GroupLayer)
            {
                foreach (Layer childLayer in ((GroupLayer)Layer).ChildLayers)
                {
                    childLayer.Canvas.CleanUp();
                }
            }
            // if not, remove all outdated elements
            else
            {
                // The loop runs backwards so that removing Children[i] shifts only the elements
                // already visited; a forward loop would skip the element that moves into slot i.
                for (int i = Children.Count - 1; 0 <= i; i--)
                {
                    UIElement element = Children[i];
                    if ((bool)element.GetValue(OutdatedProperty))
                    {
                        Children.Remove(element);

                        // release memory
                        if (element is Image && !(Layer is ElementLayer))
                        {
                            // Clearing UriSource and Source drops the image's references to its
                            // bitmap once it leaves the tree; images inside an ElementLayer are
                            // removed but keep their source.
                            Image image = element as Image;
                            if (image.Source is BitmapImage)
                                ((BitmapImage)image.Source).UriSource = null;
                            image.Source = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks the content as outdated.
        /// The content is not removed from the tree directly; 
        /// it is cleaned up once the layer has finished loading.
        /// </summary>
        /// <param name="wait">True if do not clean up; otherwise clean up.</param>
        internal void MarkOutdated(bool wait)
        {
            // Static canvases are never marked, so their content is never cleaned up by this path.
            if (IsStatic)
                return;

            // This test uses GroupLayerBase, while the other recursive methods test GroupLayer.
            if (Layer is GroupLayerBase)
            {
                foreach (Layer layer in ((GroupLayerBase)Layer).ChildLayers)
                {
                    layer.Canvas.MarkOutdated(wait);
                }
            }
            else if (!(Layer is GraphicsLayer) && !(Layer is TiledLayer))
            {
                // Graphics and tiled layers are skipped here, so their children are never flagged.
                // With wait true, delayClean also stops layer_Progress from cleaning up at 100,
                // until a later call passes false.
                delayClean = wait;
                foreach (UIElement child in Children)
                {
                    child.SetValue(OutdatedProperty, true);
                }

                // If loading has already finished, no further Progress event will come, so cleanup
                // runs now; otherwise layer_Progress runs it when progress reaches 100.
                if (!delayClean && progress == 100)
                    CleanUp();
            }
        }
        /// <summary>
        /// Sets the clip and position for each graphics element.
        /// </summary>
        internal void ResetGeometryTransforms()
        {
            // Only graphics layers and group layers hold GraphicElements whose paths depend on
            // origin and resolution; every other canvas, and any static one, returns at once.
            if (IsStatic || (!(Layer is GraphicsLayer) && !(Layer is GroupLayer)))
                return;

            if (Layer is GroupLayer)
            {
                foreach (Layer layer in ((GroupLayer)Layer).ChildLayers)
                {
                    layer.Canvas.ResetGeometryTransforms();
                }
            }
            else
            {

                foreach (UIElement child in Children)
                {
                    if (child is GraphicElement)
                    {
                        GraphicElement element = child as GraphicElement;
                        ResetGeometryTransform(element);
                    }
                }
                // A rebuilt path can change an element's size, so layout runs again from measure
                // rather than from arrange only.
                InvalidateMeasure();
            }
        }

        internal void ResetGeometryTransform(GraphicElement elm)
        {
            // The path is rebuilt only when the element was last built for a different origin or
            // resolution, so repeated calls with unchanged view settings cost nothing.
            if (elm.Origin.X != Origin.X || elm.Origin.Y != Origin.Y || elm.Resolution != Resolution)
            {
                elm.InvalidatePath(Resolution, Origin);
            }
        }

        #endregion

        #region Attached properties
        /// <summary>
        /// Map-space envelope of a child element; ArrangeOverride reads it to size and place the
        /// child, and changes go to OnElementExtentChanged.
        /// </summary>
        internal static readonly DependencyProperty ExtentProperty =
            DependencyProperty.RegisterAttached(
            "Extent",
            typeof(Envelope),
            typeof(LayerCanvas),
            new PropertyMetadata(OnElementExtentChanged));

        /// <summary>
        /// Gets the Extent attached property.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <returns></returns>
        public static Envelope GetExtent(DependencyObject obj)
        {
            return (Envelope)obj.GetValue(ExtentProperty);
        }

        /// <summary>
        /// Sets the Extent attached property.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <param name="value">The value.</param>
        public static void SetExtent(DependencyObject obj, Envelope value)
        {
            obj.SetValue(ExtentProperty, value);
        }
        private static void OnElementExtentChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs args)
        {
            // Only FrameworkElements whose parent is an ElementLayer canvas react. A null extent
            // collapses the element. A same-sized extent, e.g. a 10 x 10 envelope moved from (0,0)
            // to (5,5), only needs a new position, so arrange is enough; any change of size needs
            // a new measure.
            if (d is FrameworkElement)
            {
                FrameworkElement element = d as FrameworkElement;
                LayerCanvas parent = element.Parent as LayerCanvas;
                if (parent == null || !(parent.Layer is ElementLayer))
                    return;
				Envelope oldEnvelope = args.OldValue as Envelope;
				Envelope newEnvelope = args.NewValue as Envelope;
                if (newEnvelope == null)
                {
                    element.Visibility = Visibility.Collapsed;
                }
                else if (oldEnvelope != null && oldEnvelope.Width == newEnvelope.Width && oldEnvelope.Height == newEnvelope.Height)
                {
                    parent.InvalidateArrange();
                }
                else
                {
                    parent.InvalidateMeasure();
                }
            }
        }
        #endregion
        #region Layout

        /// <summary>
        /// Each child is measured with the full available size so that DesiredSize is set before
        /// the point placement in ArrangeOverride and ArrangeGraphic reads it.
        /// </summary>
        protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize)
        {
            foreach (UIElement child in Children)
            {
                child.Measure(availableSize);
            }
            return base.MeasureOverride(availableSize);
        }

        /// <summary>
        /// Measures the size required for all of its children and 
        /// then uses this information to determine the rendered size for the children.
        /// </summary>
        /// <param name="finalSize">The size available for this panel.</param>
        /// <returns>The size to use.</returns>
        protected override Size ArrangeOverride(Size finalSize)
        {
            // Child canvases of a group all fill the same rectangle; each one then places its own
            // elements in its own ArrangeOverride.
            if (Layer is GroupLayer)
            {
                foreach (Layer l in ((GroupLayer)Layer).ChildLayers)
                {
                    l.Canvas.Arrange(new Rect(new Point(), finalSize));
                }
            }
            else
            {
                // A NaN Dateline means no wrap-around. In that case the origin is used unchanged;
                // otherwise a copy with the map's spatial reference is made, because ClipBox
                // normalizes the origin and needs that reference.
                var isWrapAround = !Double.IsNaN(Layer.Dateline);
                var origOrigin = isWrapAround ? new MapPoint(Origin.X, Origin.Y) { SpatialReference = Layer.Map.SpatialReference } : Origin;
                Envelope clipBox = ClipBox(origOrigin, Resolution, isWrapAround);

                foreach (UIElement child in Children)
                {
                    if (child.Visibility != Visibility.Visible)
                        continue;

                    if (child is GraphicElement)
                    {
                        ArrangeGraphic(child as GraphicElement, clipBox);
                        continue;
                    }

                    // Elements other than graphics are placed from their Extent attached property.
                    Envelope extent = GetExtent(child);
                    
                    if (extent == null)
                    {
                        // Without an extent, a static canvas stretches the child over the whole
                        // panel; on any other canvas the child is left unarranged.
                        if (IsStatic)
                            child.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));
                        continue;
                    }

                    // Screen y grows downward, so top is measured from the origin's Y down to the
                    // extent's top edge. Example: Origin (1000, 5000), Resolution 10, extent XMin
                    // 1200, YMax 4800, 500 wide and 300 high gives left 20, top 20, width 50,
                    // height 30.
                    double left = (extent.XMin - Origin.X) / Resolution;
                    double top = (Origin.Y - extent.YMax) / Resolution;

                    double width = extent.Width / Resolution;
                    double height = extent.Height / Resolution;

                    // do not do snap between levels
                    if ((overlap || !Layer.Map.SnapToLevels) && Layer is TiledLayer) // only small gaps are observable, add 'overlap' pixels
                    {
                        // An extra pixel on each tile covers the small seams between tiles while
                        // zooming between levels or when levels are not snapped; snapping to
                        // device pixels stays on for tiles.
                        width += 1;
                        height += 1;
                        child.SnapsToDevicePixels = true;
                    }
                    else
                        child.SnapsToDevicePixels = !overlap;

                    // avoid NaN, infinity, etc.
                    if (double.IsInfinity(width) || double.IsInfinity(height) ||
                        double.IsInfinity(left) || double.IsInfinity(top) ||
                        double.IsNaN(width) || double.IsNaN(height) ||
                        double.IsNaN(left) || double.IsNaN(top))
                        continue;

                    // A zero-sized extent must not set Width or Height, or the element would be
                    // forced to zero size and disappear.
                    if (child is FrameworkElement)
                        if (width != 0 && height != 0)
                        {
                            (child as FrameworkElement).Width = width;
                            (child as FrameworkElement).Height = height;
                        }

                    // A zero-sized extent is treated as a point. The child keeps its DesiredSize
                    // and is shifted by its alignment: Left puts its right edge on the point,
                    // Right puts its left edge there, and any other value centers it. Example:
                    // desired width 20 and center alignment gives offsetX 10.
                    if (width != 0 || height != 0)
                        child.Arrange(new Rect(left, top, width, height));
                    else
                    {
                        HorizontalAlignment ha = (HorizontalAlignment)child.GetValue(FrameworkElement.HorizontalAlignmentProperty);
                        double offsetX;
                        if (ha == HorizontalAlignment.Left) offsetX = child.DesiredSize.Width;
                        else if (ha == HorizontalAlignment.Right) offsetX = 0;
                        else offsetX = child.DesiredSize.Width * .5;

                        VerticalAlignment va = (VerticalAlignment)child.GetValue(FrameworkElement.VerticalAlignmentProperty);
                        double offsetY;
                        if (va == VerticalAlignment.Top) offsetY = child.DesiredSize.Height;
                        else if (va == VerticalAlignment.Bottom) offsetY = 0;
                        else offsetY = child.DesiredSize.Height * .5;

                        child.Arrange(new Rect(new Point(left - offsetX, top - offsetY), child.DesiredSize));
                    }
                }
            }
            // The panel always takes the whole size it is given, whatever its children's
            // positions.
            return finalSize;
        }
        /// <summary>
        /// Builds a square that reaches D pixels from the origin in each direction, in map units.
        /// Example: Resolution 2 gives a half-width of 8382 map units. With wrap-around the origin
        /// is first normalized into the central world frame.
        /// </summary>
        internal static Envelope ClipBox(MapPoint origin, double resolution, bool isWrapAround)
        {
            if (isWrapAround)
                origin = Geometry.Geometry.NormalizeCentralMeridian(origin) as MapPoint;
            const double D = 4191.0;
            return new Envelope(
                origin.X - resolution * D,
                origin.Y - resolution * D,
                origin.X + resolution * D,
                origin.Y + resolution * D);
        }
        /// <summary>
        /// Positions one graphic. Collapsed graphics and graphics without an extent are skipped.
        /// </summary>
        internal void ArrangeGraphic(GraphicElement elm, Envelope clipbox)
        {
            if (elm.Visibility == Visibility.Collapsed)
                return;
            var ext = GetExtent(elm);
            if (ext == null)
                return;
            var origOriginX = Origin.X;
            int curleft = 0, curright = 0;
            var outX = ext.XMin;
            var isWrapAround = !Double.IsNaN(Layer.Dateline);
            // CurrentLeftFrame counts how many world widths (2 x Dateline) the graphic lies from
            // the central frame. Example: Dateline 100 and curleft -1 move the origin 200 map
            // units right, and XMin is normalized into the central frame to match.
            if (isWrapAround)
            {
                curleft = (int)elm.GetValue(CurrentLeftFrameProperty);
                curright = (int)elm.GetValue(CurrentRightFrameProperty);
                outX = Envelope.NormalizeX(ext.XMin, Layer.Dateline);
                origOriginX -= curleft * 2 * Layer.Dateline;
            }
            double left = (outX - origOriginX) / Resolution, top = (Origin.Y - ext.YMax) / Resolution;

            // Only graphics with area or length and a built path are scaled and clipped; points
            // and unbuilt paths fall through to the last line.
            if (ext.Width > 0 || ext.Height > 0)
            {
                if (elm.PathGeometry != null)
                {
                    // The path was built at elm.Resolution and is scaled to the current view.
                    // Example: built at 4 and now viewed at 2 gives scale 2, so the path draws
                    // twice as large without being rebuilt.
                    double scale = elm.Resolution / Resolution;
                    SetClip(elm, clipbox);
                    if (elm.ClippedGeometry != null)
                    {
                        // When the geometry was clipped, the element covers only the clipped
                        // extent, so left and top are recomputed from it, with the frame offset
                        // added back for wrap-around.
                        ext = elm.ClippedGeometry.Extent;
                        if (ext == null) return;
                        left = (ext.XMin - Origin.X + (isWrapAround ? curleft * Layer.Dateline * 2 : 0)) / Resolution;
                        top = (Origin.Y - ext.YMax) / Resolution;
                    }
                    // An existing ScaleTransform is updated in place; any other transform is
                    // replaced by a new one.
                    var t = elm.PathGeometry.Transform;
                    if (t is System.Windows.Media.ScaleTransform)
                    {
                        (t as System.Windows.Media.ScaleTransform).ScaleX = scale;
                        (t as System.Windows.Media.ScaleTransform).ScaleY = scale;
                    }
                    else
                        elm.PathGeometry.Transform = new System.Windows.Media.ScaleTransform { ScaleX = scale, ScaleY = scale };
                    // Size in pixels plus a 10 pixel margin. Example: extent width 400,
                    // elm.Resolution 4 and scale 2 give 400 / 4 x 2 + 10 = 210. A graphic drawn
                    // across several frames is widened by the world widths between its left and
                    // right frame.
                    double w = ext.Width / elm.Resolution * scale + 10;
                    if (curleft != curright)
                        w += (curright - curleft) * 2 * Layer.Dateline / elm.Resolution;
                    double h = ext.Height / elm.Resolution * scale + 10;

                    // Width and height are capped at 32000 pixels.
                    w = Math.Min(32000, w);
                    h = Math.Min(32000, h);

                    elm.Arrange(new Rect(left, top, w, h));
                    return;

                }
            }

            // Points and graphics without a path take their measured size at the computed top-left
            // corner.
            elm.Arrange(new Rect(new Point(left, top), elm.DesiredSize));
        }

        #endregion
        #region Current frame as Attached properties

        /// <summary>
        /// The current left frame attached property
        /// </summary>
        public static readonly DependencyProperty CurrentLeftFrameProperty =
            DependencyProperty.RegisterAttached(
            "CurrentLeftFrame",
            typeof(int),
            typeof(LayerCanvas),
            new PropertyMetadata(0, OnCurrentFramePropertyChanged));

        /// <summary>
        /// The current right frame attached property
        /// </summary>
        public static readonly DependencyProperty CurrentRightFrameProperty =
            DependencyProperty.RegisterAttached(
            "CurrentRightFrame",
            typeof(int),
            typeof(LayerCanvas),
            new PropertyMetadata(0, OnCurrentFramePropertyChanged));

        /// <summary>
        /// Current frame indicator attached properties change event handler
        /// </summary>
        /// <param name="d">The object on which the property was changed</param>
        /// <param name="e">Event args</param>
        private static void OnCurrentFramePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A change of frame count alters where the path of a polygon, polyline or envelope is
            // drawn, so that path is rebuilt at the parent canvas's current resolution and origin.
            if (d is GraphicElement)
            {
                var elm = (GraphicElement)d;
                if (elm.Geometry is Geometry.Polygon ||
                    elm.Geometry is Geometry.Polyline ||
                    elm.Geometry is Geometry.Envelope)
                {
                    var canvas = elm.Parent as LayerCanvas;
                    elm.InvalidatePath(canvas.Resolution, canvas.Origin);
                }
            }
        }

        /// <summary>
        /// Geometries that span fewer than 16384 pixels in both directions are drawn whole, and any
        /// earlier clip is removed. Example: Resolution 10 and an extent 100000 wide give 10000
        /// pixels, so there is no clip.
        /// </summary>
        private void SetClip(GraphicElement ge, Envelope clip)
        {
            var geometryEnvelope = ge.Geometry.Extent;
            if (geometryEnvelope == null ||
               (geometryEnvelope.Width / Resolution < 16384 &&
               geometryEnvelope.Height / Resolution < 16384))
            {
                if (ge.ClippedGeometry != null)
                    ge.ClearClip();
                return;
            }
            // An earlier clip is kept while the new box lies inside the old one and the old box is
            // still under 16383.5 pixels wide, so small pans do not re-clip large geometries.
            if (ge.ClipBox != null && clip.Within(ge.ClipBox) && ge.ClipBox.Width / Resolution < 16383.5)
                return;

            // Polygons and polylines are cut by their clip classes, and envelopes by intersection;
            // the box used is stored with the result for the reuse test above.
            if (ge.Geometry is Geometry.Polygon)
                ge.SetClip(new PolygonClip(clip).Clip(ge.Geometry as Geometry.Polygon), clip);
            else if (ge.Geometry is Geometry.Polyline)
                ge.SetClip(new PolylineClip(clip).Clip(ge.Geometry as Geometry.Polyline), clip);
            else if (ge.Geometry is Geometry.Envelope)
                ge.SetClip((ge.Geometry as Geometry.Envelope).Intersection(clip), clip);
        }
        #endregion

        #region properties
        /// <summary>
        /// Gets the Layer.
        /// </summary>
        internal Layer Layer { get; private set; }
        #endregion
        #region geographic position related to viewpoint
        /// <summary>
        /// Gets or sets a geographic X coordinate that represents
        /// the origin for transforming this map.
        /// </summary>
        public double OriginX
        {
            get { return (double)GetValue(OriginXProperty); }
            set { SetValue(OriginXProperty, value); }
        }

        /// <summary>
        /// Gets or sets a geographic Y coordinate that represents
        /// the origin for transforming this map.
        /// </summary>
        public double OriginY
        {
            get { return (double)GetValue(OriginYProperty); }
            set { SetValue(OriginYProperty, value); }
        }

        /// <summary>
        /// Gets the Origin.
        /// </summary>
        public Geometry.MapPoint Origin { get { return new Geometry.MapPoint(OriginX, OriginY); } }

        /// <summary>
        /// Called when [origin property changed].
        /// </summary>
        /// <param name="d">The DependencyObject.</param>
        /// <param name="e">The DependencyPropertyChangedEventArgs.</param>
        private static void OnOriginPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Static canvases ignore origin changes. A group pushes both coordinates to each child
            // canvas, and each child's own handler then invalidates that child's arrange.
            var canvas = d as LayerCanvas;
            if (canvas != null && !canvas.IsStatic)
            {
                if (canvas.Layer is GroupLayer)
                {
                    foreach (Layer l in ((GroupLayer)canvas.Layer).ChildLayers)
                    {
                        l.Canvas.OriginX = canvas.OriginX;
                        l.Canvas.OriginY = canvas.OriginY;
                    }
                }
                canvas.InvalidateArrange();
            }
        }

        /// <summary>
        /// X coordinate dependency property
        /// </summary>
        public static readonly DependencyProperty OriginXProperty =
            DependencyProperty.Register(
            "OriginX",
            typeof(double),
            typeof(LayerCanvas),
            new PropertyMetadata(OnOriginPropertyChanged));

        /// <summary>
        /// Y coordinate dependency property
        /// </summary>
        public static readonly DependencyProperty OriginYProperty =
            DependencyProperty.Register(
            "OriginY",
            typeof(double),
            typeof(LayerCanvas),
            new PropertyMetadata(OnOriginPropertyChanged));
        #endregion

        #region resolution
        /// <summary>
        /// Gets or sets the resolution at which this map is viewed.
        /// </summary>
        public double Resolution
        {
            get { return (double)GetValue(ResolutionProperty); }
            set { SetValue(ResolutionProperty, value); }
        }

        /// <summary>
        /// Called when [resolution property changed].
        /// </summary>
        /// <param name="d">The d.</param>
        /// <param name="e">Event args.</param>
        private static void OnResolutionPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Visibility is checked again even on static canvases, because layer visibility can
            // depend on resolution; only non-static canvases pass the value on and re-arrange.
            LayerCanvas canvas = d as LayerCanvas;
            if (canvas != null)
            {
                canvas.VerifyVisibility();
                if (!canvas.IsStatic)
                {
                    if (canvas.Layer is GroupLayer)
                    {
                        foreach (Layer l in ((GroupLayer)canvas.Layer).ChildLayers)
                        {
                            l.Canvas.Resolution = (double)e.NewValue;
                        }
                    }
                    canvas.InvalidateArrange();
                }
            }
        }

        /// <summary>
        /// Runs only for a visible layer, so a hidden layer's canvas keeps its current visibility
        /// here. Scale is NaN when the layer has no map.
        /// </summary>
        internal void VerifyVisibility()
        {
            if (Layer != null && Layer.Visible)
            {
                double scale = double.NaN;
                if (Layer.Map != null)
                {
                    scale = Layer.Map.Scale;
                }
                bool isVisible = Layer.IsLayerVisible(Resolution, scale);
                if (isVisible)
                    Visibility = Visibility.Visible;
                else
                    Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Resolution dependency property.
        /// </summary>
        public static readonly DependencyProperty ResolutionProperty =
            DependencyProperty.Register(
            "Resolution",
            typeof(double),
            typeof(LayerCanvas),
            new PropertyMetadata(OnResolutionPropertyChanged));

        #endregion
        #region properties

        /// <summary>
        /// Set by MarkOutdated; while true, layer_Progress does not clean up when loading finishes.
        /// </summary>
        private bool delayClean;
        /// <summary>
        /// Last progress value the layer reported to this canvas, read by MarkOutdated to decide
        /// whether loading has already finished.
        /// </summary>
        private int progress;
        internal bool IsStatic { get; set; }

        /// <summary>
        /// True between PrepareAnimation and EndAnimation; it makes ArrangeOverride add the extra
        /// pixel to tiles and turns off device-pixel snapping.
        /// </summary>
        private bool overlap;

        /// <summary>
        /// The overlap flag ensures that the one-pixel growth is applied once and undone once by
        /// EndAnimation; with SnapToLevels off nothing changes here, since ArrangeOverride already
        /// adds the pixel in that case.
        /// </summary>
        internal void PrepareAnimation()
        {
            if (IsStatic)
                return;
            if (Layer is GroupLayer)
            {
                foreach (Layer l in ((GroupLayer)Layer).ChildLayers)
                {
                    l.Canvas.PrepareAnimation();
                }
            }
            else if (!overlap && Layer.Map != null && Layer.Map.SnapToLevels)
            {
                overlap = true;
                if (Layer is TiledLayer)
                    foreach (UIElement child in Children)
                    {
                        (child as FrameworkElement).Width += 1;
                        (child as FrameworkElement).Height += 1;
                        child.SnapsToDevicePixels = false;
                    }
            }
        }
        /// <summary>
        /// Reverses PrepareAnimation: tiles shrink by the pixel they gained and snap to device
        /// pixels again.
        /// </summary>
        internal void EndAnimation()
        {
            if (IsStatic)
                return;
            if (Layer is GroupLayer)
            {
                foreach (Layer l in ((GroupLayer)Layer).ChildLayers)
                {
                    l.Canvas.EndAnimation();
                }
            }
            else if (overlap && Layer.Map.SnapToLevels)
            {
                overlap = false;
                if (Layer is TiledLayer)
                    foreach (UIElement child in Children)
                    {
                        (child as FrameworkElement).Width -= 1;
                        (child as FrameworkElement).Height -= 1;
                        child.SnapsToDevicePixels = true;
                    }
            }
        }

        /// <summary>
        /// Visibility is applied to the layer's current canvas, combining the Visible flag with
        /// resolution and map scale; opacity is copied to this canvas.
        /// </summary>
        void layer_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var layer = sender as Layer;
            if (e.PropertyName == "Visible")
            {
                double currentscale = double.NaN;
                if (layer.Map != null) currentscale = layer.Map.Scale;
                if (layer.IsLayerVisible(layer.Canvas.Resolution, currentscale))
                    layer.Canvas.Visibility = Visibility.Visible;
                else
                    layer.Canvas.Visibility = Visibility.Collapsed;
            }
            else if (e.PropertyName == "Opacity")
            {
                this.Opacity = layer.Opacity;
            }
        }
        /// <summary>
        /// Progress is recorded only when this canvas is still the layer's canvas, but cleanup at
        /// 100 runs on any canvas that is still subscribed, unless delayed.
        /// </summary>
        void layer_Progress(object sender, ProgressEventArgs args)
        {
            if (this == Layer.Canvas)
                progress = args.Progress;
            if (args.Progress == 100 && !delayClean)
                CleanUp();
        }

        /// <summary>
        /// Indicates whether the element is outdated or not.<br />
        /// It can be removed under certain conditions.
        /// </summary>
        internal static readonly DependencyProperty OutdatedProperty =
            DependencyProperty.RegisterAttached(
            "Outdated",
            typeof(bool),
            typeof(LayerCanvas),
            new PropertyMetadata(false));
        #endregion
    }
}
