/*
 * Keeps a collection of graphics in step with a map and draws each graphic as a visual element on
 * the layer's canvas, reprojecting, clustering, time-filtering and hit-testing graphics along the
 * way. Every graphic added through Graphics, or mirrored from GraphicsSource, gets a
 * DisplayGraphic that holds its geometry in the map's spatial reference; geometries in another
 * reference are queued and sent to a projection service in batches. Changes to graphics, renderer,
 * clusterer, time interval or map mark the layer invalid, and one deferred pass on the next
 * rendering frame calls OnLayerChanged. When Draw is called, it chooses cluster output or the
 * plain display graphics and hands them to RenderGraphics, or to the track and latest-observation
 * path for temporal renderers. Map tips, mouse events, selection and legend queries use the same
 * per-graphic state, and two static fields track the hovered graphic across all layer instances.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ServiceModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Graphics;
using ESRI.ArcGIS.Client.Projection;
using ESRI.ArcGIS.Client.Symbols;
using ESRI.ArcGIS.Client.Tasks;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Represents a layer of <see cref="Graphic"/> objects.
    /// </summary>
    [System.Windows.Markup.ContentPropertyAttribute("Graphics")]
    public class GraphicsLayer : Layer, IEnumerable<Graphic>, ITimeAwareLayer, ILegendSupport
    {
        private const int layerRedrawDelay = 10;

        /// <summary>
        /// Backing field for Renderer. The setter moves event subscriptions from the old value to
        /// the new one, so assigning this field directly would leave those handlers attached to the
        /// wrong renderer.
        /// </summary>
        private IRenderer renderer;
        /// <summary>
        /// Closes a map tip after its MapTipHideDelay. Its Tick handler is wired once in the
        /// constructor, and the timer is stopped whenever the pointer enters a graphic, a cluster
        /// node or the tip itself.
        /// </summary>
        private DispatcherTimer maptipHideTimer = new DispatcherTimer();
        /// <summary>
        /// Polyline graphics built by GenerateTracks, one per track ID that has at least one path
        /// of two or more points. They are not part of Graphics, and they are rebuilt whenever
        /// updateTracks is set and a temporal renderer draws.
        /// </summary>
        private List<DisplayGraphic> trackGraphics;
        /// <summary>
        /// Set while the pointer is over a child node of a cluster symbol, so the mouse handlers
        /// report that cluster member instead of the cluster graphic. It is cleared again on mouse
        /// leave.
        /// </summary>
        private Graphic nodeGraphic;
        /// <summary>
        /// Weak subscription to the CollectionChanged event of GraphicsSource, so the source
        /// collection does not keep this layer alive. It is detached and replaced whenever the
        /// source changes.
        /// </summary>
        private WeakEventListener<GraphicsLayer, object, System.Collections.Specialized.NotifyCollectionChangedEventArgs> _graphicsSourceWeakEventListener;

        /// <summary>
        /// Attached to each graphic to record which layer owns it. AddGraphic rejects a graphic
        /// already owned by another layer, elm_TemplateApplied applies the same rule to cluster
        /// graphics, and ClearGraphic removes the mark.
        /// </summary>
        internal static readonly DependencyProperty GraphicsLayerProperty = DependencyProperty.RegisterAttached(
            "GraphicsLayer", typeof(GraphicsLayer), typeof(GraphicsLayer), null);

        /// <summary>
        /// Identifies the <see cref="GraphicsLayer.Graphics"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty GraphicsProperty =
           DependencyProperty.Register("Graphics", typeof(GraphicCollection), typeof(GraphicsLayer),
           new PropertyMetadata(OnGraphicsPropertyChanged));

        /// <summary>
        /// Identifies the <see cref="GraphicsLayer.ProjectionService"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ProjectionServiceProperty =
            DependencyProperty.Register("ProjectionService", typeof(IProjectionService), typeof(GraphicsLayer),
            new PropertyMetadata(null, OnProjectionServicePropertyChanged));

        /// <summary>
        /// Identifies the <see cref="GraphicsLayer.GraphicsSource"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty GraphicsSourceProperty =
           DependencyProperty.Register("GraphicsSource", typeof(IEnumerable<Graphic>), typeof(GraphicsLayer),
           new PropertyMetadata(OnGraphicsSourcePropertyChanged));

        /// <summary>
        /// Identifies the <see cref="GraphicsLayer.Clusterer"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ClustererProperty =
           DependencyProperty.Register("Clusterer", typeof(Clusterer), typeof(GraphicsLayer),
           new PropertyMetadata(null, OnClustererPropertyChanged));

        /// <summary>
        /// Identifies the <see cref="GraphicsLayer.MapTipVerticalOffset"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty MapTipVerticalOffsetProperty =
           DependencyProperty.RegisterAttached("MapTipVerticalOffset", typeof(double), typeof(GraphicsLayer),
           new PropertyMetadata(10.0, OnMapTipVerticalOffsetPropertyChanged));

        /// <summary>
        /// Identifies the <see cref="GraphicsLayer.MapTipHorizontalOffset"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty MapTipHorizontalOffsetProperty =
           DependencyProperty.RegisterAttached("MapTipHorizontalOffset", typeof(double), typeof(GraphicsLayer),
           new PropertyMetadata(10.0, OnMapTipHorizontalOffsetPropertyChanged));

        /// <summary>
        /// Identifies the <see cref="GraphicsLayer.MapTipHideDelay"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty MapTipHideDelayProperty =
           DependencyProperty.RegisterAttached("MapTipHideDelay", typeof(TimeSpan), typeof(GraphicsLayer),
           new PropertyMetadata(TimeSpan.FromSeconds(0)));

        /// <summary>
        /// Backs ITimeAwareLayer.TimeInterval. A change resets the cluster resolution and the
        /// tracks and schedules a redraw, because both clustering and tracks filter graphics by
        /// this interval.
        /// </summary>
        internal static readonly DependencyProperty TimeIntervalProperty =
            DependencyProperty.Register("TimeInterval", typeof(TimeExtent), typeof(GraphicsLayer),
           new PropertyMetadata(OnTimeIntervalPropertyChanged));

        /// <summary>
        /// Static, so it is shared by every GraphicsLayer: the graphic whose map tip is currently
        /// open. It stops the same tip from being reopened on hover, and it decides whether leaving
        /// the tip starts the hide timer.
        /// </summary>
        private static Graphic currentMapTipGraphic;
        /// <summary>
        /// Also static: the graphic the pointer last entered, cleared on leave. The hide timer and
        /// StartHideTimer use its MapTip to pick which tip to close.
        /// </summary>
        private static Graphic currentGraphic;
        private bool rendererTakesPrecedence = true;
        /// <summary>
        /// Resolution at which clusterCache was built. NaN marks the cache as stale, so the next
        /// Draw reclusters, and every change that can alter clusters resets it to NaN.
        /// </summary>
        private double clusterResolution = Double.NaN;
        /// <summary>
        /// When true, the next temporal render regenerates the track polylines and the
        /// latest-observation list, and then clears the flag.
        /// </summary>
        private bool updateTracks = true;
        /// <summary>
        /// Makes sure there is only one Rendering subscription per frame, however many times
        /// Invalidate runs before the frame.
        /// </summary>
        private bool isInvalidated;
        /// <summary>
        /// Combines the requests of all pending invalidations: one full-refresh request within a
        /// frame is enough to tear down elements on that frame.
        /// </summary>
        private bool forceRefreshOnInvalidate;
        /// <summary>
        /// One DisplayGraphic per graphic in Graphics, keyed by the graphic. AddGraphic and
        /// ClearGraphic keep it in step with the collection, and rendering, clustering and extent
        /// code read from it.
        /// </summary>
        private Dictionary<Graphic, DisplayGraphic> displayGraphics = new Dictionary<Graphic, DisplayGraphic>();
        /// <summary>
        /// Display graphics waiting for projection. ProcessProjectionQueue drains it one geometry
        /// type per request, and GenerateTracks feeds it as well.
        /// </summary>
        private Queue<DisplayGraphic> ProjectionQueue = new Queue<DisplayGraphic>();
        private IProjectionService mercatorProjectionService = new WebMercatorProjectionService();
        /// <summary>
        /// Cached union of the display extents. Null means it must be recomputed lazily by the
        /// FullExtent getter.
        /// </summary>
        private Envelope fullExtent;
        /// <summary>
        /// Suppresses the FullExtent notification in updateFullExtent while clearFullExtentCache is
        /// already raising one.
        /// </summary>
        private bool dontRaiseFullExtent;
        /// <summary>
        /// The Graphics collection this layer is subscribed to. It is unlocked when GraphicsSource
        /// changes, and its items are read to rebuild the mirror after a Reset of the source.
        /// </summary>
        private GraphicCollection graphicItems;
        /// <summary>
        /// Lets OnGraphicsSourceChanged assign a read-only mirror to Graphics without tripping the
        /// guard in OnGraphicsPropertyChanged.
        /// </summary>
        private bool suppressGraphicsSourceException;
        /// <summary>
        /// Display graphics from the last finished clustering. Draw uses them instead of
        /// displayGraphics while a clusterer is set and the resolution is still close enough.
        /// </summary>
        private IEnumerable<DisplayGraphic> clusterCache;
        /// <summary>
        /// The cluster output that clusterCache replaced. A full refresh detaches only these
        /// elements and then forgets them.
        /// </summary>
        private IEnumerable<DisplayGraphic> oldClusterCache;
        /// <summary>
        /// The most recent observation of each track. These are drawn with the latest-observation
        /// renderer and left out of the regular pass.
        /// </summary>
        private List<DisplayGraphic> lastObservations;

        internal delegate void GraphicCollectionChangedEventHandler(object sender, IEnumerable<DisplayGraphic> oldItems, IEnumerable<DisplayGraphic> newItems);
        /// <summary>
        /// Every call in this class passes either removed display graphics as oldItems or added
        /// ones as newItems, with the other argument null.
        /// </summary>
        internal event GraphicCollectionChangedEventHandler DisplayGraphicCollectionChanged;
        /// <summary>
        /// Hook for derived layers, called at the end of Graphics_CollectionChanged with the diffed
        /// old and new items. The base implementation does nothing.
        /// </summary>
        internal virtual void OnGraphicsCollectionChanged(System.Collections.IEnumerable oldItems, System.Collections.IEnumerable newItems)
        { }
        internal delegate void GraphicEventHandler(object sender, Graphic graphic);
        internal event GraphicEventHandler GraphicVisibilityChanged;

        /// <summary>
        /// Forwards visibility changes reported by a graphic to the listeners of this layer.
        /// </summary>
        internal void OnGraphicVisibilityChanged(Graphic graphic)
        {
            if (GraphicVisibilityChanged != null)
                GraphicVisibilityChanged(this, graphic);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GraphicsLayer"/> class.
        /// </summary>
        public GraphicsLayer()
        {
            // Assigning an empty collection runs OnGraphicsPropertyChanged, so the layer is
            // subscribed to collection events before any graphic can be added.
            this.Graphics = new GraphicCollection();
            progressWeight = 0;

            maptipHideTimer.Tick += new EventHandler(maptipHideTimer_Tick);
        }
        /// <summary>
        /// On a move to another map, the static tip state is reset and cached display geometries
        /// are invalidated, so ProcessUnprojectedGraphics can rebuild them in the new map's spatial
        /// reference. The PropertyChanged subscription then moves from the old map to the new one
        /// before the base class runs.
        /// </summary>
        protected override void OnMapChanged(Map oldMap, Map newMap)
        {
            // The tip state is static and tied to the old map's popup, so it is reset before
            // anything else.
            StopHideTimer();
            ResetCurrentGraphic();

            if (newMap != null && newMap.SpatialReference != null)
            {
                // Only runs when the new map already has a spatial reference. Without one there is
                // nothing to project to, and Map_PropertyChanged handles the reference arriving
                // later.
                foreach (var displayGraphic in displayGraphics.Values)
                {
                    if (displayGraphic.DisplayGeometry != null && displayGraphic.DisplayGeometry.SpatialReference != null &&
                        !newMap.SpatialReference.Equals(displayGraphic.DisplayGeometry))
                    {
                        displayGraphic.DisplayGeometry = null; // force reproject
                    }
                }
                // Clearing the cached extent first lets the projection callbacks rebuild it from
                // the new geometries instead of unioning them with the old ones.
                clearFullExtentCache(); // reproject all

                ProcessUnprojectedGraphics(displayGraphics.Values);
            }

            // The subscription follows the map, so spatial reference and wrap-around changes on
            // the current map reach Map_PropertyChanged.
            if (oldMap != null)
                oldMap.PropertyChanged -= Map_PropertyChanged;
            if (newMap != null)
                newMap.PropertyChanged += Map_PropertyChanged;

            base.OnMapChanged(oldMap, newMap);
        }

        /// <summary>
        /// A new map spatial reference discards every display geometry and reprojects all graphics.
        /// Toggling wrap-around only forces the tracks to be rebuilt, because GenerateTracks lays
        /// out track points differently in wrap-around mode.
        /// </summary>
        private void Map_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SpatialReference")
            {
                // SpatialReference was changed, recalculate and reproject geometry
                foreach (var displayGraphic in displayGraphics.Values)
                {
                    displayGraphic.DisplayGeometry = null; // force reproject
                }
                clearFullExtentCache(); // reproject all

                ProcessUnprojectedGraphics(displayGraphics.Values);
            }

            if (e.PropertyName == "WrapAroundIsActive")
            {
                // No redraw is requested here. The flag takes effect on the next temporal render.
                updateTracks = true;
            }
        }
        /// <summary>
        /// Clears both static hover fields. Because they are static, this affects the tip state
        /// seen by every layer.
        /// </summary>
        private void ResetCurrentGraphic()
        {
            currentGraphic = null;
            currentMapTipGraphic = null;
        }

        /// <summary>
        /// Invalidates the layer. This will trigger a refresh of the graphics.
        /// </summary>
        private void Invalidate(bool fullRefresh)
        {
            // Subscribes at most once per frame. For example, Invalidate(false), Invalidate(true)
            // and Invalidate(false) in one frame add a single Rendering handler and leave
            // forceRefreshOnInvalidate true, so one full refresh runs.
            if (!isInvalidated)
            {
                CompositionTarget.Rendering += CompositionTarget_Rendering;
                isInvalidated = true;
            }

            forceRefreshOnInvalidate = fullRefresh || forceRefreshOnInvalidate;
        }

        /// <summary>
        /// Runs once per invalidation: it unsubscribes itself at once, so later frames do not call
        /// it again, and it queues the work on the dispatcher instead of doing it inside the
        /// rendering callback.
        /// </summary>
        private void CompositionTarget_Rendering(object sender, EventArgs e)
        {
            CompositionTarget.Rendering -= CompositionTarget_Rendering;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (forceRefreshOnInvalidate)
                {
                    // If an earlier clustering result is waiting to be replaced, only its elements
                    // are detached. Otherwise every canvas child is removed and every graphic
                    // loses its element, so the next draw recreates all of them.
                    if (oldClusterCache != null)
                    {
                        foreach (var displayG in oldClusterCache)
                        {
                            displayG.Graphic.ElementReferenceChanging -= g_ElementReferenceChanging;
                            displayG.Graphic.SetElementReference(null);
                        }
                        // Dropping oldClusterCache means a second full refresh takes the broader
                        // branch and clears the whole canvas.
                        oldClusterCache = null;
                    }
                    else
                    {
                        if (Canvas != null)
                        {
                            // Clearing the canvas alone would leave graphics holding elements that
                            // are no longer shown. Resetting each reference makes RenderGraphics
                            // build new elements.
                            Canvas.Children.Clear();
                        }
                        if (Graphics != null)
                        {
                            foreach (Graphic g in Graphics)
                                g.SetElementReference(null);
                        }
                    }
                }
                // The flags are cleared after OnLayerChanged, so the next Invalidate subscribes to
                // the Rendering event again.
                OnLayerChanged();
                isInvalidated = false;
                forceRefreshOnInvalidate = false;
            }));
        }

        /// <summary>
        /// Creates a <see cref="GraphicsLayer"/> from the specified graphics using the specified
        /// <see cref="ESRI.ArcGIS.Client.Symbols.Symbol"/> for all items.
        /// </summary>
        /// <param name="graphics">The <see cref="Graphic"/> objects to add to the GraphicsLayer.</param>
        /// <param name="symbol">A <see cref="Symbol"/> to use when rendering the specified graphics.</param>
        /// <returns>
        /// A <see cref="GraphicsLayer"/> containing the graphics in the <paramref name="graphics"/> 
        /// parameter rendered with the <paramref name="symbol"/>.
        /// </returns>
        public static GraphicsLayer FromGraphics(IEnumerable<Graphic> graphics, Symbol symbol)
        {
            // Every graphic in the new layer is given the same symbol, one graphic at a time,
            // after the collection has been attached.
            GraphicsLayer gl = new GraphicsLayer();
            gl.Graphics = new GraphicCollection(graphics);
            foreach (Graphic g in gl.Graphics)
            {
                g.Symbol = symbol;
            }

            return gl;
        }

        /// <summary>
        /// Creates a <see cref="GraphicsLayer"/> from the specified graphics and the specified
        /// <see cref="ESRI.ArcGIS.Client.IRenderer"/>.
        /// </summary>
        /// <param name="graphics">The <see cref="Graphic"/> objects to add to the GraphicsLayer.</param>
        /// <param name="renderer">A <see cref="IRenderer"/> to render the graphics.</param>
        /// <returns>
        ///  A <see cref="GraphicsLayer"/> containing the graphics in the <paramref name="graphics"/> 
        ///  parameter rendered with the <paramref name="renderer"/>.
        /// </returns>
        public static GraphicsLayer FromGraphics(IEnumerable<Graphic> graphics, IRenderer renderer)
        {
            // The initializer sets Renderer before Graphics, so the renderer is already in place
            // when the graphics are added.
            return new GraphicsLayer
            {
                Renderer = renderer,
                Graphics = new GraphicCollection(graphics)
            };
        }

        internal override bool ContinuousPan { get { return true; } }

        /// <summary>
        /// Gets the full <see cref="Envelope" /> extent of this <see cref="GraphicsLayer" />.
        /// </summary>
        /// <value>The full extent of the graphics layer.</value>
        public override Envelope FullExtent
        {
            // Computed lazily. After any reset the cache is null, and the first read unions the
            // extents of all display graphics. When there are no graphics, nothing is computed and
            // the cached value is returned.
            get
            {
                if (fullExtent == null && Graphics != null && Graphics.Count > 0)
                {
                    updateFullExtent(displayGraphics.Values);
                }
                return fullExtent;
            }
            // The extent comes only from the graphics, so setting it throws.
            protected set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the renderer takes precedence over
        /// the symbol associated with the <see cref="Graphic"/> objects in this layer.
        /// </summary>
        /// <value> <c>true</c> if <see cref="IRenderer">Renderer</see> takes precedence; otherwise, <c>false</c>.</value>
        public bool RendererTakesPrecedence
        {
            get
            {
                return rendererTakesPrecedence;
            }
            set
            {
                // Changing the flag recomputes each graphic's effective symbol: the renderer's
                // symbol when the renderer takes precedence or the graphic has no symbol, else the
                // graphic's own. For example, with the flag false, a graphic with its own symbol
                // keeps it, and one without still gets the renderer's symbol.
                if (value != rendererTakesPrecedence)
                {
                    rendererTakesPrecedence = value;
                    // Without a renderer there is nothing to choose between, so only the property
                    // notification is raised.
                    if (Renderer != null)
                    {
                        if (Graphics != null)
                        {
                            // update all graphics to reflect new rendering method
                            foreach (Graphic g in Graphics)
                                g._dataContext.Symbol =
                                    rendererTakesPrecedence || g.Symbol == null ?
                                    Renderer.GetSymbol(g) : g.Symbol;
                        }

                        // invalidate track graphics too
                        updateTracks = true;
                        // A full refresh is needed because the existing elements were built with
                        // the old symbols.
                        Invalidate(true);
                    }

                    OnPropertyChanged("RendererTakesPrecedence");
                }
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="IRenderer"/> used to draw the graphics in this layer.
        /// </summary>
        /// <value>The <see cref="IRenderer"/> used to draw the graphics in this layer.</value>
        public IRenderer Renderer
        {
            get
            {
                return renderer;
            }
            set
            {
                // Swapping renderers moves three subscriptions from the old renderer to the new
                // one: property changes, legend changes, and symbol changes for the four renderer
                // types listed. Every graphic loses its element so it is rebuilt with the new
                // renderer, and the legend is announced as changed.
                if (renderer != value)
                {
                    if (renderer != null && renderer is System.ComponentModel.INotifyPropertyChanged)
                        (renderer as System.ComponentModel.INotifyPropertyChanged).PropertyChanged -= renderer_PropertyChanged;
                    if (renderer is ILegendSupport)
                        (renderer as ILegendSupport).LegendChanged -= OnLegendChanged;

                    // Only these four renderer types expose symbols that
                    // SubscribeToSymbolPropertyChanged knows how to walk.
                    if (renderer is SimpleRenderer ||
                        renderer is UniqueValueRenderer ||
                        renderer is UniqueValueMultipleFieldsRenderer ||
                        renderer is ClassBreaksRenderer)
                    {
                        SubscribeToSymbolPropertyChanged(renderer, false);
                    }

                    // reset symbols in graphics if value is null
                    if (Graphics != null)
                        foreach (Graphic g in Graphics)
                        {
                            // Without a renderer, each graphic's own symbol becomes its effective
                            // symbol. When a new renderer is set, the effective symbol is left as
                            // it is here.
                            if (value == null)
                                g._dataContext.Symbol = g.Symbol;
                            g.SetElementReference(null);
                        }

                    // The field is replaced only after the old renderer has been unsubscribed,
                    // because the unsubscribe calls above read the field.
                    renderer = value;
                    if (renderer != null && renderer is System.ComponentModel.INotifyPropertyChanged)
                        (renderer as System.ComponentModel.INotifyPropertyChanged).PropertyChanged += renderer_PropertyChanged;
                    if (renderer is ILegendSupport)
                        (renderer as ILegendSupport).LegendChanged += OnLegendChanged;

                    if (renderer is SimpleRenderer ||
                        renderer is UniqueValueRenderer ||
                        renderer is UniqueValueMultipleFieldsRenderer ||
                        renderer is ClassBreaksRenderer)
                    {
                        SubscribeToSymbolPropertyChanged(renderer, true);
                    }

                    // A partial invalidate is enough here, since the elements were already dropped
                    // above.
                    updateTracks = true;
                    Invalidate(false);
                    OnPropertyChanged("Renderer");
                    OnLegendChanged();
                }
            }
        }

        /// <summary>
        /// Walks the symbols a renderer can return, the default symbol plus one per class or unique
        /// value, and subscribes or unsubscribes each one. Unsubscribing reaches only the symbols
        /// the renderer holds at that moment, so it matches the subscription only if those entries
        /// are unchanged.
        /// </summary>
        private void SubscribeToSymbolPropertyChanged(IRenderer renderer, bool subscribe)
        {
            if (renderer is SimpleRenderer)
            {
                SimpleRenderer simpleRenderer = renderer as SimpleRenderer;
                SubscribeToSymbolPropertyChanged(simpleRenderer.Symbol, subscribe);
            }
            else if (renderer is UniqueValueRenderer)
            {
                UniqueValueRenderer uniqueValueRenderer = renderer as UniqueValueRenderer;

                SubscribeToSymbolPropertyChanged(uniqueValueRenderer.DefaultSymbol, subscribe);

                foreach (var uniqueValueInfo in uniqueValueRenderer.Infos)
                {
                    SubscribeToSymbolPropertyChanged(uniqueValueInfo.Symbol, subscribe);
                }
            }
            else if (renderer is ClassBreaksRenderer)
            {
                ClassBreaksRenderer classBreaksRenderer = renderer as ClassBreaksRenderer;

                SubscribeToSymbolPropertyChanged(classBreaksRenderer.DefaultSymbol, subscribe);

                foreach (var classBreakInfo in classBreaksRenderer.Classes)
                {
                    SubscribeToSymbolPropertyChanged(classBreakInfo.Symbol, subscribe);
                }
            }
            else if (renderer is UniqueValueMultipleFieldsRenderer)
            {
                var renderer2 = renderer as UniqueValueMultipleFieldsRenderer;

                SubscribeToSymbolPropertyChanged(renderer2.DefaultSymbol, subscribe);

                foreach (var uniqueValueInfo in renderer2.Infos)
                {
                    SubscribeToSymbolPropertyChanged(uniqueValueInfo.Symbol, subscribe);
                }
            }
        }
        /// <summary>
        /// Only SimpleFillSymbol and SimpleLineSymbol from the feature-service symbol set are
        /// watched. Other symbol types, and null, are ignored.
        /// </summary>
        private void SubscribeToSymbolPropertyChanged(Symbol symbol, bool subscribe)
        {
            if (symbol is FeatureService.Symbols.SimpleFillSymbol || symbol is FeatureService.Symbols.SimpleLineSymbol)
            {
                if (subscribe)
                    symbol.PropertyChanged += this.Symbol_PropertyChanged;
                else
                    symbol.PropertyChanged -= this.Symbol_PropertyChanged;
            }
        }
        /// <summary>
        /// A color or fill change matters only while something is selected, and only then does it
        /// trigger a full refresh.
        /// </summary>
        private void Symbol_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (SelectionCount > 0 && (e.PropertyName == "Color" || e.PropertyName == "Fill"))
            {
                //selection symbol may need to be updated
                Refresh();
            }
        }

        /// <summary>
        /// Any renderer property change redraws the layer. Renderers that raise no legend events of
        /// their own also get a legend change raised for them here.
        /// </summary>
        private void renderer_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Refresh();

            IRenderer renderer = sender as IRenderer;
            if (!(renderer is ILegendSupport))
                OnLegendChanged();
        }

        /// <summary>
        /// Triggers a refresh of the graphics.
        /// </summary>
        public void Refresh()
        {
            // Resetting clusterResolution to NaN forces the next Draw to recluster before drawing.
            clusterResolution = Double.NaN;
            Invalidate(true);
        }

        /// <summary>
        /// Runs before the collection empties, while it still holds its items. Each graphic is
        /// detached, the selection is cleared, listeners are told that every display graphic was
        /// removed, and a single selection notification is raised if anything was selected.
        /// </summary>
        private void Graphics_CollectionClearing(object sender, EventArgs e)
        {
            if (Graphics == null)
                return;

            foreach (Graphic g in Graphics)
            {
                ClearGraphic(g);
            }
            // Checking for a selection before clearing means one notification covers the whole
            // selection instead of one per graphic.
            bool hadSelectedGraphics = selectedGraphics.Count > 0;
            selectedGraphics.Clear();

            if (DisplayGraphicCollectionChanged != null)
                DisplayGraphicCollectionChanged(this, displayGraphics.Values, null);

            // ClearGraphic has already removed each entry, so this only guarantees the table ends
            // empty.
            displayGraphics.Clear();

            if (hadSelectedGraphics)
                raiseSelectedGraphicsChange(null, false);
        }

        /// <summary>
        /// Turns a collection change into lists of old and new items. Removed graphics are
        /// detached, display graphics are added for new ones and their projection starts, then the
        /// extent is updated and a redraw is scheduled.
        /// </summary>
        private void Graphics_CollectionChanged(object sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            var oldItems = e.OldItems;
            var newItems = e.NewItems;

            // A Reset carries no item lists, so they are rebuilt by comparison. New items are
            // graphics not yet marked with this layer, and old items are tracked graphics no
            // longer in the collection. For example, tracked {A,B} with the collection now {B,C}
            // gives new {C} and old {A}.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset && Graphics.Count > 0)
            {
                // diff
                newItems = Graphics.Where(a => a.GetValue(GraphicsLayerProperty) != this).ToList();
                oldItems = displayGraphics.Values.Select(a => a.Graphic).Except(Graphics).ToList();
                // An empty old list becomes null, so the extent logic below treats the change as
                // an addition only.
                if (!oldItems.GetEnumerator().MoveNext())
                    oldItems = null;
            }

            if (Graphics.Count == 0)
                fullExtent = null; //reset FullExtent

            if (oldItems != null)
            {
                foreach (var oldItem in oldItems)
                {
                    Graphic g = oldItem as Graphic;
                    if (g != null)
                    {
                        // Detaching also closes an open tip for this graphic and removes its
                        // display graphic.
                        ClearGraphic(g);

                        // A selected graphic leaving the layer is taken out of SelectedGraphics.
                        if (g.Selected)
                            raiseSelectedGraphicsChange(g, false);
                    }
                }
            }

            if (newItems != null)
            {
                List<DisplayGraphic> addedDisplayGraphics = new List<DisplayGraphic>();

                foreach (var newItem in newItems)
                {
                    // A null entry adds null to the list, because AddGraphic returns null for it.
                    addedDisplayGraphics.Add(AddGraphic(newItem as Graphic));
                }

                if (this.DisplayGraphicCollectionChanged != null)
                    this.DisplayGraphicCollectionChanged(this, null, addedDisplayGraphics);

                // Geometries in another spatial reference start projecting at once. Their display
                // geometry stays null until the service answers.
                ProcessUnprojectedGraphics(addedDisplayGraphics);

                // With a cached extent, only the added graphics need to be unioned in. Without
                // one, the cache is cleared so the getter recomputes it from everything.
                if (fullExtent != null)
                {
                    // optimize recalc full extent only when adding items

                    // normalize newItems as IEnumerable
                    IEnumerable<object> newItemsList = e.NewItems as IEnumerable<object>;
                    // e.NewItems may be a non-generic list, or null after a Reset, so the added
                    // items are copied into a list of objects.
                    if (newItemsList == null)
                    {
                        newItemsList = new List<object>();
                        foreach (var newItem in newItems)
                            (newItemsList as IList<object>).Add(newItem);
                    }

                    // Picks the display graphics whose graphic appears exactly once among the
                    // added items.
                    updateFullExtent(displayGraphics.Values.Where(a =>
                        newItemsList.Where(b => b == a.Graphic).Count() == 1));
                }
                else
                {
                    clearFullExtentCache(); //reset FullExtent
                }
            }
            else if (oldItems != null)
            {
                // Removals can shrink the extent, which a union cannot express, so the cache is
                // dropped.
                clearFullExtentCache(); //reset FullExtent
            }

            // Any change in membership invalidates the clusters and the tracks.
            clusterResolution = Double.NaN;
            updateTracks = true;
            Invalidate(false);
            OnGraphicsCollectionChanged(oldItems, newItems);
        }

        internal event EventHandler<ESRI.ArcGIS.Client.Graphics.DictionaryChangedEventArgs> GraphicAttributeValueChanged;

        /// <summary>
        /// Creates the display graphic for a graphic being added and wires its events. A null
        /// graphic returns null. A graphic owned by another layer throws, while one already marked
        /// with this layer is accepted.
        /// </summary>
        private DisplayGraphic AddGraphic(Graphic g)
        {
            if (g == null)
            {
                return null;
            }
            // The owner mark is checked before anything changes, so a rejected graphic leaves the
            // layer untouched.
            object container = g.GetValue(GraphicsLayerProperty);
            if (container != null && container != this)
                throw new ArgumentOutOfRangeException(Properties.Resources.GraphicLayer_GraphicMultiLayerAssociativity);

            var displayGraphic = new DisplayGraphic(g);

            // The display geometry is filled in only when no projection is needed: the geometry
            // has no spatial reference, there is no map or map spatial reference, or the
            // references are equal. Otherwise it stays null and ProcessUnprojectedGraphics queues
            // the graphic.
            if (g.Geometry != null)
            {
                if (g.Geometry.SpatialReference == null || Map == null || Map.SpatialReference == null ||
                    g.Geometry.SpatialReference.Equals(Map.SpatialReference))
                {
                    displayGraphic.DisplayGeometry = g.Geometry;
                }
            }
            // Dictionary.Add throws if the graphic is already tracked, so the same graphic cannot
            // be added twice without being removed first.
            displayGraphics.Add(g, displayGraphic);

            // These handlers are removed again in ClearGraphic, and the two methods must stay
            // paired.
            g.PropertyChanged += g_PropertyChanged;
            g.AttributeValueChanged += g_AttributeValueChanged;
            g.ElementReferenceChanging += g_ElementReferenceChanging;

            if (g.Selected)
                raiseSelectedGraphicsChange(g, true);

            // The owner mark is set last, after the checks and subscriptions have succeeded.
            g.SetValue(GraphicsLayerProperty, this);

            return displayGraphic;
        }

        /// <summary>
        /// When the renderer decides symbols, an attribute change may select a different symbol.
        /// The existing element is then updated in place instead of being rebuilt. The event is
        /// forwarded to the layer's listeners in every case.
        /// </summary>
        private void g_AttributeValueChanged(object sender, ESRI.ArcGIS.Client.Graphics.DictionaryChangedEventArgs e)
        {
            if (Renderer != null && RendererTakesPrecedence)
            {
                Graphic graphic = sender as Graphic;

                // reset symbol
                Symbol newSymbol = renderer.GetSymbol(graphic);
                // Nothing is done when the renderer returns the same symbol instance.
                if (graphic._dataContext.Symbol != newSymbol)
                {
                    var currentSymbol = graphic._dataContext.Symbol;
                    graphic._dataContext.Symbol = newSymbol;

                    // invalidate visual element
                    if (newSymbol == null)
                    {
                        // With no symbol, the element is dropped and RenderGraphics decides on the
                        // next draw whether one can be built.
                        graphic.SetElementReference(null);
                    }
                    else
                    {
                        var eltRef = graphic.GetElementReference();
                        if (eltRef != null)
                        {
                            // Moves the graphic's symbol-change handler from the old symbol to the
                            // new one, so only the active symbol triggers updates.
                            if (currentSymbol != null)
                                currentSymbol.PropertyChanged -= graphic.symbol_PropertyChanged;
                            if (newSymbol != null)
                                newSymbol.PropertyChanged += graphic.symbol_PropertyChanged;

                            // this is the most reliable way to reload an existing template
                            if (eltRef.Template != newSymbol.ControlTemplate)
                                eltRef.Template = newSymbol.ControlTemplate;
                            else
                            {
                                // reset binding
                                eltRef.DataContext = null;
                                eltRef.DataContext = graphic._dataContext;
                            }

                            // Marker symbols are offset through the element's TranslateTransform,
                            // which drawPointShape sets up, and the new offsets are negated the
                            // same way there. For example, OffsetX 8 and OffsetY 4 give X -8 and Y
                            // -4.
                            if (newSymbol is MarkerSymbol)
                            {
                                MarkerSymbol markerSymbol = newSymbol as MarkerSymbol;
                                TranslateTransform xform = eltRef.RenderTransform as TranslateTransform;
                                xform.X = -markerSymbol.OffsetX;
                                xform.Y = -markerSymbol.OffsetY;
                            }
                        }
                    }
                }
            }

            if (GraphicAttributeValueChanged != null)
                GraphicAttributeValueChanged(sender, e);
        }

        internal event EventHandler<System.ComponentModel.PropertyChangedEventArgs> GraphicPropertyChanged;
        internal event EventHandler GraphicDisplayGeometryChanged;
        /// <summary>
        /// Forwards every property change, then handles Symbol, Geometry and Selected. Any other
        /// property returns before the redraw request.
        /// </summary>
        private void g_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (GraphicPropertyChanged != null)
                GraphicPropertyChanged(sender, e);

            Graphic graphic = sender as Graphic;
            if (graphic == null) return;
            if (e.PropertyName == "Symbol")
            {
                // The element is dropped so the next draw rebuilds it with the new symbol.
                graphic.SetElementReference(null);
            }
            else if (e.PropertyName == "Geometry")
            {
                // A moved geometry can change the clusters, the tracks and the extent, so all
                // three are invalidated.
                clusterResolution = Double.NaN;
                //ElementReference is updated in each rendering iteration
                graphic.IsGeometryDirty = true;
                updateTracks = true;
                clearFullExtentCache(); // recalc FullExtent on next access
                DisplayGraphic displayG = displayGraphics[graphic];
                if (displayG != null)
                {
                    // The display geometry is cleared first, then either reused directly when no
                    // projection is needed, or rebuilt later by the projection queue.
                    displayG.DisplayGeometry = null;
                    if (Map != null && graphic.Geometry != null)
                    {
                        if (graphic.Geometry.SpatialReference == null || Map.SpatialReference == null ||
                            graphic.Geometry.SpatialReference.Equals(Map.SpatialReference))
                        {
                            // Listeners hear about the new display geometry at once only on this
                            // path. Projected geometries announce themselves when the service
                            // answers.
                            displayG.DisplayGeometry = graphic.Geometry;
                            if (GraphicDisplayGeometryChanged != null)
                                GraphicDisplayGeometryChanged(displayG, EventArgs.Empty);
                        }
                        else
                        {
                            ProcessUnprojectedGraphics(new[] { displayG });
                        }
                    }
                    // When the geometry is removed, listeners are notified and the display
                    // geometry stays null, so RenderGraphics drops the element.
                    if (graphic.Geometry == null)
                    {
                        if (GraphicDisplayGeometryChanged != null)
                            GraphicDisplayGeometryChanged(displayG, EventArgs.Empty);
                        displayG.DisplayGeometry = null;
                    }
                }
            }
            else if (e.PropertyName == "Selected")
            {
                // Keeps SelectedGraphics in step with the graphic's own flag.
                raiseSelectedGraphicsChange(graphic, graphic.Selected);
            }
            else
            {
                return;
            }
            Invalidate(false);
        }

        /// <summary>
        /// Unions the extents of the given display graphics into fullExtent. Without a map spatial
        /// reference the raw geometry is used. With one, the display geometry is used, or the raw
        /// geometry when it is already in the map's reference. For example, a cached (0,0,10,10)
        /// plus a point at (20,5) gives (0,0,20,10) and raises FullExtent.
        /// </summary>
        private void updateFullExtent(System.Collections.IEnumerable items)
        {
            Envelope oldFullExtent = fullExtent;

            foreach (var item in items)
            {
                var displayGraphic = (DisplayGraphic)item;
                Geometry.Geometry geom = null;
                if (Map == null || Map.SpatialReference == null)
                {
                    geom = displayGraphic.Graphic.Geometry;
                }
                else
                {
                    geom = displayGraphic.DisplayGeometry;
                    if (geom == null && displayGraphic.Graphic.Geometry != null &&
                        Map.SpatialReference.Equals(displayGraphic.Graphic.Geometry.SpatialReference))
                    {
                        geom = displayGraphic.Graphic.Geometry;
                    }
                }
                // A graphic with no usable geometry yet, such as one still projecting, is skipped
                // and added when its projection completes.
                if (geom != null)
                {
                    if (fullExtent == null)
                    {
                        fullExtent = geom.Extent;
                    }
                    else
                    {
                        fullExtent = fullExtent.Union(geom.Extent);
                    }
                }
            }

            // Notifies only when the extent appears or changes, and never while
            // clearFullExtentCache is notifying.
            if (!dontRaiseFullExtent && ((oldFullExtent != null && fullExtent != null && !oldFullExtent.Equals(fullExtent))
                    || (fullExtent != null && oldFullExtent == null)))
            {
                OnPropertyChanged("FullExtent");
            }
        }

        /// <summary>
        /// Drops the cached extent and announces it. If a listener reads FullExtent during the
        /// notification, the getter recomputes it, and the flag keeps that recomputation from
        /// raising a second, nested notification.
        /// </summary>
        private void clearFullExtentCache()
        {
            fullExtent = null;

            dontRaiseFullExtent = true;
            OnPropertyChanged("FullExtent");
            dontRaiseFullExtent = false;
        }

        /// <summary>
        /// Gets or sets the FrameworkElement used to display MapTips for the graphics in a GraphicsLayer.
        /// </summary>
        /// <value>The FrameworkElement used to display MapTips for the graphics in a GraphicsLayer.</value>
        public FrameworkElement MapTip
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a collection of Graphic objects associated with a GraphicsLayer.
        /// </summary>
        /// <value>
        /// The collection of Graphic objects associated with a GraphicsLayer.
        /// </value>
        public GraphicCollection Graphics
        {
            get { return (GraphicCollection)GetValue(GraphicsProperty); }
            set
            {
                // Replacing Graphics is refused while a GraphicsSource drives a read-only mirror.
                if (GraphicsSource != null && Graphics != null && Graphics.IsReadOnly)
                    throw new InvalidOperationException(Properties.Resources.GraphicsLayer_CannotModifyGraphicsPropertyWhenGraphicsSourceIsSet);
                SetValue(GraphicsProperty, value);
            }
        }
        /// <summary>
        /// Repeats the read-only guard for values set through SetValue or bindings, then rewires
        /// the layer to the new collection. The suppress flag lets OnGraphicsSourceChanged install
        /// its own mirror.
        /// </summary>
        private static void OnGraphicsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GraphicsLayer layer = (GraphicsLayer)d;
            if (!layer.suppressGraphicsSourceException && layer.GraphicsSource != null && layer.Graphics != null && layer.Graphics.IsReadOnly)
                throw new InvalidOperationException(Properties.Resources.GraphicsLayer_CannotModifyGraphicsPropertyWhenGraphicsSourceIsSet);

            layer.GraphicItemsChanged(e.NewValue as GraphicCollection, e.OldValue as GraphicCollection);
        }
        /// <summary>
        /// Detaches every graphic of the old collection and clears the selection, then subscribes
        /// to the new collection and adds a display graphic for each item before scheduling a
        /// redraw. The old graphics must be removed first: a graphic present in both collections
        /// would otherwise hit a duplicate key in displayGraphics.
        /// </summary>
        private void GraphicItemsChanged(GraphicCollection newValue, GraphicCollection oldValue)
        {
            if (oldValue != null)
            {
                // this graphics items belong to other layers no more
                clusterResolution = Double.NaN;
                oldValue.CollectionChanged -= Graphics_CollectionChanged;
                oldValue.CollectionClearing -= Graphics_CollectionClearing;
                // ClearGraphic removes each graphic's display entry, so the table empties as the
                // old collection is walked.
                foreach (Graphic g in oldValue)
                {
                    ClearGraphic(g);
                }
                // Selection is cleared in one step, with a single notification.
                bool hadSelectedGraphics = selectedGraphics.Count > 0;
                selectedGraphics.Clear();
                if (hadSelectedGraphics)
                    raiseSelectedGraphicsChange(null, false);

                graphicItems = null;
            }
            if (newValue != null)
            {
                graphicItems = newValue;
                newValue.CollectionChanged += Graphics_CollectionChanged;
                newValue.CollectionClearing += Graphics_CollectionClearing;

                // An empty new collection skips the notification and the projection, but it is
                // still subscribed above.
                if (newValue.Count > 0)
                {
                    List<DisplayGraphic> addedDisplayGraphics = new List<DisplayGraphic>(newValue.Count);
                    foreach (Graphic g in newValue)
                    {
                        addedDisplayGraphics.Add(AddGraphic(g));
                    }
                    // Listeners get every added display graphic in one call, before projection
                    // starts.
                    if (DisplayGraphicCollectionChanged != null)
                        DisplayGraphicCollectionChanged(this, null, addedDisplayGraphics);
                    ProcessUnprojectedGraphics(addedDisplayGraphics);
                }
            }
            clusterResolution = Double.NaN;
            updateTracks = true;
            Invalidate(false);
            OnPropertyChanged("Graphics");
        }

        /// <summary>
        /// Gets or sets the <see cref="T:IEnumerable<Graphic>" />.
        /// </summary>
        /// <value>An <see cref="T:IEnumerable<Graphic>" />.</value>
        /// <exception cref="System.InvalidOperationException">
        /// This exception is thrown if the <see cref="Graphics"/> property is not null and contains items
        /// when attempting to set the GraphicsSource.
        /// <br/><br/>
        /// This exception is thrown if attempting to set the Graphics property when the GraphicsSource
        /// is not null.
        /// </exception>
        public IEnumerable<Graphic> GraphicsSource
        {
            get { return (IEnumerable<Graphic>)GetValue(GraphicsSourceProperty); }
            set
            {
                // GraphicsSource can be set only while Graphics is empty, unless a source is
                // already set.
                if (GraphicsSource == null && Graphics != null && Graphics.Count > 0)
                    throw new InvalidOperationException(Properties.Resources.GraphicsLayer_CannotModifyGraphicsSourceWhenGraphicsItemsArePresent);

                SetValue(GraphicsSourceProperty, value);
            }
        }
        /// <summary>
        /// Gets or sets the projection service.
        /// </summary>
        /// <value>The projection service.</value>
        public IProjectionService ProjectionService
        {
            get
            {
                return (IProjectionService)GetValue(ProjectionServiceProperty);
            }
            set
            {
                SetValue(ProjectionServiceProperty, value);
            }
        }

        /// <summary>
        /// A new projection service makes every display geometry stale. A full refresh is queued
        /// and all graphics are sent for projection again.
        /// </summary>
        private static void OnProjectionServicePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GraphicsLayer layer = (GraphicsLayer)d;

            foreach (var displayGraphic in layer.displayGraphics.Values)
            {
                displayGraphic.DisplayGeometry = null; //force reproject
            }

            layer.Invalidate(true);
            layer.ProcessUnprojectedGraphics(layer.displayGraphics.Values);
        }

        private static void OnGraphicsSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GraphicsLayer layer = (GraphicsLayer)d;
            IEnumerable<Graphic> oldValue = (IEnumerable<Graphic>)e.OldValue;
            IEnumerable<Graphic> newValue = (IEnumerable<Graphic>)e.NewValue;
            layer.OnGraphicsSourceChanged(oldValue, newValue);
        }

        /// <summary>
        /// Subclasses may override this method to provide custom implementation
        /// when the <see cref="GraphicsSource" /> property changes.
        /// </summary>
        protected virtual void OnGraphicsSourceChanged(IEnumerable<Graphic> oldValue, IEnumerable<Graphic> newValue)
        {
            // Same guard as the property setter, here for values set through SetValue or bindings.
            if (oldValue == null && Graphics != null && Graphics.Count > 0)
                throw new InvalidOperationException(Properties.Resources.GraphicsLayer_CannotModifyGraphicsSourceWhenGraphicsItemsArePresent);

            GraphicCollection result = null;
            if (this.DisplayGraphicCollectionChanged != null)
                this.DisplayGraphicCollectionChanged(this, displayGraphics.Values, null);

            // Listeners are told that every display graphic was removed, and the table is emptied
            // up front. The graphics themselves are detached later, when the new collection
            // replaces the old one.
            displayGraphics.Clear();

            if (oldValue != null)
            {
                // The old mirror is unlocked so the Graphics replacement below is not refused.
                graphicItems.IsReadOnly = false;

                // Only observable sources were subscribed, so only those need their listener
                // detached.
                System.Collections.Specialized.INotifyCollectionChanged con = oldValue as System.Collections.Specialized.INotifyCollectionChanged;
                if (con != null && _graphicsSourceWeakEventListener != null)
                {
                    _graphicsSourceWeakEventListener.Detach();
                    _graphicsSourceWeakEventListener = null;
                }

                // Clearing the source leaves an empty, writable collection in Graphics.
                result = new GraphicCollection();
            }
            if (newValue != null)
            {
                System.Collections.Specialized.INotifyCollectionChanged coll = newValue as System.Collections.Specialized.INotifyCollectionChanged;
                if (coll != null)
                {
                    // Changes on an observable source are forwarded through the weak listener to
                    // GraphicsSourceLayer_CollectionChanged. OnDetachAction removes the
                    // subscription when the listener is detached.
                    _graphicsSourceWeakEventListener = new WeakEventListener<GraphicsLayer, object, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(this);
                    _graphicsSourceWeakEventListener.OnEventAction = (instance, source, eventArgs) => instance.GraphicsSourceLayer_CollectionChanged(source, eventArgs);
                    _graphicsSourceWeakEventListener.OnDetachAction = (weakEventListener) => coll.CollectionChanged -= weakEventListener.OnEvent;
                    coll.CollectionChanged += _graphicsSourceWeakEventListener.OnEvent;
                }

                // The mirror is filled from the source's current items and marked read-only, so
                // only the internal set, insert and remove calls change it afterwards.
                result = new GraphicCollection(newValue);
                result.IsReadOnly = true;
            }
            if (result != null)
            {
                // Setting Graphics runs GraphicItemsChanged, which detaches the old graphics and
                // adds the mirrored ones.
                suppressGraphicsSourceException = true;
                this.Graphics = result;
                suppressGraphicsSourceException = false;
            }
        }

        /// <summary>
        /// Replays a source change onto the read-only mirror by index. Replace overwrites items
        /// from NewStartingIndex upward. Other actions remove the old items and then insert the new
        /// ones. Removing repeatedly at the same index works because each removal shifts the rest
        /// down: removing 2 items at index 3 calls RemoveItemInternal(3) twice.
        /// </summary>
        private void GraphicsSourceLayer_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Replace)
            {
                int index = e.NewStartingIndex;
                foreach (object newItem in e.NewItems)
                {
                    Graphics.SetItemInternal(index++, newItem as Graphic);
                }
            }
            else
            {
                System.Collections.IList oldItems = e.OldItems;
                System.Collections.IList newItems = e.NewItems;
                int removeIndex = e.OldStartingIndex;
                int insertIndex = e.NewStartingIndex;

                if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
                {
                    // A Reset gives no item lists, so every mirrored item is removed and the whole
                    // source is reinserted from index 0.
                    oldItems = graphicItems.ToList();
                    newItems = (sender as IEnumerable<Graphic>).ToList();
                    removeIndex = insertIndex = 0;
                }
                if (oldItems != null)
                {
                    foreach (object oldItem in oldItems)
                    {
                        Graphics.RemoveItemInternal(removeIndex);
                    }
                }
                if (newItems != null)
                {
                    foreach (object g in newItems)
                    {
                        Graphics.InsertItemInternal(insertIndex++, g as Graphic);
                    }
                }
            }
        }

        /// <summary>
        /// Before a graphic's element is replaced, the old element is taken off the canvas so it
        /// does not stay visible.
        /// </summary>
        private void g_ElementReferenceChanging(object sender, EventArgs e)
        {
            Graphic g = sender as Graphic;
            FrameworkElement elm = g.GetElementReference();

            if (elm != null && Canvas.Children.Contains(elm))
                Canvas.Children.Remove(elm);
        }

        /// <summary>
        /// Clears the selection.
        /// </summary>
        public void ClearSelection()
        {
            if (Graphics == null)
                return;
            // A feature layer in selection-only mode holds only selected features, so clearing the
            // selection removes all of them. Each is first marked to be ignored by the editor, and
            // the loop runs backwards so indexes stay valid while removing.
            if (this is FeatureLayer)
            {
                FeatureLayer featureLayer = this as FeatureLayer;
                if (featureLayer.Mode == FeatureLayer.QueryMode.SelectionOnly)
                {
                    for (int x = featureLayer.Graphics.Count - 1; x >= 0; x--)
                    {
                        Graphic graphic = featureLayer.Graphics[x];
                        graphic.SetValue(FeatureLayer.EditorIgnoreProperty, true);
                        featureLayer.Graphics.Remove(graphic);
                    }
                }
            }
            // The remaining graphics are deselected. Each change goes through g_PropertyChanged
            // into SelectedGraphics.
            foreach (Graphic g in Graphics)
            {
                g.Selected = false;
            }
        }

        /// <summary>
        /// Removes all graphics from the layer.
        /// </summary>
        public void ClearGraphics()
        {
            if (Graphics == null)
                return;
            Graphics.Clear();
        }

        /// <summary>
        /// Undoes AddGraphic for one graphic. It forgets the graphic as the hovered or tipped
        /// graphic and closes its open tip, drops its element, removes the layer mark and event
        /// handlers, and removes and announces its display graphic.
        /// </summary>
        private void ClearGraphic(Graphic g)
        {
            if (g == currentGraphic)
                currentGraphic = null;
            if (g == currentMapTipGraphic)
            {
                currentMapTipGraphic = null;
                // The graphic's own tip takes priority over the layer's shared MapTip.
                FrameworkElement mapTip = g.MapTip ?? MapTip;
                if (Map != null && Map.Popup != null && Map.Popup.IsOpen && mapTip != null)
                {
                    CloseMapTip(mapTip);
                }
            }

            // Dropping the element raises ElementReferenceChanging while this layer is still
            // subscribed, so the element is also taken off the canvas.
            FrameworkElement elm = g.GetElementReference();
            if (elm != null)
            {
                g.SetElementReference(null);
            }
            g.ClearValue(GraphicsLayerProperty);
            g.PropertyChanged -= g_PropertyChanged;
            g.AttributeValueChanged -= g_AttributeValueChanged;
            g.ElementReferenceChanging -= g_ElementReferenceChanging;
            // A graphic that is not tracked has no display graphic to drop.
            DisplayGraphic dg;
            if (displayGraphics.TryGetValue(g, out dg) && dg != null)
            {
                displayGraphics.Remove(g);

                if (DisplayGraphicCollectionChanged != null)
                    DisplayGraphicCollectionChanged(this, new[] { dg }, null);
            }
        }

        /// <summary>
        /// Gets or sets a value that determines whether the user can interact with the GraphicsLayer.
        /// </summary>
        /// <value><c>true</c> if the user can interact with the GraphicsLayer; otherwise, <c>false</c>.</value>
        public bool IsHitTestVisible
        {
            // Delegates to the canvas, so hit testing is switched on or off for all of this
            // layer's elements at once.
            get
            {
                return Canvas.IsHitTestVisible;
            }
            set
            {
                Canvas.IsHitTestVisible = value;
            }
        }

        /// <summary>
        /// Gets or sets the clusterer used to aggregate graphics.
        /// </summary>
        /// <value>The clusterer used to aggregate graphics.</value>
        public Clusterer Clusterer
        {
            get
            {
                return (Clusterer)GetValue(ClustererProperty);
            }
            set
            {
                SetValue(ClustererProperty, value);
            }
        }

        /// <summary>
        /// Moves the completion and legend subscriptions to the new clusterer, drops the cached
        /// clusters, and forces a full refresh, so the next Draw either clusters again or draws the
        /// plain graphics.
        /// </summary>
        private static void OnClustererPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GraphicsLayer layer = d as GraphicsLayer;
            Clusterer oldClusterer = e.OldValue as Clusterer;
            Clusterer newClusterer = e.NewValue as Clusterer;

            if (oldClusterer != null)
            {
                oldClusterer.ClusteringCompleted -= layer.clusterer_ClusteringCompleted;
                if (oldClusterer is ILegendSupport)
                    (oldClusterer as ILegendSupport).LegendChanged -= layer.OnLegendChanged;
            }
            if (newClusterer != null)
            {
                newClusterer.ClusteringCompleted += layer.clusterer_ClusteringCompleted;
                if (newClusterer is ILegendSupport)
                    (newClusterer as ILegendSupport).LegendChanged += layer.OnLegendChanged;
            }
            // Forgetting the cache means Draw cannot reuse clusters from the old clusterer.
            layer.clusterCache = null;
            layer.clusterResolution = Double.NaN;
            layer.Refresh();

            layer.OnLegendChanged();
            layer.OnPropertyChanged("Clusterer");
        }

        /// <summary>
        /// Receives a finished clustering. The previous cache becomes oldClusterCache so its
        /// elements can be detached, and each cluster graphic is paired with its existing display
        /// graphic, or with a new one whose display geometry is the cluster's own geometry. The
        /// full refresh then performs the teardown.
        /// </summary>
        private void clusterer_ClusteringCompleted(object sender, Clusterer.ClusterEventArgs e)
        {
            oldClusterCache = clusterCache;
            clusterCache = e.Clusters.Select(
                   a => 
                   {
                       // Graphics that were not clustered map back to their existing entries, so
                       // their projected geometry and elements are reused.
                       if (!displayGraphics.ContainsKey(a))
                           return new DisplayGraphic(a){DisplayGeometry = a.Geometry, };
                       return displayGraphics[a];
                   });
            Invalidate(true);
        }

        /// <summary>
        /// Cancels any running clustering, records the target resolution and fills in missing
        /// display geometries. Only graphics that have a display geometry and fall inside the time
        /// interval are passed to the clusterer. Results arrive through
        /// clusterer_ClusteringCompleted, and when there are no graphics nothing is sent.
        /// </summary>
        private void Cluster(double resolution)
        {
            Clusterer.CancelAsync();
            clusterResolution = resolution;
            ProcessUnprojectedGraphics(displayGraphics.Values);
            if (displayGraphics.Count > 0)
            {
                // Graphics still waiting for projection are left out until their geometry arrives,
                // and the projection callback then clears the cache so they are clustered.
                var filteredDisplayGraphics =
                    displayGraphics.Values.Where(a => a.DisplayGeometry != null);

                if (this is ITimeAwareLayer)
                    filteredDisplayGraphics = FilterByTime(filteredDisplayGraphics, ((ITimeAwareLayer)this).TimeInterval);

                Clusterer.ClusterGraphicsAsyncInternal(filteredDisplayGraphics, resolution);
            }
        }
         
        /// <summary>
        /// Keeps a graphic when there is no filter, when the graphic has no time extent, or when
        /// the two overlap. For example, an interval of 10 to 20 keeps a graphic spanning 15 to 25
        /// and drops one spanning 30 to 40. The result is lazy and is evaluated when the clusterer
        /// enumerates it.
        /// </summary>
        private static IEnumerable<DisplayGraphic> FilterByTime(IEnumerable<DisplayGraphic> graphics, TimeExtent timeInterval)
        {
            foreach (var g in graphics)
            {
                var timeExtent = g.Graphic.TimeExtent;
                bool timeValid = timeInterval == null || timeExtent == null || timeExtent.Intersects(timeInterval);
                if (timeValid)
                {
                    yield return g;
                }
            }
        }

        internal override void Draw(Envelope extent, double resolution, MapPoint canvasOrigin,
            bool useTransitions, bool isContinuous)
        {
            // Nothing is drawn before the layer is initialized or while it is hidden.
            if (!IsInitialized || !Visible)
                return;

            // With no extent or no graphics, the elements of the last clustering are detached and
            // the cache is dropped.
            if (extent == null || Graphics == null || Graphics.Count == 0)
            {
                if (clusterCache != null)
                {
                    foreach (var displayG in clusterCache)
                    {
                        displayG.Graphic.ElementReferenceChanging -= g_ElementReferenceChanging;
                        displayG.Graphic.SetElementReference(null);
                    }
                    clusterCache = null;
                }
                return;
            }

            // Graphics are kept when they touch the view enlarged by 20 pixels' worth of map units
            // on every side. At resolution 2 that is 40 units, so a view of (0,0,100,100) becomes
            // (-40,-40,140,140).
            double bufferDistance = 20 * resolution;
            Envelope bufferedExtent = new Envelope(extent.XMin - bufferDistance, extent.YMin - bufferDistance,
                extent.XMax + bufferDistance, extent.YMax + bufferDistance);

            bool fromClustererCache = false;

            // Without a clusterer, every display graphic is a candidate and the bounds test in
            // RenderGraphics does the culling.
            IEnumerable<DisplayGraphic> gfxs = displayGraphics.Values;

            if (Clusterer != null)
            {
                // bone up the error tolerance here to prevent clustering every frame
                if (clusterCache == null || Double.IsNaN(clusterResolution) || clusterResolution < resolution * 0.75 || clusterResolution > resolution * 1.33)
                {
                    // Reclusters when there is no cache, the cache is stale, or the resolution
                    // moved outside about ±25%. A cache built at 10 is reused from about 7.52 to
                    // 13.33, for example at 12, but at 14 the lower bound 10.5 exceeds 10 and
                    // clustering runs again. Drawing then waits for the completion callback.
                    Cluster(resolution);
                    return;
                }
                gfxs = clusterCache;
                // Removing and then adding keeps exactly one handler per cluster graphic, even
                // though this runs on every draw.
                foreach (var g in clusterCache)
                {
                    g.Graphic.ElementReferenceChanging -= g_ElementReferenceChanging;
                    g.Graphic.ElementReferenceChanging += g_ElementReferenceChanging;
                }
                fromClustererCache = true;
            }

            // While clusters are drawn, a temporal renderer hands over to its observation
            // renderer. Only a TemporalRenderer instance takes the track path.
            IRenderer rend = renderer;
            if (renderer is ITemporalRenderer)
            {
                if (fromClustererCache)
                    rend = (renderer as ITemporalRenderer).ObservationRenderer;
            }
            if (rend is TemporalRenderer)
            {
                RenderTimeGraphics(resolution, canvasOrigin, extent, bufferedExtent, gfxs, rend as ITemporalRenderer);
            }
            else
            {
                RenderGraphics(resolution, canvasOrigin, extent, bufferedExtent, gfxs, fromClustererCache, rend, true);
            }
        }

        /// <summary>
        /// Prefers the geometry held by the graphic's element, then the cached display geometry,
        /// and otherwise returns null.
        /// </summary>
        internal Geometry.Geometry GetDisplayGeometry(Graphic g)
        {
            FrameworkElement elm = g.GetElementReference();
            if (elm != null)
                return ((GraphicElement)elm).Geometry;

            if (displayGraphics.ContainsKey(g))
            {
                return displayGraphics[g].DisplayGeometry;
            }
            return null;
        }

        /// <summary>
        /// Creates, updates, re-adds or removes the element of each display graphic. A graphic is
        /// shown when its time extent fits the layer's interval and it touches the buffered extent,
        /// or, in wrap-around mode, the map extent across the dateline. Otherwise its element
        /// leaves the canvas but stays attached to the graphic.
        /// </summary>
        private void RenderGraphics(double resolution, MapPoint canvasOrigin, Envelope mapExtent, Envelope bufferedExtent,
            IEnumerable<DisplayGraphic> gfxs, bool isClustering, IRenderer renderer, bool interactive)
        {
            if (gfxs == null)
                return;

            TimeExtent timeFilter = (this as ITimeAwareLayer).TimeInterval;

            // Dateline is NaN when wrap-around is off. Otherwise the frame numbers give the range
            // of world copies the view spans.
            bool isWrapAround = !Double.IsNaN(Dateline);
            int minFrame = 0;
            int maxFrame = 0;
            if (isWrapAround)
            {
                minFrame = Envelope.GetFrame(mapExtent.XMin, Dateline);
                maxFrame = Envelope.GetFrame(mapExtent.XMax, Dateline);
            }

            foreach (var displayGraphic in gfxs)
            {
                Graphic graphic = displayGraphic.Graphic;
                Geometry.Geometry geom = graphic.Geometry;
                // A graphic without geometry loses its element, so it disappears from the canvas.
                if (geom == null)
                {
                    graphic.SetElementReference(null);
                    continue;
                }

                // A collapsed graphic keeps whatever element it has and is skipped.
                if (graphic.Visibility == System.Windows.Visibility.Collapsed)
                    continue;

                // From here on the display geometry is used. A graphic still projecting has none
                // and waits without losing its element.
                geom = displayGraphic.DisplayGeometry;
                if (geom == null)
                {
                    continue;
                }
                Envelope env = geom.Extent;
                if (env == null)
                {
                    graphic.SetElementReference(null);
                    continue;
                }

                GraphicElement elm = graphic.GetElementReference();
                TimeExtent timeExtent = graphic.TimeExtent;
                // Same time rule as FilterByTime: no filter or no time extent always passes.
                bool timeValid = timeFilter == null || timeExtent == null || timeExtent.Intersects(timeFilter);

                if (timeValid && ((isWrapAround && Envelope.IntersectsWrapAround(mapExtent, env, Dateline)) ||
                    (!isWrapAround && bufferedExtent.Intersects(env))))
                {
                    if (elm != null)
                    {
                        // A dirty geometry needs its path rebuilt, its extent reset and a new
                        // arrange. The flag is cleared once that is done.
                        if (graphic.IsGeometryDirty)
                        {
                            elm.InvalidatePath(resolution, canvasOrigin);
                            ((GraphicElement)elm).Geometry = geom;
                            if (((GraphicElement)elm).Parent == null)
                                Canvas.Children.Add((GraphicElement)elm);
                            LayerCanvas.SetExtent(((GraphicElement)elm), env);
                            Canvas.ResetGeometryTransform(elm);

                            elm.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
                            Canvas.InvalidateArrange();

                            graphic.IsGeometryDirty = false;
                        }
                        // Elements already on the canvas only need their wrap frames refreshed.
                        // Elements that are not on the canvas are added back.
                        if (((GraphicElement)elm).Parent != null)
                        {
                            if (isWrapAround)
                            {
                                UpdateWrapFrame(mapExtent, minFrame, maxFrame, env, elm);
                            }
                            continue;
                        }
                        else
                        {
                            Canvas.ResetGeometryTransform(elm);
                            Canvas.Children.Add((GraphicElement)elm);
                            continue;
                        }
                    }
                    else
                    {
                        // When there is no element yet, drawGraphic builds one and adds it.
                        // Cluster graphics also wait for their template to apply so the node
                        // handlers can be wired.
                        drawGraphic(graphic, geom, resolution, canvasOrigin, renderer, interactive);
                        if (isClustering)
                        {
                            GraphicElement elm2 = graphic.GetElementReference();
                            if (elm2 != null)
                                elm2.TemplateApplied += elm_TemplateApplied;
                        }
                        if (isWrapAround)
                        {
                            UpdateWrapFrame(mapExtent,
                                minFrame, maxFrame, env,
                                graphic.GetElementReference());
                        }
                        graphic.IsGeometryDirty = false;
                    }
                }
                else 
                {
                    // out of map display, remove element if not null
                    if (elm != null)
                        Canvas.Children.Remove(elm);
                }
            }
        }

        /// <summary>
        /// Fills in right away the display geometries that need no projection, raising
        /// GraphicDisplayGeometryChanged for each, and queues the rest for the projection service.
        /// IsProjecting keeps a graphic from being queued twice while a request is pending.
        /// </summary>
        private void ProcessUnprojectedGraphics(IEnumerable<DisplayGraphic> gfxs)
        {
            List<DisplayGraphic> unprojectedGraphics = new List<DisplayGraphic>();

            if (gfxs == displayGraphics) // Foreach and ToList are incompatible
                gfxs = displayGraphics.Values.ToArray();
            foreach (DisplayGraphic displayGraphic in gfxs)
            {
                Graphic graphic = displayGraphic.Graphic;
                Geometry.Geometry geom = graphic.Geometry;
                if (geom != null && displayGraphic.DisplayGeometry == null)
                {
                    if (Map == null || geom.SpatialReference == null || Map.SpatialReference == null
                        || geom.SpatialReference.Equals(Map.SpatialReference))
                    {
                        displayGraphic.DisplayGeometry = geom;
                        if (GraphicDisplayGeometryChanged != null)
                            GraphicDisplayGeometryChanged(displayGraphic, EventArgs.Empty);
                    }
                    else if (!displayGraphic.IsProjecting)
                    {
                        displayGraphic.IsProjecting = true;
                        unprojectedGraphics.Add(displayGraphic);
                    }
                }
            }

            if (unprojectedGraphics.Count > 0)
            {
                foreach (DisplayGraphic displayGraphic in unprojectedGraphics)
                {
                    ProjectionQueue.Enqueue(displayGraphic); //limit number of queries to the server
                }

                ProcessProjectionQueue();
            }
        }

        /// <summary>
        /// Sends one request per geometry type. The type of the first non-null geometry in the
        /// queue is chosen, matching items leave the queue and are projected, and the rest wait.
        /// For example, a queue of [point A, polygon B, point C] projects A and C now and B after
        /// they complete. If the service is busy, a one-shot handler retries on its next
        /// completion.
        /// </summary>
        private void ProcessProjectionQueue()
        {
            if (ProjectionQueue.Count > 0)
            {
                IProjectionService svc = GetProjectionService();
                if (!svc.IsBusy)
                {
                    EventHandler<GraphicsEventArgs> handler = null;
                    Type geometryType = ProjectionQueue.Where(a => a.Graphic.Geometry != null).Select(a => a.Graphic.Geometry.GetType()).FirstOrDefault();
                    if (geometryType == null) // queue consists only of null geoms
                    {
                        ProjectionQueue.Clear();
                        return;
                    }
                    // The filter uses the queue as it is at this moment, so replacing
                    // ProjectionQueue next does not change which items are sent.
                    var graphicsToProject = ProjectionQueue.Where(a => geometryType.IsInstanceOfType(a.Graphic.Geometry));
                    ProjectionQueue = new Queue<DisplayGraphic>(ProjectionQueue.Except(graphicsToProject));
                    // The list fixes the order of the request, so each result is matched back by
                    // position: result x belongs to queued graphic x.
                    var data = graphicsToProject.ToList();
                    handler = (a, b) =>
                    {
                        // The handler removes itself first, so it serves exactly one request.
                        svc.ProjectCompleted -= handler;

                        for (int x = 0; x < b.Results.Count; x++)
                        {
                            data[x].DisplayGeometry = b.Results[x].Geometry; //set here because b[x].Geometry would be null after Dispatcher.BeginInvoke
                            data[x].IsProjecting = false;
                            b.Results[x].Geometry = null;
                            if (GraphicDisplayGeometryChanged != null)
                                GraphicDisplayGeometryChanged(data[x], EventArgs.Empty);
                        }
                        // With a cached extent, the new geometries are unioned in. Otherwise the
                        // cache is cleared for a lazy recompute.
                        if (fullExtent != null)
                            updateFullExtent(data); //update extent if some geometries where previously not projected
                        else
                            clearFullExtentCache(); //reset FullExtent

                        updateTracks = true;

                        clusterCache = null; //next update pass will use Clusterer to determine graphics to draw
                        clusterResolution = Double.NaN;
                        Invalidate(false);

                        // The remaining geometry types are sent one request at a time, each after
                        // the previous one completes.
                        if (ProjectionQueue.Count > 0)
                        {
                            ProcessProjectionQueue();
                        }
                    };

                    svc.ProjectCompleted += handler;

                    svc.ProjectAsync(graphicsToProject.Select(a => a.Graphic), Map.SpatialReference);
                }
                else
                {
                    // A busy service gets a one-shot completion handler that calls this method
                    // again, so queued items are not lost.
                    EventHandler<GraphicsEventArgs> handler = null;
                    handler = (a, b) =>
                    {
                        svc.ProjectCompleted -= handler;
                        ProcessProjectionQueue();
                    };
                    svc.ProjectCompleted += handler;
                }
            }
        }

        /// <summary>
        /// Uses the configured service, or creates a new WebMercatorProjectionService on each call
        /// when none is set.
        /// </summary>
        private IProjectionService GetProjectionService()
        {
            if (ProjectionService != null)
                return ProjectionService;
            return new WebMercatorProjectionService();
        }

        /// <summary>
        /// Works out which world copies, given as frame numbers, an element must appear in for the
        /// current view, and updates the element's left and right frame properties only when they
        /// change. When no copy overlaps the view, both ends stay at sentinel values and nothing is
        /// changed.
        /// </summary>
        private void UpdateWrapFrame(Envelope mapExtent, int fmin, int fmax, Envelope env, GraphicElement element)
        {
            if (element == null)
                return;

            int left = (int)element.GetValue(LayerCanvas.CurrentLeftFrameProperty);
            int right = (int)element.GetValue(LayerCanvas.CurrentRightFrameProperty);
            int minN = left;
            int maxN = right;

            List<Envelope> normalizedExtent = Envelope.NormalizeExtent(mapExtent, Dateline);
            if (normalizedExtent.Count > 0)
            {
                var dateline = Dateline;

                int mn = int.MaxValue;
                int mx = int.MinValue;

                int thisMinFrame = Envelope.GetFrame(env.XMin, dateline);
                int thisMaxFrame = Envelope.GetFrame(env.XMax, dateline);
                int displayMinFrame = Envelope.GetFrame(mapExtent.XMin, dateline);
                int displayMaxFrame = Envelope.GetFrame(mapExtent.XMax, dateline);
                double normalMinX = Envelope.NormalizeX(env.XMin, dateline);
                double normalMaxX = Envelope.NormalizeX(env.XMax, dateline);
                // Candidate frames run over the view's frame range, widened on both sides by the
                // number of frames the element itself spans.
                for (int i = displayMinFrame - (thisMaxFrame - thisMinFrame); i <= displayMaxFrame + (thisMaxFrame - thisMinFrame); i++)
                {
                    // Copy i places the element's normalized right edge at normalMaxX plus 2 times
                    // dateline times i. It counts when that edge lies right of the view's left
                    // side and the left edge, one width back, lies left of the view's right side.
                    // For example, dateline 180, normalMaxX 170 and i 1 put the right edge at 530.
                    double minX = normalMaxX + (2 * dateline * i);
                    int frame = i - (thisMaxFrame - thisMinFrame);
                    if (minX >= mapExtent.XMin && (minX - env.Width) <= mapExtent.XMax)
                    {
                        if (mn > frame)
                        {
                            mn = frame;
                        }
                        if (mx < frame)
                        {
                            mx = frame;
                        }
                    }
                }

                // If only one bound was found, the other takes the same value.
                if (mn != int.MaxValue)
                    minN = mn;
                else
                    minN = mx;

                if (mx != int.MinValue)
                    maxN = mx;
                else
                    maxN = mn;
            }

            if (minN != int.MinValue && maxN != int.MaxValue)
            {
                if (left != minN || right != maxN)
                {
                    // A change of frames needs a new measure and arrange, because the element is
                    // drawn once per frame in the range.
                    Canvas.InvalidateArrange();
                    Canvas.ResetGeometryTransform(element);

                    element.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
                    if (left != minN)
                        element.SetValue(LayerCanvas.CurrentLeftFrameProperty, minN);
                    if (right != maxN)
                        element.SetValue(LayerCanvas.CurrentRightFrameProperty, maxN);
                }
            }
        }

        /// <summary>
        /// Draws the tracks first with the track renderer, then every graphic except the latest
        /// observations with the temporal renderer, and finally the latest observations with their
        /// own renderer. Tracks are regenerated only when updateTracks is set, and track elements
        /// are not hit-testable.
        /// </summary>
        private void RenderTimeGraphics(double resolution, MapPoint canvasOrigin, Envelope env,
            Envelope bufferedExtent, IEnumerable<DisplayGraphic> gfxs, ITemporalRenderer renderer)
        {
            if (updateTracks)
            {
                updateTracks = false;
                GenerateTracks(resolution, canvasOrigin, env, bufferedExtent, gfxs);
            }

            if (trackGraphics != null && trackGraphics.Count > 0 && renderer.TrackRenderer != null)
            {
                RenderGraphics(resolution, canvasOrigin, env, bufferedExtent, trackGraphics,
                    false, renderer.TrackRenderer, false);
            }

            // when rendering regular, if there are latest observations,
            // latest observations cannot be displayed by the regular symbol
            IEnumerable<DisplayGraphic> regularLayer = gfxs;
            bool renderLatestObservations = lastObservations != null
                && lastObservations.Count > 0 && renderer.LatestObservationRenderer != null;

            if (renderLatestObservations)
            {
                // Removing the latest observations from the regular pass keeps them from being
                // drawn twice with two symbols.
                regularLayer = gfxs.Except(lastObservations);
            }

            RenderGraphics(resolution, canvasOrigin, env, bufferedExtent, regularLayer, false, renderer, true);

            if (renderLatestObservations)
            {
                RenderGraphics(resolution, canvasOrigin, env, bufferedExtent, lastObservations,
                    false, renderer.LatestObservationRenderer, true);
            }
        }

        /// <summary>
        /// Rebuilds the tracks and latest observations. Graphics whose time extent overlaps the
        /// interval are grouped by track ID and ordered by end time. With a track renderer, each
        /// group's display points become one polyline, split where it crosses the dateline, and its
        /// last graphic becomes a latest observation. With only a latest-observation renderer, just
        /// the last graphics are collected. Graphics still needing projection are queued and
        /// skipped.
        /// </summary>
        private void GenerateTracks(double resolution, MapPoint canvasOrigin, Envelope env, Envelope bufferedExtent,
            IEnumerable<DisplayGraphic> gfxs)
        {
            if (trackGraphics != null)
            {
                foreach (var dg in trackGraphics)
                {
                    dg.Graphic.SetElementReference(null);
                }
                trackGraphics = null;
            }

            // Every graphic element is dropped, because track membership decides which renderer
            // each graphic is drawn with.
            if (Graphics != null)
            {
                foreach (Graphic g in Graphics)
                    g.SetElementReference(null);
            }

            lastObservations = null;

            var trackRenderer = renderer as ITemporalRenderer;
            // Without a temporal renderer or a time interval there is nothing to build, and
            // trackGraphics and lastObservations stay null.
            if (trackRenderer == null)
                return;

            TimeExtent timeInterval = ((ITimeAwareLayer)this).TimeInterval;
            if (timeInterval == null)
                return;

            var orderedGfxs = gfxs
                .Where(o => o.Graphic.TimeExtent != null && timeInterval.Intersects(o.Graphic.TimeExtent))
                .GroupBy(o => trackRenderer.GetTrackID(o.Graphic, this))
                .Select(t => t.OrderBy(o => o.Graphic.TimeExtent.End));

            List<DisplayGraphic> projectionQueue = new List<DisplayGraphic>();

            if (trackRenderer.TrackRenderer != null)
            {
                trackGraphics = new List<DisplayGraphic>();
                lastObservations = new List<DisplayGraphic>();

                TemporalRenderer temporalRenderer = trackRenderer as TemporalRenderer;
                string trackIdField = temporalRenderer != null ? temporalRenderer.TrackIdField : null;
                // A NaN dateline means the map has no spatial reference, so no dateline handling
                // is done.
                double dateline = Map != null && Map.SpatialReference != null ? Map.SpatialReference.Dateline : Double.NaN;
                bool isWrapAround = Map != null && Map.WrapAroundIsActive;

                foreach (var g in orderedGfxs)
                {
                    DisplayGraphic lastGraphic = null;
                    MapPoint lastPoint = null;
                    var polylines = new List<Geometry.PointCollection>();
                    polylines.Add(new Geometry.PointCollection());
                    object prevID = null;
                    int crossingCount = 0;

                    foreach (var current in g)
                    {
                        if (current.DisplayGeometry == null)
                        {
                            // A graphic needing projection is queued and left out of this build.
                            // It joins its track when tracks are rebuilt after the projection.
                            if (current.Graphic.Geometry.SpatialReference == null || Map.SpatialReference == null ||
                                current.Graphic.Geometry.SpatialReference.Equals(Map.SpatialReference))
                            {
                                current.DisplayGeometry = current.Graphic.Geometry;
                                if (GraphicDisplayGeometryChanged != null)
                                    GraphicDisplayGeometryChanged(current, EventArgs.Empty);
                            }
                            else
                            {
                                if (!current.IsProjecting)
                                {
                                    projectionQueue.Add(current);
                                    current.IsProjecting = true;
                                }
                                continue;
                            }
                        }
                        MapPoint currentPoint = current.DisplayGeometry as MapPoint;
                        if (currentPoint != null)
                        {
                            // Consecutive points farther apart in x than the dateline value are
                            // treated as a dateline crossing.
                            if (!Double.IsNaN(dateline))
                            {
                                double x = lastPoint != null ? lastPoint.X : currentPoint.X;
                                int sign = isWrapAround ? Math.Sign(Envelope.NormalizeX(x, dateline)) : Math.Sign(x);
                                if (lastPoint != null)
                                {
                                    double diff = isWrapAround ? Math.Abs(Envelope.NormalizeX(lastPoint.X,
                                        dateline) - Envelope.NormalizeX(currentPoint.X, dateline)) : Math.Abs(lastPoint.X - currentPoint.X);
                                    // Example without wrap-around, dateline 180, previous x 170,
                                    // current x -170: the difference 340 exceeds 180, both points
                                    // lie inside ±180, and the sign taken from 170 is +1. The
                                    // current path gets a point at x 180 on the line from 170 to
                                    // 190, a new path starts, and it gets a point at x -180 on the
                                    // line from -190 to -170.
                                    if (diff > dateline)
                                    {
                                        if (!isWrapAround)
                                        {
                                            // If either point lies outside ±dateline and the two
                                            // are on opposite sides of zero, the path is only
                                            // split, with no interpolated edge points.
                                            if ((lastPoint.X > dateline || lastPoint.X < -dateline ||
                                                currentPoint.X > dateline || currentPoint.X < -dateline) &&
                                                Math.Sign(lastPoint.X) != Math.Sign(currentPoint.X))
                                            {
                                                polylines.Add(new Geometry.PointCollection());
                                            }
                                            else
                                            {
                                                if (lastPoint.X < dateline && lastPoint.X > -dateline)
                                                {
                                                    //add interpolated line to current collection
                                                    var interpolatedPointL = new MapPoint(currentPoint.X, currentPoint.Y);
                                                    interpolatedPointL.X += (sign * 2 * dateline);
                                                    interpolatedPointL.Y = SolveY(lastPoint, interpolatedPointL, sign * dateline);
                                                    interpolatedPointL.X = sign * dateline;
                                                    polylines[polylines.Count - 1].Add(interpolatedPointL);
                                                }
                                                polylines.Add(new Geometry.PointCollection());
                                                if (currentPoint.X < dateline && currentPoint.X > -dateline)
                                                {
                                                    //add interpolated line to next collection
                                                    var interpolatedPointR = new MapPoint(lastPoint.X, lastPoint.Y);
                                                    interpolatedPointR.X += -sign * 2 * dateline;
                                                    interpolatedPointR.Y = SolveY(interpolatedPointR, currentPoint, -sign * dateline);
                                                    interpolatedPointR.X = -sign * dateline;
                                                    polylines[polylines.Count - 1].Add(interpolatedPointR);
                                                }
                                            }
                                            polylines[polylines.Count - 1].Add(currentPoint);
                                        }
                                        else
                                        {
                                            // In wrap-around mode paths are never split.
                                            // crossingCount keeps the net number of crossings: +1
                                            // when the previous point was east of zero, -1 when
                                            // west.
                                            crossingCount += sign > 0 ? 1 : -1;
                                        }
                                    }
                                }
                                if (!isWrapAround)
                                {
                                    polylines[polylines.Count - 1].Add(currentPoint);
                                }
                                else
                                {
                                    // The point is normalized and then shifted by crossingCount
                                    // plus one whole worlds, so the track stays continuous across
                                    // the dateline. With dateline 180 and no crossings, a
                                    // normalized x of 10 becomes 370.
                                    MapPoint newCurrentPoint = new MapPoint(Envelope.NormalizeX(currentPoint.X, dateline), currentPoint.Y);
                                    newCurrentPoint.X += ((crossingCount + 1) * dateline * 2);
                                    polylines[polylines.Count - 1].Add(newCurrentPoint);
                                }
                                lastPoint = currentPoint;
                            }
                            else
                            {
                                // Without a dateline, points are added unchanged.
                                polylines[polylines.Count - 1].Add(currentPoint);
                            }
                        }

                        // The first graphic's track ID labels the polyline through trackIdField.
                        if (prevID == null)
                            prevID = trackRenderer.GetTrackID(current.Graphic, current.Graphic.Layer);
                        lastGraphic = current;
                    }

                    Polyline trackPolyline = new Polyline();
                    foreach (var points in polylines)
                    {
                        // A path with fewer than two points cannot form a line and is dropped.
                        if (points.Count > 1)
                            trackPolyline.Paths.Add(points);
                    }
                    if (trackPolyline.Paths.Count > 0)
                    {
                        Graphic trackGraphic = new Graphic { Geometry = trackPolyline };
                        if (trackIdField != null && prevID != null)
                            trackGraphic.Attributes[trackIdField] = prevID;
                        // A z-index of -1 places track graphics beneath graphics with a higher
                        // z-index.
                        trackGraphic.SetZIndex(-1);
                        trackGraphics.Add(new DisplayGraphic(trackGraphic) { DisplayGeometry = trackPolyline });
                    }

                    // A last graphic whose geometry is still being projected is not yet a latest
                    // observation. It becomes one when projection completes and the tracks are
                    // rebuilt.
                    if (lastGraphic != null)
                    {
                        if (lastGraphic.DisplayGeometry == null)
                        {
                            if (lastGraphic.Graphic.Geometry.SpatialReference == null || Map.SpatialReference == null ||
                                lastGraphic.Graphic.Geometry.SpatialReference.Equals(Map.SpatialReference))
                            {
                                lastGraphic.DisplayGeometry = lastGraphic.Graphic.Geometry;
                                if (GraphicDisplayGeometryChanged != null)
                                    GraphicDisplayGeometryChanged(lastGraphic, EventArgs.Empty);
                            }
                            else
                            {
                                if (!lastGraphic.IsProjecting)
                                {
                                    projectionQueue.Add(lastGraphic);
                                    lastGraphic.IsProjecting = true;
                                }
                            }
                        }
                        else
                        {
                            // cache items rendered by latest observation renderer
                            lastObservations.Add(lastGraphic);
                        }
                    }
                }
            }
            else if (trackRenderer.LatestObservationRenderer != null)
            {
                lastObservations = new List<DisplayGraphic>();
                foreach (var g in orderedGfxs)
                {
                    // GroupBy never produces an empty group, so Last always has an element.
                    DisplayGraphic lastGraphic = g.Last();
                    if (lastGraphic.DisplayGeometry == null)
                    {
                        if (lastGraphic.Graphic.Geometry.SpatialReference == null || Map.SpatialReference == null ||
                            lastGraphic.Graphic.Geometry.SpatialReference.Equals(Map.SpatialReference))
                        {
                            lastGraphic.DisplayGeometry = lastGraphic.Graphic.Geometry;
                        }
                        else if (!lastGraphic.IsProjecting)
                        {
                            projectionQueue.Add(lastGraphic);
                            lastGraphic.IsProjecting = true;
                        }
                    }
                    else
                    {
                        lastObservations.Add(lastGraphic);
                    }
                }
            }

            // Graphics collected here join the shared projection queue, so requests stay batched
            // by geometry type.
            if (projectionQueue.Count > 0)
            {
                foreach (DisplayGraphic displayGraphic in projectionQueue)
                {
                    ProjectionQueue.Enqueue(displayGraphic); //limit number of queries to the server
                }

                ProcessProjectionQueue();
            }
        }

        /// <summary>
        /// Returns y at x on the line through two points. For example, (0,0) and (10,20) give slope
        /// 2 and intercept 0, so x 5 yields 10. Points with equal x make the slope infinite or NaN.
        /// </summary>
        private double SolveY(MapPoint point1, MapPoint point2, double x)
        {
            double slope = (point2.Y - point1.Y) / (point2.X - point1.X);
            double int1 = point1.Y - slope * point1.X;
            double y = slope * x + int1;
            return y;
        }

        /// <summary>
        /// Runs once per cluster element after its template applies. It unsubscribes itself, marks
        /// the graphic as belonging to the canvas's layer (throwing if another layer owns it), and
        /// then wires hover handlers on the cluster's child nodes.
        /// </summary>
        private void elm_TemplateApplied(object sender, EventArgs e)
        {
            GraphicElement elm = sender as GraphicElement;
            elm.TemplateApplied -= elm_TemplateApplied;

            if (elm.Graphic != null)
            {
                GraphicsLayer layer = (elm.Parent as LayerCanvas).Layer as GraphicsLayer;
                if (elm.Graphic.Layer != null && elm.Graphic.Layer != layer)
                    throw new ArgumentOutOfRangeException(Properties.Resources.GraphicLayer_GraphicMultiLayerAssociativity);
                if (elm.Graphic.Layer == null)
                    elm.Graphic.SetValue(GraphicsLayerProperty, layer);

                cluster_TemplateApplied(elm, elm.Graphic);
            }
        }

        /// <summary>
        /// Pairs the comma-separated child element names declared on the template's root with the
        /// cluster's member graphics by position. For each named child that is found, it hooks
        /// MouseEnter to show that member's tip and stores the handler in Tag so it can be removed
        /// later. For example, names "a,b,c" with two members wire only a and b.
        /// </summary>
        private void cluster_TemplateApplied(GraphicElement element, Graphic graphic)
        {
            IList<Graphic> coll = graphic.GetValue(Clusterer.ClusterProperty) as IList<Graphic>;
            if (coll == null)
                return;

            GraphicsLayer layer = (element.Parent as LayerCanvas).Layer as GraphicsLayer;
            if (layer == null)
                return;

            // The template root is the element's first visual child, and it carries the list of
            // node names.
            DependencyObject child = VisualTreeHelper.GetChild(element, 0);
            if (child == null)
                return;
            string elms = Clusterer.GetClusterChildElements(child);
            if (String.IsNullOrEmpty(elms))
                return;

            string[] clusterElms = elms.Split(new char[] { ',' });

            for (int x = 0; x < Math.Min(clusterElms.Length, coll.Count); x++)
            {
                FrameworkElement areaNode = element.GetChild(clusterElms[x]);

                if (areaNode != null)
                {
                    Graphic gr = coll[x]; //NOTE: closure issue avoided
                    System.Windows.Input.MouseEventHandler handler = (s, e) =>
                    {
                        nodeGraphic = gr;
                        StopHideTimer();
                        layer.element_MouseHover(layer,
                            gr, // 'coll[x]' can be different when called (closure issue)
                            e);
                    };
                    // Hovering a node sets nodeGraphic, so later mouse events on the cluster
                    // report this member until the pointer leaves.
                    areaNode.MouseEnter += handler;
                    areaNode.Tag = handler;
                }
            }
        }
        private void cluster_cleanUp(GraphicElement element, Graphic graphic)
        {
            IList<Graphic> items = graphic.GetValue(Clusterer.ClusterProperty) as IList<Graphic>;
            if (items == null)
                return;

            DependencyObject child = VisualTreeHelper.GetChild(element, 0);
            if (child == null)
                return;
            string elms = Clusterer.GetClusterChildElements(child);
            if (String.IsNullOrEmpty(elms)) return;

            string[] clusterElms = elms.Split(new char[] { ',' });

            for (int x = 0; x < Math.Min(clusterElms.Length, items.Count); x++)
            {
                FrameworkElement areaNode = element.GetChild(clusterElms[x]);
                if (areaNode != null)
                {
                    System.Windows.Input.MouseEventHandler handler = areaNode.Tag as System.Windows.Input.MouseEventHandler;
                    if (handler != null)
                        areaNode.MouseEnter -= handler;
                    areaNode.Tag = null;
                }
            }
            graphic.Symbol = null;
            graphic.Attributes.Clear();
            graphic.Attributes = null;
            graphic.Geometry = null;
        }

        private void cluster_MouseEnter(object sender, MouseEventArgs e)
        {
            GraphicElement element = sender as GraphicElement;
            GraphicsLayer layer = (element.Parent as LayerCanvas).Layer as GraphicsLayer;
            if (layer == null)
                return;

            StopHideTimer();
            layer.element_MouseHover(layer,
                element.Graphic, // 'coll[x]' can be different when called (closure issue)
                e);
        }

        /// <summary>
        /// Builds the element for one graphic by geometry type, stores it on the graphic and adds
        /// it to the canvas; envelopes are drawn as polygons and unsupported types throw. When the
        /// graphic has its own symbol and the renderer does not take precedence, no renderer is
        /// passed. A null element, from a symbol of the wrong kind, is still stored and nothing is
        /// added.
        /// </summary>
        private void drawGraphic(Graphic g, Geometry.Geometry geom, double resolution, MapPoint canvasOrigin, IRenderer renderer, bool enableHitTest)
        {
            g._isDrawn = true;
            GraphicElement elm = null;
            if (!rendererTakesPrecedence && g.Symbol != null)
            {
                renderer = null;
            }

            if (geom is MapPoint)
            {
                MapPoint point = geom as MapPoint;
                elm = drawPointShape(g, point, resolution, canvasOrigin, renderer);
            }
            else if (geom is MultiPoint)
            {
                MultiPoint mpoint = geom as MultiPoint;
                elm = drawMultiPointShape(g, mpoint, resolution, canvasOrigin, renderer);
            }
            else if (geom is Polyline)
            {
                Polyline polyline = geom as Polyline;
                elm = drawPolylineShape(g, polyline, resolution, canvasOrigin, renderer);
            }
            else if (geom is Polygon)
            {
                Polygon polygon = geom as Polygon;
                elm = drawPolygonShape(g, polygon, resolution, canvasOrigin, renderer);
            }
            else if (geom is Envelope)
            {
                Envelope env = geom as Envelope;
                elm = drawRectangleShape(g, env, resolution, canvasOrigin, renderer);
            }
            else
            {
                throw new ArgumentException(Properties.Resources.GraphicLayer_GeometryTypeNotSupported);
            }

            // Storing the element, even a null one, raises ElementReferenceChanging, which removes
            // any previous element from the canvas.
            g.SetElementReference(elm);

            if (elm != null)
            {
                ((UIElement)elm).IsHitTestVisible = enableHitTest;

                // The path is laid out with the canvas's own resolution and origin, not with the
                // values passed in.
                elm.InvalidatePath(Canvas.Resolution, Canvas.Origin);

                LayerCanvas.SetExtent(elm, geom.Extent);
                Canvas.Children.Add((GraphicElement)elm);
            }
        }

        /// <summary>
        /// Raises the leave events for the graphic, or for the member of the hovered cluster node,
        /// and forgets the hovered graphic. An open tip then either closes at once or, when the tip
        /// has a positive hide delay, starts the hide timer.
        /// </summary>
        internal void element_MouseLeave(object sender, MouseEventArgs e)
        {
            Graphic g = nodeGraphic ??
                ((sender is Graphic) ? sender as Graphic : (sender as GraphicElement).Graphic);
            g.RaiseMouseLeave(e);

            if (MouseLeave != null)
                MouseLeave(this, new GraphicMouseEventArgs(g, e));

            if (nodeGraphic != null)
                nodeGraphic = null;

            ResetCurrentGraphic();

            if (Map != null && Map.Popup.IsOpen)
            {
                var mapTip = g.MapTip ?? MapTip;
                if (mapTip != null)
                {
                    var hideDelay = GetMapTipHideDelay(mapTip);
                    if (hideDelay.Ticks > 0)
                    {
                        StartHideTimer(hideDelay);
                    }
                    else
                    {
                        CloseMapTip(mapTip);
                    }
                }
                else
                {
                    CloseMapTip(mapTip);
                }
            }
        }

        /// <summary>
        /// Each mouse handler resolves the graphic the same way: the hovered cluster member if
        /// there is one, else the sender when it is a Graphic, else the sender element's graphic.
        /// It then raises the graphic's own event followed by the layer's.
        /// </summary>
        internal void element_MouseMove(object sender, MouseEventArgs e)
        {
            Graphic g = nodeGraphic ??
                ((sender is Graphic) ? sender as Graphic : (sender as GraphicElement).Graphic);
            g.RaiseMouseMove(e);

            if (MouseMove != null)
                MouseMove(this, new GraphicMouseEventArgs(g, e));
        }

        /// <summary>
        /// Same resolution as element_MouseMove, for a left button press.
        /// </summary>
        internal void element_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Graphic g = nodeGraphic ??
                ((sender is Graphic) ? sender as Graphic : (sender as GraphicElement).Graphic);
            g.RaiseMouseLeftButtonDown(e);

            if (MouseLeftButtonDown != null)
                MouseLeftButtonDown(this, new GraphicMouseButtonEventArgs(g, e));
        }

        /// <summary>
        /// Same resolution as element_MouseMove, for a left button release.
        /// </summary>
        internal void element_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Graphic g = nodeGraphic ??
                ((sender is Graphic) ? sender as Graphic : (sender as GraphicElement).Graphic);

            g.RaiseMouseLeftButtonUp(e);

            if (MouseLeftButtonUp != null)
                MouseLeftButtonUp(this, new GraphicMouseButtonEventArgs(g, e));
        }

        /// <summary>
        /// Same resolution as element_MouseMove, for a right button press.
        /// </summary>
        internal void element_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            Graphic g = nodeGraphic ??
                ((sender is Graphic) ? sender as Graphic : (sender as GraphicElement).Graphic);
            g.RaiseMouseRightButtonDown(e);

            if (MouseRightButtonDown != null)
                MouseRightButtonDown(this, new GraphicMouseButtonEventArgs(g, e));
        }

        /// <summary>
        /// Same resolution as element_MouseMove, for a right button release.
        /// </summary>
        internal void element_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            Graphic g = nodeGraphic ??
                ((sender is Graphic) ? sender as Graphic : (sender as GraphicElement).Graphic);
            g.RaiseMouseRightButtonUp(e);

            if (MouseRightButtonUp != null)
                MouseRightButtonUp(this, new GraphicMouseButtonEventArgs(g, e));
        }

        private void element_MouseHover(object sender, MouseEventArgs e)
        {
            Graphic g = (sender is Graphic) ?
                sender as Graphic : (sender as GraphicElement).Graphic;
            element_MouseHover(this, g, e);
        }

        /// <summary>
        /// Records the entered graphic. When the graphic allows tips, a pending hide is cancelled
        /// and a tip still open for a different graphic is closed. The tip itself opens in
        /// element_MouseHover.
        /// </summary>
        internal void element_MouseEnter(object sender, MouseEventArgs e)
        {
            Graphic g = nodeGraphic ??
                ((sender is Graphic) ? sender as Graphic : (sender as GraphicElement).Graphic);
            g.RaiseMouseEnter(e);

            if (MouseEnter != null)
                MouseEnter(this, new GraphicMouseEventArgs(g, e));

            currentGraphic = g;
            if (g.DisableMapTip == false)
            {
                if (Map != null)
                {
                    StopHideTimer();
                    if (currentMapTipGraphic != null && currentMapTipGraphic != g)
                    {
                        var mapTip = g.MapTip ?? MapTip;
                        // With no tip available for the new graphic, the other graphic's tip is
                        // left open.
                        if (mapTip == null)
                            return;
                        CloseMapTip(mapTip);
                    }
                }
            }
        }

        /// <summary>
        /// Shows the graphic's tip, or the layer's, at the pointer position plus the tip's offsets,
        /// with the graphic's attributes as the data context. Hovering the graphic whose tip is
        /// already open does nothing. For example, a pointer at (100,50) with the default offsets
        /// of 10 places the popup at (110,60).
        /// </summary>
        internal void element_MouseHover(object sender, Graphic g, MouseEventArgs e)
        {
            if (g.DisableMapTip == true)
                return;

            if (Map != null)
            {
                StopHideTimer();
                FrameworkElement mapTip = g.MapTip ?? MapTip;
                if (mapTip != null)
                {
                    if ((currentMapTipGraphic == g) && Map.Popup.IsOpen)
                    {
                        return;
                    }

                    Map.Popup.Child = mapTip;
                    Map.Popup.DataContext = g.Attributes;
                    // The position is taken relative to the popup's parent, so the offsets are
                    // measured in that element's coordinates.
                    Point pt = e.GetPosition((Map.Popup.Parent) as UIElement);
                    double hor = GetMapTipHorizontalOffset(mapTip);
                    double ver = GetMapTipVerticalOffset(mapTip);
                    pt.X = pt.X + hor;
                    pt.Y = pt.Y + ver;
                    Map.Popup.HorizontalOffset = pt.X;
                    Map.Popup.VerticalOffset = pt.Y;
                    ShowMapTip(g, mapTip);
                }
            }
        }

        /// <summary>
        /// Entering the tip cancels the pending hide. The handler detaches itself, so it runs once
        /// per ShowMapTip.
        /// </summary>
        private void MapTip_MouseEnter(object sender, MouseEventArgs e)
        {
            (sender as FrameworkElement).MouseEnter -= new System.Windows.Input.MouseEventHandler(MapTip_MouseEnter);
            StopHideTimer();
        }

        /// <summary>
        /// Leaving the tip starts the hide delay only when the tip still belongs to the hovered
        /// graphic, that is when both are the same graphic or both are null.
        /// </summary>
        private void MapTip_MouseLeave(object sender, MouseEventArgs e)
        {
            (sender as FrameworkElement).MouseLeave -= new System.Windows.Input.MouseEventHandler(MapTip_MouseLeave);
            if (currentMapTipGraphic == currentGraphic)
            {
                TimeSpan hideDelay = GetMapTipHideDelay(sender as FrameworkElement);
                StartHideTimer(hideDelay);
            }
        }

        /// <summary>
        /// Records the tipped graphic and listens for the pointer on the tip, so the tip can stay
        /// open while the pointer is over it.
        /// </summary>
        private void ShowMapTip(Graphic g, FrameworkElement mapTip)
        {
            currentMapTipGraphic = g;
            if (mapTip != null)
            {
                mapTip.MouseEnter += MapTip_MouseEnter;
                mapTip.MouseLeave += MapTip_MouseLeave;
            }

            Map.ShowMapTip();
        }

        /// <summary>
        /// Forgets the tipped graphic, removes the pointer handlers from the tip, closes the map's
        /// tip and clears the popup's data context.
        /// </summary>
        private void CloseMapTip(FrameworkElement mapTip)
        {
            currentMapTipGraphic = null;

            if (mapTip != null)
            {
                mapTip.MouseEnter -= MapTip_MouseEnter;
                mapTip.MouseLeave -= MapTip_MouseLeave;
            }

            Map.CloseMapTip();
            Map.Popup.DataContext = null;
        }

        private void StopHideTimer()
        {
            maptipHideTimer.Stop();
        }

        /// <summary>
        /// A positive delay arms the timer, while a zero or negative delay closes the tip right
        /// away. Nothing happens without a map or when the popup is empty.
        /// </summary>
        private void StartHideTimer(TimeSpan delay)
        {
            if (Map != null && Map.Popup.Child != null)
            {
                if (delay.Ticks > 0)
                {
                    maptipHideTimer.Interval = delay;
                    maptipHideTimer.Start();
                }
                else
                {
                    // The hovered graphic's own tip is closed when it has one, otherwise the
                    // layer's tip.
                    FrameworkElement mapTip = currentGraphic == null ? MapTip : (currentGraphic.MapTip ?? MapTip);
                    CloseMapTip(mapTip);
                }
            }
        }

        /// <summary>
        /// When the delay expires, the tip is closed only if it is still the popup's content.
        /// Otherwise only the tip state and handlers are cleared.
        /// </summary>
        private void maptipHideTimer_Tick(object sender, EventArgs e)
        {
            StopHideTimer();
            FrameworkElement mapTip = currentGraphic != null ? currentGraphic.MapTip : MapTip;
            if (mapTip != null)
            {
                if (Map != null && Map.Popup != null && mapTip == Map.Popup.Child)
                {
                    CloseMapTip(mapTip);
                    return;
                }
                currentMapTipGraphic = null;
                mapTip.MouseEnter -= new System.Windows.Input.MouseEventHandler(MapTip_MouseEnter);
                mapTip.MouseLeave -= new System.Windows.Input.MouseEventHandler(MapTip_MouseLeave);
            }
        }

        /// <summary>
        /// Envelopes are drawn as polygons, so they need a fill symbol.
        /// </summary>
        private static GraphicElement drawRectangleShape(Graphic graphic, Envelope geom, double resolution, MapPoint canvasOrigin, IRenderer renderer)
        {
            return drawPolygonShape(graphic, geom.AsPolygon(), resolution, canvasOrigin, renderer);
        }

        /// <summary>
        /// Only a marker symbol yields an element. The TranslateTransform shifts the element by the
        /// negated symbol offsets.
        /// </summary>
        private static GraphicElement drawPointShape(Graphic graphic, MapPoint geom, double resolution, MapPoint canvasOrigin, IRenderer renderer)
        {
            GraphicElement elm = new GraphicElement(graphic, geom, renderer);

            if (!(elm.Symbol is MarkerSymbol))
                return null;

            MarkerSymbol markerSymbol = elm.Symbol as MarkerSymbol;
            elm.RenderTransform = new TranslateTransform { X = -markerSymbol.OffsetX, Y = -markerSymbol.OffsetY };
            return elm;
        }

        /// <summary>
        /// All points of the multipoint share one group element and one marker symbol. Any other
        /// symbol kind yields null.
        /// </summary>
        private static GraphicGroupElement drawMultiPointShape(Graphic graphic, MultiPoint mpoint, double resolution, MapPoint canvasOrigin, IRenderer renderer)
        {
            GraphicGroupElement gge = GraphicGroupElement.Create(graphic, mpoint, renderer);

            if (!(gge.ElementSymbol is MarkerSymbol))
                return null;

            foreach (MapPoint point in mpoint.Points)
            {
                gge.AddGeometry(point);
            }

            MarkerSymbol markerSymbol = gge.ElementSymbol as MarkerSymbol;
            gge.RenderTransform = new TranslateTransform { X = -markerSymbol.OffsetX, Y = -markerSymbol.OffsetY };

            return gge;
        }

        /// <summary>
        /// Only a line symbol yields an element, whose path is built at once.
        /// </summary>
        private static GraphicElement drawPolylineShape(Graphic graphic, Polyline polyline, double resolution, MapPoint canvasOrigin, IRenderer renderer)
        {
            GraphicElement elm = new GraphicElement(graphic, polyline, renderer);

            if (!(elm.Symbol is LineSymbol))
                return null;

            elm.SetPath();

            return elm;
        }

        /// <summary>
        /// Only a fill symbol yields an element, whose path is built at once.
        /// </summary>
        private static GraphicElement drawPolygonShape(Graphic graphic, Polygon polygon, double resolution, MapPoint canvasOrigin, IRenderer renderer)
        {
            GraphicElement elm = new GraphicElement(graphic, polygon, renderer);

            if (!(elm.Symbol is FillSymbol))
                return null;

            elm.SetPath();

            return elm;
        }

        private static Point MapPointToScreen(MapPoint mapPoint, double resolution, MapPoint canvasOrigin)
        {
            return new Point((mapPoint.X - canvasOrigin.X) / resolution, (canvasOrigin.Y - mapPoint.Y) / resolution);
        }

        #region Retrieve Graphics from Coordinates

        /// <summary>
        /// Occurs when the pointer device enters the graphic element.
        /// </summary>
        public event GraphicsLayer.MouseEventHandler MouseEnter;

        /// <summary>
        /// Occurs when the pointer device leaves the graphic element.
        /// </summary>
        public event GraphicsLayer.MouseEventHandler MouseLeave;

        /// <summary>
        /// Occurs when the pointer device moves over the graphic element.
        /// </summary>
        public event GraphicsLayer.MouseEventHandler MouseMove;

        /// <summary>
        /// Occurs when a mouse button is pressed over the graphic element.
        /// </summary>
        public event GraphicsLayer.MouseButtonEventHandler MouseLeftButtonDown;

        /// <summary>
        /// Occurs when a mouse button is released over the graphic element.
        /// </summary>
        public event GraphicsLayer.MouseButtonEventHandler MouseLeftButtonUp;

        /// <summary>
        /// Occurs when a mouse button is pressed over the graphic element.
        /// </summary>
        public event GraphicsLayer.MouseButtonEventHandler MouseRightButtonDown;

        /// <summary>
        /// Occurs when a mouse button is released over the graphic element.
        /// </summary>
        public event GraphicsLayer.MouseButtonEventHandler MouseRightButtonUp;

        /// <summary>
        /// Represents the method that will handle <see cref="GraphicsLayer.MouseEnter"/>, 
        /// <see cref="GraphicsLayer.MouseLeave"/> and <see cref="GraphicsLayer.MouseMove"/> events.
        /// </summary>
        /// <param name="sender">The object where the event handler is attached.</param>
        /// <param name="e">The event data.</param>
        public delegate void MouseEventHandler(object sender, GraphicMouseEventArgs e);

        /// <summary>
        /// Represents the method that will handle <see cref="GraphicsLayer.MouseLeftButtonDown"/>, 
        /// <see cref="GraphicsLayer.MouseLeftButtonUp"/>, <see cref="GraphicsLayer.MouseRightButtonDown"/> 
        /// and <see cref="GraphicsLayer.MouseRightButtonUp"/> events.
        /// </summary>
        /// <param name="sender">The object where the event handler is attached.</param>
        /// <param name="e">The event data.</param>
        public delegate void MouseButtonEventHandler(object sender, GraphicMouseButtonEventArgs e);

        #endregion

        #region MapTip attached properties

        /// <summary>
        /// Sets the value of the <see cref="GraphicsLayer.MapTipVerticalOffsetProperty"/> attached property.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="offset">The vertical offset.</param>
        public static void SetMapTipVerticalOffset(FrameworkElement element, double offset)
        {
            element.SetValue(MapTipVerticalOffsetProperty, offset);
        }

        /// <summary>
        /// Gets the value that was used to set the <see cref="GraphicsLayer.MapTipVerticalOffsetProperty"/> attached property.
        /// </summary>
        /// <param name="element">The element whose attached property will be queried.</param>
        /// <returns>The vertical offset value.</returns>
        public static double GetMapTipVerticalOffset(FrameworkElement element)
        {
            return (double)element.GetValue(MapTipVerticalOffsetProperty);
        }

        /// <summary>
        /// Shifts an open popup by the change in offset, so a tip already shown moves to the new
        /// value. Changing from 10 to 15 moves the popup 5 down.
        /// </summary>
        private static void OnMapTipVerticalOffsetPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement mapTip = d as FrameworkElement;
            System.Windows.Controls.Primitives.Popup popup = mapTip.Parent as System.Windows.Controls.Primitives.Popup;

            if (popup != null)
            {
                popup.VerticalOffset += (double)e.NewValue - (double)e.OldValue;
            }
        }

        /// <summary>
        /// Sets the value of the <see cref="GraphicsLayer.MapTipHorizontalOffsetProperty"/> attached property.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="offset">The horizontal offset.</param>
        public static void SetMapTipHorizontalOffset(FrameworkElement element, double offset)
        {
            element.SetValue(MapTipHorizontalOffsetProperty, offset);
        }

        /// <summary>
        /// Gets the value that was used to set the <see cref="GraphicsLayer.MapTipHorizontalOffsetProperty"/> attached property.
        /// </summary>
        /// <param name="element">The element whose attached property will be queried.</param>
        /// <returns>The horizontal offset value.</returns>
        public static double GetMapTipHorizontalOffset(FrameworkElement element)
        {
            return (double)element.GetValue(MapTipHorizontalOffsetProperty);
        }

        /// <summary>
        /// Same rule as the vertical offset, applied along x.
        /// </summary>
        private static void OnMapTipHorizontalOffsetPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement mapTip = d as FrameworkElement;
            System.Windows.Controls.Primitives.Popup popup = mapTip.Parent as System.Windows.Controls.Primitives.Popup;

            if (popup != null)
            {
                popup.HorizontalOffset += (double)e.NewValue - (double)e.OldValue;
            }
        }

        /// <summary>
        /// Sets the value of the <see cref="GraphicsLayer.MapTipHideDelayProperty"/> attached property.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="delay">The delay.</param>
        public static void SetMapTipHideDelay(FrameworkElement element, TimeSpan delay)
        {
            element.SetValue(MapTipHideDelayProperty, delay);
        }

        /// <summary>
        /// Gets the value that was used to set the <see cref="GraphicsLayer.MapTipHideDelayProperty"/> attached property.
        /// </summary>
        /// <param name="element">The element whose attached property will be queried.</param>
        /// <returns>The hide delay value.</returns>
        public static TimeSpan GetMapTipHideDelay(FrameworkElement element)
        {
            return (TimeSpan)element.GetValue(MapTipHideDelayProperty);
        }

        #endregion

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>A <typeparamref name="IEnumerator"/> that can be used to iterate through the collection.</returns>
        public IEnumerator<Graphic> GetEnumerator()
        {
            // Enumerates Graphics as it is when iteration starts. A null collection yields
            // nothing.
            if (Graphics != null)
            {
                foreach (var graphic in Graphics)
                {
                    yield return graphic;
                }
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Performs a hit test to retrieve a collection of graphics from a specified point.
        /// </summary>
        /// <param name="intersectingPoint">The location of the point in host coordinates.</param>
        /// <returns>A collection of the graphics at the specified coordinates.</returns>
        public IEnumerable<Graphic> FindGraphicsInHostCoordinates(Point intersectingPoint)
        {
            // Converts the point from root-visual coordinates to the canvas, takes the topmost hit
            // and maps it to graphics. With no map, hit testing switched off, the canvas outside
            // the tree, no root visual or no hit, the result is empty.
            if (Map == null || IsHitTestVisible == false)
                return Enumerable.Empty<Graphic>();

            if (Canvas.Parent == null)
                return Enumerable.Empty<Graphic>();

            Visual rootVisual = Utils.Transform.GetRootVisual(Map);
            if (rootVisual == null)
                return Enumerable.Empty<Graphic>();
            intersectingPoint = rootVisual.TransformToVisual(Canvas).Transform(intersectingPoint);

            HitTestResult result = VisualTreeHelper.HitTest(Canvas, intersectingPoint) as HitTestResult;
            if (result == null || !(result.VisualHit is UIElement))
                return new Graphic[] { };

            return GetGraphicsFromUIElements(new UIElement[] { result.VisualHit as UIElement });
        }

        /// <summary>
        /// Performs a hit test to retrieve a collection of graphics intersecting with the specified rectangle.
        /// </summary>
        /// <param name="intersectingRect">A rectangle of screen pixels.</param>
        /// <returns>A collection of the graphics at the specified rectangle.</returns>
        public IEnumerable<Graphic> FindGraphicsInHostCoordinates(Rect intersectingRect)
        {
            // Builds a four-sided figure from the rectangle's corners in canvas coordinates and
            // collects every UI element it hits. Each corner is transformed separately, so the
            // figure follows any transform between the root visual and the canvas.
            if (Canvas.Parent == null)
                return new Graphic[] { };

            if (IsHitTestVisible == false)
                return new Graphic[] { };

            Visual rootVisual = Utils.Transform.GetRootVisual(Map);
            if (rootVisual == null)
                return new Graphic[] { };

            Point pt = rootVisual.TransformToVisual(Canvas).Transform(intersectingRect.TopLeft);
            PathGeometry geom = new PathGeometry();
            PathFigure figure = new PathFigure();
            figure.StartPoint = pt;
            figure.Segments.Add(new LineSegment { Point = pt });
            figure.Segments.Add(new LineSegment { Point = rootVisual.TransformToVisual(Canvas).Transform(intersectingRect.TopRight) });
            figure.Segments.Add(new LineSegment { Point = rootVisual.TransformToVisual(Canvas).Transform(intersectingRect.BottomRight) });
            figure.Segments.Add(new LineSegment { Point = rootVisual.TransformToVisual(Canvas).Transform(intersectingRect.BottomLeft) });
            geom.Figures.Add(figure);

            List<UIElement> elements = new List<UIElement>();
            VisualTreeHelper.HitTest(Canvas, null,
                result =>
                {
                    if (result.VisualHit is UIElement)
                        elements.Add(result.VisualHit as UIElement);
                    return HitTestResultBehavior.Continue;
                },
                new GeometryHitTestParameters(geom));

            return GetGraphicsFromUIElements(elements);
        }

        /// <summary>
        /// Lazily walks each hit element up to its GraphicElement, skipping hits that are collapsed
        /// or not hit-testable, and yields each graphic once. A cluster graphic yields its member
        /// graphics instead of itself. The upward walk stops at the first ancestor that is not
        /// Visible.
        /// </summary>
        private IEnumerable<Graphic> GetGraphicsFromUIElements(IEnumerable<UIElement> elements)
        {
            // Remove duplicates and collapsed elements
            List<Graphic> graphics = new List<Graphic>();
            foreach (var element in elements)
            {
                UIElement elm = element;
                if (elm.Visibility != System.Windows.Visibility.Collapsed && elm.IsHitTestVisible == true)
                {
                    //traverse down the visual tree until a GraphicElement is found
                    if (!(element is GraphicElement))
                        while (elm != null && !(elm is GraphicElement) && elm.Visibility == Visibility.Visible)
                        {
                            elm = VisualTreeHelper.GetParent(elm) as UIElement;
                        }

                    if (elm is GraphicElement)
                    {
                        GraphicElement gE = elm as GraphicElement;
                        if (gE.Graphic != null)
                        {
                            if (gE.Visibility == Visibility.Visible)
                            {
                                GraphicCollection coll = gE.Graphic.GetValue(Clusterer.ClusterProperty) as GraphicCollection;
                                if (coll != null)
                                {
                                    foreach (Graphic gc in coll)
                                    {
                                        if (!graphics.Contains(gc))
                                        {
                                            graphics.Add(gc);
                                            yield return gc;
                                        }
                                    }
                                    continue;
                                }
                                if (!graphics.Contains(gE.Graphic))
                                {
                                    graphics.Add(gE.Graphic);
                                    yield return gE.Graphic;
                                }
                            }
                        }
                    }
                }
            }
            graphics.Clear();
        }

        /// <summary>
        /// isObservation interval, used by TemporalRenderer
        /// </summary>
        TimeExtent ITimeAwareLayer.TimeInterval
        {
            get { return (TimeExtent)GetValue(TimeIntervalProperty); }
            set { SetValue(TimeIntervalProperty, value); }
        }
        /// <summary>
        /// A new time interval changes which graphics are clustered and tracked.
        /// </summary>
        private static void OnTimeIntervalPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GraphicsLayer layer = (GraphicsLayer)d;
            layer.clusterResolution = Double.NaN;
            layer.updateTracks = true;
            layer.Invalidate(false);
        }

        /// <summary>
        /// Adds the graphic to the selection list or removes it, then announces both selection
        /// properties. A null graphic only announces, which is used after the list was cleared all
        /// at once.
        /// </summary>
        private void raiseSelectedGraphicsChange(Graphic g, bool isSelected)
        {
            if (g != null)
            {
                if (isSelected)
                    selectedGraphics.Add(g);
                else
                    selectedGraphics.Remove(g);
            }
            OnPropertyChanged("SelectedGraphics");
            OnPropertyChanged("SelectionCount");
        }
        private ObservableCollection<Graphic> selectedGraphics = new ObservableCollection<Graphic>();
        public IEnumerable<Graphic> SelectedGraphics { get { return selectedGraphics; } }
        public int SelectionCount { get { return selectedGraphics.Count; } }

        /// <summary>
        /// Gets legend items from the renderer and then from the clusterer. HasLegendChanged is
        /// cleared at the start, and if the legend changes while the renderer query runs, the whole
        /// query starts again so the callback gets current items. A renderer without legend support
        /// reports an error, and no renderer goes straight to the cluster legend.
        /// </summary>
        public virtual void QueryLegendInfos(Action<LayerLegendInfo> callback, Action<Exception> errorCallback)
        {
            HasLegendChanged = false;
            if (Renderer is ILegendSupport)
            {
                ILegendSupport renderer = Renderer as ILegendSupport;
                renderer.QueryLegendInfos((LayerLegendInfo layerLegendInfo) =>
                {
                    if (HasLegendChanged)
                    {
                        QueryLegendInfos(callback, errorCallback);//update
                        return;
                    }
                    else
                    {
                        //renderer complete, query cluster
                        QueryClusterLegendInfos(layerLegendInfo, callback);
                    }
                },
                errorCallback);
            }
            else
            {
                if (Renderer != null)
                    errorCallback(new Exception(Properties.Resources.GraphicsLayer_RendererNoLegendSupport));
                else
                    QueryClusterLegendInfos(null, callback);
            }
        }

        /// <summary>
        /// Appends the clusterer's legend items to the renderer's. With no renderer result, the
        /// cluster result is used as it is. A clusterer error returns the renderer result alone,
        /// which may be null. Without a legend-capable clusterer, the renderer result or an empty
        /// one is returned. For example, renderer items [A,B] and cluster items [C] give [A,B,C].
        /// </summary>
        private void QueryClusterLegendInfos(LayerLegendInfo layerLegendInfoFromRenderer, Action<LayerLegendInfo> callback)
        {
            if (Clusterer != null && Clusterer is ILegendSupport)
            {
                ILegendSupport clusterer = Clusterer as ILegendSupport;
                clusterer.QueryLegendInfos((LayerLegendInfo layerLegendInfoForCluster) =>
                {
                    LayerLegendInfo layerLegendInfo = layerLegendInfoFromRenderer == null ? layerLegendInfoForCluster : layerLegendInfoFromRenderer;
                    if (layerLegendInfoFromRenderer != null && layerLegendInfoForCluster.LegendItemInfos != null)
                    {
                        List<LegendItemInfo> legendItemInfos = new List<LegendItemInfo>(layerLegendInfoFromRenderer.LegendItemInfos);
                        legendItemInfos.AddRange(layerLegendInfoForCluster.LegendItemInfos);
                        layerLegendInfo.LegendItemInfos = legendItemInfos;
                    }

                    callback(layerLegendInfo);
                },
                (Exception ex) =>
                {
                    callback(layerLegendInfoFromRenderer); //return partial result
                });
            }
            else
            {
                if (layerLegendInfoFromRenderer == null)
                    layerLegendInfoFromRenderer = new LayerLegendInfo();
                callback(layerLegendInfoFromRenderer);
            }
        }

        /// <summary>
        /// Notify that LegendItemInfo have changed
        /// </summary>
        public event EventHandler<EventArgs> LegendChanged;
        /// <summary>
        /// Set on every legend change and cleared when a query starts, so QueryLegendInfos can
        /// detect a change in the middle of a query.
        /// </summary>
        internal bool HasLegendChanged;
        protected void OnLegendChanged()
        {
            HasLegendChanged = true;

            if (LegendChanged != null)
                LegendChanged(this, EventArgs.Empty);
        }
        private void OnLegendChanged(object sender, EventArgs e)
        {
            OnLegendChanged();
        }

        /// <summary>
        /// Pairs a graphic with its geometry in the map's spatial reference. DisplayGeometry stays
        /// null until that geometry is known, and IsProjecting is true while the graphic waits in
        /// the projection queue or is being projected.
        /// </summary>
        internal class DisplayGraphic
        {
            public Graphic Graphic;
            public Geometry.Geometry DisplayGeometry;
            public bool IsProjecting;

            public DisplayGraphic(Graphic g)
            {
                this.Graphic = g;
            }
        }
    }
}
