using System.Linq;
using System.Collections.Generic;
using System;
using ESRI.ArcGIS.Client.Tasks;

namespace ESRI.ArcGIS.Client.FeatureService.Editing
{
    /// <summary>
    /// Union tool
    ///  required parameters: GeometryServiceUrl, Map.
    /// </summary>
    internal sealed class Union : GeometryServiceTool
    {
        /// <summary>
        /// Gets or sets the draw geometry mode for Select mode.
        /// </summary>
        /// <value>The mode.</value>
        public DrawMode DrawMode { get; set; }

        // Keep track of event handlers to safely add/remove them.
        EventHandler<GraphicsEventArgs> unionCompleted;

        /// <summary>
        /// Initializes a new instance of the <see cref="Union"/> class.
        /// </summary>
        public Union() : base()
        {
            lineAndPolyOnly = true;
        }

        protected override void OnIsEnabledChanged()
        {
            base.OnIsEnabledChanged();

            // Invoke runs first so a Draw it creates is enabled by the next statement in the same
            // call.
            if (IsEnabled)
                invoke();

            if (draw != null)
                draw.IsEnabled = IsEnabled;

        }

        /// <summary>
        /// Called to execute union on each graphics layer.
        /// </summary>
        private void executeUnion()
        {
            foreach (GraphicsLayer glayer in this.Layers)
            {
                FeatureLayer flayer = glayer as FeatureLayer;
                // Only feature layers with known layer info and a non-line, non-polygon type are
                // skipped; plain graphics layers and layers without layer info are still
                // processed.
                if (flayer != null && flayer.LayerInfo != null && flayer.LayerInfo.GeometryType != Tasks.GeometryType.Polygon && flayer.LayerInfo.GeometryType != Tasks.GeometryType.Polyline)
                    continue;
                GeometryServiceAction(glayer, glayer.SelectedGraphics as IList<Graphic>, null);
            }
        }

        /// <summary>
        /// Called to invoke when the tool is turned on
        /// </summary>
        private void invoke()
        {
            // if the geometry service url is empty, then don't allow select and edit
            if (string.IsNullOrEmpty(GeometryServiceUrl))
                return;

            //Run execute directly if auto select is off or layers are passed in via the API.

            if (!AutoSelect)
            {
                // Without auto select the union runs at once on the current selections, with no
                // drawing step.
                executeUnion();
                return;
            }

            //This tool uses the draw object
            if (draw == null)
            {
                // The Draw starts disabled and is enabled only through the tool's IsEnabled.
                draw = new Draw() { IsEnabled = false };
                draw.DrawComplete += draw_DrawComplete;
                draw.Map = this.Map;
            }

            SetDrawMode();
        }

        /// <summary>
        /// Sets the draw mode for the select tool.
        /// </summary>
        protected override void SetDrawMode()
        {
            if (draw != null)
                draw.DrawMode = (DrawMode == DrawMode.None) ? DrawMode.Rectangle : DrawMode;
        }

        /// <summary>
        /// Performs union operation on features in the graphics layer and replaces the selected graphics with the
        /// resulting geometry.
        /// </summary>
        /// <param name="layer">Fearture layer for selected graphics.</param>
        /// <param name="selected">Features to pass to the geometry service.</param>
        /// <returns></returns>
        internal override bool GeometryServiceAction(GraphicsLayer layer, IList<Graphic> selected, Geometry.Geometry geometry)
        {
          
            GeometryService gs = GetGeometryService();

            gs.UnionCompleted += GeometryService_UnionCompleted;

            FeatureLayer flayer = layer as FeatureLayer;
            
            selected = FilteredGraphics(layer, selected);
            
            // The first graphic receives the union result, so it needs geometry-update rights;
            // every other graphic is deleted, so each needs delete rights. An empty list or a
            // failed check raises completion with an empty list and returns false.
            if (selected.Count > 0 && (flayer == null || (flayer.IsGeometryUpdateAllowed(selected.First()) &&
                        selected.Skip<Graphic>(1).All(flayer.IsDeleteAllowed))))
            {
                // The first geometry is stamped with the map's spatial reference so the union
                // request carries it.
                selected[0].Geometry.SpatialReference = Map.SpatialReference;
                // The layer and the filtered list travel as user state so the completion handler
                // knows which graphics to update and remove.
                gs.UnionAsync(selected, new UserState() { Layer = layer, Graphics = selected });
                return true;
            }

            OnUnionCompleted(this, new GraphicsEventArgs(new List<Graphic>(), null));
            return false;
        }

        /// <summary>
        /// Returns the selected graphics to be used for union.
        /// </summary>
        /// <param name="layer">Graphics layer to run the geometry service on.</param>
        /// <param name="selected">List of currently selected graphics in the layer.</param>
        /// <returns></returns>
        internal override IList<Graphic> FilteredGraphics(GraphicsLayer layer, IList<Graphic> selected)
        {
            FeatureLayer flayer = layer as FeatureLayer;
            // Graphics layers that are not feature layers pass their selection through unfiltered.
            if (flayer == null)
                return selected;

            if (flayer.LayerInfo != null)
            {
                // Selected new graphics are always included; other selected ones join only when the
                // layer allows geometry updates, updates and deletes.
                List<Graphic> graphics = new List<Graphic>(selected.Where(f => flayer.NewGraphics.Contains(f)));
                //if union can proceed, then put a list of all selected graphics into the collection
                if (flayer.LayerInfo.AllowGeometryUpdates && flayer.LayerInfo.IsUpdateAllowed && flayer.LayerInfo.IsDeleteAllowed)
                    graphics.AddRange(selected.Where(f => !graphics.Contains(f) && flayer.IsGeometryUpdateAllowed(f)));

                return graphics;
            }
            return new List<Graphic>();
        }

        /// <summary>
        /// Updates the first graphic in the list with the resultant geometry. Then deletes all the other extra
        /// graphics in the list.
        /// </summary>
        private void GeometryService_UnionCompleted(object sender, GeometryEventArgs e)
        {
            if (!IsGeometryEmpty(e.Result) && (e.UserState != null))
            {
                UserState us = e.UserState as UserState;
                if (us != null)
                {
                    IList<Graphic> toDelete = us.Graphics;

                    FeatureLayer graphicsLayer = null;
                    bool turnOnOff = false;

                    // With fewer than two graphics there is nothing to delete, and, as with an
                    // empty result or missing state, no completion event is raised.
                    if (toDelete != null && toDelete.Count > 1)
                    {
                        if (us.Layer is FeatureLayer)
                        {
                            graphicsLayer = us.Layer as FeatureLayer;
                            if (graphicsLayer.AutoSave)
                            {
                                // AutoSave is paused so the geometry update and the deletes go out
                                // together in the single SaveEdits call below, and it is turned
                                // back on only if it was on before.
                                graphicsLayer.AutoSave = false;
                                turnOnOff = true;
                            }
                        }
                        if (toDelete[0] != null)
                        {
                            toDelete[0].Geometry = e.Result;
                            // Index 0 keeps the merged shape, so only indices 1 and up are removed
                            // from the layer; each first takes the survivor's selection state.
                            for (int i = toDelete.Count - 1; i >= 1; --i)
                            {
                                toDelete[i].Selected = toDelete[0].Selected;
                                us.Layer.Graphics.Remove(toDelete[i]);
                            }
                        }

                        if (graphicsLayer != null)
                        {
                            if (turnOnOff)
                            {
                                graphicsLayer.SaveEdits();
                                graphicsLayer.AutoSave = true;
                            }
                        }
                        OnUnionCompleted(sender, new GraphicsEventArgs(toDelete, e.UserState));
                    }
                }
            }
        }

        #region Geometry service events

        /// <summary>
        /// Raises the <see cref="E:UnionCompleted"/> event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="ESRI.ArcGIS.Client.Tasks.GraphicsEventArgs"/> instance containing the event data.</param>
        private void OnUnionCompleted(object sender, GraphicsEventArgs e)
        {
            // Nothing is raised when there are no subscribers.
            if (unionCompleted != null)
                unionCompleted(sender, e);
        }

        /// <summary>
        /// Fires when a union operation has been completed.
        /// </summary>
        public event EventHandler<GraphicsEventArgs> UnionCompleted
        {
            add
            {
                EventHandler<GraphicsEventArgs> handler = unionCompleted;
                EventHandler<GraphicsEventArgs> current;

                // Lock-free add: the swap repeats until no other thread changed the handler
                // between the read and the exchange.
                do
                {
                    current = handler;
                    EventHandler<GraphicsEventArgs> updated = (EventHandler<GraphicsEventArgs>)Delegate.Combine(current, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref unionCompleted, updated, current);
                }
                while (handler != current);
            }
            remove
            {
                EventHandler<GraphicsEventArgs> handler = unionCompleted;
                EventHandler<GraphicsEventArgs> current;

                // Same retry loop as add, removing the handler instead.
                do
                {
                    current = handler;
                    EventHandler<GraphicsEventArgs> updated = (EventHandler<GraphicsEventArgs>)Delegate.Remove(current, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref unionCompleted, updated, current);
                }
                while (handler != current);
            }
        }

        #endregion

        #region Scriptable methods

        /// <summary>
        /// Executes the union tool using the specified layer and graohics.
        /// </summary>
        /// <param name="layer">The layer.</param>
        /// <param name="toUnion">To union.</param>
        public void Execute(GraphicsLayer layer, IList<Graphic> toUnion)
        {
            GeometryServiceAction(layer, toUnion, null);
        }

        /// <summary>
        /// Executes the union tool using the selected features.
        /// </summary>
        public void Execute()
        {
            executeUnion();
        }

        /// <summary>
        /// Executes the union tool using the specified selector geometry as a paramer.
        /// </summary>
        /// <param name="selector">The selector.</param>
        public void Execute(ESRI.ArcGIS.Client.Geometry.Geometry selector)
        {
            autoSelectAndExecute(selector);
        }

        #endregion
    }
}
