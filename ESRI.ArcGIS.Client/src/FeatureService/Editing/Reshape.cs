using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Tasks;

namespace ESRI.ArcGIS.Client.FeatureService.Editing
{
	internal sealed class Reshape : GeometryServiceTool
	{
		/// <summary>
		/// Occurs when the reshape operation has completed.
		/// </summary>
		public event EventHandler<GraphicsEventArgs> ReshapeCompleted;

		/// <summary>
		/// Initializes a new instance of the Reshape class
		/// </summary>
		public Reshape() : base() 
		{
			// The tool is limited to polyline and polygon features.
			lineAndPolyOnly = true;
		}

		/// <summary>
		/// Starts and stops the Reshape operation
		/// </summary>
		protected override void OnIsEnabledChanged()
		{
			base.OnIsEnabledChanged();

			if (this.IsEnabled)
			{
				// Draw objects are created only when enabling, and only once a geometry service
				// URL is set.
				invoke();
			}

			if (this.draw != null)
			{
				// The draw tool follows this tool's enabled state in both directions, once it
				// exists.
				draw.IsEnabled = this.IsEnabled;
			}
		}

		/// <summary>
		/// Sets up the Reshape line draw objects used by the tool.
		/// </summary>
		private void invoke()
		{
			if (!String.IsNullOrEmpty(this.GeometryServiceUrl))
			{
				if (draw == null)
				{
					draw = new Draw { IsEnabled = false };
                    draw.DrawComplete += new EventHandler<DrawEventArgs>(draw_DrawComplete);
					draw.Map = Map;
				}
				SetDrawMode();
			}
		}

		/// <summary>
		/// Sets the draw mode used by the Reshape tool.
		/// </summary>
		protected override void SetDrawMode()
		{
			if (this.draw != null)
			{
				this.draw.DrawMode = Freehand ? DrawMode.Freehand : DrawMode.Line;
			}
		}

		internal override bool GeometryServiceAction(GraphicsLayer layer, IList<Graphic> selected, Geometry.Geometry geometry)
		{
			// The selection is replaced by the graphics this layer allows to be edited; null means
			// the layer information is not loaded yet.
			selected = this.FilteredGraphics(layer,selected);

			// Only the first eligible graphic is reshaped, and only with a polyline; in every
			// other case an empty result is reported straight away and false is returned.
			if (selected != null && selected.Count > 0 && geometry is Polyline)
			{
				global::ESRI.ArcGIS.Client.Tasks.GeometryService service = GetGeometryService();
                // A new handler is attached on each call to the service that GetGeometryService
                // returns.
                service.ReshapeCompleted += new EventHandler<GeometryEventArgs>(GeometryService_ReshapeCompleted);

				// The drawn line and the target are both given the map's spatial reference before
				// they are sent to the service.
				geometry.SpatialReference = Map.SpatialReference;
				selected[0].Geometry.SpatialReference = Map.SpatialReference;

				service.ReshapeAsync(selected[0].Geometry, geometry as Polyline, new UserState { Layer = layer, Graphics = selected });

				return true;
			}
			else
			{
                OnReshapeCompleted(this, new global::ESRI.ArcGIS.Client.Tasks.GraphicsEventArgs(new List<Graphic>(), null));
				return false;
			}
		}

		internal override IList<Graphic> FilteredGraphics(GraphicsLayer layer, IList<Graphic> selected)
		{
			FeatureLayer featLayer = layer as FeatureLayer;
			if ( featLayer == null )
			{
				return selected;
			}

			if ( featLayer.LayerInfo == null )
			{
				return null;
			}
			else
			{
				// Newly added graphics are always allowed; existing ones are added only when the
				// layer allows geometry updates and edits to the feature.
				List<Graphic> outSelection = new List<Graphic>(selected.Where((g) => featLayer.NewGraphics.Contains(g)));

				//If updates are allowed, we must find the ones which are allowed to be updated.
				if (featLayer.LayerInfo.AllowGeometryUpdates &&
					featLayer.LayerInfo.IsUpdateAllowed)
				{
					outSelection.AddRange(selected.Where((g) => !outSelection.Contains(g) && featLayer.IsGeometryUpdateAllowed(g)));
				}

				return outSelection;
			}
		}

		private void GeometryService_ReshapeCompleted(object sender, GeometryEventArgs e)
		{
			// An empty result or missing state is reported as an empty graphics list, so that
			// listeners always get a completion.
			if (IsGeometryEmpty(e.Result) == false && null != e.UserState)
			{
				UserState userState = e.UserState as UserState;
				if (null != userState)
				{
					IList<Graphic> selected = userState.Graphics;
					if (null != selected && selected.Count > 0)
					{
						if ( selected[0] != null )
						{
							// Only the first graphic gets the new geometry, matching the single
							// geometry that was sent.
							selected[0].Geometry = e.Result;
						}

						OnReshapeCompleted(this, new global::ESRI.ArcGIS.Client.Tasks.GraphicsEventArgs(selected, null));
					}
				}
			}
			else
			{
                OnReshapeCompleted(this, new global::ESRI.ArcGIS.Client.Tasks.GraphicsEventArgs(new List<Graphic>(), null));
			}
		}

        private void OnReshapeCompleted(object sender, GraphicsEventArgs e)
        {
            if (ReshapeCompleted != null)
                ReshapeCompleted(sender, e);
        }

        /// <summary>
        /// Reshapes the given graphics with a polyline.
        /// </summary>
        /// <param name="layer">The layer containing the graphics to be reshaped.</param>
        /// <param name="toReshape">Graphics to reshape</param>
        /// <param name="reshaper">Polyline used to reshape the graphics.</param>
        public void Execute(GraphicsLayer layer, IList<Graphic> toReshape, Polyline reshaper)
        {
            GeometryServiceAction(layer, toReshape, reshaper);
        }

        /// <summary>
        /// Reshapes the selected graphics with a polyline.
        /// </summary>
        public void Execute(Polyline reshaper)
        {
            autoSelectAndExecute(reshaper);
        }
	}
}
