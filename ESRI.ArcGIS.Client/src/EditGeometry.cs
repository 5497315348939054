/*
 * Edits a graphic's geometry on a map by hiding the source graphic and drawing a working copy on a
 * temporary internal graphics layer, together with vertex handles, wide invisible segment lines, a
 * transform box, scale handles and a rotate handle. A press on that layer picks one gesture: drag
 * a vertex, insert a vertex on a segment, drag a scale or rotate handle, or move the whole shape.
 * StartTracking then hooks the map's mouse and key events until the button is released, and
 * HandleEditComplete records the result and raises GeometryEdit. The gestures share activeGraphic
 * (the working copy), baseShape and geomCenter (the reference for scaling and rotating),
 * DraggingVertex, and undo and redo stacks of geometry snapshots. StopEdit removes the layer and
 * assigns the working geometry to the source graphic only when it changed and the edit was not
 * canceled. Enabling an instance on a map disables whichever instance was registered there before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Symbols;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Provides the editing of the <see cref="Geometry">geometry</see> of a provided <see cref="Graphic"/> instance.
    /// </summary>
    public class EditGeometry : DependencyObject
    {
        /// <summary>
        /// The event arguments describing an edit event as performed by the EditGeometry widget.
        /// </summary>
        public sealed class GeometryEditEventArgs : EventArgs
        {
            /// <summary>
            /// Wraps each non-null point in a one-element array and passes null through, so
            /// handlers see either null or an array, never an array holding null.
            /// </summary>
            internal GeometryEditEventArgs(Graphic g, MapPoint newItem, MapPoint oldItem, EditGeometry.Action action, ESRI.ArcGIS.Client.Geometry.Geometry geometry)
                : this(g, newItem == null ? null : new MapPoint[] { newItem }, oldItem == null ? null : new MapPoint[] { oldItem }, action, geometry)
            {
            }

            internal GeometryEditEventArgs(Graphic g, MapPoint[] newItems, MapPoint[] oldItems, EditGeometry.Action action, ESRI.ArcGIS.Client.Geometry.Geometry geometry)
            {
                Graphic = g;
                NewItems = newItems;
                OldItems = oldItems;
                Action = action;
                Geometry = geometry;
            }

            /// <summary>
            /// Gets the graphic associated to this edit.
            /// </summary>
            public Graphic Graphic { get; private set; }

            /// <summary>
            /// Gets an array of points that are the new points in an add or move operation.
            /// </summary>
            public MapPoint[] NewItems { get; private set; }

            /// <summary>
            /// Gets an array of points that are the old points in a move or remove operation.
            /// </summary>
            public MapPoint[] OldItems { get; private set; }

            /// <summary>
            /// Gets the <see cref="EditGeometry.Action"/> associated with this event.
            /// </summary>
            public EditGeometry.Action Action { get; private set; }

            /// <summary>
            /// Gets the geometry as edited.
            /// </summary>
            public ESRI.ArcGIS.Client.Geometry.Geometry Geometry { get; private set; }
        }

        /// <summary>
        /// The kind of editing operation reported by the <see cref="GeometryEdit"/> event.
        /// </summary>
        public enum Action
        {
            /// <summary>A vertex was added.</summary>
            VertexAdded = 0,
            /// <summary>A vertex was removed.</summary>
            VertexRemoved = 1,
            /// <summary>A vertex was moved.</summary>
            VextedMoved = 2,
            /// <summary>The edit was completed.</summary>
            EditCompleted = 3,
            /// <summary>The edit was started.</summary>
            EditStarted = 4,
            /// <summary>The edit was canceled.</summary>
            EditCanceled = 5,
            /// <summary>The last change was undone.</summary>
            EditUndone = 6,
            /// <summary>The last undone change was redone.</summary>
            EditRedone = 7,
            /// <summary>The geometry was moved.</summary>
            GeometryMoved = 8,
            /// <summary>The geometry was scaled.</summary>
            GeometryScaled = 9,
            /// <summary>The geometry was rotated.</summary>
            GeometryRotated = 10,
        }

        #region Events

        /// <summary>
        /// Raised when the widget is performing an editing operation.
        /// </summary>
        public event EventHandler<GeometryEditEventArgs> GeometryEdit;

        /// <summary>
        /// Raises the <see cref="GeometryEdit"/> event.
        /// </summary>
        /// <param name="g"></param>
        /// <param name="newItem"></param>
        /// <param name="oldItem"></param>
        /// <param name="action"></param>
        /// <param name="geometry"></param>
        protected void OnGeometryEdit(Graphic g, MapPoint newItem, MapPoint oldItem, Action action, ESRI.ArcGIS.Client.Geometry.Geometry geometry)
        {
            // Handlers receive the result of Geometry.Clone rather than the geometry instance that
            // later gestures keep changing.
            if (GeometryEdit != null)
                GeometryEdit(this, new GeometryEditEventArgs(g, newItem, oldItem, action, ESRI.ArcGIS.Client.Geometry.Geometry.Clone(geometry) ));
        }

        #endregion

        #region Event Handling

        /// <summary>
        /// Created on first use and reused by every later edit; ResetSnapping and
        /// OnMapPropertyChanged reach it through this getter, so it exists even before any snapping
        /// happens.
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

        /// <summary>
        /// Null whenever no edit is in progress: StartEdit creates it and StopEdit sets it back to
        /// null.
        /// </summary>
        internal GraphicsLayer VertexLayer
        {
            get { return vertexLayer; }
        }

        internal bool TapHandled { get; set; }

        #endregion

        #region DependencyProperties

        // Using a DependencyProperty as the backing store for ActiveEditGeometry.  This enables animation, styling, binding, etc...
        private static readonly DependencyProperty ActiveEditGeometryProperty =
            DependencyProperty.RegisterAttached("ActiveEditGeometry", typeof(EditGeometry), typeof(EditGeometry), null);

        /// <summary>Gets or sets the <see cref="Map"/> used for editing. This is a bindable property.</summary>
        public Map Map
        {
            get { return (Map)GetValue(MapProperty); }
            set { SetValue(MapProperty, value); }
        }

        /// <summary>Identifies <see cref="Map"/> dependency property.</summary>
        public static readonly DependencyProperty MapProperty =
            DependencyProperty.Register("Map", typeof(Map), typeof(EditGeometry), new PropertyMetadata(OnMapPropertyChanged));

        /// <summary>
        /// Reads the snap key, snap distance and snap-to-edge flag from attached properties on the
        /// new map, registers this instance on it if enabled, and drops its registration from the
        /// old map.
        /// </summary>
        private static void OnMapPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            EditGeometry editGeom = (EditGeometry)d;
            if (e.NewValue != null && e.NewValue is Map)
            {
                editGeom.snapKey = (Key)((Map)e.NewValue).GetValue(Editor.SnapKeyProperty);
                editGeom.snapSize = (double)((Map)e.NewValue).GetValue(Editor.SnapDistanceProperty);
                editGeom.enableSnapToEdge = (bool)((Map)e.NewValue).GetValue(Editor.SnapToEdgeEnabledProperty);
                // Registration happens only while enabled; a disabled instance picks it up later
                // through OnIsEnabledPropertyChanged.
                if (editGeom.IsEnabled)
                    editGeom.SetActiveEditGeometry(e.NewValue as Map);
            }
            if (e.OldValue != null && (e.OldValue is Map))
            {
                editGeom.ClearActiveEditGeometry(e.OldValue as Map);
            }

            // The marker is sized to twice the snap distance because Snap searches that many
            // pixels on each side of the pointer; with a snap distance of 10 the marker is 20
            // wide.
            if (editGeom.distanceSymbol != null && editGeom.SnapDistanceGraphic.Symbol is SimpleMarkerSymbol )
            {
                (editGeom.SnapDistanceGraphic.Symbol as SimpleMarkerSymbol).Size = editGeom.snapSize * 2;
            }

        }


        /// <summary>Gets or sets the value whether the edited geometry maintains its aspect ratio</summary>
        public bool MaintainAspectRatio
        {
            get { return (bool)GetValue(MaintainAspectRatioProperty); }
            set { SetValue(MaintainAspectRatioProperty, value); }
        }

        /// <summary>Identifies <see cref="MaintainAspectRatio"/> dependency property.</summary>
        public static readonly DependencyProperty MaintainAspectRatioProperty =
            DependencyProperty.Register("MaintainAspectRatio", typeof(bool), typeof(EditGeometry), new PropertyMetadata(false, OnSettingsPropertyChanged));

        /// <summary>
        /// Any of the edit-mode settings changing rebuilds the handles of the current edit. With no
        /// edit in progress each step of RestartEdit returns early, because activeGraphic or
        /// vertexLayer is null.
        /// </summary>
        private static void OnSettingsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var editGeom = (EditGeometry)d;

            // CheckForValidEditorSettings sets this flag while it writes the private fields, so
            // the flag decides between rebuilding and only copying the raw values.
            if (!editGeom.ignoreSettingsChange)
                editGeom.RestartEdit(true);
            else
            {
                editGeom.scaleEnabled = editGeom.ScaleEnabled;
                editGeom.rotateEnabled = editGeom.RotateEnabled;
                editGeom.editVerticesEnabled = editGeom.EditVerticesEnabled;
            }
        }

        /// <summary>Gets or sets a value indicating whether <see cref="EditGeometry"/> is scaleable.  This is a bindable property.</summary>
        public bool ScaleEnabled
        {
            get { return (bool)GetValue(ScaleEnabledProperty); }
            set { SetValue(ScaleEnabledProperty, value); }
        }
        /// <summary>Identifies <see cref="ScaleEnabled"/> dependency property.</summary>
        public static readonly DependencyProperty ScaleEnabledProperty =
            DependencyProperty.Register("ScaleEnabled", typeof(bool), typeof(EditGeometry), new PropertyMetadata(true, OnSettingsPropertyChanged));

        /// <summary>Gets or sets a value indicating whether <see cref="EditGeometry"/> is rotatable. This is a bindable property.</summary>
        public bool RotateEnabled
        {
            get { return (bool)GetValue(RotateEnabledProperty); }
            set { SetValue(RotateEnabledProperty, value); }
        }
        /// <summary>Identifies <see cref="RotateEnabled"/> dependency property.</summary>
        public static readonly DependencyProperty RotateEnabledProperty =
            DependencyProperty.Register("RotateEnabled", typeof(bool), typeof(EditGeometry), new PropertyMetadata(true, OnSettingsPropertyChanged));

        /// <summary>Gets or sets a value indicating whether <see cref="EditGeometry"/> is movable.</summary>
        public bool MoveEnabled
        {
            get { return (bool)GetValue(MoveEnabledProperty); }
            set { SetValue(MoveEnabledProperty, value); }
        }
        /// <summary>Identifies <see cref="MoveEnabled"/> dependency property.</summary>
        public static readonly DependencyProperty MoveEnabledProperty =
            DependencyProperty.Register("MoveEnabled", typeof(bool), typeof(EditGeometry), new PropertyMetadata(true, OnSettingsPropertyChanged));

        /// <summary>Gets or sets a value indicating whether <see cref="EditGeometry"/> allows its vertices to be edited.</summary>
        public bool EditVerticesEnabled
        {
            get { return (bool)GetValue(EditVerticesEnabledProperty); }
            set { SetValue(EditVerticesEnabledProperty, value); }
        }
        /// <summary>Identifies <see cref="EditVerticesEnabled"/> dependency property.</summary>
        public static readonly DependencyProperty EditVerticesEnabledProperty =
            DependencyProperty.Register("EditVerticesEnabled", typeof(bool), typeof(EditGeometry), new PropertyMetadata(true, OnSettingsPropertyChanged));

        /// <summary>Gets or sets the <see cref="MarkerSymbol"/> to use for <see cref="EditGeometry">EditGeometry's</see> vertices.  This is a bindable property.</summary>
        public MarkerSymbol VertexSymbol
        {
            get { return (MarkerSymbol)GetValue(VertexSymbolProperty); }
            set { SetValue(VertexSymbolProperty, value); }
        }
        /// <summary>Identifies <see cref="VertexSymbol"/> dependency property.</summary>
        public static readonly DependencyProperty VertexSymbolProperty =
            DependencyProperty.Register("VertexSymbol", typeof(MarkerSymbol), typeof(EditGeometry), null);

         /// <summary>Gets or sets the <see cref="LineSymbol"/> to use for when <see cref="EditGeometry">EditGeometry's</see> is being scaled/rotated. This is a bindable property.</summary>
         public LineSymbol ScaleBoxSymbol
         {
             get { return (LineSymbol)GetValue(ScaleBoxSymbolProperty); }
             set { SetValue(ScaleBoxSymbolProperty, value); }
         }
         /// <summary>Identifies <see cref="ScaleBoxSymbol"/> dependency property.</summary>
         public static readonly DependencyProperty ScaleBoxSymbolProperty =
             DependencyProperty.Register("ScaleBoxSymbol", typeof(LineSymbol), typeof(EditGeometry), null);

         /// <summary>Gets or sets the <see cref="MarkerSymbol"/> to use for <see cref="EditGeometry">EditGeometry's</see> scale points.  This is a bindable property.</summary>
         public MarkerSymbol ScalePointSymbol
         {
             get { return (MarkerSymbol)GetValue(ScalePointSymbolProperty); }
             set { SetValue(ScalePointSymbolProperty, value); }
         }
         /// <summary>Identifies <see cref="ScalePointSymbol"/> dependency property.</summary>
         public static readonly DependencyProperty ScalePointSymbolProperty =
             DependencyProperty.Register("ScalePointSymbol", typeof(MarkerSymbol), typeof(EditGeometry), null);

         /// <summary>Gets or sets the <see cref="MarkerSymbol"/> to use for <see cref="EditGeometry">EditGeometry's</see> rotate point.  This is a bindable property.</summary>
         public MarkerSymbol RotatePointSymbol
         {
             get { return (MarkerSymbol)GetValue(RotatePointSymbolProperty); }
             set { SetValue(RotatePointSymbolProperty, value); }
         }
         /// <summary>Identifies <see cref="RotatePointSymbol"/> dependency property.</summary>
         public static readonly DependencyProperty RotatePointSymbolProperty =
             DependencyProperty.Register("RotatePointSymbol", typeof(MarkerSymbol), typeof(EditGeometry), null);

        /// <summary>
        /// Fully transparent but 10 wide, so each segment line gives the pointer a broad target for
        /// MouseEnter and presses without being visible.
        /// </summary>
        private SimpleLineSymbol hoverLine = new SimpleLineSymbol(System.Windows.Media.Colors.Transparent, 10d);

        /// <summary>
        /// Marker placed at the midpoint of the segment under the pointer; a press near it inserts
        /// a vertex there.
        /// </summary>
        private MarkerSymbol snapSymbol = new MarkerSymbol()
        {
            OffsetX = 6,
            OffsetY = 6,
            ControlTemplate = ResourceData.Dictionary["EditSnapSymbol"] as System.Windows.Controls.ControlTemplate
        };

        /// <summary>
        /// Drawn around the pointer while the snap key is held; its size is set from the snap
        /// distance.
        /// </summary>
        private SimpleMarkerSymbol distanceSymbol = new SimpleMarkerSymbol() { ControlTemplate = ResourceData.Dictionary["EditSnapDistanceSymbol"] as System.Windows.Controls.ControlTemplate };

        private MarkerSymbol DefaultVertexSymbol = new MarkerSymbol()
        {
            OffsetX = 3.5,
            OffsetY = 3.5,
            ControlTemplate = ResourceData.Dictionary["EditVertexSymbol"] as System.Windows.Controls.ControlTemplate
        };

        private LineSymbol DefaultScaleBoxSymbol = new LineSymbol()
        {
            Color = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black),
            Width = 1d,
            ControlTemplate = ResourceData.Dictionary["EditLineSymbol"] as System.Windows.Controls.ControlTemplate
        };

        private MarkerSymbol DefaultScalePointSymbol = new MarkerSymbol()
        {
            OffsetX = 5,
            OffsetY = 5,
            ControlTemplate = ResourceData.Dictionary["ScalePointSymbol"] as System.Windows.Controls.ControlTemplate
        };

        private MarkerSymbol DefaultRotatePointSymbol = new MarkerSymbol()
        {
            OffsetX = 5,
            OffsetY = 20,
            ControlTemplate = ResourceData.Dictionary["RotatePointSymbol"] as System.Windows.Controls.ControlTemplate
        };

        #endregion

        #region Constructor

        /// <summary>Initializes a new instance of the <see cref="EditGeometry"/> class.</summary>
        public EditGeometry()
            : this(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EditGeometry"/> class.
        /// </summary>
        /// <param name="map">The <see cref="Map"/> that is being edited.</param>
        public EditGeometry(Map map)
        {
            // Setting Map first runs OnMapPropertyChanged, which reads the snap settings;
            // IsEnabled is still false here, so no registration happens yet.
            Map = map;
            // Each instance gets its own default symbols; the symbol properties have no change
            // callback, so these assignments build nothing.
            VertexSymbol = DefaultVertexSymbol;
            ScaleBoxSymbol = DefaultScaleBoxSymbol;
            ScalePointSymbol = DefaultScalePointSymbol;
            RotatePointSymbol = DefaultRotatePointSymbol;
        }

        private Symbol UseVertexSymbol
        {
            get
            {
                // Both branches yield the same reference, the current VertexSymbol; the same holds
                // for the three getters below.
                return VertexSymbol != DefaultVertexSymbol ? VertexSymbol : DefaultVertexSymbol;
            }
        }

        private Symbol UseScaleBoxSymbol
        {
            get
            {
                return ScaleBoxSymbol != DefaultScaleBoxSymbol ? ScaleBoxSymbol : DefaultScaleBoxSymbol;
            }
        }

        private Symbol UseScalePointSymbol
        {
            get
            {
                return ScalePointSymbol != DefaultScalePointSymbol ? ScalePointSymbol : DefaultScalePointSymbol;
            }
        }

        private Symbol UseRotatePointSymbol
        {
            get
            {
                return RotatePointSymbol != DefaultRotatePointSymbol ? RotatePointSymbol : DefaultRotatePointSymbol;
            }
        }

        private Symbol useSnapSymbol
        {
            get
            {
                return snapSymbol;
            }
        }

#endregion
        #region Properties and DP's

        /// <summary>Gets or sets a value indicating whether <see cref="EditGeometry"/> is enabled.  This is a bindable property.</summary>
        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }
        /// <summary>Identifies <see cref="IsEnabled"/> dependency property.</summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.Register("IsEnabled", typeof(bool), typeof(EditGeometry), new PropertyMetadata(false, OnIsEnabledPropertyChanged));
        /// <summary>
        /// Disabling cancels any edit, leaving the source geometry unchanged, and unregisters;
        /// enabling registers this instance, which disables any other instance registered on the
        /// same map.
        /// </summary>
        private static void OnIsEnabledPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            EditGeometry root = (EditGeometry)d;
            if (!root.IsEnabled)
            {
                root.CancelEdit();
                root.ClearActiveEditGeometry(root.Map);
            }

            else
                // Only an enabled instance marks itself active.
                root.SetActiveEditGeometry(root.Map);
        }


        /// <summary>
        /// If another instance is registered, setting its IsEnabled to false runs its callback,
        /// which cancels its edit and clears the attached value because it is still the registered
        /// one; this instance then stores itself.
        /// </summary>
        private void SetActiveEditGeometry(Map map)
        {
            if (map == null)
                return;
            if (map.GetValue(ActiveEditGeometryProperty) != null)
            {
                var activeEditGeometry = map.GetValue(ActiveEditGeometryProperty) as EditGeometry;
                if (activeEditGeometry != this)
                {
                    activeEditGeometry.IsEnabled = false;
                }
            }
            map.SetValue(ActiveEditGeometryProperty, this);
        }

        /// <summary>
        /// Clears only when this instance is the registered one, so an instance that was already
        /// displaced does not remove its successor.
        /// </summary>
        private void ClearActiveEditGeometry(Map map)
        {
            if ((map != null) && (map.GetValue(ActiveEditGeometryProperty) == this))
                map.ClearValue(ActiveEditGeometryProperty);
        }

        /// <summary>
        /// Starts editing of a <see cref="Graphic"/> instance.
        /// </summary>
        /// <param name="graphicToEdit">The graphic to edit.</param>
        /// <remarks>
        /// The Geometry of the <see cref="Graphic"/> instance provided cannot be a <see cref="MapPoint"/>.
        /// </remarks>
        public void StartEdit(Graphic graphicToEdit)
        {
            // Point geometries are rejected here, although SetEditGraphic itself accepts them.
            if (graphicToEdit != null && !(graphicToEdit.Geometry is MapPoint))
                SetEditGraphic(graphicToEdit);
        }

        /// <summary>
        /// Works as a toggle: while an edit is in progress, a call with any graphic ends that edit
        /// through StopEdit, which writes back changes, and does not start a new one. The next call
        /// then starts editing. Nothing happens while disabled or for null.
        /// </summary>
        internal void SetEditGraphic(Graphic graphicToEdit)
        {
            if (!IsEnabled || graphicToEdit == null)
                return;
            if (editGraphic != null || editGraphic == graphicToEdit)
            {
                StopEdit();
                return;
            }

            editGraphic = graphicToEdit;

            // The layer's renderer, when present, overrides the graphic's own symbol, so the
            // working copy is drawn with the symbol the layer would use for the source graphic.
            Symbol symbolToEdit = editGraphic.Symbol;
            if (editGraphic.Layer != null && editGraphic.Layer.Renderer != null)
            {
                symbolToEdit = editGraphic.Layer.Renderer.GetSymbol(editGraphic);
            }

            StartEdit(editGraphic, symbolToEdit, false);
        }

        private Graphic snapDistanceGraphic;
        private Graphic snapVertex;
        /// <summary>
        /// The handle under the pointer during a drag: a vertex handle, a scale handle or the
        /// rotate handle; SetDraggingVertex selects it and unselects the previous one.
        /// </summary>
        private Graphic DraggingVertex;
        /// <summary>
        /// The source graphic in the user's layer; it stays hidden during the edit and receives the
        /// working geometry when the edit is committed.
        /// </summary>
        private Graphic layerGraphic;
        /// <summary>
        /// The working copy shown in vertexLayer; every gesture changes its geometry, and it is
        /// null when no edit is in progress.
        /// </summary>
        private Graphic activeGraphic;
        private GraphicsLayer vertexLayer;
        /// <summary>
        /// Set by SetEditGraphic and cleared by StopEdit; its being non-null is what makes the next
        /// SetEditGraphic call stop the edit.
        /// </summary>
        private Graphic editGraphic;
        private Key snapKey;
        private double snapSize;
        private bool enableSnapToEdge;
        /// <summary>
        /// Last pointer position in screen coordinates, so pressing or releasing the snap key can
        /// re-place the vertex without waiting for a mouse move.
        /// </summary>
        private Point lastPosition;
        private bool snappingEnabled;
        /// <summary>
        /// Map point of the last press; while the rotate handle is dragged it is advanced to each
        /// new pointer position so rotation is applied in small steps.
        /// </summary>
        private MapPoint startPos;
        /// <summary>
        /// Pivot for rotation, taken from the center of the geometry's extent.
        /// </summary>
        private MapPoint geomCenter;
        /// <summary>
        /// Geometry snapshot that scaling starts from, so successive mouse moves map this same
        /// shape to a new envelope instead of scaling an already scaled result.
        /// </summary>
        private ESRI.ArcGIS.Client.Geometry.Geometry baseShape;
        private Graphic transformBox;
        private GraphicCollection scalePoints;
        private Graphic rotatePoint;
        /// <summary>
        /// Horizontal map-unit correction added to pointer positions when a handle is pressed in a
        /// different wrap-around frame than its own.
        /// </summary>
        private double frameOffset;
        /// <summary>
        /// Cursor in effect before tracking hid it; StopTracking puts it back.
        /// </summary>
        private Cursor mapCursor;
        /// <summary>
        /// Decides at StopEdit whether the working geometry is written back and whether
        /// EditCompleted or EditCanceled is raised.
        /// </summary>
        private bool geometryDirty;
        /// <summary>
        /// Coordinates of the dragged vertex before the drag; HandleEditComplete compares against
        /// it and reports it as the old point.
        /// </summary>
        private MapPoint fromPoint;
        /// <summary>
        /// Map point of the previous mouse move during a whole-shape move; each move offsets by the
        /// distance from it.
        /// </summary>
        private MapPoint dragStart;
        private bool movingGeometry;
        /// <summary>
        /// Separates a press and release without movement, which ends the edit, from a real move.
        /// </summary>
        private bool hasMoved;
        /// <summary>
        /// Set by every mouse move during tracking and cleared by HandleEditComplete; StopTracking
        /// finalizes the gesture if it is still set.
        /// </summary>
        private bool hasEdit;
        private bool ignoreSettingsChange;
        /// <summary>
        /// These three hold the effective modes after CheckForValidEditorSettings applies the
        /// geometry-type rules to the public properties.
        /// </summary>
        private bool scaleEnabled;
        private bool rotateEnabled;
        private bool editVerticesEnabled = true;
        /// <summary>
        /// Set by UpdateTransformBox when the shape was dragged past the anchor corner;
        /// HandleEditComplete then re-snapshots baseShape.
        /// </summary>
        private bool isFlipped;

        /// <summary>
        /// Builds a fresh handle layer. With deletingVertex true it keeps the existing
        /// activeGraphic and layerGraphic, so vertex removal rebuilds handles around the same
        /// working copy and raises no EditStarted. With all four modes off nothing is built and the
        /// source graphic stays visible.
        /// </summary>
        private void StartEdit(Graphic graphic, Symbol editSymbol, bool deletingVertex)
        {
            if (!ScaleEnabled && !RotateEnabled && !EditVerticesEnabled && !MoveEnabled)
                return;

            vertexLayer = new GraphicsLayer();
            if (!deletingVertex)
            {
                if (activeGraphic == graphic)
                    return;

                layerGraphic = graphic;
                // Subscribing to the map's layer collection and the layer's graphics collection
                // lets removal or clearing of either cancel the edit.
                if (layerGraphic.Layer != null)
                {
                    if (layerGraphic.Layer.Map != null)
                    {
                        layerGraphic.Layer.Map.Layers.CollectionClearing += Graphics_CollectionClearing;
                        layerGraphic.Layer.Map.Layers.CollectionChanged += Graphics_CollectionChanged;
                    }
                    if (layerGraphic.Layer.Graphics != null)
                    {
                        layerGraphic.Layer.Graphics.CollectionClearing += Graphics_CollectionClearing;
                        layerGraphic.Layer.Graphics.CollectionChanged += Graphics_CollectionChanged;
                    }
                    // The handle layer uses the same projection service as the source layer.
                    vertexLayer.ProjectionService = layerGraphic.Layer.ProjectionService;
                }

                // listen for changes to the graphics
                layerGraphic.Geometry.GeometryChanged += OriginalGeometry_GeometryChanged;
                // Hide the graphic to be edited
                layerGraphic.Visibility = Visibility.Collapsed;

                // The working copy gets every attribute entry and the renderer's symbol, and its
                // geometry comes from Geometry.Clone; only StopEdit assigns geometry back to the
                // source graphic.
                activeGraphic = new Graphic();
                foreach (var attribute in layerGraphic.Attributes)
                {
                    activeGraphic.Attributes[attribute.Key] = attribute.Value;
                }
                activeGraphic.Symbol = editSymbol;
                activeGraphic.Geometry = ESRI.ArcGIS.Client.Geometry.Geometry.Clone(layerGraphic.Geometry);
            }

            // Adding the layer to the map starts its display processing, which the handlers wired
            // below react to.
            Map.InternalLayers.Add(vertexLayer);

            // Build the vertex layer after the graphic changes have been completed.
            EventHandler graphicDisplayGeometryChanged = null;
            GraphicsLayer.GraphicCollectionChangedEventHandler displayGraphicCollectionChanged = null;
            // Runs once per StartEdit: the first time it sees the working copy's display graphic
            // with a display geometry, it unsubscribes both triggering handlers, adopts that
            // display geometry, and builds the handles for it.
            Action<GraphicsLayer.DisplayGraphic> buildVertexLayerAction = new Action<GraphicsLayer.DisplayGraphic>((dg) =>
            {
                if (dg != null && dg.Graphic == activeGraphic && dg.DisplayGeometry != null)
                {
                    vertexLayer.GraphicDisplayGeometryChanged -= graphicDisplayGeometryChanged;
                    vertexLayer.DisplayGraphicCollectionChanged -= displayGraphicCollectionChanged;
                    var g = dg.DisplayGeometry;

                    // The working copy takes the geometry the layer displays, and dirty tracking
                    // is attached only to that instance afterwards.
                    if (activeGraphic.Geometry != g)
                        activeGraphic.Geometry = g;

                    // listen for future changes to the active graphics
                    activeGraphic.Geometry.GeometryChanged += Geometry_GeometryChanged;


                    // A point has no vertices or box; with moving allowed its own geometry becomes
                    // the dragged handle and tracking starts right away, and StopTracking ends the
                    // edit after that single drag.
                    if (activeGraphic.Geometry is MapPoint)
                    {
                        if (MoveEnabled)
                        {
                            SetDraggingVertex(AddVertexToEditLayer(activeGraphic, vertexLayer, activeGraphic.Geometry as MapPoint));
                            StartTracking();
                        }
                    }
                    else
                    {
                        CheckForValidEditorSettings();

                        if (editVerticesEnabled)
                            AddVertices();

                        // set shape to geometry that was copied to activeGraphic
                        baseShape = ESRI.ArcGIS.Client.Geometry.Geometry.Clone(activeGraphic.Geometry);

                        //set the center to the center of geometry that was copied to the activeGraphic
                        geomCenter = baseShape.Extent.GetCenter();


                        if (scaleEnabled || rotateEnabled || MoveEnabled)
                        {
                            BuildTransformBox();
                        }
                    }

                    // Handle-layer mouse handlers are attached only once the handles exist, so a
                    // press cannot arrive before the build.
                    vertexLayer.MouseLeftButtonDown += vertexLayer_MouseLeftButtonDown;
                    vertexLayer.MouseLeave += vertexLayer_MouseLeave;
                    vertexLayer.MouseEnter += vertexLayer_MouseEnter;

                    // Notify that an edit has started
                    if (!deletingVertex)
                        OnGeometryEdit(layerGraphic, null, null, Action.EditStarted, layerGraphic.Geometry);
                }
            });

            // Falls back to a direct call when there is no dispatcher.
            graphicDisplayGeometryChanged = new EventHandler((sender, e) =>
            {
                GraphicsLayer.DisplayGraphic dg = sender as GraphicsLayer.DisplayGraphic;
                if (Dispatcher != null)
                    Dispatcher.BeginInvoke(buildVertexLayerAction, dg);
                else
                    buildVertexLayerAction(dg);
            });

            // Only newly added display graphics are searched; if none belongs to the working copy,
            // FirstOrDefault gives null and the build action ignores it.
            displayGraphicCollectionChanged = new GraphicsLayer.GraphicCollectionChangedEventHandler((sender, oldItems, newItems) =>
            {
                if (newItems != null)
                {
                    var dg = newItems.FirstOrDefault(g => g.Graphic == activeGraphic);
                    if (Dispatcher != null)
                        Dispatcher.BeginInvoke(buildVertexLayerAction, dg);
                    else
                        buildVertexLayerAction(dg);
                }
            });

            // Both handlers are attached before the working copy is added to the layer, so the
            // addition itself can trigger the build.
            vertexLayer.GraphicDisplayGeometryChanged += graphicDisplayGeometryChanged;
            vertexLayer.DisplayGraphicCollectionChanged += displayGraphicCollectionChanged;
            vertexLayer.Graphics.Add(activeGraphic);
        }

        /// <summary>
        /// Derives the effective modes from the public settings and the geometry type. An Envelope
        /// can be scaled whenever vertex editing is on, but has no vertex handles or rotation; for
        /// example an envelope with ScaleEnabled false and EditVerticesEnabled true ends with
        /// scaling on and the other two off. A shape whose extent has zero width and height cannot
        /// be scaled.
        /// </summary>
        private void CheckForValidEditorSettings()
        {
            if (activeGraphic == null || activeGraphic.Geometry == null || activeGraphic.Geometry.Extent == null)
                return;
            ignoreSettingsChange = true;
            scaleEnabled = ((ScaleEnabled && !(activeGraphic.Geometry is MapPoint)) && (activeGraphic.Geometry.Extent.Width > 0 || activeGraphic.Geometry.Extent.Height > 0))
                                || ((EditVerticesEnabled && (activeGraphic.Geometry is Envelope)));
            // Writing the private fields does not raise the properties' change callbacks; the flag
            // around them guards OnSettingsPropertyChanged.
            editVerticesEnabled = EditVerticesEnabled && !(activeGraphic.Geometry is Envelope) && !(activeGraphic.Geometry is MapPoint);
            rotateEnabled = RotateEnabled && !(activeGraphic.Geometry is Envelope) && !(activeGraphic.Geometry is MapPoint);
            ignoreSettingsChange = false;
        }

        private void AddVertices()
        {
            // Paths keep a handle on their end point; ring closing points get none, because they
            // repeat the first point.
            if (activeGraphic.Geometry is Polyline)
            {
                var polyline = activeGraphic.Geometry as Polyline;
                foreach (PointCollection ps in polyline.Paths)
                    BuildHoverLines(activeGraphic, ps, true);
            }
            else if (activeGraphic.Geometry is Polygon)
            {
                var polygon = activeGraphic.Geometry as Polygon;
                foreach (PointCollection ps in polygon.Rings)
                    BuildHoverLines(activeGraphic, ps, false);
            }
        }

        /// <summary>
        /// Attached only to the geometry instance adopted at edit start; HandleEditComplete sets
        /// the flag itself after gestures that replace the geometry object.
        /// </summary>
        private void Geometry_GeometryChanged(object sender, EventArgs e)
        {
            geometryDirty = true;         
        }

        /// <summary>
        /// Clearing the user's graphics or the map's layers unsubscribes from that collection and
        /// cancels the edit.
        /// </summary>
        private void Graphics_CollectionClearing(object sender, EventArgs e)
        {
            if (sender is GraphicCollection)
            {
                GraphicCollection graphics = sender as GraphicCollection;
                graphics.CollectionClearing -= Graphics_CollectionClearing;
            }
            else if (sender is LayerCollection)
            {
                LayerCollection layers = sender as LayerCollection;
                layers.CollectionClearing -= Graphics_CollectionClearing;
            }
            CancelEdit();
        }


        /// <summary>
        /// Removing the source graphic from its layer, or its layer from the map, cancels the edit;
        /// a graphic is matched only against a graphics collection and a layer only against a layer
        /// collection.
        /// </summary>
        private void Graphics_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                GraphicCollection graphicsCollection = null;
                LayerCollection layextCollection = null;
                if (sender is GraphicCollection)
                {
                    graphicsCollection = sender as GraphicCollection;
                }
                else if (sender is LayerCollection)
                {
                    layextCollection = sender as LayerCollection;
                }

                foreach (var oldItem in e.OldItems)
                {
                    if (oldItem is Graphic && (oldItem as Graphic) == layerGraphic && graphicsCollection != null)
                    {
                        graphicsCollection.CollectionChanged -= Graphics_CollectionChanged;
                        CancelEdit();
                        break;
                    }
                    else if (oldItem is GraphicsLayer && (oldItem as GraphicsLayer) == layerGraphic.Layer && layextCollection != null)
                    {
                        layextCollection.CollectionChanged -= Graphics_CollectionChanged;
                        CancelEdit();
                        break;
                    }
                }
            }
        }


        /// <summary>
        /// An outside change to the source geometry cancels the edit, so the working copy is not
        /// written over that change.
        /// </summary>
        private void OriginalGeometry_GeometryChanged(object sender, EventArgs e)
        {
            ESRI.ArcGIS.Client.Geometry.Geometry g = sender as ESRI.ArcGIS.Client.Geometry.Geometry;
            g.GeometryChanged -= OriginalGeometry_GeometryChanged;
            CancelEdit();
        }

        /// <summary>
        /// For each segment adds a handle at its start point and a segment line, tagging the handle
        /// with its collection so dragging and removal find it. An open path of 3 points gives 2
        /// handles and 2 lines in the loop plus the end handle, 3 in all; a closed ring of 5 points
        /// (4 distinct) gives 4 handles and 4 lines.
        /// </summary>
        private void BuildHoverLines(Graphic graphic, PointCollection ps, bool includeLastPoint)
        {
            Graphic lastSegmentGraphic = null;
            for (int i = 0; i < ps.Count - 1; i++)
            {
                Graphic pGraphic = AddVertexToEditLayer(graphic, vertexLayer, ps[i]);
                if (i == 0)
                    lastSegmentGraphic = pGraphic;

                MapPoint p0 = ps[i];
                MapPoint p1 = ps[i + 1];

                AddHoverLineSegment(ps, p0, p1, graphic);

                pGraphic.Attributes.Add("PointCollection", ps);
            }

            // For a closed ring, link the closing point to the first vertex
            // so that both are moved together
            if (ps.Count > 2 && !includeLastPoint)
            {
                MapPoint first = ps[0];
                MapPoint last = ps[ps.Count - 1];
                if (first.X == last.X && first.Y == last.Y)
                {
                    lastSegmentGraphic.Attributes.Add("lastPnt", last);
                }
            }

            if (includeLastPoint)
            {
                // Add the last point as a control
                Graphic gControl = AddVertexToEditLayer(graphic, vertexLayer, ps[ps.Count - 1]);
                gControl.Attributes.Add("PointCollection", ps);
            }
        }

        /// <summary>
        /// The segment's two points are p0 and p1 themselves, and AddVertex later finds the
        /// insertion index by looking up p0 in ps. Z index 4 keeps segments below vertex handles
        /// (5) and above scale handles (3), the snap distance marker (2) and the box (1).
        /// </summary>
        private void AddHoverLineSegment(PointCollection ps, MapPoint p0, MapPoint p1, Graphic graphic)
        {
            Polyline polyline = new Polyline();
            polyline.Paths.Add(new PointCollection());
            polyline.Paths[0].Add(p0);
            polyline.Paths[0].Add(p1);

            Graphic pLine = new Graphic() { Geometry = polyline, Symbol = hoverLine };
            pLine.SetZIndex(4);
            vertexLayer.Graphics.Add(pLine);
            pLine.Attributes.Add("PointCollection", ps);
            pLine.Attributes.Add("Feature", graphic);
        }

        /// <summary>
        /// The handle's geometry is the point p from the shape, so moving the handle's point moves
        /// the shape's vertex. The Feature attribute lets RebuildVertices find and remove it, and a
        /// double-click removes the vertex.
        /// </summary>
        private Graphic AddVertexToEditLayer(Graphic graphic, GraphicsLayer layer, MapPoint p)
        {
            Graphic pControl = new Graphic() { Geometry = p, Symbol = UseVertexSymbol };
            pControl.SetZIndex(5);
            layer.Graphics.Add(pControl);
            pControl.Attributes.Add("Feature", graphic);
            MouseExtensions.AddDoubleClick(pControl, vertex_doubleClick);

            return pControl;
        }

        /// <summary>
        /// The box is drawn whenever scaling or rotating is possible, or when moving is the only
        /// remaining gesture. Scale handles get visibilities from the extent: for a horizontal line
        /// of width 10 and height 0, the top-left and top-right handles, at the line's two ends,
        /// stay visible while the bottom corners and mid-edge handles are collapsed.
        /// </summary>
        private void BuildTransformBox()
        {
            if (!rotateEnabled && !scaleEnabled && !MoveEnabled)
                return;
            if (activeGraphic == null || vertexLayer == null)
                return;

            var env = activeGraphic.Geometry.Extent;

            bool buildBox = rotateEnabled || scaleEnabled || (MoveEnabled && !editVerticesEnabled);

            if (buildBox)
            {
                transformBox = new Graphic() { Geometry = env.AsPolyline(), Symbol = UseScaleBoxSymbol };
                transformBox.SetZIndex(1);
                vertexLayer.Graphics.Add(transformBox);
            }

            if (scaleEnabled)
            {
                scalePoints = new GraphicCollection();
                Visibility hVisibility = env.Width > 0 ? Visibility.Visible : Visibility.Collapsed;
                Visibility vVisibility = env.Height > 0 ? Visibility.Visible : Visibility.Collapsed;
                Visibility allVisibility = (env.Width > 0 && env.Height > 0) ? Visibility.Visible : Visibility.Collapsed;

                // Mid-edge handles would scale one axis alone, so they are built only when the
                // aspect ratio is free and the geometry is not an Envelope.
                if (!MaintainAspectRatio && activeGraphic != null && !(activeGraphic.Geometry is Envelope))
                {
                    double midX = env.XMin + env.Width / 2.0;
                    double midY = env.YMin + env.Height / 2.0;
                    scalePoints.Add(AddScalePoint(new MapPoint(env.XMin, midY), VerticalAlignment.Center, HorizontalAlignment.Left, allVisibility));
                    scalePoints.Add(AddScalePoint(new MapPoint(midX, env.YMax), VerticalAlignment.Top, HorizontalAlignment.Center, allVisibility));
                    scalePoints.Add(AddScalePoint(new MapPoint(env.XMax, midY), VerticalAlignment.Center, HorizontalAlignment.Right, allVisibility));
                    scalePoints.Add(AddScalePoint(new MapPoint(midX, env.YMin), VerticalAlignment.Bottom, HorizontalAlignment.Center, allVisibility));
                }
                scalePoints.Add(AddScalePoint(new MapPoint(env.XMin, env.YMax), VerticalAlignment.Top, HorizontalAlignment.Left, Visibility.Visible));
                scalePoints.Add(AddScalePoint(new MapPoint(env.XMax, env.YMax), VerticalAlignment.Top, HorizontalAlignment.Right, hVisibility));
                scalePoints.Add(AddScalePoint(new MapPoint(env.XMax, env.YMin), VerticalAlignment.Bottom, HorizontalAlignment.Right, allVisibility));
                scalePoints.Add(AddScalePoint(new MapPoint(env.XMin, env.YMin), VerticalAlignment.Bottom, HorizontalAlignment.Left, vVisibility));
            }

            if (rotateEnabled)
            {
                // The rotate handle sits at the middle of the top edge.
                rotatePoint = new Graphic() { Geometry = new MapPoint(env.XMin + env.Width / 2.0, env.YMax), Symbol = UseRotatePointSymbol };
                rotatePoint.SetZIndex(1);
                vertexLayer.Graphics.Add(rotatePoint);
            }
        }

        /// <summary>
        /// The alignment attributes record which sides of the box the handle stands for;
        /// UpdateTransformBox and GetOppositeCorner read them. Scale handles carry no Feature
        /// attribute, so RebuildVertices leaves them alone.
        /// </summary>
        private Graphic AddScalePoint(MapPoint pos, VerticalAlignment vA, HorizontalAlignment hA, Visibility visibility)
        {
            Graphic p = new Graphic() { Geometry = pos };
            p.Attributes["VerticalAlignment"] = vA;
            p.Attributes["HorizontalAlignment"] = hA;
            p.Symbol = UseScalePointSymbol;
            p.Visibility = visibility;
            p.SetZIndex(3);
            vertexLayer.Graphics.Add(p);
            return p;
        }


        /// <summary>
        /// Refits the box and handles to the current extent. During a scale drag the arguments give
        /// the anchor corner; if the anchor is no longer on its own side of the new extent within
        /// half a pixel, the shape crossed it and that axis's handles swap sides. Example: anchor
        /// bottom-left at (0,0), top-right dragged to (-5,10); the extent runs from X -5 to 0, the
        /// anchor is not at XMin, so right-side handles move to X -5. Without an anchor both flags
        /// are true and handles take plain extent sides.
        /// </summary>
        private void UpdateTransformBox(VerticalAlignment fixedVA = VerticalAlignment.Center, HorizontalAlignment fixedHA = HorizontalAlignment.Center, MapPoint fixedPoint = null)
        {
            if (!rotateEnabled && !scaleEnabled && !MoveEnabled)
                return;
            if (transformBox == null || activeGraphic == null || activeGraphic.Geometry == null || activeGraphic.Geometry.Extent == null)
                return;

            Envelope env = activeGraphic.Geometry.Extent;

            if (rotateEnabled || scaleEnabled || MoveEnabled)
            {
                transformBox.Geometry = env.AsPolyline();
                transformBox.Visibility = Visibility.Visible;
            }
            else
                transformBox.Visibility = Visibility.Collapsed;

            double midX = env.XMin + env.Width / 2.0;
            double midY = env.YMin + env.Height / 2.0;
            if (rotatePoint != null)
            {
                rotatePoint.Geometry = new MapPoint(midX, env.YMax);
                rotatePoint.Visibility = rotateEnabled ? Visibility.Visible : Visibility.Collapsed;
            }

            if (scalePoints != null)
            {
                // Already flipped, everything is switched around
                bool wasFlippedVertically = fixedPoint == null || !((fixedVA == VerticalAlignment.Top && RoundedValuesEqual(fixedPoint.Y, env.YMax))
                                                                      || (fixedVA == VerticalAlignment.Bottom && RoundedValuesEqual(fixedPoint.Y, env.YMin)));

                bool wasFlippedHorizontally = fixedPoint == null || !((fixedHA == HorizontalAlignment.Left && RoundedValuesEqual(fixedPoint.X, env.XMin))
                                                                        || (fixedHA == HorizontalAlignment.Right && RoundedValuesEqual(fixedPoint.X, env.XMax)));
                isFlipped = wasFlippedHorizontally || wasFlippedVertically;

                Visibility hVisibility = env.Width > 0 ? Visibility.Visible : Visibility.Collapsed;
                Visibility vVisibility = env.Height > 0 ? Visibility.Visible : Visibility.Collapsed;
                Visibility allVisibility = (env.Width > 0 && env.Height > 0) ? Visibility.Visible : Visibility.Collapsed;

                foreach (var p in scalePoints)
                {
                    var pos = p.Geometry as MapPoint;
                    var vA = (VerticalAlignment)p.Attributes["VerticalAlignment"];
                    var hA = (HorizontalAlignment)p.Attributes["HorizontalAlignment"];

                    if (vA == VerticalAlignment.Center || hA == HorizontalAlignment.Center)
                    {
                        p.Visibility = MaintainAspectRatio ? Visibility.Collapsed : Visibility.Visible;
                    }

                    pos.Y = vA == VerticalAlignment.Center ? midY : fixedPoint == null ? (vA == VerticalAlignment.Top ? env.YMax : env.YMin) : (vA == fixedVA ? fixedPoint.Y : vA == VerticalAlignment.Top ? (wasFlippedVertically ? env.YMin : env.YMax) : (wasFlippedVertically ? env.YMax : env.YMin));
                    pos.X = hA == HorizontalAlignment.Center ? midX : fixedPoint == null ? (hA == HorizontalAlignment.Right ? env.XMax : env.XMin) : (hA == fixedHA ? fixedPoint.X : hA == HorizontalAlignment.Right ? (wasFlippedHorizontally ? env.XMin : env.XMax) : (wasFlippedHorizontally ? env.XMax : env.XMin));
                    // Mid-edge handles need a non-zero width and height, the anchor stays visible,
                    // and the other corners follow the same rules BuildTransformBox used; top-left
                    // keeps its current visibility.
                    p.Visibility = vA == VerticalAlignment.Center || hA == HorizontalAlignment.Center ? allVisibility : vA == fixedVA && hA == fixedHA ? Visibility.Visible : (hA == HorizontalAlignment.Right ? (vA == VerticalAlignment.Top ? hVisibility : allVisibility) : (vA == VerticalAlignment.Bottom ? vVisibility : p.Visibility));
                }
            }

        }

        /// <summary>
        /// Tolerance is half of Map.Resolution in map units, about half a screen pixel; with
        /// resolution 2, values within 1 unit count as equal. Without a map nothing counts as
        /// equal, so an anchor reads as flipped.
        /// </summary>
        private bool RoundedValuesEqual(double a, double b)
        {
            if (this.Map != null)
                return Math.Abs(a - b) < Map.Resolution * .5;
            else
                return false;
        }

        #endregion
        #region Editing Special Methods

        /// <summary>
        /// Finalizes an edit when <see cref="EditGeometry"/> is editing one and is no longer
        /// needed. Sometimes this may happen automatically, such as when a graphic
        /// being edited gets removed from the map.
        /// </summary>
        public void StopEdit()
        {
            StopEdit(false, false);
        }

        /// <summary>
        /// Cancels an edit and serves a similar function as StopEdit. Unlike StopEdit, 
        /// no modification of the graphic occurs when this occurs
        /// </summary>
        public void CancelEdit()
        {
            // A canceled edit still unhides the source graphic and raises EditCanceled, but never
            // assigns the working geometry.
            StopEdit(false, true);
        }

        /// <summary>
        /// Tears down the handle layer and tracking. With deletingVertex true it stops there,
        /// keeping the working copy, source reference, dirty flag and undo history for StartEdit to
        /// rebuild handles around. Otherwise it clears history, restores and unhooks the source
        /// graphic, commits if dirty and not canceled, raises the closing event and resets the
        /// gesture state.
        /// </summary>
        private void StopEdit(bool deletingVertex, bool cancelEdit = false)
        {
            if (vertexLayer != null)
            {
                // Clears the editing graphics
                vertexLayer.ClearGraphics();
                // Remove the temporary editing layer
                Map.InternalLayers.Remove(vertexLayer);
                // Release vertexLayer
                vertexLayer.MouseLeftButtonDown -= vertexLayer_MouseLeftButtonDown;
                vertexLayer.MouseLeave -= vertexLayer_MouseLeave;
                vertexLayer.MouseEnter -= vertexLayer_MouseEnter;
                vertexLayer = null;
            }

            // Tracking is ended before the history and working copy are dropped, since
            // StopTracking can still finalize a pending gesture through HandleEditComplete.
            StopTracking();
            if (!deletingVertex)
            {
                // Clears the edit history
                UndoStack.Clear();

                if (layerGraphic != null)
                {
                    layerGraphic.Visibility = Visibility.Visible;
                    if (layerGraphic.Geometry != null)
                        layerGraphic.Geometry.GeometryChanged -= OriginalGeometry_GeometryChanged;
                    if (layerGraphic.Layer != null)
                    {
                        if (layerGraphic.Layer.Map != null)
                        {
                            layerGraphic.Layer.Map.Layers.CollectionClearing -= Graphics_CollectionClearing;
                            layerGraphic.Layer.Map.Layers.CollectionChanged -= Graphics_CollectionChanged;
                        }
                        if (layerGraphic.Layer.Graphics != null)
                        {
                            layerGraphic.Layer.Graphics.CollectionClearing -= Graphics_CollectionClearing;
                            layerGraphic.Layer.Graphics.CollectionChanged -= Graphics_CollectionChanged;
                        }
                    }
                    // The working geometry replaces the source geometry only after a real change
                    // and only when not canceling.
                    if (geometryDirty && activeGraphic != null && !cancelEdit)
                    {
                        layerGraphic.Geometry = activeGraphic.Geometry;
                        layerGraphic.SetElementReference(null); // Remove graphic references.  Graphic element will be recreated and attached when shown.
                    }
                }

                // The closing event is raised only when an edit had started; its geometry is the
                // source graphic's, which holds the edited result after a commit.
                if (activeGraphic != null)
                {
                    activeGraphic.Geometry.GeometryChanged -= Geometry_GeometryChanged;
                    activeGraphic = null;
                    Action action = (cancelEdit || !geometryDirty) ? Action.EditCanceled : Action.EditCompleted;
                    OnGeometryEdit(layerGraphic, null, null, action, layerGraphic.Geometry);
                }

                geometryDirty = false;
                editGraphic = null;

                startPos = null;
                baseShape = null;
                transformBox = null;
                scalePoints = null;
                rotatePoint = null;
                geomCenter = null;
                frameOffset = 0;
            }

            ResetSnapping();
        }

        /// <summary>
        /// When wrap-around is on, the same vertex can appear in several world frames. The offset
        /// is the frame difference times twice the dateline value; with GetFrame giving 0 for the
        /// vertex and 1 for the pointer and a dateline value D, the offset is -2D, added to each
        /// pointer X in UpdateVertexPosition so the vertex moves within its own frame.
        /// </summary>
        private void SetFrameOffset(MapPoint vertex, MapPoint inputMapPoint)
        {
            if (Map.WrapAroundIsActive)
            {
                int segment = 0;
                int inputSegment = 0;
                segment = Envelope.GetFrame(vertex.X, Map.Dateline);
                inputSegment = Envelope.GetFrame(inputMapPoint.X, Map.Dateline);

                // Offset per frame is the "full" width available * 2 * frame distance
                frameOffset = (segment - inputSegment) * 2 * Map.Dateline;
            }
            else
            {
                frameOffset = 0;
            }
        }



        #endregion
        #region Touch handling


        /// <summary>
        /// Leaving an edit graphic removes the midpoint marker and the snap distance marker.
        /// </summary>
        private void vertexLayer_MouseLeave(object sender, GraphicMouseEventArgs e)
        {
            if (e.StylusDevice != null && e.StylusDevice.TabletDevice.Type == TabletDeviceType.Touch)
                // If we're using gestures, we don't want to perform these actions
                return;

            RemoveSnapVertex();
        }

        /// <summary>
        /// Entering a segment line shows the insertion marker at its midpoint.
        /// </summary>
        private void vertexLayer_MouseEnter(object sender, GraphicMouseEventArgs e)
        {
            if (e.StylusDevice != null && e.StylusDevice.TabletDevice.Type == TabletDeviceType.Touch)
                // If we're using gestures, we don't want to perform these actions
                return;

            CreateSnapPoint(e.Graphic);
        }

        /// <summary>
        /// The sender is the vertex handle that was double-clicked; the result of RemoveVertex is
        /// not used here.
        /// </summary>
        private void vertex_doubleClick(object sender, MouseButtonEventArgs e)
        {
            RemoveVertex(sender as Graphic);
        }

        /// <summary>
        /// Stores the press position as the rotation start and, for point handles, sets the
        /// wrap-around frame offset before choosing the gesture.
        /// </summary>
        private void vertexLayer_MouseLeftButtonDown(object sender, GraphicMouseButtonEventArgs e)
        {
            var screenPoint = e.GetPosition(Map);
            var g = e.Graphic;
            var isStylus = e.StylusDevice != null && e.StylusDevice.TabletDevice.Type == TabletDeviceType.Stylus;

            startPos = Map.ScreenToMap(screenPoint);

            if (g.Geometry is MapPoint)
                SetFrameOffset(g.Geometry as MapPoint, startPos);

            e.Handled = true;

            DragOrAddVertex(g, screenPoint, isStylus);
        }

        #endregion
        #region Moving and Transforming

        /// <summary>
        /// Each gesture pushes a snapshot of the current geometry and clears the redo stack, so one
        /// undo reverts one gesture. The map's cursor is saved and hidden, and the map takes focus
        /// so snap-key presses reach Map_KeyDown.
        /// </summary>
        private void StartTracking()
        {
            if (activeGraphic != null)
            {
                RedoStack.Clear();
                UndoStack.Push(ESRI.ArcGIS.Client.Geometry.Geometry.Clone(activeGraphic.Geometry));
            }
            Map.KeyDown += Map_KeyDown;
            Map.KeyUp += Map_KeyUp;
            Map.MouseMove += Map_MouseMove;
            Map.MouseLeftButtonUp += Map_MouseLeftButtonUp;
            Map.MouseLeave += MyMap_MouseLeave;
            mapCursor = Map.Cursor;
            Map.Cursor = Cursors.None;
            Map.Focus();
        }

        /// <summary>
        /// Hides handles by setting their symbol to null rather than collapsing them, so Visibility
        /// keeps describing which handles the extent allows and is respected when symbols come
        /// back; GetOppositeCorner reads that Visibility mid-drag. Segment lines, the working copy
        /// and the snap marker are left alone.
        /// </summary>
        private void ToggleVertices(bool show, bool showRotate = false, bool showScale = false, bool showBox = false)
        {
            if (vertexLayer == null)
                return;

            foreach (Graphic g in vertexLayer.Graphics)
            {
                if (g != activeGraphic && g != snapVertex)
                {
                    if (g.Geometry is MapPoint)
                    {
                        if (g == rotatePoint)
                        {
                            g.Symbol = showRotate && g.Visibility == Visibility.Visible ? UseRotatePointSymbol : null;
                        }
                        else if (scalePoints != null && scalePoints.Contains(g))
                        {
                            g.Symbol = showScale && g.Visibility == Visibility.Visible ? UseScalePointSymbol : null;
                        }
                        else
                        {
                            g.Symbol = show && g.Visibility == Visibility.Visible ? UseVertexSymbol : null;
                        }
                    }
                    else if (g == transformBox)
                    {
                        g.Symbol = (showBox || showRotate || showScale) && g.Visibility == Visibility.Visible ? UseScaleBoxSymbol : null;
                    }
                }
            }
        }

        /// <summary>
        /// Leaving the map ends tracking, and StopTracking finalizes any gesture that already saw a
        /// mouse move.
        /// </summary>
        private void MyMap_MouseLeave(object sender, MouseEventArgs e)
        {
            if (e.StylusDevice != null && e.StylusDevice.TabletDevice.Type == TabletDeviceType.Touch)
                return;

            StopTracking();
        }

        private void Map_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            HandleEditComplete();
        }

        private void Map_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.StylusDevice != null && e.StylusDevice.TabletDevice.Type == TabletDeviceType.Touch)
                // If we're using gestures, we don't want to perform these actions
                return;

            var screenPoint = e.GetPosition(Map);
            var mapPoint = Map.ScreenToMap(screenPoint);

            HandleElementMove(screenPoint, mapPoint);
        }

        /// <summary>
        /// The repeat guard ignores auto-repeated KeyDown while the key is held. Snapping runs at
        /// once at the last pointer position, so the vertex jumps to its target without the mouse
        /// moving; only a point handle being dragged qualifies.
        /// </summary>
        private void Map_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == snapKey && !snappingEnabled)
            {
                if (DraggingVertex == null || DraggingVertex.Geometry == null || !(DraggingVertex.Geometry is MapPoint))
                    return;
                snappingEnabled = true;
                MapPoint tempPoint = UpdateSnapGraphic(lastPosition, snappingEnabled && !movingGeometry);
                if (tempPoint != null)
                    UpdateVertexPosition(tempPoint, false);
            }
        }

        /// <summary>
        /// Releasing the snap key removes the distance marker and returns the vertex to the
        /// unsnapped pointer position.
        /// </summary>
        private void Map_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == snapKey)
            {
                snappingEnabled = false;
                UpdateSnapGraphic(lastPosition, snappingEnabled);
                UpdateVertexPosition(Map.ScreenToMap(lastPosition), false);
            }
        }

        private void RemoveSnapVertex()
        {
            // Remove the snap graphic not already being edited
            if (snapVertex != null)
            {
                vertexLayer.Graphics.Remove(snapVertex);
                snapVertex = null;
            }

            RemoveSnapGraphic();
        }

        /// <summary>
        /// Only segment lines qualify: polylines other than the working copy and the box. Their
        /// extent center is the segment midpoint, and no marker appears during a drag or when
        /// vertices cannot be edited.
        /// </summary>
        private void CreateSnapPoint(Graphic graphic)
        {
            // Create a snap point on a line we're editing
            if (DraggingVertex != null || vertexLayer == null || !editVerticesEnabled)
                return;

            if (graphic.Geometry is Polyline && graphic != activeGraphic && graphic != transformBox)
            {
                Polyline line = graphic.Geometry as Polyline;
                MapPoint center = line.Extent.GetCenter();

                if (snapVertex == null)
                {
                    snapVertex = new Graphic() { Symbol = useSnapSymbol };
                    snapVertex.SetZIndex(3);
                    vertexLayer.Graphics.Add(snapVertex);
                }
                snapVertex.Geometry = center;
            }
        }

        /// <summary>
        /// Refuses to shrink a ring below a triangle or a path below two points, returning false.
        /// Removing a polygon's first point also replaces the closing point: ring A B C D A loses
        /// its last entry, gains a copy of B, then loses A, giving B C D B. The handles are rebuilt
        /// around the same working copy without ending the edit.
        /// </summary>
        private bool RemoveVertex(Graphic graphic)
        {
            // Remove a vertex
            PointCollection points = graphic.Attributes["PointCollection"] as PointCollection;
            Graphic g = graphic.Attributes["Feature"] as Graphic;
            // A ring of 5 points (4 distinct) may drop to 4; a ring of 4 is refused. A path of 3
            // may drop to 2; a path of 2 is refused.
            if ((g.Geometry is Polygon) && points.Count < 5)
                // Don't let the polygon drop below a triangle, 3 points plus repeating first point equals 4 points
                return false;
            if ((g.Geometry is Polyline) && points.Count < 3)
                // Don't let the line drop below 2 points
                return false;

            int index = points.IndexOf(graphic.Geometry as MapPoint);
            if (g.Geometry is Polygon && index == 0)
            {
                // Removing the first point, so replace the closing point as well
                points.RemoveAt(points.Count - 1);
                points.Add(new MapPoint(points[1].X, points[1].Y, points[1].Z, points[1].M, points[1].SpatialReference));
            }
            var toRemove = points[index];
            points.RemoveAt(index);

            // Abort current edit since the edit is already done.  Backup the current graphic adhoc
            StopEdit(true);
            // The Feature graphic is the working copy, so the rebuild reuses its geometry with the
            // removal already applied.
            StartEdit(g, g.Symbol, true);

            OnGeometryEdit(layerGraphic, null, toRemove, Action.VertexRemoved, activeGraphic.Geometry);
            return true;
        }

        /// <summary>
        /// Decides the gesture in order: a point handle is dragged; a segment line with the
        /// insertion marker shown gets a vertex if the press is near its midpoint; otherwise the
        /// whole shape is moved when allowed. With moving off, a press on the working copy ends the
        /// edit. A press on a segment line with no marker shown does nothing.
        /// </summary>
        private bool DragOrAddVertex(Graphic graphic, Point screenPoint, bool isStylus = false)
        {
            ResetSnapping();

            if (graphic.Geometry is MapPoint)
            {
                // Start dragging the vertex to a new position
                DragVertex(graphic);
                return true;
            }
            if (graphic.Geometry is Polyline && graphic != activeGraphic && graphic != transformBox)
            {
                if (snapVertex == null || snapVertex.Geometry == null || AddVertex(graphic, screenPoint, false, isStylus))
                    return true;
            }
            if (MoveEnabled)
            {
                MapPoint screenMapPoint = Map.ScreenToMap(screenPoint);
                BeginMove(screenMapPoint);
            }
            else if (graphic == activeGraphic)
            {
                // User has clicked on the frame of an editable region.  Stop the edit.
                StopEdit();
            }
            
            return false;
        }

        private void DragVertex(Graphic graphic)
        {
            SetDraggingVertex(graphic);
            StartTracking();

            // The start position is copied into a new point because the handle's own point is
            // changed in place during the drag.
            fromPoint = new MapPoint((graphic.Geometry as MapPoint).X, (graphic.Geometry as MapPoint).Y,
                                                (graphic.Geometry as MapPoint).Z, (graphic.Geometry as MapPoint).M, (graphic.Geometry as MapPoint).SpatialReference);
        }

        /// <summary>
        /// Tracking starts before movingGeometry is set, and dragStart is the press point from
        /// which the first offset is measured.
        /// </summary>
        private void BeginMove(MapPoint mapPoint)
        {
            StartTracking();
            movingGeometry = true;
            hasMoved = false;
            dragStart = mapPoint;
        }

        /// <summary>
        /// Inserts a vertex when the press is within 6 pixels of the segment midpoint, 10 for a
        /// stylus or 15 for touch. With resolution 2, a press 8 map units away is 4 pixels, 16
        /// squared against 36, so it qualifies. The new point goes after the segment's first point,
        /// the line is replaced by two lines, and the new handle is dragged at once.
        /// </summary>
        private bool AddVertex(Graphic graphic, Point screenPoint, bool isTouch, bool isStylus = false)
        {
            var mapPoint = Map.ScreenToMap(screenPoint);
            Polyline line = graphic.Geometry as Polyline;
            MapPoint center = line.Extent.GetCenter();

            // Use resolution to convert screen coordinates to map distance
            double dist2 = Math.Pow((center.X - mapPoint.X) / Map.Resolution, 2) + Math.Pow((center.Y - mapPoint.Y) / Map.Resolution, 2);

            // Convert size to squared value
            double size2 = isTouch ? Math.Pow(15, 2) : (isStylus ? Math.Pow(10, 2) : Math.Pow(6, 2));

            // Tolerance is sloppy on devices, so adding a modest amount of tolerance when using pen/touch
            if (dist2 < size2)
            {
                PointCollection points = graphic.Attributes["PointCollection"] as PointCollection;
                Graphic g = graphic.Attributes["Feature"] as Graphic;

                SetDraggingVertex(AddVertexToEditLayer(g, vertexLayer, mapPoint));
                StartTracking();

                // The new handle needs its collection so it can later be dragged or removed like
                // the others.
                DraggingVertex.Attributes.Add("PointCollection", points);
                int insertIndex = points.IndexOf(line.Paths[0][0]);
                points.Insert(insertIndex + 1, mapPoint);

                // remove the line since it will be replaced with 2 new lines
                vertexLayer.Graphics.Remove(graphic);
                AddHoverLineSegment(points, line.Paths[0][0], mapPoint, g);
                AddHoverLineSegment(points, mapPoint, line.Paths[0][1], g);

                OnGeometryEdit(layerGraphic, mapPoint, null, Action.VertexAdded, activeGraphic.Geometry);

                lastPosition = screenPoint;
                fromPoint = new MapPoint(mapPoint.X, mapPoint.Y, mapPoint.Z, mapPoint.M, mapPoint.SpatialReference);
                
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes any snap marker before changing the selected handle; null clears the selection.
        /// </summary>
        private void SetDraggingVertex(Graphic graphic)
        {
            if (vertexLayer != null)
                RemoveSnapVertex();
            if (DraggingVertex != null)
                DraggingVertex.UnSelect();

            DraggingVertex = graphic;

            if (DraggingVertex != null)
                DraggingVertex.Select();
        }

        /// <summary>
        /// Ends a gesture. hasEdit is cleared first, so the StopTracking call at the end does not
        /// run this method again. Handles get their symbols back from the effective modes, then the
        /// move, transform or vertex case is reported.
        /// </summary>
        private void HandleEditComplete()
        {
            hasEdit = false;
            bool buildBox = rotateEnabled || scaleEnabled || (MoveEnabled && !editVerticesEnabled);
            ToggleVertices(editVerticesEnabled, rotateEnabled, scaleEnabled, buildBox);

            if (movingGeometry)
            {
                // A move turned an Envelope working copy into a polygon; if the source was an
                // Envelope it is turned back into one from the extent, and marked dirty since that
                // replaces the geometry object.
                if (layerGraphic != null && layerGraphic.Geometry is Envelope && activeGraphic != null && !(activeGraphic.Geometry is Envelope))
                {
                    activeGraphic.Geometry = activeGraphic.Geometry.Extent.Clone();
                    geometryDirty = true;
                }

                UpdateBaseShapeAndCenter(true, true);

                if (hasMoved)
                    OnGeometryEdit(layerGraphic, null, null, Action.GeometryMoved, activeGraphic.Geometry);

                UpdateTransformBox();
                movingGeometry = false;
                // A press and release without movement on the shape ends the edit.
                if (!hasMoved)
                    StopEdit();
            }
            else if (activeGraphic != null && DraggingVertex != null && DraggingVertex.Geometry is MapPoint)
            {
                if (DraggingVertex == rotatePoint || (scalePoints != null && scalePoints.Contains(DraggingVertex)))
                {
                    // Rotate and Scale put a new geometry object on the working copy, which the
                    // dirty-tracking handler is not attached to, so the flag is set here.
                    geometryDirty = true;

                    // Rotation re-snapshots the shape but keeps the pivot; scaling moves the
                    // center and re-snapshots the shape only when the drag crossed the anchor.
                    bool updateBaseShape = DraggingVertex == rotatePoint || isFlipped;
                    bool updateGeomCenter = DraggingVertex != rotatePoint;
                    UpdateBaseShapeAndCenter(updateBaseShape, updateGeomCenter);

                    OnGeometryEdit(layerGraphic, null, null, DraggingVertex == rotatePoint ? Action.GeometryRotated : Action.GeometryScaled, activeGraphic.Geometry);
                    RebuildTransformBox();
                    RebuildVertices();
                }
                else if (fromPoint != null)
                {
                    // A drag that ends where it started raises no event.
                    if (fromPoint.X != (DraggingVertex.Geometry as MapPoint).X || fromPoint.Y != (DraggingVertex.Geometry as MapPoint).Y)
                    {
                        UpdateBaseShapeAndCenter(true, true);
                        OnGeometryEdit(layerGraphic, DraggingVertex.Geometry as MapPoint, fromPoint, Action.VextedMoved, activeGraphic.Geometry);
                    }
                }
            }

            StopTracking();
        }

        /// <summary>
        /// Removes every graphic tagged with Feature, meaning vertex handles and segment lines,
        /// then rebuilds them from the current geometry. The matches are first gathered into a
        /// separate collection, because removing while enumerating a query over the same collection
        /// would change it mid-enumeration.
        /// </summary>
        private void RebuildVertices()
        {
            if (vertexLayer != null)
            {
                var verticesToRemove = from g in vertexLayer.Graphics where g.Attributes.ContainsKey("Feature") select g;
                GraphicCollection e = new GraphicCollection(verticesToRemove);
                foreach (Graphic g in e)
                {
                    vertexLayer.Graphics.Remove(g);
                }

                if (editVerticesEnabled)
                {
                    AddVertices();
                }
            }
        }

        /// <summary>
        /// Removes the box and handles that are still in the layer, then builds them again from the
        /// current effective modes and extent.
        /// </summary>
        private void RebuildTransformBox()
        {
            if (vertexLayer != null)
            {
                var toRemove = new List<Graphic>();
                if (transformBox != null)
                    toRemove.Add(transformBox);
                if (rotatePoint != null)
                    toRemove.Add(rotatePoint);
                if (scalePoints != null)
                    toRemove.AddRange(scalePoints);

                foreach (var g in toRemove)
                {
                    if (vertexLayer.Graphics.Contains(g))
                        vertexLayer.Graphics.Remove(g);
                }
                BuildTransformBox();
            }
        }

        /// <summary>
        /// Refreshes the scaling reference and rotation pivot from the current working geometry.
        /// </summary>
        private void UpdateBaseShapeAndCenter(bool updateBaseShape, bool updateGeomCenter)
        {
            if (activeGraphic == null || activeGraphic.Geometry == null)
                return;
            if (updateBaseShape)
                baseShape = ESRI.ArcGIS.Client.Geometry.Geometry.Clone(activeGraphic.Geometry);
            if (updateGeomCenter && activeGraphic.Geometry.Extent != null)
                geomCenter = activeGraphic.Geometry.Extent.GetCenter();
        }

        /// <summary>
        /// Perform an "Undo" operation on the last edit
        /// </summary>
        /// <remarks>
        /// Multiple undo operations are enabled by repeatly calling UndoLastEdit. 
        /// This is only supported within a single edit (using of the various StartEdit overloads).
        /// </remarks>
        public void UndoLastEdit()
        {
            if (activeGraphic == null || UndoStack.Count == 0)
                return;

            // The current state goes onto the redo stack before it is replaced. From start S0, a
            // drag pushes S0 and yields S1; undo pushes S1 to redo and restores S0; redo pushes S0
            // back and restores S1.
            RedoStack.Push(ESRI.ArcGIS.Client.Geometry.Geometry.Clone(activeGraphic.Geometry));
            UpdateGeometry(UndoStack.Pop(), true);
        }

        /// <summary>
        /// Perform a "Redo" operation
        /// </summary>
        public void RedoLastEdit()
        {
            if (activeGraphic == null || RedoStack.Count == 0)
                return;

            UndoStack.Push(ESRI.ArcGIS.Client.Geometry.Geometry.Clone(activeGraphic.Geometry));
            UpdateGeometry(RedoStack.Pop(), false);
        }

        /// <summary>
        /// Created on first use; a full StopEdit clears it, while the partial stop during vertex
        /// removal keeps it.
        /// </summary>
        Stack<ESRI.ArcGIS.Client.Geometry.Geometry> undoStack;
        private Stack<ESRI.ArcGIS.Client.Geometry.Geometry> UndoStack
        {
            get
            {
                if (undoStack == null)
                    undoStack = new Stack<ESRI.ArcGIS.Client.Geometry.Geometry>();
                return undoStack;
            }
        }

        Stack<ESRI.ArcGIS.Client.Geometry.Geometry> redoStack;
        private Stack<ESRI.ArcGIS.Client.Geometry.Geometry> RedoStack
        {
            get
            {
                if (redoStack == null)
                    redoStack = new Stack<ESRI.ArcGIS.Client.Geometry.Geometry>();
                return redoStack;
            }
        }

        /// <summary>
        /// With settingsChanged true the handles are rebuilt, so modes switched on or off take
        /// effect; otherwise the existing ones are only repositioned. Vertex handles are rebuilt
        /// either way, since the geometry's points may be different objects.
        /// </summary>
        private void RestartEdit(bool settingsChanged)
        {
            CheckForValidEditorSettings();

            UpdateBaseShapeAndCenter(true, true);
            if (settingsChanged)
                RebuildTransformBox();
            else
                UpdateTransformBox();
            RebuildVertices();
        }

        /// <summary>
        /// The popped snapshot becomes the working geometry, and the handles are refreshed around
        /// it before the event reports it.
        /// </summary>
        private void UpdateGeometry(ESRI.ArcGIS.Client.Geometry.Geometry geom, bool isUndo)
        {
            if (activeGraphic == null || geom == null)
                return;

            activeGraphic.Geometry = geom;
            RestartEdit(false);
            OnGeometryEdit(layerGraphic, null, null, isUndo ? Action.EditUndone : Action.EditRedone, activeGraphic.Geometry);            
        }

        /// <summary>
        /// Moves the whole shape by the distance since the previous mouse move, then, if a point
        /// handle is being dragged, moves that handle. Snapping applies to vertices only; scale and
        /// rotate handles follow the raw pointer.
        /// </summary>
        private void HandleElementMove(Point screenPoint, MapPoint mapPoint)
        {
            hasEdit = true;
            if (movingGeometry && MoveEnabled)
            {
                RemoveSnapGraphic();
                hasMoved = true;
                ToggleVertices(false, false, false, false);

                double dx = mapPoint.X - dragStart.X;
                double dy = mapPoint.Y - dragStart.Y;

                // Always make sure we're using a polygon when moving
                if (activeGraphic.Geometry is Envelope && activeGraphic.Geometry is Envelope)
                    activeGraphic.Geometry = (activeGraphic.Geometry as Envelope).AsPolygon();

                Offset(activeGraphic.Geometry, dx, dy);
                dragStart = mapPoint;
            }

            lastPosition = screenPoint;
            // During a whole-shape move no handle is dragged, so the method ends here.
            if (DraggingVertex == null || DraggingVertex.Geometry == null || !(DraggingVertex.Geometry is MapPoint))
                return;

            MapPoint snapPoint = mapPoint;
            bool isTransformPoint = DraggingVertex == rotatePoint || (scalePoints != null && scalePoints.Contains(DraggingVertex));
            if (!isTransformPoint)
            {
                // Update mouse position with any snapping
                snapPoint = UpdateSnapGraphic(screenPoint, snappingEnabled);
                // Without snapping, or with no target in range, the raw pointer position is used.
                if (snapPoint == null)
                    snapPoint = mapPoint;
            }
            UpdateVertexPosition(snapPoint, isTransformPoint);
        }

        /// <summary>
        /// Applies one pointer step to the dragged handle. The frame offset is added to the given
        /// point itself. Rotation turns the working geometry by the angle change around geomCenter;
        /// scaling maps baseShape onto the envelope between the anchor corner and the pointer; a
        /// vertex handle moves its point, and with it the shape.
        /// </summary>
        private void UpdateVertexPosition(MapPoint pnt, bool isTransformPoint)
        {
            if (DraggingVertex == null || activeGraphic == null || baseShape == null || baseShape.Extent == null)
                return;

            pnt.X += frameOffset;

            var dragPoint = DraggingVertex.Geometry as MapPoint;
            VerticalAlignment fixedVA = VerticalAlignment.Center;
            HorizontalAlignment fixedHA = HorizontalAlignment.Center;
            MapPoint fixestPoint = null;

            if (isTransformPoint)
            {
                bool rotating = DraggingVertex == rotatePoint;
                ToggleVertices(false, !rotating, !rotating, !rotating);

                if (rotating)
                {
                    if (geomCenter == null)
                        return;

                    // Both angles are measured from the center with Atan2 on the same axis
                    // arrangement, so only their difference matters. Center (0,0), start (0,10)
                    // gives π, pointer (10,0) gives π/2, so the change is -π/2.
                    double sAngle = Math.Atan2((startPos.X - geomCenter.X), (geomCenter.Y - startPos.Y));
                    double eAngle = Math.Atan2((pnt.X - geomCenter.X), (geomCenter.Y - pnt.Y));

                    double angleDelta = eAngle - sAngle;
                    // Advancing the start makes the next step measure only the new motion, since
                    // the geometry has already been turned by this one.
                    startPos = pnt;

                    activeGraphic.Geometry = Transform.Rotate(activeGraphic.Geometry, angleDelta, geomCenter);
                }
                else
                {
                    var alignment = (VerticalAlignment)DraggingVertex.Attributes["VerticalAlignment"];
                    var horAlignment = (HorizontalAlignment)DraggingVertex.Attributes["HorizontalAlignment"];

                    // The anchor is the visible corner sharing no side with the dragged handle; if
                    // none exists the step is skipped.
                    Graphic oppositeCorner = GetOppositeCorner(alignment, horAlignment);
                    if (oppositeCorner == null)
                        return;

                    fixestPoint = oppositeCorner.Geometry as MapPoint;
                    fixedVA = (VerticalAlignment)oppositeCorner.Attributes["VerticalAlignment"];
                    fixedHA = (HorizontalAlignment)oppositeCorner.Attributes["HorizontalAlignment"];

                    MapPoint movingToPoint = ESRI.ArcGIS.Client.Geometry.Geometry.Clone(DraggingVertex.Geometry) as MapPoint;
                    // A corner handle takes both coordinates from the pointer; a mid-edge handle
                    // takes only the coordinate along its axis and keeps its center coordinate.
                    movingToPoint.Y = alignment == fixedVA ? fixestPoint.Y : alignment != VerticalAlignment.Center ? pnt.Y : movingToPoint.Y;
                    movingToPoint.X = horAlignment == fixedHA ? fixestPoint.X : horAlignment != HorizontalAlignment.Center ? pnt.X : movingToPoint.X;

                    MapPoint endScalePoint = movingToPoint;
                    // A mid-edge handle is not a corner, so the far corner of the envelope comes
                    // from GetEndPoint. Extent 0..10 by 0..10, top-center dragged from (5,10) to
                    // (5,14): the anchor is bottom-right (10,0), the far corner top-left shifted
                    // to (0,14), and the new envelope spans 0..10 by 0..14.
                    if (horAlignment == HorizontalAlignment.Center || alignment == VerticalAlignment.Center)
                        endScalePoint = GetEndPoint(fixedVA, fixedHA, movingToPoint);

                    Envelope scaleEnv = Transform.UpdateEnvelope(fixestPoint, endScalePoint, fixedVA, fixedHA);
                    activeGraphic.Geometry = Transform.Scale(baseShape.Extent, scaleEnv, baseShape, fixestPoint, MaintainAspectRatio);
                }
            }
            else
            {
                dragPoint.X = pnt.X;
                dragPoint.Y = pnt.Y;

                // Dragging a ring's first handle also moves the closing point, so the ring stays
                // closed after snapping.
                if (DraggingVertex.Attributes.ContainsKey("lastPnt"))
                {
                    // Handle moving the last point of a closed polygon
                    // This ensures any snapping occurs correctly and the first and last points remain in sync
                    dragPoint = DraggingVertex.Attributes["lastPnt"] as MapPoint;
                    dragPoint.X = pnt.X;
                    dragPoint.Y = pnt.Y;
                }
            }
            UpdateTransformBox(fixedVA, fixedHA, fixestPoint);
        }

        /// <summary>
        /// Finds the corner diagonal to the anchor and shifts it by the distance the dragged handle
        /// moved, giving the far corner of the new envelope; null if no such corner is visible.
        /// </summary>
        private MapPoint GetEndPoint(VerticalAlignment fixedVA, HorizontalAlignment fixedHA, MapPoint scalePoint)
        {
            // Get the opposite corner
            Graphic oppositeCorner = GetOppositeCorner(fixedVA, fixedHA);
            if (oppositeCorner != null)
            {
                MapPoint oppositeCornerPoint = ESRI.ArcGIS.Client.Geometry.Geometry.Clone(oppositeCorner.Geometry) as MapPoint;

                double xDif = scalePoint.X - (DraggingVertex.Geometry as MapPoint).X;
                double yDif = scalePoint.Y - (DraggingVertex.Geometry as MapPoint).Y;

                oppositeCornerPoint.X += xDif;
                oppositeCornerPoint.Y += yDif;

                return oppositeCornerPoint;
            }

            return null;
        }

        /// <summary>
        /// Returns the first visible corner sharing neither side with the given alignment. An axis
        /// where the base extent has no size is not compared, so for a horizontal line, dragging
        /// the top-right end yields the top-left end as anchor. Mid-edge handles are never
        /// returned.
        /// </summary>
        private Graphic GetOppositeCorner(VerticalAlignment VA, HorizontalAlignment HA)
        {
            if (scalePoints == null || baseShape == null || baseShape.Extent == null)
                return null;

            bool hasWidth = baseShape.Extent.Width > 0;
            bool hasHeight = baseShape.Extent.Height > 0;

            foreach (var corner in scalePoints)
            {
                VerticalAlignment vA = (VerticalAlignment)corner.Attributes["VerticalAlignment"];
                HorizontalAlignment hA = (HorizontalAlignment)corner.Attributes["HorizontalAlignment"];

                if (corner.Visibility == Visibility.Collapsed || hA == HorizontalAlignment.Center || vA == VerticalAlignment.Center)
                    continue;
                else if (hasWidth && HA == hA)
                    continue;
                else if (hasHeight && VA == vA)
                    continue;
                else
                    return corner;
            }
            return null;
        }

        #endregion
        #region Helpers

        /// <summary>
        /// Turns snapping off, resets the remembered pointer position, and returns the distance
        /// marker to z index 2, between the box and the scale handles.
        /// </summary>
        private void ResetSnapping()
        {
            snappingEnabled = false;
            lastPosition = new Point();
            // Set distance graphic back to low
            SnapDistanceGraphic.SetZIndex(2);
        }

        /// <summary>
        /// When snapping, shows the distance marker centered on the pointer and returns the snap
        /// target, or null if none is in range; otherwise removes the marker and returns null.
        /// </summary>
        private MapPoint UpdateSnapGraphic(Point p, bool snap)
        {
            MapPoint snapPoint = null;
            if (snap)
            {
                if (!vertexLayer.Graphics.Contains(SnapDistanceGraphic))
                    vertexLayer.Graphics.Add(SnapDistanceGraphic);

                SnapDistanceGraphic.Geometry = Map.ScreenToMap(p);
                snapPoint = Snap(p);
            }
            else
            {
                RemoveSnapGraphic();
            }
            return snapPoint;
        }

        private void RemoveSnapGraphic()
        {
            if (vertexLayer == null)
            {
                return;
            }
            if (vertexLayer.Graphics.Contains(SnapDistanceGraphic))
                vertexLayer.Graphics.Remove(SnapDistanceGraphic);
        }

        /// <summary>
        /// Finds the nearest vertex, or edge point when enabled, within snapSize pixels of the
        /// pointer. Candidates are compared by squared map distance against (snapSize ×
        /// resolution)²: with snapSize 10 and resolution 2 the limit is 400, so a candidate at 300
        /// qualifies and the closest one wins.
        /// </summary>
        private MapPoint Snap(Point sp)
        {
            MapPoint p = Map.ScreenToMap(sp);
            Rect searchArea = new Rect(new Point(sp.X - snapSize, sp.Y - snapSize), new Point(sp.X + snapSize, sp.Y + snapSize));
            MapPoint snappedPoint = null;

            // Transform snap size to map lengh in order to compare it with current distance
            double size = snapSize * Map.Resolution;
            double size2 = Math.Pow(size, 2);

            double dist2 = double.PositiveInfinity;

            // Snap to underlying polygon/polyline
            if (activeGraphic.Geometry is Polygon || activeGraphic.Geometry is Polyline)
            {
                double tempDist2 = double.PositiveInfinity;
                var rings = activeGraphic.Geometry is Polygon ? (activeGraphic.Geometry as Polygon).Rings : (activeGraphic.Geometry as Polyline).Paths;
                // The working geometry is searched only when it has more than one part, and the
                // part holding the dragged vertex is skipped.
                if (rings.Count > 1)
                {
                    for (int i = 0; i < rings.Count; i++)
                    {
                        if (ContainsReference(rings[i], DraggingVertex.Geometry as MapPoint))
                        {
                            continue;
                        }
                        else
                        {
                            MapPoint tempPoint = Snapping.FindClosestVertex(rings[i], p, size, out tempDist2, enableSnapToEdge, Map.Resolution);
                            if (tempPoint != null && tempDist2 < dist2 && tempDist2 < size2)
                            {
                                snappedPoint = ESRI.ArcGIS.Client.Geometry.Geometry.Clone(tempPoint) as MapPoint;
                                dist2 = tempDist2;
                            }
                        }
                    }
                }
            }

            // Snap to underlying graphics layers
            foreach (Layer l in Map.Layers.EnumerateChildLayers())
            {
                if (l is GraphicsLayer && l != vertexLayer)
                {
                    GraphicsLayer gLayer = l as GraphicsLayer;
                    double tempDist2 = double.PositiveInfinity;

                    var candidates = gLayer.FindGraphicsInHostCoordinates(searchArea);
                    foreach (var g in candidates)
                    {
                        var found = gLayer.GetDisplayGeometry(g);

                        MapPoint tempPoint = Snapping.FindClosestVertex(found, p, size, out tempDist2, enableSnapToEdge, Map.Resolution);
                        if (tempPoint != null && tempDist2 < dist2 && tempDist2 < size2)
                        {
                            {
                                // The returned point is the Clone result, not the found vertex,
                                // and UpdateVertexPosition later adds the frame offset to the
                                // point it receives.
                                snappedPoint = ESRI.ArcGIS.Client.Geometry.Geometry.Clone(tempPoint) as MapPoint;
                                dist2 = tempDist2;
                            }
                        }
                    }
                }
            }
            return snappedPoint;
        }

        /// <summary>
        /// Contains and IndexOf may match by equality, so the entry found is also checked to be the
        /// very instance passed in.
        /// </summary>
        static bool ContainsReference<T>(IList<T> list, T item)
        {
            if (list.Contains(item))
            {
                var index = list.IndexOf(item);
                return Object.ReferenceEquals(item, list[index]);
            }
            return false;
        }

        /// <summary>
        /// Ends tracking: a gesture that saw mouse moves is finalized first, map handlers are
        /// removed, the cursor is restored and the drag state cleared. For a point geometry the
        /// edit ends here, because its edit consists of that one drag.
        /// </summary>
        private void StopTracking()
        {
            if (hasEdit)
            {
                HandleEditComplete();
            }

            if (Map != null)
            {
                Map.KeyDown -= Map_KeyDown;
                Map.KeyUp -= Map_KeyUp;
                Map.MouseLeave -= MyMap_MouseLeave;
                Map.MouseMove -= Map_MouseMove;
                Map.MouseLeftButtonUp -= Map_MouseLeftButtonUp;
                Map.Cursor = mapCursor;
            }
            fromPoint = null;
            SetDraggingVertex(null);

            if (vertexLayer != null && activeGraphic != null && activeGraphic.Geometry is MapPoint)
                StopEdit();
        }


        /// <summary>
        /// Translates every point in place; geometry types not listed, such as Envelope, are left
        /// unchanged, which is why HandleElementMove converts an Envelope to a polygon first.
        /// </summary>
        private static void Offset(ESRI.ArcGIS.Client.Geometry.Geometry g, double dx, double dy)
        {
            if (g is Polygon)
                Offset((g as Polygon).Rings, dx, dy);
            else if (g is Polyline)
                Offset((g as Polyline).Paths, dx, dy);
            else if (g is MultiPoint)
                Offset((g as MultiPoint).Points, dx, dy);
            else if (g is MapPoint)
                Offset(g as MapPoint, dx, dy);
        }

        private static void Offset(IEnumerable<PointCollection> pntsColl, double dx, double dy)
        {
            foreach (PointCollection pnts in pntsColl)
                Offset(pnts, dx, dy);
        }

        private static void Offset(PointCollection pnts, double dx, double dy)
        {
            foreach (MapPoint p in pnts)
                Offset(p, dx, dy);
        }

        private static void Offset(MapPoint p, double dx, double dy)
        {
            p.X += dx;
            p.Y += dy;
        }

        #endregion
    }
}
