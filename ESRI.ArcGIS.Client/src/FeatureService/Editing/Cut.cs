using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Controls;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Tasks;

namespace ESRI.ArcGIS.Client.FeatureService.Editing
{
    /// <summary>
    /// Represents an edit tool that is able to cut a graphic using a geometry service.
    /// </summary>
    internal sealed class Cut : GeometryServiceTool
    {
        /// <summary>
        /// Initializes a new instance of the Cut
        /// </summary>
        public Cut()
        {
            // Since GeometryService doesn't cut point/multipoint Graphics, only allow lines and polygons
            lineAndPolyOnly = true;
        }

        /// <summary>
        /// Handle IsEnabledChanged event
        /// </summary>
        protected override void OnIsEnabledChanged()
        {
            base.OnIsEnabledChanged();
            if (IsEnabled)
            {
                this.invoke();
            }
            if (draw != null)
            {
                draw.IsEnabled = IsEnabled;
            }
        }

        /// <summary>
        /// Invokes the CutTool to allow the user to draw a cutter Geometry.
        /// </summary>
        private void invoke()
        {
            // Use the Draw class to define the cutter Geometry
            if (!string.IsNullOrEmpty(GeometryServiceUrl))
            {
                // Create the Draw class only when needed
                if (draw == null)
                {
                    // The draw tool starts disabled; OnIsEnabledChanged enables it to match the
                    // tool's own state.
                    draw = new Draw { IsEnabled = false };
                    draw.DrawComplete += draw_DrawComplete;
                    draw.Map = Map;
                }
                SetDrawMode();
            }
        }

        /// <summary>
        /// Update draw mode
        /// </summary>
        protected override void SetDrawMode()
        {            
            if (draw != null)
            {
                // Cut can only use a line as the cutter, so only the freehand and polyline modes
                // are offered.
                draw.DrawMode = Freehand ? DrawMode.Freehand : DrawMode.Polyline;
            }
        }

        /// <summary>
        /// Calls a GeometryService to perform the Cut. Called by FeatureLayer.Edit.
        /// </summary>
        /// <param name="layer">GraphicsLayer of the selected Graphics.</param>
        /// <param name="selected">Selected Graphics to cut.</param>
        /// <param name="geometry">A Geometry that is the cutter.  Must be a Polyline.</param>
        /// <returns>True on success.</returns>
        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        internal override bool GeometryServiceAction(GraphicsLayer layer, IList<Graphic> selected, Geometry.Geometry geometry)
        {
            // Filter the selected Graphics by Layer
            selected = FilteredGraphics(layer, selected);

            // Check for proper geometry
            if (selected != null && selected.Count > 0 && geometry is ESRI.ArcGIS.Client.Geometry.Polyline)
            {
                // Get the GeometryService
                GeometryService gs = GetGeometryService();
                // The handler is attached on each call to the service object that
                // GetGeometryService returns.
                gs.CutCompleted += GeometryService_CutCompleted;

                // JSON string expects only specific SpatialReference be included. Need to make sure 
                // that we are passing in WKID only and WKT is not included.
                geometry.SpatialReference = this.Map.SpatialReference;
                // Only the first selected graphic has its spatial reference reset, so the
                // remaining graphics keep whatever reference they already had.
                selected[0].Geometry.SpatialReference = this.Map.SpatialReference;

                // Call async method for setting of cut indexes and replacement of original Graphics with new Graphics in FeatureLayer.
                gs.CutAsync(selected, geometry as ESRI.ArcGIS.Client.Geometry.Polyline, new UserState { Layer = layer, Graphics = selected });
                // True means only that the request was sent; the results arrive later in
                // GeometryService_CutCompleted.
                return true;
            }

            // Default CutCompleted event in order to handle editing toggling correctly in FeatureLayer.
            OnCutCompleted(this, new GraphicsEventArgs(new List<Graphic>(), null));
            // The completion event is raised with an empty list here, so listeners always see a
            // completion even when nothing was cut.
            return false;
        }

        /// <summary>
        /// Returns the valid selected for the Layer.
        /// </summary>
        /// <param name="layer">GraphicsLayer of the selected Graphics.</param>
        /// <param name="selected">Selected Graphics to cut.</param>
        /// <returns>Filtered selected for the layer.</returns>
        internal override IList<Graphic> FilteredGraphics(GraphicsLayer layer, IList<Graphic> selected)
        {
            var featureLayer = layer as FeatureLayer;
            if (featureLayer == null)
            {
                // Layers that are not feature layers have no edit permissions, so their selection
                // is used without filtering.
                return selected;
            }

            // LayerInfo must have loaded to know if Features support the Cut operation or not
            if (featureLayer.LayerInfo != null)
            {
                // Include selected added graphics in operation
                var candidates = new List<Graphic>(selected.Where(g => featureLayer.NewGraphics.Contains(g)));

                // Include selected graphics that allow geometry updates if the user has AddAllowed / UpdateAllowed
                if (featureLayer.LayerInfo.AllowGeometryUpdates && featureLayer.LayerInfo.IsUpdateAllowed && featureLayer.LayerInfo.IsAddAllowed)
                {
                    // Selected graphics are added only when the layer allows geometry updates,
                    // updates and adds, and then only those passing the per-feature geometry
                    // update check.
                    candidates.AddRange(selected.Where(g => !candidates.Contains(g) && featureLayer.IsGeometryUpdateAllowed(g)));
                }

                return candidates;
            }
            // Returns null while LayerInfo has not loaded, which GeometryServiceAction treats as
            // nothing to cut.
            return null;
        }

        /// <summary>
        /// Handles the CutCompleted event of the GeometryService control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The ESRI.ArcGIS.Client.Tasks.CutEventArgs instance containing the event data.</param>
        private void GeometryService_CutCompleted(object sender, CutEventArgs e)
        {
            var state = e.UserState as UserState;
            if (state != null)
            {
                // Check the status
                var orig = state.Graphics;
                // The results are used only when there are more pieces than originals, which means
                // at least one graphic was actually split; otherwise an empty completion event is
                // raised for that case.
                if ((e.Results != null) && (orig != null) && (e.Results.Count > orig.Count) && (e.UserState != null))
                {
                    var done = new List<Graphic>();
                    
                    // Replace original Graphics with the new ones
                    if (orig != null)
                    {
                        List<Graphic> completedGraphics = new List<Graphic>();

                        if (e.Results.Count > 0)
                        {
                            FeatureLayer fLayer = null;
                            bool resetAutoSave = false;

                            // Inserts need to be done at one time or at least in reverse order to
                            // have it insert correctly
                            if (e.Results.Count > 1 && state.Layer is FeatureLayer)
                            {
                                fLayer = state.Layer as FeatureLayer;
                                // AutoSave is turned off during the replacement, so all inserts
                                // are saved together once the loop ends.
                                if (fLayer.AutoSave)
                                {
                                    fLayer.AutoSave = false;
                                    resetAutoSave = true;
                                }
                            }

                            // Remove the original Graphics
                            for (int i = 0; i < e.Results.Count; i++)
                            {
                                // Get the index for the resultant cut
                                int index = e.CutIndexes[i];

                                // Get the new Graphic
                                Graphic g = e.Results[i];                           

                                // Avoid replacing source Graphic with an empty geometry since a common error is for the
                                // two Graphics resulting from a cut to share a border. The GeometryService returns a very
                                // small number of Graphics even in this case because each Graphic isn't exactly identical.
                                if (!IsGeometryEmpty(g.Geometry))
                                {
                                    // Get the original Graphic
                                    Graphic orig1 = orig[index];

                                    // The first piece for an original replaces that graphic's
                                    // geometry in place; every later piece becomes a new graphic
                                    // that copies the original's attributes, symbol and selection.
                                    if (orig1 != null)
                                    {
                                        if (!completedGraphics.Contains(orig1))
                                        {
                                            // Set the new geometry first, wait to remove it once we know the two new Graphics that
                                            // are created from a cut operation are not identical accross the cut line. The easiest
                                            // way to do this is to compare geometries, which the GeometryService doesn't guarantee.
                                            orig1.Geometry = g.Geometry;
                                            completedGraphics.Add(orig1);
                                            done.Add(orig1);
                                        }
                                        else
                                        {
                                            // Copy over attributes and symbol
                                            g.Attributes.Clear();
                                            // The attributes are copied one by one, so the new
                                            // graphic does not share the original's attribute
                                            // collection.
                                            foreach (var kvp in orig1.Attributes)
                                            {
                                                g.Attributes.Add(kvp.Key, kvp.Value);
                                            }
                                            g.Symbol = orig1.Symbol;

                                            // Add the new Graphic
                                            state.Layer.Graphics.Add(g);

                                            // Save selection state between original Graphic and new Graphic
                                            g.Selected = orig1.Selected;

                                            done.Add(g);
                                        }
                                    }
                                }
                            }

                            if (fLayer != null)
                            {
                                if (resetAutoSave)
                                {
                                    // The edits are saved in one batch before AutoSave is turned
                                    // back on, only when it was on before.
                                    fLayer.SaveEdits();
                                    fLayer.AutoSave = true;
                                }
                            }

                            // Done
                            OnCutCompleted(this, new GraphicsEventArgs(done, null));
                            return;
                        }
                    }
                }
                OnCutCompleted(this, new GraphicsEventArgs(new List<Graphic>(), null));
            }
            else
            {
                // Default CutCompleted event in order to handle editing toggling correctly in FeatureLayer.
                OnCutCompleted(this, new GraphicsEventArgs(new List<Graphic>(), null));
            }
        }

        /// <summary>
        /// Raises the CutAction.CutCompleted event.
        /// </summary>
        /// <param name="sender">Set this parameter to the object that initiates the action event.</param>
        /// <param name="e">Event args.</param>
        private void OnCutCompleted(object sender, GraphicsEventArgs e)
        {
            // Copying the handler to a local first keeps an unsubscribe between the null check and
            // the call from causing a null reference.
            var handler = CutCompleted;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        /// <summary>
        /// Fired when the Cut has completed.
        /// </summary>
        public event EventHandler<GraphicsEventArgs> CutCompleted;
        
        /// <summary>
        /// Cuts the specified ESRI.ArcGIS.Client.Graphic type objects into two separate 
        /// geometries using a line. New graphics from the cut operation are then inserted 
        /// into the specified GraphicsLayer layer. 
        /// </summary>
        /// <param name="layer">
        /// GraphicsLayer of the selected Graphics.
        /// </param>
        /// <param name="toCut">
        /// Selected Graphics to cut.
        /// </param>
        /// <param name="cutter">
        /// A Geometry that is the cutter.  Must be a Polyline.
        /// </param>
        public void Execute(GraphicsLayer layer, IList<Graphic> toCut, ESRI.ArcGIS.Client.Geometry.Polyline cutter)
        {
            this.GeometryServiceAction(layer, toCut, cutter);
        }

        /// <summary>
        /// Cuts graphics using a line.
        /// </summary>
        /// <param name="cutter">The cutter.</param>
        public void Execute(ESRI.ArcGIS.Client.Geometry.Polyline cutter)
        {
            // This overload picks the graphics itself from the cutter, instead of taking a layer
            // and a selection.
            this.autoSelectAndExecute(cutter);
        }
    }
}
