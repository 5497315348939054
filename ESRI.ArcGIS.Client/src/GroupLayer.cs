using System;
using System.Collections.Specialized;
using System.Windows;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Provides ability to hierarchically organize layers. GroupLayer object renders multiple <see cref="Layer">layer</see> instances as one.
    /// </summary>
    public class GroupLayer : GroupLayerBase, ILegendSupport
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GroupLayer"/> class.
        /// </summary>
        public GroupLayer()
        {
        }

        /// <summary>
        /// Draws each child that is initialized, did not fail and is visible at the map's current
        /// resolution and scale.
        /// </summary>
        internal override void Draw(Envelope extent, double resolution, MapPoint canvasOrigin, bool useTransitions, bool isContinuous)
        {
            foreach (Layer layer in this)
            {
                if (!layer.IsInitialized ||
                    layer.InitializationFailure != null ||
                    !layer.IsLayerVisible(Map.Resolution, Map.Scale)
                    )
                    continue;

                // During continuous panning, children that do not support it are skipped and keep
                // their last drawing.
                if (isContinuous && !layer.ContinuousPan)
                    continue;

                Envelope layerLastDrawnExtent = layer.GetValue(Map.LastLayerExtentProperty) as Envelope;
                

                // A child already drawn at this exact extent is skipped to avoid redrawing it.
                if (layerLastDrawnExtent != null && extent.Equals(layerLastDrawnExtent))
                    continue;

                layer.Draw(extent, resolution, canvasOrigin, useTransitions, isContinuous);

                // A nested group has its recorded extent cleared instead of set, so during
                // continuous panning it is drawn again on every pass.
                if (isContinuous && layer as GroupLayer != null)
                {
                    // This is necessary because the sublayers within this group may be on different
                    // extents which would cause them to skip a redraw, but we still want continuous
                    // panning to work without redraws.
                    layer.ClearValue(Map.LastLayerExtentProperty);              
                }
                else
                { 
                    // The extent is recorded so that the next Draw with the same extent can skip
                    // this child.
                    layer.SetValue(Map.LastLayerExtentProperty, extent);
                }
            }
        }

        #region overrides

        /// <summary>
        /// Frees the child layers.
        /// </summary>
        protected override void OnChildLayersCollectionClearing()
        {
            // Each child's canvas is detached while the collection still holds the children,
            // before the base clears it.
            foreach (Layer layer in ChildLayers)
            {
                TearDownChildLayer(layer);
            }

            base.OnChildLayersCollectionClearing();
        }

        /// <summary>
        /// Raises the event that the child layers changed
        /// </summary>
        /// <param name="e">The event data.</param>
        protected override void OnChildLayersChanged(DependencyPropertyChangedEventArgs e)
        {
            OnLegendChanged();
        }

        /// <summary>
        /// Raises the event that the child layers changed
        /// </summary>
        /// <param name="e">The event data.</param>
        protected override void OnChildLayersCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // A move keeps the same layers and only reorders their canvases.
            if (e.Action == NotifyCollectionChangedAction.Move)
            {
                // Only the first moved item is handled.
                if (e.NewItems.Count == 0)
                    return;

                Layer layer = e.NewItems[0] as Layer;
                // Removing the canvas first and then inserting it again places it according to the
                // new index.
                if (layer != null && layer.Canvas != null && e.OldStartingIndex != e.NewStartingIndex && Canvas != null)
                {
                    Canvas.Children.Remove(layer.Canvas);
                    insertLayerCanvas(layer);
                }

            }
            else
            {

                if (e.OldItems != null)
                {
                    foreach (Layer layer in e.OldItems)
                        TearDownChildLayer(layer);
                }
                if (e.NewItems != null)
                {
                    foreach (Layer layer in e.NewItems)
                        SetUpChildLayer(layer);
                }
            }
            OnLegendChanged();
        }

        private void SetUpChildLayer(Layer layer)
        {
            insertLayerCanvas(layer);
        }

        private void TearDownChildLayer(Layer layer)
        {
            //Clear this value. This is needed because the sublayers within this group may be 
            //on different extents which would cause them to skip a redraw, but we still want
            //continuous panning to work.
            layer.ClearValue(Map.LastLayerExtentProperty);

            // This needs the group's Canvas to be set.
            Canvas.Children.Remove(layer.Canvas);
        }

        /// <summary>
        /// Keeps the canvas order the same as ChildLayers: the canvas goes right after the nearest
        /// earlier layer whose canvas already sits in this group, or at position 0 if there is
        /// none.
        /// </summary>
        private void insertLayerCanvas(Layer layer)
        {
            int pos = 0;
            int index = ChildLayers.IndexOf(layer);
            if (index > 0)
            {
                Layer beforeLayer = null;
                for (int i = index - 1; i >= 0; i--)
                {
                    beforeLayer = ChildLayers[i];
                    if (beforeLayer.Canvas != null && beforeLayer.Canvas.Parent == Canvas)
                    {
                        pos = Canvas.Children.IndexOf(beforeLayer.Canvas) + 1;
                        break;
                    }
                }
            }
            Canvas.Children.Insert(pos, layer.Canvas);
            // The child takes the group's origin and resolution so that it draws in the same
            // coordinate frame.
            layer.Canvas.OriginX = Canvas.OriginX;
            layer.Canvas.OriginY = Canvas.OriginY;
            layer.Canvas.Resolution = Canvas.Resolution;
        }

        #endregion

        #region ILegendSupport Members

        /// <summary>
        /// Queries the legend info of a GroupLayer.
        /// </summary>
        /// <param name="callback">Callback on success</param>
        /// <param name="errorCallback">Callback on error</param>
        public virtual void QueryLegendInfos(Action<LayerLegendInfo> callback, Action<Exception> errorCallback)
        {
            // A group has no legend items of its own, so it reports null items and never calls
            // errorCallback.
            var queryInfo = new LayerLegendInfo() { LegendItemInfos = null };
            if (callback != null)
            {
                callback.Invoke(queryInfo);
            }

        }
        #endregion

        #region Events

        /// <summary>
        /// Event is fired when the GroupLayer's legending changes
        /// </summary>
        public event EventHandler<EventArgs> LegendChanged;

        private void OnLegendChanged()
        {
            // The handler is copied to a local first so that a handler removed during the call
            // cannot null it between the check and the invoke.
            var legendChanged = LegendChanged;
            if (legendChanged != null)
            {
                legendChanged(this, EventArgs.Empty);
            }
        }

        #endregion
    }
}
