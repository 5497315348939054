/*
 * Keeps an observable list of map layers, subscribing to each added layer's Initialized and
 * Progress events and deriving collection-wide state from them. Adds, removes, replaces and clears
 * rewire those handlers and can rebuild a sorted, de-duplicated array of tile resolutions taken
 * from tiled layers whose spatial reference matches the map's. The level query methods answer zoom
 * questions from that array. Layer progress is merged into one weighted percentage that is
 * forwarded only when its rounded value changes, and group layers are flattened recursively for id
 * lookup, full extent and leaf counting.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using ESRI.ArcGIS.Client.Geometry;
using System.Security;
using System.Linq;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// The LayerCollection is a custom list object that contains and manages all of the
    /// graphical content of the application.
    /// </summary>
    /// <seealso cref="ESRI.ArcGIS.Client.Layer"/>
    /// <seealso cref="ESRI.ArcGIS.Client.GroupLayer"/>
    /// <seealso cref="ESRI.ArcGIS.Client.Map"/>
    /// <seealso cref="ESRI.ArcGIS.Client.FeatureLayer"/>
    /// <seealso cref="ESRI.ArcGIS.Client.TiledMapServiceLayer"/>
    /// <seealso cref="ESRI.ArcGIS.Client.DynamicMapServiceLayer"/>
    public sealed class LayerCollection : ObservableCollection<Layer>
    {
        /// <summary>
        /// Tile resolutions ordered from largest (level 0, most zoomed out) to smallest. It is null
        /// until a scheme is built, and it is reset to null while any layer is pending or when no
        /// tiled resolutions exist.
        /// </summary>
        private double[] _levels = null;
        private EventHandler<ProgressEventArgs> onProgress;
        private EventHandler onClearing;

        internal Map Map { get; set; }
        public delegate void LayersInitializedHandler(object sender, EventArgs args);
        public event LayersInitializedHandler LayersInitialized;
        /// <summary>
        /// Starts at -1 so that the first computed value, even 0%, differs from it and raises a
        /// Progress event.
        /// </summary>
        private int currentProgress = -1;

        ///<summary>
        /// Initializes a new instance of the LayerCollection class.
        ///</summary>
        ///
        public LayerCollection()
        {
            // A Reset notification from ClearItems carries no old items, so ClearItems detaches
            // layer handlers itself before calling the base method.
            CollectionChanged += LayerCollection_CollectionChanged;
        }

        /// <summary>
        /// Clears all layers within the collection.
        /// </summary>
        protected override void ClearItems()
        {
            //Clear all layers within the collection.                                             
            foreach (var layer in this)
            {
                if (layer != null)
                {
                    // Detaching these handlers stops cleared layers from still recalculating
                    // levels or reporting progress to this collection.
                    layer.CancelLoad();
                    if (layer.Canvas != null)
                        layer.Canvas.Children.Clear();
                    layer.Initialized -= layer_OnInitialized;
                    layer.Progress -= layer_OnProgress;
                }
            }
            // forward the event to the map
            if (onClearing != null)
                onClearing(this, EventArgs.Empty);
            // call to base collection class to handle the clear operation.                                         
            base.ClearItems();
            // The collection is empty at this point, so this only sets _levels to null, and no
            // LayersInitialized event is raised.
            calculateLevelScheme(true);
        }

        private void LayerCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var oldItems = e.OldItems;

            // A Move only reorders items, so handlers and levels stay as they are. A Replace
            // supplies both old and new items and takes both branches.
            if (e.Action != NotifyCollectionChangedAction.Move)
            {
                if (oldItems != null)
                {
                    foreach (var item in oldItems)
                    {
                        var layer = item as Layer;
                        if (layer != null)
                        {
                            layer.CancelLoad();
                            if (layer.Canvas != null && !(layer is GroupLayerBase)) //GroupLayers have shared canvas
                                layer.Canvas.Children.Clear();
                            layer.Initialized -= layer_OnInitialized;
                            layer.Progress -= layer_OnProgress;
                        }
                    }
                    // Passing false rebuilds the levels after a removal without raising
                    // LayersInitialized.
                    calculateLevelScheme(false);
                }
                if (e.NewItems != null)
                {
                    bool initializedLayers = true;
                    foreach (Layer layer in e.NewItems)
                    {
                        if (layer != null)
                        {
                            layer.Initialized += layer_OnInitialized;
                            layer.Progress += layer_OnProgress;
                            if (!layer.IsInitialized)
                                initializedLayers = false;
                        }
                    }

                    // If any new layer is still loading, the scheme is left untouched here. That
                    // layer's Initialized event later rebuilds it through layer_OnInitialized and
                    // raises LayersInitialized.
                    if (initializedLayers)
                        calculateLevelScheme(false);
                }
            }
        }

        /// <summary>
        /// Builds a weighted average over visible layers. For example, weights 1 and 3 at progress
        /// 100 and 0 give 100/4*1 + 0 = 25. When no visible layer has weight, the result is 100.
        /// </summary>
        void layer_OnProgress(object sender, ProgressEventArgs args)
        {
            double progressSum = 0;
            double progressWeightSum = 0;

            foreach (var l in this)
            {
                if (l != null && l.Visible)
                    progressWeightSum += l.progressWeight;
            }
            if (progressWeightSum == 0)
                progressSum = 100.0;
            else
            {
                foreach (var l in this)
                {
                    if (l != null && l.Visible && l.progressWeight > 0)
                        progressSum += l.progress / progressWeightSum * l.progressWeight;
                }
            }

            // For example, 24.6 rounds to 25, and no event is raised if currentProgress is already
            // 25.
            int roundedProgress = (int)Math.Round(progressSum);
            if (currentProgress != roundedProgress)    // have at least 1% progress before sending event           
            {
                currentProgress = roundedProgress;
                if (onProgress != null)
                    onProgress(this, new ProgressEventArgs(roundedProgress));
            }
        }

        /// <summary>
        /// Handlers are stored in an explicit delegate field combined with Delegate.Combine and
        /// Delegate.Remove, and they are invoked from layer_OnProgress.
        /// </summary>
        internal event EventHandler<ProgressEventArgs> Progress
        {
            add { onProgress = (EventHandler<ProgressEventArgs>)Delegate.Combine(onProgress, value); }
            remove { onProgress = (EventHandler<ProgressEventArgs>)Delegate.Remove(onProgress, value); }
        }


        void layer_OnInitialized(object sender, EventArgs args)
        {
            calculateLevelScheme();
        }

        /// <summary>
        /// Returns the layer with the specified id value.  The method will recursively traverse
        /// the layer collection until it finds a match.  If there is no match, the value returned
        /// is null.
        /// </summary>
        /// <param name="id">The id to search for.</param>
        /// <returns>The layer with the specified id value or null.</returns>
        public Layer this[string id]
        {
            // Searches depth-first in collection order and tests a layer's own id before looking
            // inside a group, so a group whose id matches is returned ahead of its children. Null
            // entries are skipped.
            get
            {
                foreach (Layer layer in this)
                {
                    if (layer != null && (string)layer.GetValue(Layer.IDProperty) == id)
                        return layer;
                    if (layer is GroupLayerBase)
                    {
                        Layer childLayer = (layer as GroupLayerBase).ChildLayers[id];
                        if (childLayer != null)
                            return childLayer;
                    }
                }
                //No match was found with the provided id.
                return null;
            }
        }

        /// <summary>
        /// Whether this has pending layers which are not initialized.
        /// </summary>
        internal bool HasPendingLayers
        {
            get
            {
                foreach (var layer in this)
                {
                    if (layer != null && !layer.IsInitialized)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Gets the full extent of all the layers collectively.
        /// </summary>
        /// <returns>Envelope</returns>
        public Envelope GetFullExtent()
        {
            // An empty collection returns null. A non-empty one also returns null when no leaf
            // extent matches the chosen spatial reference.
            if (Count == 0)
                return null;
            Envelope extent = null;
            SpatialReference layerCollectionSpatialReference = (Map != null) ? Map.SpatialReference : null;
            // Without a map spatial reference, the first leaf layer that has one decides it, and
            // extents in any other reference are then left out of the union.
            if (layerCollectionSpatialReference == null)
            {
                foreach (Layer layer in EnumerateChildLayers())
                {
                    if (layer != null && layer.SpatialReference != null)
                    {
                        layerCollectionSpatialReference = layer.SpatialReference;
                        break;
                    }
                }
            }

            foreach (Layer layer in EnumerateChildLayers())
            {
                Envelope layerExtent = layer.FullExtent;
                if (layerExtent != null && SpatialReference.AreEqual(layerExtent.SpatialReference, layerCollectionSpatialReference, true))
                {
                    if (layerExtent != null)
                        extent = layerExtent.Union(extent);
                }
            }
            return extent;
        }

        /// <summary>
        /// Returns true as soon as the enumerator yields its first tiled layer in the map's spatial
        /// reference, without walking the rest.
        /// </summary>
        internal bool HasTiledResources
        {
            get
            {
                foreach (TiledLayer tl in getTileLayerEnumerator())
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Does a linear scan for the closest resolution, and ties keep the lower index because the
        /// comparison is strict. For example, levels [100, 50, 25] with pixelsize 40 give
        /// differences 60, 10 and 15, so the result is 1. Returns -1 when there is no scheme.
        /// </summary>
        internal int GetLevelByNearestPixelSize(double pixelsize)
        {
            if (_levels == null || _levels.Length == 0)
                return -1;

            int levelToReturn = 0;

            for (int i = 0; i < _levels.Length; i++)
            {
                if (Math.Abs(_levels[i] - pixelsize) < Math.Abs(_levels[levelToReturn] - pixelsize))
                {
                    levelToReturn = i;
                }
            }

            return levelToReturn;
        }

        /// <summary>
        /// Returns NaN for any out-of-range index, including the -1 that GetLevelByNearestPixelSize
        /// returns when there are no levels.
        /// </summary>
        internal double GetLevelResolution(int level)
        {
            if (_levels != null && level < _levels.Length && level >= 0)
                return _levels[level];
            else
                return double.NaN;
        }

        internal int GetLevelCount()
        {
            if (_levels == null)
                return -1;
            else
                return _levels.Length;
        }

        /// <summary>
        /// Starts at the nearest level and steps to smaller resolutions until one is not above max
        /// or the last level is reached. For example, levels [100, 50, 25], pixelsize 90 and max 40
        /// move from 100 to 50 to 25 and return 25.
        /// </summary>
        internal double GetNearestLevelResolution(double pixelsize, double max)
        {
            var index = GetLevelByNearestPixelSize(pixelsize);
            var res = GetLevelResolution(index);
            // With no levels, res is NaN, so the comparison res > max is false and _levels.Length
            // is never evaluated. The method then returns NaN.
            for (; res > max && index < (_levels.Length - 1); index++, res = GetLevelResolution(index)) ;

            return res;
        }

        /// <summary>
        /// Levels are built only when the collection is non-empty and every layer is initialized.
        /// LayersInitialized is raised in that case when requested, whether or not any tiled layer
        /// exists.
        /// </summary>
        private void calculateLevelScheme(bool raiseInitialized = true)
        {
            _levels = null;

            if (Count > 0 && !HasPendingLayers)
            {
                if (HasTiledResources)
                {
                    lock (this)
                    {
                        var resolutions = new List<double>();
                        //iterate all top level tile layers
                        foreach (TiledLayer tl in getTileLayerEnumerator())
                        {
                            // Tiled layers that failed to initialize contribute no resolutions.
                            if (tl.IsInitialized && tl.InitializationFailure == null)
                            {
                                foreach (Lod l in tl.TileInfo.Lods)
                                    if (!resolutions.Contains(l.Resolution))
                                        resolutions.Add(l.Resolution);
                            }
                        }
                        //order the level resolution
                        resolutions.Sort();
                        //remove duplicates - account for rounding differences if resolutions are classy close
                        for (int i = resolutions.Count - 1; i > 0; i--)
                        {
                            // Walking backwards lets RemoveAt(i) leave the indexes still to be
                            // compared unchanged. Of each near-equal pair, the larger value at i
                            // is dropped and the smaller one is kept.
                            if (resolutionsAreSame(resolutions[i], resolutions[i - 1]))
                                resolutions.RemoveAt(i);
                        }
                        // When no resolutions remain, _levels keeps the null it was given at the
                        // start of the method.
                        if (resolutions.Count > 0)
                        {
                            resolutions.Reverse(); //ArcGIS Server Schemes render in highest to lowest order starting at level zero: i.e. 0 - Most zoomed out to last - most zoomed in
                            _levels = resolutions.ToArray();
                        }
                        else
                        {
                            resolutions = null;
                        }
                    }
                }

                if (LayersInitialized != null)
                {
                    if (raiseInitialized)
                        LayersInitialized(this, new EventArgs());
                }

            }
        }
        /// <summary>
        /// Scales the ratio to a 256-pixel tile and treats two resolutions as equal when they
        /// differ by less than half a pixel. For example, r1=1.0 and r2=1.001 give 0.256, which
        /// counts as the same, while r2=1.002 gives 0.512, which does not.
        /// </summary>
        private bool resolutionsAreSame(double r1, double r2)
        {
            if (r1 == r2)
                return true;
            //Math.Round isn't enough here
            return Math.Abs((256.0d / r1 * r2) - 256.0d) < 0.5;
        }

        /// <summary>
        /// Lazily yields leaf tiled layers, including those nested in groups, whose spatial
        /// reference equals the map's.
        /// </summary>
        private IEnumerable<TiledLayer> getTileLayerEnumerator()
        {
            SpatialReference mapSpatialReference = (Map != null) ? Map.SpatialReference : null;
            foreach (Layer layer in EnumerateChildLayers())
            {
                if (layer is TiledLayer && SpatialReference.AreEqual(mapSpatialReference, (layer as TiledLayer).SpatialReference, true))
                    yield return layer as TiledLayer;

            }
        }

        /// <summary>
        /// Counts leaves after flattening groups. Null entries count too, because
        /// EnumerateChildLayers passes them through.
        /// </summary>
        internal int LeafCount
        {
            get
            {
                return EnumerateChildLayers().Count();
            }
        }

        internal event EventHandler CollectionClearing
        {
            add { onClearing = (EventHandler)Delegate.Combine(onClearing, value); }
            remove { onClearing = (EventHandler)Delegate.Remove(onClearing, value); }
        }

        internal IEnumerable<Layer> EnumerateChildLayers()
        {
            return EnumerateChildLayers(this);
        }

        /// <summary>
        /// Flattens the collection depth-first and yields only non-group layers, so group layers
        /// themselves never appear. A null collection yields nothing.
        /// </summary>
        internal static IEnumerable<Layer> EnumerateChildLayers(IEnumerable<Layer> layerCollection)
        {
            if (layerCollection != null)
            {
                foreach (var layer in layerCollection)
                {
                    if (layer is GroupLayerBase)
                    {
                        foreach (var childLayer in EnumerateChildLayers(layer as GroupLayerBase))
                            yield return childLayer;
                    }
                    else
                        yield return layer;
                }
            }
        }
    }
}
