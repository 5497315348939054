using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ESRI.ArcGIS.Client.Geometry;
using System.Collections.Generic;
using System.Windows.Threading;

namespace ESRI.ArcGIS.Client.Symbols
{
    using Geometry = ESRI.ArcGIS.Client.Geometry.Geometry;
    using Polyline = ESRI.ArcGIS.Client.Geometry.Polyline;
    using Polygon = ESRI.ArcGIS.Client.Geometry.Polygon;
    using PointCollection = ESRI.ArcGIS.Client.Geometry.PointCollection;

    /// <summary>
    /// Control that draws one graphic's geometry in layer screen space. It keeps the graphic
    /// through a weak reference, so the element never keeps a removed graphic alive.
    /// </summary>
    internal class GraphicElement : Control
    {
        private const double hoverWait = 500;  

        /// <summary>
        /// Identifies the geometry data of the element. This property is set during element creation and when the symbology
        /// of a <see cref="Graphic"/> changes.
        /// </summary>
        public static readonly DependencyProperty PathGeometryProperty =
            DependencyProperty.Register("PathGeometry", typeof(PathGeometry), typeof(GraphicElement), new PropertyMetadata(OnPathGeometryPropertyChanged));

        /// <summary>
        /// A Path template part takes the new geometry as its Data, and any other element type is
        /// clipped to it instead. A null value is ignored, so the old geometry stays in place.
        /// </summary>
        private static void OnPathGeometryPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var gElement = d as GraphicElement;
            if (gElement != null)
            {
                var child = gElement.GetPathChild();
                if (child is Path && e.NewValue != null)
                    (child as Path).Data = e.NewValue as System.Windows.Media.Geometry;
                else if (child != null &&  e.NewValue != null)
                    child.Clip = e.NewValue as System.Windows.Media.Geometry;
            }
        }

        /// <summary>
        /// The geometry used for element measurements, element path, hit testing, etc.
        /// </summary>
        public Geometry Geometry
        {
            get;
            internal set;
        }

        /// <summary>
        /// If the geometry is clipped, for example when a map layer has a defined extent, <see cref="GraphicElement.ClippedGeometry"/> will reference the clipped geometry.
        /// </summary>
        public Geometry ClippedGeometry
        {
            get;
            private set;
        }

        /// <summary>
        /// The box the geometry is clipped to, <see cref="GraphicElement.ClippedGeometry"/>. <see cref="GraphicElement.ClippedGeometry"/> could be equal to the Geometry if it fits completely inside the ClipBox.
        /// </summary>
        public Envelope ClipBox
        {
            get;
            private set;
        }

        /// <summary>
        /// Storing the clip marks the path dirty, so the next measure rebuilds from ClippedGeometry
        /// instead of Geometry.
        /// </summary>
        internal void SetClip(Geometry clippedGeometry, Envelope clipbox)
        {
            ClippedGeometry = clippedGeometry;
            ClipBox = clipbox;
            InvalidatePath(Resolution, Origin);
        }

        internal void ClearClip()
        {
            ClipBox = null;
            // The path is invalidated only when a clipped geometry existed. Clearing an element
            // with no clip leaves its path untouched.
            if (ClippedGeometry != null)
            {
                ClippedGeometry = null;
                InvalidatePath(Resolution, Origin);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GraphicElement"/> class.
        /// </summary>
        /// <param name="g">The graphic to render.</param>
        /// <param name="displayGeometry">The display geometry of the graphic.</param>
        /// <param name="renderer">A renderer that can be used to set the element symbol. If null, <see cref="Graphic.Symbol"/> is used.</param>
        public GraphicElement(Graphic g, Geometry displayGeometry, IRenderer renderer)
            : this(g, displayGeometry, renderer, false)
        {
        }

        /// <summary>
        /// The graphic for the element
        /// </summary>
        internal Graphic Graphic
        {
            // Returns null once the graphic has been collected. Every caller must handle null.
            get { return graphic.IsAlive ? graphic.Target as Graphic : null; }
        }
        private WeakReference graphic;

        /// <summary>
        /// Token becomes false when the path is dirty
        /// </summary>
        private bool pathIsInvalid = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="GraphicElement"/> class.
        /// </summary>
        /// <param name="g">The graphic to render.</param>
        /// <param name="displayGeometry">The display geometry of the graphic.</param>
        /// <param name="renderer">A renderer that can be used to set the element symbol. If null, <see cref="Graphic.Symbol"/> is used.</param>
        /// <param name="ignoreMouseEvents">If true, many of the mouse events are ignored. Defaults to false.</param>
        public GraphicElement(Graphic g, Geometry displayGeometry, IRenderer renderer, bool ignoreMouseEvents)
        {
            if (g == null)
                throw new System.ArgumentNullException("Graphic", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);

            graphic = new WeakReference(g);
            // Clustered graphics skip the renderer and keep their own Symbol. A renderer symbol is
            // also written back onto the graphic.
            if (renderer != null && g.GetValue(Clusterer.ClusterProperty) == null)
            {
                this.Symbol = renderer.GetSymbol(g);
                g.SetBoundedSymbol(this.Symbol, true);
            }
            else
                this.Symbol = g.Symbol;

            if (this.Symbol != null)
                base.Template = Symbol.ControlTemplate;

            IgnoreMouseEvents = ignoreMouseEvents;
            this.Geometry = displayGeometry;

            // If true, the element will take focus when the user presses the TAB key.
            // Graphic Elements don't take focus.
            IsTabStop = false;
        }

        /// <summary>
        /// Invalidates the path and cause it to be regenerated
        /// </summary>
        /// <param name="resolution">The resolution of the map when the path becomes dirty</param>
        /// <param name="origin">The origin of the map when the path becomes dirty</param>
        public void InvalidatePath(double resolution, MapPoint origin)
        {
            // Resolution and origin are stored before layout is invalidated, because
            // MeasureOverride and SetPath read them.
            pathIsInvalid = true;
            Resolution = resolution;
            Origin = origin;
            base.InvalidateMeasure();
            base.InvalidateArrange();
        }

        /// <summary>
        /// Gets the dateline for this element.
        /// </summary>
        /// <value>The dateline.</value>
        private double Dateline
        {
            get
            {
                // NaN means no layer or no LayerCanvas parent, and this turns off the wraparound
                // width below.
                if (Parent is LayerCanvas)
                {
                    var lc = Parent as LayerCanvas;
                    if (lc.Layer != null)
                        return lc.Layer.Dateline;
                }
                return Double.NaN;
            }
        }

        /// <summary>
        /// When overridden in a derived class, measures the size in layout required for child elements and determines a size for the <see cref="T:System.Windows.FrameworkElement"/>-derived class.
        /// </summary>
        /// <param name="availableSize">The available size that parent elements can offer the child elements.</param>
        /// <returns>The size that represents the union of the width and height of all child elements within the layout slot.</returns>
        protected override Size MeasureOverride(Size availableSize)
        {
            // Templates with Paths should use the full extent for measure, not the clipped geometry
            if (Geometry != null && !(Geometry is MapPoint))
            {
                // Until a positive resolution has been set by InvalidatePath, the element measures
                // as zero, so a division by zero never happens.
                if (Resolution > 0)
                {
                    SetPath();
                    var e = Geometry.Extent;
                    if (e != null)
                    {
                        // Check if we need to add some width due to wraparound
                        double width = e.Width;
                        if (!double.IsNaN(Dateline))
                        {
                            // Each extra wrapped frame adds a full world width, which is 2 ×
                            // Dateline. For example, with Dateline 180 and frames −1..1 the width
                            // grows by 720 map units.
                            int left = (int)GetValue(LayerCanvas.CurrentLeftFrameProperty);
                            int right = (int)GetValue(LayerCanvas.CurrentRightFrameProperty);

                            if (left < right)
                                width = width + Dateline * 2 * (right - left);
                        }
                        return new Size(width / Resolution, e.Height / Resolution);
                    }
                }
                return new Size(0, 0);
            }
            return base.MeasureOverride(availableSize);
        }

        /// <summary>
        /// Sets the path of the element
        /// </summary>
        internal void SetPath()
        {
            // The path is built at most once per invalidation. Later measures reuse the existing
            // PathGeometry.
            if (!pathIsInvalid) return;
          
            var pathChild = GetPathChild();
            if (pathChild != null)
            {
                // The clipped geometry takes precedence. Geometry types other than Polyline,
                // Polygon and Envelope leave PathGeometry unchanged but still clear the dirty
                // flag.
                var geom = ClippedGeometry ?? Geometry;


                if (geom is Polyline)
                    PathGeometry = setPolylinePaths(geom as Polyline);
                else if (geom is Polygon)
                    PathGeometry = setPolygonRings(geom as Polygon);
                else if (geom is Envelope)
                    PathGeometry = setPolygonRings((geom as Envelope).AsPolygon());
            }
            pathIsInvalid = false;
        }

        /// <summary>
        /// Sets the geometry of the element as polylines
        /// </summary>
        /// <param name="polyline">The polyline geometry of the element</param>
        /// <returns>The pathgeometry that resulted from the conversion</returns>
        private PathGeometry setPolylinePaths(Polyline polyline)
        {
            var geom = new PathGeometry();
            Envelope polyExtent = polyline.Extent;
            if (polyExtent != null)
            {

                var offsets = new List<double>(1);

                // This assumes the parent is a LayerCanvas with a Layer. Otherwise it throws a
                // NullReferenceException.
                Map map = (Parent as LayerCanvas).Layer.Map;

                if (map != null && map.WrapAroundIsActive)
                {
                    GetOffsets(polyExtent, offsets, map);
                }
                else
                    offsets.Add(0);


                // Points are shifted so that the extent's top-left corner becomes (0,0), matching
                // the element's own layout position.
                Point pathOrigin = MapPointToScreen(new MapPoint(polyExtent.XMin, polyExtent.YMax));

                foreach (double offset in offsets)
                {
                    foreach (PointCollection points in polyline.Paths)
                    {
                        // Paths with fewer than two points cannot form a segment and are skipped.
                        if (points.Count >= 2)
                        {
                            // Create each scubpath
                            PathFigure figure = new PathFigure();


                            // Add each linesegment
                            Point pt = MapPointToScreen(points[0]);
                            // Each offset redraws the same paths one frame further right. An
                            // offset of 0 draws them in place.
                            pt.X -= (pathOrigin.X - offset);
                            pt.Y -= pathOrigin.Y;
                            figure.StartPoint = pt;
                            for (int i = 1; i < points.Count; i++)
                            {
                                // Null points are skipped, and the line joins the neighbouring
                                // points directly.
                                if (points[i] != null)
                                {
                                    pt = MapPointToScreen(points[i]);
                                    pt.X -= (pathOrigin.X - offset);
                                    pt.Y -= pathOrigin.Y;
                                    figure.Segments.Add(new LineSegment { Point = pt });
                                }
                            }
                            geom.Figures.Add(figure);
                        }
                    }
                }
            }

            // An identity ScaleTransform is attached so the geometry can be scaled later without
            // replacing the geometry itself.
            geom.Transform = new ScaleTransform();
            return geom;
        }


        /// <summary>
        /// Sets the geometry of the element as rings (for polygons)
        /// </summary>
        /// <returns>The pathgeometry that resulted from the conversion</returns>
        private PathGeometry setPolygonRings(Polygon polygon)
        {
            var geom = new PathGeometry();

            // Set in the loop and assigned to PathGeometry at the end of the method
            PathFigure figure = null;

            Envelope polyExtent = polygon.Extent;
            if (polyExtent != null)
            {
                // also takes wraparound into account
                var offsets = new List<double>(1);

                Map map = (Parent as LayerCanvas).Layer.Map;

                if (map != null && map.WrapAroundIsActive)
                {
                    GetOffsets(polyExtent, offsets, map);
                }
                else
                    offsets.Add(0);

                Point pathOrigin = MapPointToScreen(new MapPoint(polyExtent.XMin, polyExtent.YMax));

                foreach (double offset in offsets)
                {
                    foreach (PointCollection points in polygon.Rings)
                    {
                        // Rings need at least three points to enclose an area. Smaller rings are
                        // dropped.
                        if (points.Count >= 3)
                        {
                            // Create each subpath
                            figure = new PathFigure();

                            // Add each linesegment
                            Point pt = MapPointToScreen(points[0]);
                            pt.X -= (pathOrigin.X - offset);
                            pt.Y -= pathOrigin.Y;
                            figure.StartPoint = pt;
                            for (int i = 1; i < points.Count; i++)
                            {
                                if (points[i] != null)
                                {
                                    pt = MapPointToScreen(points[i]);
                                    pt.X -= (pathOrigin.X - offset);
                                    pt.Y -= pathOrigin.Y;
                                    figure.Segments.Add(new LineSegment { Point = pt });
                                }
                            }
                            geom.Figures.Add(figure);
                        }
                    }
                }
            }

            geom.Transform = new ScaleTransform();
            return geom;
        }

        /// <summary>
        /// Gets offsets for wraparound
        /// </summary>
        /// <param name="e">The envelope of logical geometry.</param>
        /// <param name="offsets">Offsets to generate</param>
        /// <param name="map">The map.</param>
        private void GetOffsets(Envelope e, List<double> offsets, Map map)
        {
            double dateline = map.Dateline;

            int left = (int)GetValue(LayerCanvas.CurrentLeftFrameProperty);
            int right = (int)GetValue(LayerCanvas.CurrentRightFrameProperty);

            int frame = Envelope.GetFrame(Origin.X, dateline);

            // There is one offset per frame from left to right, in screen pixels. For example,
            // with Dateline 180, resolution 0.5 and frames 0..2, the offsets are 0, 720 and 1440.
            for (int i = left; i <= right; i++)
                offsets.Add((i - left) * 2 * dateline / Resolution);
        }

        /// <summary>
        /// Gets or sets the geometry data of the element
        /// </summary>
        public PathGeometry PathGeometry
        {
            get { return (PathGeometry)GetValue(PathGeometryProperty); }
            set { SetValue(PathGeometryProperty, value); }
        }

        /// <summary>
        /// Converts a MapPoint to a Point in screen space
        /// </summary>
        /// <param name="mapPoint">The MapPoint</param>
        /// <returns>The Point returned from the conversion</returns>
        protected Point MapPointToScreen(MapPoint mapPoint)
        {
            // Screen Y grows downward, so map Y is subtracted from the origin. For example, with
            // origin (100,50), resolution 2 and point (110,40), the result is (5,5).
            return new Point((mapPoint.X - Origin.X) / Resolution, (Origin.Y - mapPoint.Y) / Resolution);
        }

        /// <summary>
        /// The resolution of the element
        /// </summary>
        internal double Resolution { get; private set; }

        /// <summary>
        /// The origin of the element
        /// </summary>
        internal MapPoint Origin { get; private set; }

        /// <summary>
        /// When overridden in a derived class, is invoked whenever application code or internal processes (such as a rebuilding layout pass) call <see cref="object.OnApplyTemplate"/>. In simplest terms, this means the method is called just before a UI element displays in an application. For more information, see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            ChangeVisualState(false);

            // Point geometries draw through their template alone and get no path part.
            if (!(Geometry is MapPoint))
            {
                var oldSP = pathElement;
                // The type of the element may change (e.g. path to text) so we have to look up the element and update Data
                pathElement = GetChild("Element");
                if (oldSP != null && PathGeometry != null)
                {
                    if (oldSP is Path)
                        (oldSP as Path).Data = null;
                    else
                        oldSP.Clip = null;

                    if (pathElement is Path)
                        (pathElement as Path).Data = PathGeometry;
                    else if (pathElement != null)
                        pathElement.Clip = PathGeometry;
                }
            }

            if (TemplateApplied != null)
                TemplateApplied(this, new EventArgs());
        }

        internal event EventHandler TemplateApplied;

        /// <summary>
        /// Gets a child element of this element using its name as key.
        /// </summary>
        /// <param name="name">Name of template part element.</param>
        internal FrameworkElement GetChild(string name)
        {
            return GetTemplateChild(name) as FrameworkElement;
        }

        internal FrameworkElement GetPathChild()
        {
            return pathElement;
        }


        /// <summary>
        /// The symbol used to render the graphic.
        /// </summary>
        internal Symbol Symbol
        {
            get { return symbol; }
            private set { symbol = value; }
        }

        protected internal bool GoToState(bool useTransitions, string stateName)
        {
            return VisualStateManager.GoToState(this, stateName, useTransitions);
        }

        /// <summary>
        /// Updates the visual state of the graphic element. Should be called after a template has been applied.
        /// </summary>
        /// <param name="useTransitions">If true, uses transitions such has fading.</param>
        internal virtual void ChangeVisualState(bool useTransitions)
        {
            if (isMouseOver)
            {
                // If a template has no MouseOver state, it falls back to Normal. Selected and
                // Unselected follow the same rule in their own state group.
                if (!GoToState(useTransitions, "MouseOver"))
                    GoToState(useTransitions, "Normal");
            }
            else
                GoToState(useTransitions, "Normal");

            if (Selected)
            {
                if (!GoToState(useTransitions, "Selected"))
                    GoToState(useTransitions, "Unselected");
            }
            else
                GoToState(useTransitions, "Unselected");
        }

        private bool Selected
        {
            get
            {
                // A collected graphic counts as not selected.
                return graphic.IsAlive && (bool)(graphic.Target as Graphic).GetValue(Graphic.SelectedProperty);
            }
        }

        internal void SetMouseOver(bool isOver)
        {
            isMouseOver = isOver;
            ChangeVisualState(true);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (!IgnoreMouseEvents)
            {
                var g = Graphic;
                if (g != null && g.Layer != null)
                    g.Layer.element_MouseLeftButtonDown(this, e);
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (!IgnoreMouseEvents)
            {
                var g = Graphic;
                if (g != null && g.Layer != null)
                    g.Layer.element_MouseLeftButtonUp(this, e);
            }
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            if (!IgnoreMouseEvents)
                GraphicElement_MouseEnter(this, e);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            if (!IgnoreMouseEvents)
                GraphicElement_MouseLeave(this, e);

        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!IgnoreMouseEvents)
                GraphicElement_MouseMove(this, e);
        }

        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonDown(e);
            if (!IgnoreMouseEvents)
            {
                var g = Graphic;
                if (g != null && g.Layer != null)
                    g.Layer.element_MouseRightButtonDown(this, e);
            }
        }

        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonUp(e);
            if (!IgnoreMouseEvents)
            {
                var g = Graphic;
                if (g != null && g.Layer != null)
                    g.Layer.element_MouseRightButtonUp(this, e);
            }
        }


        protected virtual void GraphicElement_MouseLeave(Object sender, MouseEventArgs e)
        {
            SetMouseOver(false);
            lastEvent = null;
            if (hoverTimer != null)
                hoverTimer.Stop();
            var g = Graphic;
            if (g != null && g.Layer != null)
                g.Layer.element_MouseLeave(this, e);
        }

        protected virtual void GraphicElement_MouseEnter(Object sender, MouseEventArgs e)
        {
            SetMouseOver(true);
            // The first event is stored only when the timer is created. Later entries rely on
            // MouseMove to refresh it, and MouseLeave clears it.
            if (hoverTimer == null)
            {
                createHoverTimer();
                lastEvent = e;
            }

            // Each entry restarts the wait, so hover fires 500 ms after entering unless the mouse
            // leaves first.
            hoverTimer.Start();
            var g = Graphic;
            if (g != null && g.Layer != null)
                g.Layer.element_MouseEnter(this, e);
        }

        private void createHoverTimer()
        {
            hoverTimer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(hoverWait) };
            hoverTimer.Tick += new EventHandler(hoverTimer_Tick);
        }

        void hoverTimer_Tick(object sender, EventArgs e)
        {
            hoverTimer.Stop();
            // A null event means the mouse left before the timer ticked, and then no hover is
            // raised.
            if (lastEvent != null)
            {
                var g = Graphic;
                if (g != null && g.Layer != null)
                    g.Layer.element_MouseHover(this, g, lastEvent);
            }
        }

        private void GraphicElement_MouseMove(Object sender, MouseEventArgs e)
        {
            // The latest position is recorded only while a hover is pending, so the hover reports
            // where the mouse rested.
            if (hoverTimer != null && hoverTimer.IsEnabled)
                lastEvent = e;
            var g = Graphic;
            if (g != null && g.Layer != null)
                g.Layer.element_MouseMove(this, e);
        }

        /// <summary>
        /// Indicates whether or not the element will be rendered with a mouse-over highlight
        /// </summary>
        protected internal bool isMouseOver = false;

        /// <summary>
        /// Indicates whether or not mouse events such as entering/leaving, button clicks will fire
        /// </summary>
        private bool IgnoreMouseEvents = false;

        /// <summary>
        /// The symbol.
        /// </summary>
        private Symbol symbol;

        /// <summary>
        /// Times the period mouse arrow is over graphic; if it is long enough period then call layer's MouseHover
        /// </summary>
        private DispatcherTimer hoverTimer;

        /// <summary>
        /// Last MouseEventArgs object received from MouseMove event; is later passed to MouseHover method.     
        /// </summary>
        private MouseEventArgs lastEvent;

        /// <summary>
        /// The symbol pathElement.
        /// </summary>
        private FrameworkElement pathElement;
    }
}
