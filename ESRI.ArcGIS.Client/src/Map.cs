using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// The map control: hosts a collection of layers, draws them for its extent and lets the user
    /// pan it by dragging and zoom it with the mouse wheel.
    /// </summary>
    /// <remarks>
    /// The view is a center, a resolution (map units per pixel) and a rotation. Every layer draws
    /// into its own LayerCanvas; the canvases sit in one LayerCollectionCanvas and place their
    /// content relative to a shared origin (a map point), so a pan only moves that canvas, and a
    /// zoom scales it during the animation before the layers draw at the new resolution.
    /// </remarks>
    [ContentProperty("Layers")]
    public class Map : Control, INotifyPropertyChanged
    {
        /// <summary>Resolution factor of one wheel notch.</summary>
        private const double ZoomFactor = 2.0;
        private const double ZoomDurationMilliseconds = 500;
        /// <summary>
        /// Pixels the view may move away from the layer canvases' origin before the origin is moved
        /// to the view again; LayerCanvas clips large shapes to 4191 pixels around the origin.
        /// </summary>
        private const double MaxOriginDrift = 1000;

        private readonly Grid root;
        private readonly RotateTransform rotateTransform = new RotateTransform();
        private readonly LayerCollectionCanvas layerCollectionCanvas = new LayerCollectionCanvas();
        private readonly ThrottleTimer redrawTimer;
        private readonly EasingFunctionBase zoomEasing = new QuarticEase { EasingMode = EasingMode.EaseOut };

        private MapPoint center;
        private double resolution = double.NaN;
        private MapPoint origin;
        private Envelope currentExtent;
        private Envelope requestedExtent;
        private Envelope lastReportedExtent;
        private SpatialReference spatialReference;
        private bool wrapAroundIsActive;
        private Point? panPosition;
        private bool isAnimating;
        private DateTime animationStart;
        private MapPoint animationCenter;
        private double animationResolution;

        static Map()
        {
            // No theme style exists for the map; its tree is built in the constructor.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Map), new FrameworkPropertyMetadata(typeof(Map)));
            BackgroundProperty.OverrideMetadata(typeof(Map), new FrameworkPropertyMetadata(Brushes.Transparent));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Map"/> class.
        /// </summary>
        public Map()
        {
            ClipToBounds = true;

            var rotator = new Grid { RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = rotateTransform };
            rotator.Children.Add(layerCollectionCanvas);
            Popup = new Popup { Placement = PlacementMode.Relative, AllowsTransparency = true };
            root = new Grid();
            // The background makes the whole map hit-testable, so a drag on an empty area pans.
            root.SetBinding(Panel.BackgroundProperty, new Binding("Background") { Source = this });
            root.Children.Add(rotator);
            root.Children.Add(Popup);
            Popup.PlacementTarget = root;
            AddLogicalChild(root);
            AddVisualChild(root);

            redrawTimer = new ThrottleTimer(250, () => { DrawLayers(true, false); RaiseExtentChanged(); });

            InternalLayers = new LayerCollection { Map = this };
            InternalLayers.CollectionChanged += Layers_CollectionChanged;
            InternalLayers.CollectionClearing += Layers_CollectionClearing;
            Layers = new LayerCollection();
        }

        #region Visual tree

        /// <summary>The map has one visual child, the root grid built in the constructor.</summary>
        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        /// <summary>Returns the root grid.</summary>
        protected override Visual GetVisualChild(int index)
        {
            if (index != 0)
                throw new ArgumentOutOfRangeException("index");
            return root;
        }

        /// <summary>Enumerates the root grid as the map's only logical child.</summary>
        protected override IEnumerator LogicalChildren
        {
            get { return new object[] { root }.GetEnumerator(); }
        }

        /// <summary>Measures the root; the map takes all the space it is given.</summary>
        protected override Size MeasureOverride(Size constraint)
        {
            root.Measure(constraint);
            return new Size(double.IsInfinity(constraint.Width) ? root.DesiredSize.Width : constraint.Width,
                double.IsInfinity(constraint.Height) ? root.DesiredSize.Height : constraint.Height);
        }

        /// <summary>Arranges the root over the whole map.</summary>
        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            root.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        #endregion

        #region Attached and tool properties

        /// <summary>
        /// The map a layer belongs to, set on each layer the map (or a group layer) hosts. Its change
        /// tells the layer through <see cref="Layer.RaiseMapChanged"/>.
        /// </summary>
        internal static readonly DependencyProperty MapProperty =
            DependencyProperty.RegisterAttached("Map", typeof(Map), typeof(Map), new PropertyMetadata(null, OnMapPropertyChanged));

        private static void OnMapPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var layer = d as Layer;
            if (layer != null)
                layer.RaiseMapChanged(e.OldValue as Map, e.NewValue as Map);
        }

        /// <summary>
        /// The extent a layer was last drawn for; a layer is not drawn again for the same extent
        /// until it asks to be (LayerChanged).
        /// </summary>
        internal static readonly DependencyProperty LastLayerExtentProperty =
            DependencyProperty.RegisterAttached("LastLayerExtent", typeof(Envelope), typeof(Map), null);

        /// <summary>
        /// The tool (Draw, DrawSelection) that handles the mouse on this map; while it is enabled the
        /// map does not pan.
        /// </summary>
        internal static readonly DependencyProperty MapToolProperty =
            DependencyProperty.Register("MapTool", typeof(IMapTool), typeof(Map), null);

        #endregion

        #region Layers

        /// <summary>
        /// Identifies the <see cref="Layers"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty LayersProperty =
            DependencyProperty.Register("Layers", typeof(LayerCollection), typeof(Map), new PropertyMetadata(null, OnLayersPropertyChanged));

        /// <summary>
        /// Gets or sets the layers of the map, drawn in order (the first at the bottom).
        /// </summary>
        public LayerCollection Layers
        {
            get { return (LayerCollection)GetValue(LayersProperty); }
            set { SetValue(LayersProperty, value); }
        }

        /// <summary>
        /// Layers the map's tools add (drawing, selection, vertices, snapping); drawn above
        /// <see cref="Layers"/> and not part of it.
        /// </summary>
        internal LayerCollection InternalLayers { get; private set; }

        private static void OnLayersPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var map = (Map)d;
            var oldLayers = e.OldValue as LayerCollection;
            if (oldLayers != null)
            {
                oldLayers.CollectionChanged -= map.Layers_CollectionChanged;
                oldLayers.CollectionClearing -= map.Layers_CollectionClearing;
                oldLayers.LayersInitialized -= map.Layers_LayersInitialized;
                oldLayers.Progress -= map.Layers_Progress;
                foreach (Layer layer in oldLayers)
                    map.TearDownLayer(layer);
                oldLayers.Map = null;
            }
            var newLayers = e.NewValue as LayerCollection;
            if (newLayers != null)
            {
                newLayers.Map = map;
                newLayers.CollectionChanged += map.Layers_CollectionChanged;
                newLayers.CollectionClearing += map.Layers_CollectionClearing;
                newLayers.LayersInitialized += map.Layers_LayersInitialized;
                newLayers.Progress += map.Layers_Progress;
                foreach (Layer layer in newLayers)
                    map.SetUpLayer(layer);
            }
            map.ArrangeLayerCanvases();
            if (newLayers != null)
            {
                foreach (Layer layer in newLayers)
                    map.InitializeLayer(layer);
                if (!newLayers.HasPendingLayers)
                    map.InitializeView();
            }
        }

        private void Layers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action != NotifyCollectionChangedAction.Move)
            {
                if (e.OldItems != null)
                {
                    foreach (Layer layer in e.OldItems)
                        TearDownLayer(layer);
                }
                if (e.NewItems != null)
                {
                    foreach (Layer layer in e.NewItems)
                        SetUpLayer(layer);
                }
            }
            ArrangeLayerCanvases();
            if (e.Action != NotifyCollectionChangedAction.Move && e.NewItems != null)
            {
                foreach (Layer layer in e.NewItems)
                    InitializeLayer(layer);
                // Layers that come already initialized raise no LayersInitialized.
                if (sender == Layers && !Layers.HasPendingLayers)
                    InitializeView();
            }
        }

        /// <summary>
        /// Clear sends a Reset with no old items, so the layers are let go while the collection
        /// still holds them.
        /// </summary>
        private void Layers_CollectionClearing(object sender, EventArgs e)
        {
            foreach (Layer layer in (LayerCollection)sender)
                TearDownLayer(layer);
        }

        private void Layers_LayersInitialized(object sender, EventArgs args)
        {
            if (IsViewReady)
                DrawLayers(true, false);
            else
                InitializeView();
        }

        private void Layers_Progress(object sender, ProgressEventArgs e)
        {
            var handler = Progress;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Occurs when the drawing progress of the layers changes, in percent of their weighted
        /// total.
        /// </summary>
        public event EventHandler<ProgressEventArgs> Progress;

        private void SetUpLayer(Layer layer)
        {
            if (layer == null)
                return;
            Map layerMap = layer.GetValue(MapProperty) as Map;
            if (layerMap != null && layerMap != this)
                throw new ArgumentException(Properties.Resources.Map_LayerMultiMapAssociativity);
            layer.SetValue(MapProperty, this);
            layer.ClearValue(LastLayerExtentProperty);
            if (layer is ITimeAwareLayer && Layers != null && Layers.Contains(layer))
                (layer as ITimeAwareLayer).TimeInterval = TimeExtent;
            layer.LayerChanged += Layer_LayerChanged;
            layer.Initialized += Layer_Initialized;
        }

        /// <summary>
        /// Gives a new layer the current view and initializes it, or draws it if it already is.
        /// </summary>
        private void InitializeLayer(Layer layer)
        {
            if (layer == null)
                return;
            if (origin != null)
            {
                layer.Canvas.OriginX = origin.X;
                layer.Canvas.OriginY = origin.Y;
                layer.Canvas.Resolution = resolution;
            }
            if (!layer.IsInitialized)
                layer.Initialize();
            else
                DrawLayer(layer, true, false);
        }

        private void TearDownLayer(Layer layer)
        {
            if (layer == null)
                return;
            layer.LayerChanged -= Layer_LayerChanged;
            layer.Initialized -= Layer_Initialized;
            layer.ClearValue(LastLayerExtentProperty);
            if (Popup.Child != null && IsMapTipInLayer(layer, Popup.Child))
                CloseMapTip();
            layer.ClearValue(MapProperty);
            layerCollectionCanvas.Children.Remove(layer.Canvas);
        }

        /// <summary>
        /// Puts the layer canvases in the order of <see cref="Layers"/>, then
        /// <see cref="InternalLayers"/>, and removes those of layers that left.
        /// </summary>
        private void ArrangeLayerCanvases()
        {
            var children = layerCollectionCanvas.Children;
            int index = 0;
            IEnumerable<Layer> layers = Layers ?? Enumerable.Empty<Layer>();
            foreach (Layer layer in layers.Concat(InternalLayers))
            {
                if (layer == null)
                    continue;
                int current = children.IndexOf(layer.Canvas);
                if (current != index)
                {
                    if (current >= 0)
                        children.RemoveAt(current);
                    children.Insert(index, layer.Canvas);
                }
                index++;
            }
            while (children.Count > index)
                children.RemoveAt(index);
        }

        private void Layer_Initialized(object sender, EventArgs e)
        {
            if (IsViewReady)
                DrawLayer(sender as Layer, true, false);
        }

        /// <summary>
        /// A layer asks to be drawn again (refresh, shown again, new graphics).
        /// </summary>
        private void Layer_LayerChanged(object sender, EventArgs args)
        {
            var layer = sender as Layer;
            layer.ClearValue(LastLayerExtentProperty);
            if (IsViewReady)
                DrawLayer(layer, true, false);
            else if (Layers != null && Layers.Contains(layer))
                InitializeView();
        }

        #endregion

        #region View state

        /// <summary>
        /// Gets the spatial reference of the map: that of the extent it was given, else that of its
        /// first layer that has one.
        /// </summary>
        public SpatialReference SpatialReference
        {
            get { return spatialReference; }
        }

        /// <summary>
        /// Gets or sets the extent the map shows. Setting it zooms to that envelope; before the map
        /// has a size or its layers are ready, the envelope is kept and shown first.
        /// </summary>
        public Envelope Extent
        {
            get { return IsViewReady ? currentExtent : requestedExtent; }
            set
            {
                if (value == null)
                    return;
                if (!IsViewReady)
                {
                    requestedExtent = value;
                    InitializeView();
                    return;
                }
                ZoomToExtent(value);
            }
        }

        /// <summary>
        /// Gets the resolution of the map, in map units per pixel (NaN before the map shows
        /// anything).
        /// </summary>
        public double Resolution
        {
            get { return resolution; }
        }

        /// <summary>
        /// Gets the scale of the map (1:Scale) at 96 pixels per inch; degrees count as their length
        /// at the equator.
        /// </summary>
        public double Scale
        {
            get
            {
                if (double.IsNaN(resolution))
                    return double.NaN;
                bool geographic = spatialReference != null &&
                    ((spatialReference.WKID >= 4000 && spatialReference.WKID < 5000) ||
                     (spatialReference.WKT != null && spatialReference.WKT.StartsWith("GEOGCS", StringComparison.OrdinalIgnoreCase)));
                double metersPerUnit = geographic ? 6378137 * Math.PI / 180 : 1;
                return resolution * metersPerUnit * 96 / 0.0254;
            }
        }

        /// <summary>
        /// Identifies the <see cref="Rotation"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty RotationProperty =
            DependencyProperty.Register("Rotation", typeof(double), typeof(Map), new PropertyMetadata(0.0, OnRotationPropertyChanged));

        /// <summary>
        /// Gets or sets the rotation of the map in degrees, clockwise on screen.
        /// </summary>
        public double Rotation
        {
            get { return (double)GetValue(RotationProperty); }
            set { SetValue(RotationProperty, value); }
        }

        private static void OnRotationPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var map = (Map)d;
            map.rotateTransform.Angle = (double)e.NewValue;
            if (map.IsViewReady)
            {
                map.FinishAnimation();
                // The layers draw the envelope of the turned view, which changes with the angle.
                map.SetView(map.center, map.resolution);
            }
        }

        /// <summary>
        /// Identifies the <see cref="WrapAround"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty WrapAroundProperty =
            DependencyProperty.Register("WrapAround", typeof(bool), typeof(Map), new PropertyMetadata(false, OnWrapAroundPropertyChanged));

        /// <summary>
        /// Gets or sets whether the map repeats the world across the dateline, so it can be panned
        /// without end (for spatial references that have a dateline: WGS84 and Web Mercator).
        /// </summary>
        public bool WrapAround
        {
            get { return (bool)GetValue(WrapAroundProperty); }
            set { SetValue(WrapAroundProperty, value); }
        }

        private static void OnWrapAroundPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Map)d).UpdateWrapAroundIsActive();
        }

        /// <summary>
        /// Whether the world is repeated: WrapAround is set and the spatial reference has a
        /// dateline.
        /// </summary>
        internal bool WrapAroundIsActive
        {
            get { return wrapAroundIsActive; }
        }

        /// <summary>
        /// The X of the dateline while wrap-around is active; NaN otherwise.
        /// </summary>
        internal double Dateline
        {
            get { return wrapAroundIsActive ? spatialReference.Dateline : double.NaN; }
        }

        private void UpdateWrapAroundIsActive()
        {
            bool active = WrapAround && spatialReference != null && !double.IsNaN(spatialReference.Dateline);
            if (active == wrapAroundIsActive)
                return;
            wrapAroundIsActive = active;
            OnPropertyChanged("WrapAroundIsActive");
            if (IsViewReady)
            {
                foreach (Layer layer in AllLayers)
                {
                    layer.ClearValue(LastLayerExtentProperty);
                    layer.Canvas.InvalidateArrange();
                }
                DrawLayers(true, false);
            }
        }

        /// <summary>
        /// Identifies the <see cref="SnapToLevels"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty SnapToLevelsProperty =
            DependencyProperty.Register("SnapToLevels", typeof(bool), typeof(Map), new PropertyMetadata(false));

        /// <summary>
        /// Gets or sets whether zooming stops only at the resolutions of the tiled layers' levels.
        /// </summary>
        public bool SnapToLevels
        {
            get { return (bool)GetValue(SnapToLevelsProperty); }
            set { SetValue(SnapToLevelsProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="TimeExtent"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty TimeExtentProperty =
            DependencyProperty.Register("TimeExtent", typeof(TimeExtent), typeof(Map), new PropertyMetadata(null, OnTimeExtentPropertyChanged));

        /// <summary>
        /// Gets or sets the time the map shows; time-aware layers filter by it, and layers with a
        /// VisibleTimeExtent show only while it intersects.
        /// </summary>
        public TimeExtent TimeExtent
        {
            get { return (TimeExtent)GetValue(TimeExtentProperty); }
            set { SetValue(TimeExtentProperty, value); }
        }

        private static void OnTimeExtentPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var map = (Map)d;
            if (map.Layers != null)
            {
                foreach (Layer layer in map.Layers)
                {
                    if (layer is ITimeAwareLayer)
                        (layer as ITimeAwareLayer).TimeInterval = e.NewValue as TimeExtent;
                }
            }
            map.OnPropertyChanged("TimeExtent");
        }

        private bool IsViewReady
        {
            get { return center != null && !double.IsNaN(resolution) && ActualWidth > 0 && ActualHeight > 0; }
        }

        private IEnumerable<Layer> AllLayers
        {
            get
            {
                IEnumerable<Layer> layers = Layers ?? Enumerable.Empty<Layer>();
                return layers.Concat(InternalLayers).Where(l => l != null).ToList();
            }
        }

        /// <summary>
        /// Sets up the view once the layers are ready and the map has a size: the spatial reference
        /// of the given extent or of the first layer that has one, then that extent or the layers'
        /// full extent. An extent given while the map had no size is shown once it has one.
        /// </summary>
        private void InitializeView()
        {
            if ((center != null && requestedExtent == null) || Layers == null)
                return;
            if (requestedExtent == null && Layers.LeafCount == 0)
                return;
            if (spatialReference == null)
            {
                SpatialReference sref = requestedExtent != null ? requestedExtent.SpatialReference : null;
                if (sref == null)
                    sref = Layers.EnumerateChildLayers().Where(l => l.IsInitialized && l.SpatialReference != null)
                        .Select(l => l.SpatialReference).FirstOrDefault();
                if (sref == null)
                {
                    Envelope fullExtent = Layers.GetFullExtent();
                    sref = fullExtent != null ? fullExtent.SpatialReference : null;
                }
                if (sref != null)
                {
                    spatialReference = sref;
                    OnPropertyChanged("SpatialReference");
                    UpdateWrapAroundIsActive();
                }
            }
            Envelope extent = requestedExtent ?? Layers.GetFullExtent();
            if (extent == null || ActualWidth <= 0 || ActualHeight <= 0)
                return;
            ZoomToExtent(extent);
            if (IsViewReady)
                requestedExtent = null;
        }

        private void ZoomToExtent(Envelope extent)
        {
            FinishAnimation();
            MapPoint extentCenter = extent.GetCenter();
            // The envelope turned into the screen's frame has to fit the map.
            double angle = Rotation * Math.PI / 180;
            double cos = Math.Abs(Math.Cos(angle)), sin = Math.Abs(Math.Sin(angle));
            double width = extent.Width * cos + extent.Height * sin;
            double height = extent.Width * sin + extent.Height * cos;
            double newResolution = Math.Max(width / ActualWidth, height / ActualHeight);
            if (double.IsNaN(newResolution) || newResolution <= 0 || double.IsInfinity(newResolution))
                newResolution = resolution; // a point keeps the current resolution
            if (double.IsNaN(newResolution) || double.IsNaN(extentCenter.X) || double.IsNaN(extentCenter.Y))
                return;
            SetView(new MapPoint(extentCenter.X, extentCenter.Y, spatialReference), SnapResolution(newResolution, 0));
        }

        /// <summary>
        /// Moves to a new center and resolution: the layer canvases get the new origin, and every
        /// layer is drawn for the new extent.
        /// </summary>
        private void SetView(MapPoint newCenter, double newResolution)
        {
            bool zoomed = newResolution != resolution;
            center = newCenter;
            resolution = newResolution;
            UpdateExtent();
            ResetOrigin();
            if (zoomed)
            {
                foreach (Layer layer in AllLayers)
                {
                    // What was drawn for the old resolution goes once the layer has drawn the new.
                    if (!layer.ContinuousZoom)
                        layer.Canvas.MarkOutdated(false);
                    layer.Canvas.ResetGeometryTransforms();
                }
            }
            DrawLayers(true, false);
            RaiseExtentChanged();
        }

        /// <summary>
        /// The extent the layers draw: the envelope of the (turned) view around the center.
        /// </summary>
        private void UpdateExtent()
        {
            double angle = Rotation * Math.PI / 180;
            double cos = Math.Abs(Math.Cos(angle)), sin = Math.Abs(Math.Sin(angle));
            double halfWidth = (ActualWidth * cos + ActualHeight * sin) / 2 * resolution;
            double halfHeight = (ActualWidth * sin + ActualHeight * cos) / 2 * resolution;
            currentExtent = new Envelope(center.X - halfWidth, center.Y - halfHeight, center.X + halfWidth, center.Y + halfHeight)
            {
                SpatialReference = spatialReference
            };
        }

        /// <summary>
        /// Moves the shared origin of the layer canvases to the center of the view.
        /// </summary>
        private void ResetOrigin()
        {
            origin = new MapPoint(center.X, center.Y, spatialReference);
            foreach (Layer layer in AllLayers)
            {
                layer.Canvas.OriginX = origin.X;
                layer.Canvas.OriginY = origin.Y;
                layer.Canvas.Resolution = resolution;
            }
            UpdateTranslation();
        }

        /// <summary>
        /// Places the layer canvases so that the origin shows where it lies in the current view.
        /// </summary>
        private void UpdateTranslation()
        {
            layerCollectionCanvas.OffsetX = ActualWidth / 2 + (origin.X - center.X) / resolution;
            layerCollectionCanvas.OffsetY = ActualHeight / 2 + (center.Y - origin.Y) / resolution;
            layerCollectionCanvas.ScaleX = layerCollectionCanvas.ScaleY = 1;
            layerCollectionCanvas.ScaleTransform.ScaleX = layerCollectionCanvas.ScaleTransform.ScaleY = 1;
            layerCollectionCanvas.TranslateTransform.X = layerCollectionCanvas.OffsetX;
            layerCollectionCanvas.TranslateTransform.Y = layerCollectionCanvas.OffsetY;
        }

        /// <summary>
        /// Draws the layers for the current extent. During a pan (isContinuous) only the layers
        /// that draw while panning are drawn.
        /// </summary>
        private void DrawLayers(bool useTransitions, bool isContinuous)
        {
            if (!IsViewReady)
                return;
            foreach (Layer layer in AllLayers)
                DrawLayer(layer, useTransitions, isContinuous);
        }

        private void DrawLayer(Layer layer, bool useTransitions, bool isContinuous)
        {
            if (layer == null || !layer.IsInitialized || layer.InitializationFailure != null)
                return;
            if (isContinuous && !layer.ContinuousPan)
                return;
            if (!layer.IsLayerVisible(resolution, Scale))
                return;
            Envelope lastExtent = layer.GetValue(LastLayerExtentProperty) as Envelope;
            if (lastExtent != null && currentExtent.Equals(lastExtent))
                return;
            layer.Draw(currentExtent, resolution, origin, useTransitions, isContinuous);
            // A group drawn while panning is drawn again on the next pass: its children may have
            // skipped this one.
            if (isContinuous && layer is GroupLayer)
                layer.ClearValue(LastLayerExtentProperty);
            else
                layer.SetValue(LastLayerExtentProperty, currentExtent);
        }

        /// <summary>
        /// Occurs when the map's extent has changed: after a pan or a zoom ends, and after the
        /// map has been resized.
        /// </summary>
        public event EventHandler<ExtentEventArgs> ExtentChanged;

        private void RaiseExtentChanged()
        {
            Envelope newExtent = Extent;
            if (newExtent == null || newExtent.Equals(lastReportedExtent))
                return;
            Envelope oldExtent = lastReportedExtent;
            lastReportedExtent = newExtent;
            var handler = ExtentChanged;
            if (handler != null)
                handler(this, new ExtentEventArgs(oldExtent, newExtent));
        }

        /// <summary>
        /// Keeps the center and resolution when the map is resized; the layers draw the larger or
        /// smaller extent once the resizing pauses.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            if (center == null || requestedExtent != null)
            {
                InitializeView();
                return;
            }
            if (!IsViewReady)
                return;
            FinishAnimation();
            UpdateExtent();
            UpdateTranslation();
            DrawLayers(false, true);
            redrawTimer.Invoke();
        }

        #endregion

        #region Screen and map coordinates

        /// <summary>
        /// Converts a point on the map control (pixels from its top-left corner) to a map point;
        /// null while the map shows nothing.
        /// </summary>
        public MapPoint ScreenToMap(Point screenPoint)
        {
            if (!IsViewReady)
                return null;
            Vector v = Turn(screenPoint - new Point(ActualWidth / 2, ActualHeight / 2), -Rotation);
            return new MapPoint(center.X + v.X * resolution, center.Y - v.Y * resolution, spatialReference);
        }

        /// <summary>
        /// Converts a map point to a point on the map control (pixels from its top-left corner).
        /// </summary>
        public Point MapToScreen(MapPoint mapPoint)
        {
            if (!IsViewReady || mapPoint == null)
                return new Point(double.NaN, double.NaN);
            Vector v = Turn(new Vector((mapPoint.X - center.X) / resolution, (center.Y - mapPoint.Y) / resolution), Rotation);
            return new Point(ActualWidth / 2 + v.X, ActualHeight / 2 + v.Y);
        }

        /// <summary>
        /// Turns a screen vector clockwise by the angle in degrees (screen Y points down).
        /// </summary>
        private static Vector Turn(Vector v, double degrees)
        {
            double angle = degrees * Math.PI / 180;
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            return new Vector(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos);
        }

        #endregion

        #region Navigation

        /// <summary>
        /// Starts a pan unless an enabled map tool owns the mouse (tools mark the presses they use
        /// as handled, which keeps them from reaching here).
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (e.Handled || !IsViewReady)
                return;
            var tool = GetValue(MapToolProperty) as IMapTool;
            if (tool != null && tool.IsEnabled)
                return;
            Focus();
            FinishAnimation();
            panPosition = e.GetPosition(this);
            CaptureMouse();
        }

        /// <summary>
        /// Moves the view with the mouse while panning; the layers that draw while panning draw
        /// the newly shown area at once.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (panPosition == null)
                return;
            Point position = e.GetPosition(this);
            Vector delta = Turn(position - panPosition.Value, -Rotation);
            panPosition = position;
            if (delta.X == 0 && delta.Y == 0)
                return;
            FinishAnimation(); // a wheel zoom during the drag
            center = new MapPoint(center.X - delta.X * resolution, center.Y + delta.Y * resolution, spatialReference);
            UpdateExtent();
            if (Math.Abs(origin.X - center.X) / resolution > MaxOriginDrift || Math.Abs(origin.Y - center.Y) / resolution > MaxOriginDrift)
                ResetOrigin();
            else
                UpdateTranslation();
            DrawLayers(false, true);
        }

        /// <summary>Ends a pan.</summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            EndPan();
        }

        /// <summary>Ends a pan when the mouse capture is lost.</summary>
        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            EndPan();
        }

        private void EndPan()
        {
            if (panPosition == null)
                return;
            panPosition = null;
            ReleaseMouseCapture();
            DrawLayers(true, false);
            RaiseExtentChanged();
        }

        /// <summary>
        /// Zooms in (wheel forward) or out by a factor of two per notch, keeping the map point
        /// under the mouse in place.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (e.Handled || !IsViewReady || e.Delta == 0)
                return;
            e.Handled = true;
            FinishAnimation();
            double target = SnapResolution(resolution * Math.Pow(ZoomFactor, -e.Delta / 120.0), e.Delta > 0 ? -1 : 1);
            if (double.IsNaN(target) || target <= 0 || target == resolution)
                return;
            MapPoint anchor = ScreenToMap(e.GetPosition(this));
            double factor = target / resolution;
            var newCenter = new MapPoint(anchor.X + (center.X - anchor.X) * factor, anchor.Y + (center.Y - anchor.Y) * factor, spatialReference);
            StartZoomAnimation(anchor, newCenter, target);
        }

        /// <summary>
        /// With SnapToLevels, gives the level resolution to zoom to: when zooming in
        /// (direction &lt; 0) the nearest level finer than the current one, when zooming out the
        /// nearest coarser one, and for an extent (0) the nearest level that still shows all of it.
        /// </summary>
        private double SnapResolution(double target, int direction)
        {
            if (!SnapToLevels || Layers == null || Layers.GetLevelCount() < 1)
                return target;
            if (direction < 0)
                return Layers.GetNearestLevelResolution(target, resolution * 0.999);
            int level = Layers.GetLevelByNearestPixelSize(target);
            double snapped = Layers.GetLevelResolution(level);
            bool tooFine = direction > 0 ? snapped <= resolution * 1.001 : snapped * 1.001 < target;
            if (tooFine && level > 0)
                snapped = Layers.GetLevelResolution(level - 1);
            return snapped;
        }

        /// <summary>
        /// Scales the drawn layers towards the new view about the anchor, with an easing, and then
        /// moves to that view.
        /// </summary>
        private void StartZoomAnimation(MapPoint anchor, MapPoint newCenter, double newResolution)
        {
            var canvas = layerCollectionCanvas;
            // The anchor in the canvas's own pixels stays where it is on screen while scaling.
            double anchorX = (anchor.X - origin.X) / resolution;
            double anchorY = (origin.Y - anchor.Y) / resolution;
            canvas.TargetScale = resolution / newResolution;
            canvas.TargetX = canvas.OffsetX + anchorX * (1 - canvas.TargetScale);
            canvas.TargetY = canvas.OffsetY + anchorY * (1 - canvas.TargetScale);
            foreach (Layer layer in AllLayers)
                layer.Canvas.PrepareAnimation();
            animationCenter = newCenter;
            animationResolution = newResolution;
            animationStart = DateTime.Now;
            isAnimating = true;
            CompositionTarget.Rendering += OnAnimationFrame;
        }

        private void OnAnimationFrame(object sender, EventArgs e)
        {
            var canvas = layerCollectionCanvas;
            double t = Math.Min(1.0, (DateTime.Now - animationStart).TotalMilliseconds / ZoomDurationMilliseconds);
            double f = zoomEasing.Ease(t);
            canvas.ScaleX = canvas.ScaleY = 1 + (canvas.TargetScale - 1) * f;
            canvas.ScaleTransform.ScaleX = canvas.ScaleTransform.ScaleY = canvas.ScaleX;
            canvas.TranslateTransform.X = canvas.OffsetX + (canvas.TargetX - canvas.OffsetX) * f;
            canvas.TranslateTransform.Y = canvas.OffsetY + (canvas.TargetY - canvas.OffsetY) * f;
            if (t >= 1)
                FinishAnimation();
        }

        /// <summary>
        /// Ends a running zoom animation at once and moves to its view.
        /// </summary>
        private void FinishAnimation()
        {
            if (!isAnimating)
                return;
            isAnimating = false;
            CompositionTarget.Rendering -= OnAnimationFrame;
            foreach (Layer layer in AllLayers)
                layer.Canvas.EndAnimation();
            SetView(animationCenter, animationResolution);
        }

        #endregion

        #region Map tips

        /// <summary>
        /// Gets the popup that shows the map tips of the graphics layers.
        /// </summary>
        public Popup Popup { get; private set; }

        internal void ShowMapTip()
        {
            Popup.IsOpen = true;
        }

        /// <summary>
        /// Closes the map tip and lets go of its element, which can then be shown again.
        /// </summary>
        internal void CloseMapTip()
        {
            Popup.IsOpen = false;
            Popup.Child = null;
        }

        /// <summary>
        /// Whether the element is the map tip of the layer (its own or one of its graphics'), or of
        /// a layer inside it when it is a group.
        /// </summary>
        internal bool IsMapTipInLayer(Layer layer, UIElement element)
        {
            if (layer == null || element == null)
                return false;
            var group = layer as GroupLayerBase;
            if (group != null)
                return group.Any(child => IsMapTipInLayer(child, element));
            var graphicsLayer = layer as GraphicsLayer;
            if (graphicsLayer == null)
                return false;
            if (graphicsLayer.MapTip == element)
                return true;
            return graphicsLayer.Graphics != null && graphicsLayer.Graphics.Any(g => g != null && g.MapTip == element);
        }

        #endregion

        /// <summary>
        /// Occurs when SpatialReference, TimeExtent or WrapAroundIsActive changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
