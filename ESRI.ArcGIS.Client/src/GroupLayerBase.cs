using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// The base class for collections of layers.
    /// </summary>
    /// <remarks>
    /// <para><see cref="T:ESRI.ArcGIS.Client.GroupLayerBase" /> is an abstract base class for
    /// layer containers.
    /// It provides the default implementation for layer properties that are specific to layer containments,
    /// such as <see cref="P:ESRI.ArcGIS.Client.GroupLayerBase.ChildLayers" /> and implementations of well known
    /// interfaces for collection types such as <see cref="T:System.Collections.IEnumerable" />.</para>
    /// </remarks>
    /// <seealso cref="T:ESRI.ArcGIS.Client.LayerCollection"/>
    [System.Windows.Markup.ContentProperty("ChildLayers")]
    public abstract class GroupLayerBase : Layer, ITimeAwareLayer, IEnumerable<Layer>
    {
        /// <summary>
        /// Identifies the <see cref="P:ESRI.ArcGIS.Client.GroupLayerBase.ChildLayers" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty ChildLayersProperty =
            DependencyProperty.Register(
            "ChildLayers",
            typeof(LayerCollection),
            typeof(GroupLayerBase),
            new PropertyMetadata(OnChildLayersPropertyChanged));

        private TimeExtent timeInterval;

        /// <summary>
        /// Internal, so only types in this assembly can derive from it. Every instance starts with
        /// an empty LayerCollection so that ChildLayers is non-null, and the change callback wires
        /// up the collection events before any child is added.
        /// </summary>
        internal GroupLayerBase()
            : base()
        {
            ChildLayers = new LayerCollection();
        }

        /// <summary>
        /// A method that is called when the value of the Map property is changed
        /// </summary>
        /// <param name="oldValue">Old map value</param>
        /// <param name="newValue">New map value</param>
        protected override void OnMapChanged(Map oldValue, Map newValue)
        {
            // groupLayer or layer may have been added to layers collection before being added to
            // a Map.  Setup its map references now since we have a reference.
            if (ChildLayers != null)
            {
                // A child may already have been given a map while it sat in the collection. Moving
                // it to a different map is rejected, but re-setting the same map or clearing it to
                // null is allowed.
                foreach (Layer l in ChildLayers)
                {
                    Map childMap = ((Layer)l).GetValue(Map.MapProperty) as Map;
                    if (childMap != null && newValue != null && childMap != newValue)
                        throw new ArgumentException(Properties.Resources.Map_LayerMultiMapAssociativity);
                    l.SetValue(Map.MapProperty, newValue);
                    // The cached extent belongs to the old map, so it is dropped and the child
                    // recomputes against the new one.
                    l.ClearValue(Map.LastLayerExtentProperty);

                    // Nested groups are skipped here because their own OnMapChanged clears their
                    // children when the map property reaches them.
                    if (!(l is GroupLayerBase))
                        l.Canvas.Children.Clear();
                }
            }

            // Children are updated before the base call, so anything the base raises already sees
            // children on the new map.
            base.OnMapChanged(oldValue, newValue);
        }

        internal override bool ContinuousPan
        {
            // Layer containers should properly notify when all children have been displayed, other layers should not.
            get { return true; }
        }

        /// <summary>
        /// Flags the layer as initialized.  Overridden to allow the group layer to wait for
        /// all child layers to be initialized before being flagged as initialized.
        /// </summary>
        public override void Initialize()
        {
            // The group becomes initialized only after the last pending child reports in. If no
            // child is pending, it is initialized at once.
            int initCount = 0;
            List<Layer> uninit = new List<Layer>();
            if (ChildLayers != null)
            {
                foreach (Layer l in ChildLayers)
                {
                    if (!l.IsInitialized)
                    {
                        initCount++;
                        // Every pending child's handler shares this captured counter. With three
                        // pending children, the third callback brings the counter to 0 and
                        // initializes the group.
                        l.Initialized += (a, b) =>
                        {
                            initCount--;
                            if (initCount == 0)
                            {
                                // Don't use the overload - this should only be initialized
                                // when all child layers are initialized, not all layers.
                                base.Initialize();
                            }
                        };
                        // Pending children are collected first and started only after counting
                        // ends. Otherwise a child that completes synchronously could bring the
                        // counter to 0 before the others were counted.
                        uninit.Add(l);
                    }
                }
            }
            // This also covers a null or empty ChildLayers collection, which returns straight away
            // as initialized.
            if (initCount == 0) // if child layers are already init'ed
            {
                base.Initialize();
                return;
            }

            foreach (Layer l in uninit)
            {
                l.Initialize();
            }
        }

        /// <summary>
        /// Cancels loading of all child layers.
        /// </summary>
        protected override void Cancel()
        {
            // Enumerating this group yields only the direct children. Nested groups cancel their
            // own children through their own Cancel.
            foreach (Layer l in this)
            {
                l.CancelLoad();
            }
        }

        /// <summary>
        /// Gets the full extent of the group layer. Always returns <c>null</c>; setting it is not supported.
        /// </summary>
        public override Envelope FullExtent
        {
            get
            {
                // A group reports no extent of its own.
                return null;
            }
            protected set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Gets a collection of all the child layers in the layer.
        /// </summary>
        /// <value>Collection of all the child layers in the layer</value>
        public LayerCollection ChildLayers
        {
            get { return (LayerCollection)GetValue(ChildLayersProperty); }
            set { SetValue(ChildLayersProperty, value); }
        }

        private static void OnChildLayersPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var groupLayer = d as GroupLayerBase;
            // Replacing the whole collection is allowed only before initialization. After that,
            // children must be added to or removed from the existing collection.
            if (groupLayer.IsInitialized)
                throw new InvalidOperationException("Cannot change ChildLayersCollection after initialization");

            // Handlers on the old collection are detached first so it no longer drives this group.
            // Its children are then released and progress is reset to complete.
            INotifyCollectionChanged oldChildLayers = e.OldValue as INotifyCollectionChanged;
            if (oldChildLayers != null)
            {
                oldChildLayers.CollectionChanged -= groupLayer.ChildLayers_CollectionChanged;
                (e.OldValue as LayerCollection).CollectionClearing -= groupLayer.ChildLayers_CollectionClearing;
                foreach (Layer l in e.OldValue as IEnumerable<Layer>)
                {
                    groupLayer.TearDownChildLayer(l);
                }
                (e.OldValue as LayerCollection).Progress -= groupLayer.GroupLayerBase_Progress;
                groupLayer.progressWeight = 0;
                groupLayer.OnProgress(100);
            }

            // Each existing child of the new collection is set up the same way as a newly added
            // one. This ties it to the group's map, time interval and change events.
            INotifyCollectionChanged newChildLayers = e.NewValue as INotifyCollectionChanged;
            if (newChildLayers != null)
            {
                newChildLayers.CollectionChanged += groupLayer.ChildLayers_CollectionChanged;
                (e.NewValue as LayerCollection).CollectionClearing += groupLayer.ChildLayers_CollectionClearing;
                foreach (Layer l in e.NewValue as IEnumerable<Layer>)
                {
                    groupLayer.SetUpChildLayer(l);
                }
                (e.NewValue as LayerCollection).Progress += groupLayer.GroupLayerBase_Progress;
            }
            groupLayer.OnLayerChanged();

            groupLayer.OnChildLayersChanged(e);
        }

        private void GroupLayerBase_Progress(object sender, ProgressEventArgs e)
        {
            // The group's weight is the sum of its children's weights, so a parent collection
            // weighs this group by how much work it holds.
            progressWeight = ((sender as LayerCollection)).Select(l => l.progressWeight).Sum();
            OnProgress(e.Progress);
        }

        private void ChildLayers_CollectionClearing(object sender, EventArgs e)
        {
            // This runs before the collection is emptied, while its items can still be enumerated.
            // A Reset change notification carries no old items to tear down.
            foreach (var l in ChildLayers)
            {
                TearDownChildLayer(l);
            }
            OnChildLayersCollectionClearing();
        }

        private void ChildLayers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // A Move only reorders children, so no setup or teardown is needed. Overriding classes
            // are still notified.
            if (e.Action != NotifyCollectionChangedAction.Move)
            {
                if (e.OldItems != null)
                {
                    foreach (Layer l in e.OldItems.OfType<Layer>())
                    {
                        TearDownChildLayer(l);
                    }
                }
                if (e.NewItems != null)
                {
                    foreach (Layer l in e.NewItems.OfType<Layer>())
                    {
                        SetUpChildLayer(l);
                    }
                }
                OnLayerChanged();
            }

            // This is called for every action, Move included.
            OnChildLayersCollectionChanged(e);
        }

        /// <summary>
        /// Called before clearing the <see cref="P:ESRI.ArcGIS.Client.GroupLayerBase.ChildLayers"/> collection.
        /// Enables overriding classes to do custom logic before the collection is cleared.
        /// </summary>
        protected virtual void OnChildLayersCollectionClearing()
        {
        }
        /// <summary>
        /// Called after changing the <see cref="P:ESRI.ArcGIS.Client.GroupLayerBase.ChildLayers"/> property.
        /// Enables overriding classes to do custom logic when the collection is replaced.
        /// </summary>
        protected virtual void OnChildLayersChanged(DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Called whenever the <see cref="P:ESRI.ArcGIS.Client.GroupLayerBase.ChildLayers"/> collection or collection items change.
        /// Enables overriding classes to do custom logic when the collection changes.
        /// </summary>
        protected virtual void OnChildLayersCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Any child change invalidates that child's cached extent and is reported as a change of
        /// the group.
        /// </summary>
        private void layer_LayerChanged(object sender, EventArgs args)
        {
            (sender as Layer).ClearValue(Map.LastLayerExtentProperty);
            OnLayerChanged();
        }

        /// <summary>
        /// Same map rule as in OnMapChanged: a child already tied to another map is rejected.
        /// </summary>
        private void SetUpChildLayer(Layer layer)
        {
            Map childMap = layer.GetValue(Map.MapProperty) as Map;
            if (childMap != null && Map != null && childMap != Map)
                throw new ArgumentException(Properties.Resources.Map_LayerMultiMapAssociativity);
            layer.SetValue(Map.MapProperty, Map);
            if (layer is ITimeAwareLayer)
                (layer as ITimeAwareLayer).TimeInterval = timeInterval;
            layer.LayerChanged += layer_LayerChanged;
            // Children added after the group is initialized would otherwise never be initialized.
            // Children present before then are handled by Initialize.
            if (IsInitialized)
            {
                layer.Initialized += layer_Initialized;
                layer.Initialize();
            }
        }

        private void layer_Initialized(object sender, EventArgs e)
        {
            (sender as Layer).Initialized -= layer_Initialized;
            OnLayerChanged();
        }

        private void TearDownChildLayer(Layer layer)
        {
            // Removed children lose their map and all handlers from this group. A map tip shown
            // for a removed child is closed so it does not outlive the layer.
            layer.ClearValue(Map.MapProperty);
            layer.LayerChanged -= layer_LayerChanged;
            layer.Initialized -= layer_Initialized;
            if (Map != null &&
                Map.Popup != null &&
                Map.IsMapTipInLayer(layer, Map.Popup.Child))
                Map.CloseMapTip();
        }

        #region ITimeAwareLayer Members

        TimeExtent ITimeAwareLayer.TimeInterval
        {
            get
            {
                return timeInterval;
            }
            set
            {
                // The value is stored so that children added later receive it in SetUpChildLayer.
                timeInterval = value;
                foreach (Layer l in ChildLayers)
                {
                    if (l is ITimeAwareLayer)
                        (l as ITimeAwareLayer).TimeInterval = value;
                }
            }
        }

        #endregion

        #region IEnumerable<Layer> Members

        /// <summary>
        /// Gets an enumerator to all child layers.
        /// </summary>
        /// <returns>An enumerator that represents all child layers.</returns>
        public IEnumerator<Layer> GetEnumerator()
        {
            if (ChildLayers != null)
            {
                foreach (Layer l in ChildLayers)
                    yield return l;
            }
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Returns an enumerator that iterates through an <see cref="T:ESRI.ArcGIS.Client.GroupLayerBase"/> instance.
        /// </summary>
        /// <returns>An <see cref="T:System.Collections.IEnumerator"/>. The enumerator provides a
        /// simple way to access the child layers within an <see cref="T:ESRI.ArcGIS.Client.GroupLayerBase"/>
        /// instance using the <see cref="T:System.Collections.IEnumerator"/> interface.</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            if (ChildLayers != null)
            {
                foreach (Layer l in ChildLayers)
                    yield return l;
            }
        }

        #endregion

        /// <summary>
        /// Returns an <see cref="T:System.Collections.Generic.IEnumerable`1"/> that represents the flattened layer hierarchy
        /// from the provided <see cref="T:ESRI.ArcGIS.Client.LayerCollection"/>.
        /// </summary>
        /// <param name="layers">The layers to enumerate.</param>
        /// <returns>An <see cref="T:System.Collections.Generic.IEnumerable`1"/> that represents the flattened layer hierarchy.</returns>
        public static IEnumerable<Layer> EnumerateLeaves(IEnumerable<Layer> layers)
        {
            if (layers != null)
            {
                foreach (var l in layers)
                {
                    // Groups are flattened recursively and never yielded themselves, so only
                    // non-group layers come out, in depth-first order.
                    var g = l as GroupLayerBase;
                    if (g != null)
                    {
                        foreach (var sub in EnumerateLeaves(g.ChildLayers))
                        {
                            yield return sub;
                        }
                    }
                    else
                    {
                        yield return l;
                    }
                }
            }
        }
    }
}
