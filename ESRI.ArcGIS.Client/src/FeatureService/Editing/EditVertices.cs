using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Symbols;
using ESRI.ArcGIS.Client.Tasks;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Client.FeatureService.Editing
{
    /// <summary>
    /// Lets the user drag point graphics directly and hands other geometries to an EditGeometry for
    /// vertex editing, optionally snapping to nearby graphics while the snap key is held.
    /// </summary>
    internal sealed class EditVertices : DependencyObject
    {
        // The position after the last pointer move event
        private Point lastPosition;

        // Disables/Enables or gets/sets the value of snapping mode
        private bool snappingEnabled = false;

        // The key for toggling snapping mode
        private Key snapKey;

        // The distance to search for snapping targets
        private double snapSize;

        // Enable SnapToEdge behavior for snapping
        private bool enableSnapToEdge;

        // Graphic that draws the distance while in snapping mode
        private Graphic snapDistanceGraphic;

        /// <summary>
        /// Created lazily by the Editor property; use that property rather than this field so the
        /// bindings and event hook are in place.
        /// </summary>
        private EditGeometry editor;
        private Graphic editGraphic;
        private MapPoint startDrag;
        private Graphic moveGraphic;
        private Geometry.Geometry originalGeometry;

        /// <summary>
        /// Created on first use so the snap graphic always shares distanceSymbol, whose size is set
        /// from the map's snap distance.
        /// </summary>
        private Graphic SnapDistanceGraphic
        {
            get
            {
                if (snapDistanceGraphic == null)
                {
                    snapDistanceGraphic = new Graphic() { Symbol = distanceSymbol };
                }
                return snapDistanceGraphic;
            }
        }

        // Draws the distance while in snapping mode
        private SimpleMarkerSymbol distanceSymbol = new SimpleMarkerSymbol { ControlTemplate = ResourceData.Dictionary["EditSnapDistanceSymbol"] as ControlTemplate };


        // Layer used by editing snapping
        private GraphicsLayer snapLayer = new GraphicsLayer();

        /// <summary>
        /// Attached flags on each layer and on the map stop the same handler from being added twice
        /// when handlers are attached repeatedly.
        /// </summary>
        private static readonly DependencyProperty HandlerAttachedProperty = DependencyProperty.RegisterAttached("HandlerAttached", typeof(bool), typeof(EditVertices), new PropertyMetadata(false));
        private static readonly DependencyProperty MapHandlerAttachedProperty = DependencyProperty.RegisterAttached("MapHandlerAttached", typeof(bool), typeof(EditVertices), new PropertyMetadata(false));

        /// <summary>
        /// Gets or sets a value indicating whether scaling across the horizontal axis results in scaling across the vertical axis, and vice versa
        /// </summary>
        public static readonly DependencyProperty MaintainAspectRatioProperty =
            DependencyProperty.Register("MaintainAspectRatio", typeof(bool), typeof(EditVertices), new PropertyMetadata(false));

        /// <summary>
        /// Gets or sets a value indicating whether to enable scaling of the graphics.
        /// </summary>
        public static readonly DependencyProperty ScaleEnabledProperty =
            DependencyProperty.Register("ScaleEnabled", typeof(bool), typeof(EditVertices), new PropertyMetadata(true));

        /// <summary>
        /// Gets or sets a value indicating whether to enable rotation of the graphics.
        /// </summary>
        public static readonly DependencyProperty RotateEnabledProperty =
            DependencyProperty.Register("RotateEnabled", typeof(bool), typeof(EditVertices), new PropertyMetadata(true));

        /// <summary>
        /// Gets or sets a value indicating whether to enable movement of the graphics.
        /// </summary>
        public static readonly DependencyProperty MoveEnabledProperty =
            DependencyProperty.Register("MoveEnabled", typeof(bool), typeof(EditVertices), new PropertyMetadata(true));

        /// <summary>
        /// Gets or sets a value indicating whether to enable editing of individual vertices of the graphics.
        /// </summary>
        public static readonly DependencyProperty EditVerticesEnabledProperty =
            DependencyProperty.Register("EditVerticesEnabled", typeof(bool), typeof(EditVertices), new PropertyMetadata(true));

        /// <summary>
        /// Gets or sets the map being edited.
        /// </summary>
        public static readonly DependencyProperty MapProperty =
            DependencyProperty.Register("Map", typeof(Map), typeof(EditVertices), null);

        /// <summary>
        /// Gets or sets a value indicating whether the operation continues for multiple graphics.
        /// </summary>
        public static readonly DependencyProperty ContinuousProperty =
            DependencyProperty.Register("Continuous", typeof(bool), typeof(EditVertices), new PropertyMetadata(false));

        /// <summary>
        /// Gets or sets a value indicating whether the edit operation is enabled.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.Register("IsEnabled", typeof(bool), typeof(EditVertices), new PropertyMetadata(false, OnIsEnabledPropertyChanged));

        /// <summary>
        /// Initializes a new instance of the <see cref="EditVertices"/> class.
        /// </summary>
        public EditVertices()
        {
        }
        
        /// <summary>
        /// The editor is built on first access with the current Map, so Map must be set before the
        /// first access; a later change of Map does not reach an editor that already exists.
        /// </summary>
        private EditGeometry Editor
        {
            get {
                if (editor == null)
                {
                    editor = new EditGeometry(Map);

                    if (VertexSymbol != null)
                        editor.VertexSymbol = VertexSymbol;

                    // Completion and cancel from the editor come back through Editor_GeometryEdit,
                    // so vertex edits and point drags end in the same CompleteEdit path.
                    editor.GeometryEdit += new EventHandler<EditGeometry.GeometryEditEventArgs>(Editor_GeometryEdit);

                    // Two-way bindings keep the editor's switches in step with this object's;
                    // setting either side updates the other.
                    SetEditorBinding("IsEnabled", EditGeometry.IsEnabledProperty);
                    SetEditorBinding("MaintainAspectRatio", EditGeometry.MaintainAspectRatioProperty);
                    SetEditorBinding("ScaleEnabled", EditGeometry.ScaleEnabledProperty);
                    SetEditorBinding("RotateEnabled", EditGeometry.RotateEnabledProperty);
                    SetEditorBinding("MoveEnabled", EditGeometry.MoveEnabledProperty);
                    SetEditorBinding("EditVerticesEnabled", EditGeometry.EditVerticesEnabledProperty);
                }
                return editor;
            }
        }

        /// <summary>
        /// Reads Editor, so it is only safe once the editor field has been assigned, as it is
        /// inside the Editor getter.
        /// </summary>
        private void SetEditorBinding(string path, DependencyProperty dependencyProperty)
        {
            System.Windows.Data.Binding b = new System.Windows.Data.Binding(path);
            b.Source = this;
            b.Mode = System.Windows.Data.BindingMode.TwoWay;
            System.Windows.Data.BindingOperations.SetBinding(Editor, dependencyProperty, b);
        }

        /// <summary>
        /// Gets or sets a value indicating whether scaling across the horizontal axis results in scaling across the vertical axis, and vice versa
        /// </summary>
        public bool MaintainAspectRatio
        {
            get { return (bool)GetValue(MaintainAspectRatioProperty); }
            set { SetValue(MaintainAspectRatioProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to enable scaling of the graphics.
        /// </summary>
        public bool ScaleEnabled
        {
            get { return (bool)GetValue(ScaleEnabledProperty); }
            set { SetValue(ScaleEnabledProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to enable rotation of the graphics.
        /// </summary>
        public bool RotateEnabled
        {
            get { return (bool)GetValue(RotateEnabledProperty); }
            set { SetValue(RotateEnabledProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to enable movement of the graphics.
        /// </summary>
        public bool MoveEnabled
        {
            get { return (bool)GetValue(MoveEnabledProperty); }
            set { SetValue(MoveEnabledProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to enable editing of individual vertices of the graphics.
        /// </summary>
        public bool EditVerticesEnabled
        {
            get { return (bool)GetValue(EditVerticesEnabledProperty); }
            set { SetValue(EditVerticesEnabledProperty, value); }
        }

        private void Editor_GeometryEdit(object sender, EditGeometry.GeometryEditEventArgs e)
        {
            if (e.Action == EditGeometry.Action.EditCompleted && sender is EditGeometry)
                CompleteEdit(e.Graphic);
            else if (e.Action == EditGeometry.Action.EditCanceled && sender is EditGeometry)
                OnEditVerticesCanceled();
        }

        /// <summary>
        /// Stops the editor only when the finished graphic is the one it is editing, then clears
        /// both the drag and the edit state before raising the completed event.
        /// </summary>
        internal void CompleteEdit(Graphic g)
        {
            if (editGraphic == g)
                Editor.StopEdit();
            editGraphic = null;
            moveGraphic = null;

            // Without Continuous, one finished edit turns the tool off, which in turn detaches the
            // layer and map handlers.
            if (!Continuous)
                IsEnabled = false;

            var graphics = new List<Graphic>() { g };
            OnEditVerticesCompleted(this, new GraphicsEventArgs(graphics, null));
        }

        /// <summary>
        /// Gets or sets the map to be editted.
        /// </summary>
        public Map Map
        {
            get { return (Map)GetValue(MapProperty); }
            set { SetValue(MapProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the operation continues for multiple graphics.
        /// </summary>
        public bool Continuous
        {
            get { return (bool)GetValue(ContinuousProperty); }
            set { SetValue(ContinuousProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the edit operation is enabled.
        /// </summary>
        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }
        #region private void OnIsEnabledPropertyChanged()
        /// <summary>
        /// Enabling attaches click handlers and the snap layer; disabling removes them. The editor
        /// is kept in step explicitly as well as through its binding.
        /// </summary>
        private static void OnIsEnabledPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            EditVertices target = (EditVertices)d;
            if (target.IsEnabled)
                target.AttachLayerEventHandlers();
            else
                target.DetachLayerEventHandlers();
            target.Editor.IsEnabled = target.IsEnabled;
        }
        #endregion

        #region public IList<GraphicsLayer> Layers
        private IList<GraphicsLayer> layers;
        /// <summary>
        /// Gets or sets the layers to enable editing. 
        /// </summary>
        /// <remarks>Graphics in the specified layers can be edited by clicking on them.</remarks>
        public IList<GraphicsLayer> Layers
        {
            get { return layers; }
            // Handlers come off the old layers before the list is replaced, because after the swap
            // they could no longer be reached to detach.
            set
            {
                if (layers != null)
                    DetachLayerEventHandlers();
                layers = value;
                if (IsEnabled)
                    AttachLayerEventHandlers();
            }
        }
        #endregion

        #region private void AttachLayerEventHandlers()
        private void AttachLayerEventHandlers()
        {
            if (layers == null)
                return;
            foreach (GraphicsLayer layer in layers)
            {
                if (!(bool)layer.GetValue(HandlerAttachedProperty))
                {
                    layer.MouseLeftButtonDown += Layer_MouseLeftButtonDown;
                    layer.SetValue(HandlerAttachedProperty, true);
                }
            }

            // Snap settings are read from the map only when the map handlers are first attached,
            // so later changes to them take effect after the tool is disabled and enabled again.
            if (Map != null && !(bool)Map.GetValue(MapHandlerAttachedProperty))
            {
                snapKey = (Key)Map.GetValue(ESRI.ArcGIS.Client.Editor.SnapKeyProperty);
                snapSize = (double)Map.GetValue(ESRI.ArcGIS.Client.Editor.SnapDistanceProperty);
                enableSnapToEdge = (bool)Map.GetValue(ESRI.ArcGIS.Client.Editor.SnapToEdgeEnabledProperty);

                // The marker is twice the snap distance so its radius matches the search distance;
                // a snap distance of 10 gives a 20-wide symbol.
                distanceSymbol.Size = snapSize * 2;
                if (!Map.InternalLayers.Contains(snapLayer))
                {
                    Map.InternalLayers.Add(snapLayer);
                }
                Map.KeyDown += Map_KeyDown;
                Map.KeyUp += Map_KeyUp;
                
                Map.SetValue(MapHandlerAttachedProperty, true);
            }
        }
        #endregion


        #region private void DetachLayerEventHandlers()
        private void DetachLayerEventHandlers()
        {
            if (layers == null)
                return;
            foreach (GraphicsLayer layer in layers)
            {
                if ((bool)layer.GetValue(HandlerAttachedProperty))
                {
                    layer.MouseLeftButtonDown -= Layer_MouseLeftButtonDown;
                    layer.ClearValue(HandlerAttachedProperty);
                }
            }

            if (Map != null && (bool)Map.GetValue(MapHandlerAttachedProperty))
            {
                if (Map.InternalLayers.Contains(snapLayer))
                    Map.InternalLayers.Remove(snapLayer);
                Map.KeyDown -= Map_KeyDown;
                Map.KeyUp -= Map_KeyUp;
                Map.ClearValue(MapHandlerAttachedProperty);
            }
        }
        #endregion

        private void Map_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Snapping lasts only while the key is held; releasing it hides the distance marker at
            // the last pointer position.
            if (e.Key == snapKey)
            {
                snappingEnabled = false;
                UpdateSnapGraphic(lastPosition, snappingEnabled);
            }
        }

        private void Map_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // The snappingEnabled check ignores repeated KeyDown events from a held key, so the
            // marker is not redrawn each time.
            if (e.Key == snapKey && !snappingEnabled)
            {
                snappingEnabled = true;
                UpdateSnapGraphic(lastPosition, snappingEnabled);
            }
        }

        /// <summary>
        /// Returns the snapped map point, or null when snapping is off or nothing lies within
        /// range; callers then fall back to the unsnapped position.
        /// </summary>
        private MapPoint UpdateSnapGraphic(Point p, bool snap)
        {
            MapPoint p2 = null;

            if (snap)
            {
                if (!snapLayer.Graphics.Contains(SnapDistanceGraphic))
                    snapLayer.Graphics.Add(SnapDistanceGraphic);
                SnapDistanceGraphic.Geometry = Map.ScreenToMap(p);
                p2 = Snap(p);
            }
            else
            {
                if (snapLayer.Graphics.Contains(SnapDistanceGraphic))
                    snapLayer.Graphics.Remove(SnapDistanceGraphic);
            }

            return p2;
        }

        private MapPoint Snap(Point sp)
        {
            MapPoint mp = Map.ScreenToMap(sp);

            // Search area in screen pixels around the pointer. Rect takes a width and height here,
            // so the box extends well beyond snapSize to the right and below.
            Rect searchArea = new Rect(sp.X - snapSize, sp.Y - snapSize, sp.X + snapSize, sp.Y + snapSize);
            // Converts the pixel tolerance into map units; with snapSize 10 and a resolution of 2
            // the tolerance is 20 map units.
            double snapTolerance = snapSize * Map.Resolution;
            double squaredTolerance = Math.Pow(snapTolerance, 2);

            // Find the closest Geometry and vertex 
            MapPoint closestMapPoint = null;
            double closestDistance = double.PositiveInfinity;
            
            foreach (Layer l in Map.Layers.EnumerateChildLayers())
            {
                // Find the closest Geometry and vertex 
                if (l is GraphicsLayer && l != snapLayer)
                {
                    GraphicsLayer layer = l as GraphicsLayer;

                    foreach (Graphic graphic in layer.FindGraphicsInHostCoordinates(searchArea))
                    {
                        double distance;
                        MapPoint closestVertex = Snapping.FindClosestVertex(graphic.Geometry, mp, snapTolerance, out distance, enableSnapToEdge, Map.Resolution);
                        // Distance is compared with the squared tolerance, so FindClosestVertex is
                        // taken to report squared distances; the nearest candidate across all
                        // layers wins.
                        if (closestVertex != null && distance < closestDistance && distance < squaredTolerance)
                        {
                            closestMapPoint = closestVertex;
                            closestDistance = distance;
                        }
                    }
                }
            }

            return closestMapPoint;
        }

        /// <summary>
        /// Gets or sets the symbol drawn for each vertex.
        /// </summary>
        public MarkerSymbol VertexSymbol
        {
            get;
            set;
        }

        void Layer_MouseLeftButtonDown(object sender, GraphicMouseButtonEventArgs e)
        {
            if (IsEnabled)
            {
                MoveOrEditGraphic(e.Graphic, Map.ScreenToMap(e.GetPosition(Map)), false);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Points are dragged here by capturing the mouse on their element; every other geometry
        /// type goes to the vertex editor.
        /// </summary>
        private void MoveOrEditGraphic(Graphic graphic, MapPoint mapPoint, bool isTouch)
        {
            // Raises the canceled event when geometry updates are not allowed and returns, so
            // no drag or edit starts.
            if (graphic.Layer is FeatureLayer && !(graphic.Layer as FeatureLayer).IsGeometryUpdateAllowed(graphic))
            {
                OnEditVerticesCanceled();
                return;
            }

            if (graphic.Geometry is MapPoint)
            {
                AttachElementMouseEvents(graphic.GetElementReference()); 
                // A copy of the starting geometry is kept so EndDrag can reassign it and force the
                // graphic to be redrawn.
                originalGeometry = Geometry.Geometry.Clone(graphic.Geometry);
                startDrag = mapPoint;
                moveGraphic = graphic;
            }
            else
            {
                StartEdit(graphic);
                editGraphic = graphic;
            }
        }

        internal void StartEdit(Graphic g)
        {
            if (!(g.Geometry is MapPoint))
                Editor.SetEditGraphic(g);
        }

        private void OnEditVerticesCompleted(object sender, GraphicsEventArgs e)
        {
            if (EditVerticesCompleted != null)
                EditVerticesCompleted(sender, e);
        }

        // Event Handler invoked when the edits are completed
        /// <summary>
        /// Raised when the user completes an editing operation.
        /// </summary>
        public event EventHandler<GraphicsEventArgs> EditVerticesCompleted = null;

        private void OnEditVerticesCanceled()
        {
            if (EditVerticesCanceled != null)
                EditVerticesCanceled(this, EventArgs.Empty);
        }

        // Event Handler invoked when the edits are canceled
        internal event EventHandler<EventArgs> EditVerticesCanceled = null;

        /// <summary>
        /// The mouse is captured so moves and the release still arrive when the pointer leaves the
        /// point's element during a fast drag.
        /// </summary>
        private void AttachElementMouseEvents(UIElement element)
        {
            //hook standard Mouse events
            element.CaptureMouse();
            element.MouseMove += new MouseEventHandler(element_MouseMove);
            // Releasing the button and losing capture both end the drag, so an interrupted drag is
            // still completed.
            element.MouseLeftButtonUp += new MouseButtonEventHandler(element_MouseCaptureEnd);
            element.LostMouseCapture += new MouseEventHandler(element_MouseCaptureEnd);
        }

        private void DetachElementMouseEvents(UIElement element)
        {
            //remove Mouse events
            element.MouseMove -= new MouseEventHandler(element_MouseMove);
            element.LostMouseCapture -= new MouseEventHandler(element_MouseCaptureEnd);
            element.MouseLeftButtonUp -= new MouseButtonEventHandler(element_MouseCaptureEnd);
            element.ReleaseMouseCapture();
        }

        private void element_MouseMove(object sender, MouseEventArgs e)
        {
            // Mouse events are double fired on touch interfaces, 
            // so ignore Mouse move on touch devices 
            // and let StylusMove event handler handle the move events Stylus points.
            if (e.StylusDevice != null && e.StylusDevice.TabletDevice.Type == System.Windows.Input.TabletDeviceType.Touch)
                return;

            HandleMove(e.GetPosition(Map));
        }

        void element_MouseCaptureEnd(object sender, MouseEventArgs e)
        {
            if (e.StylusDevice != null && e.StylusDevice.TabletDevice.Type == System.Windows.Input.TabletDeviceType.Touch)
                return;

            EndDrag(sender);
        }

        /// <summary>
        /// Events are detached first so the release of capture inside DetachElementMouseEvents does
        /// not re-enter here through LostMouseCapture.
        /// </summary>
        private void EndDrag(object sender)
        {
            if (sender is UIElement)
                DetachElementMouseEvents(sender as UIElement); 
            if (moveGraphic == null)
                return;

            // Need to temporarily assign a value to the geometry then set it back to 
            // the original to force recompute (zorder);
            Geometry.Geometry newGeom = Geometry.Geometry.Clone(moveGraphic.Geometry);
            // Marks the graphic so FeatureLayer ignores the temporary geometry swap below.
            moveGraphic.SetValue(ESRI.ArcGIS.Client.FeatureLayer.EditorIgnoreProperty, true);
            moveGraphic.Geometry = originalGeometry;

            moveGraphic.Geometry = newGeom;
            originalGeometry = null;

            CompleteEdit(moveGraphic);
            moveGraphic = null;
        }

        /// <summary>
        /// Every move, including one made while a vertex edit is active, completes that vertex
        /// edit; the dragged point is moved in place to the snapped or raw position.
        /// </summary>
        private void HandleMove(Point screenPoint)
        {
            if (!MoveEnabled)
                return;

            // Focus goes to the map so it receives the snap key's KeyDown and KeyUp events.
            Map.Focus();

            // Save the last position
            lastPosition = screenPoint;
            MapPoint p2 = UpdateSnapGraphic(screenPoint, snappingEnabled);
            if (p2 == null) p2 = Map.ScreenToMap(screenPoint);

            if (editGraphic != null)
            {
                Graphic dragged = moveGraphic;
                CompleteEdit(editGraphic);
                moveGraphic = dragged;
            }
            if (moveGraphic != null)
            {
                MapPoint geometry = moveGraphic.Geometry as MapPoint;
                geometry.X = p2.X;
                geometry.Y = p2.Y;
            }
        }
        
        /// <summary>
        /// Completes an edit or drag on any graphic other than the given one and returns true when
        /// it did; only one edit is finished per call.
        /// </summary>
        private bool CompletedExistingEdit(Graphic graphic)
        {
            if (editGraphic != null && editGraphic != graphic)
            {
                CompleteEdit(editGraphic);
                return true;
            }
            if (moveGraphic != null && moveGraphic != graphic)
            {
                CompleteEdit(moveGraphic);
                return true;
            }

            return false;
        }
    }
}
