using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Clustering;

namespace ESRI.ArcGIS.Client
{
	/// <summary>
	/// This class creates clusters of different sizes based on the clustering algorithm.
	/// If a cluster has fewer features (as specified by the <b>MaximumFlareCount</b> property), 
	/// then a flare symbol is created that has a circular shape with flares that point to the 
	/// locations of the features represented by that cluster.  When the number of features in 
	/// a cluster exceeds the <b>MaximumFlareCount</b> quantity, then a cluster graphic (a red
	/// circle with a counter in it) is displayed as a summary.
	/// </summary>
	public class FlareClusterer : GraphicsClusterer, ILegendSupport
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="FlareClusterer"/> class.
		/// </summary>
		public FlareClusterer()
		{
			// The default gradient runs from half-transparent yellow at offset 0 to
			// half-transparent red at offset 1, so small clusters tint yellow and the largest tint
			// red.
			Gradient = new LinearGradientBrush();
			Gradient.MappingMode = BrushMappingMode.RelativeToBoundingBox;
			Gradient.GradientStops.Add(new GradientStop() { Offset = 0, Color = Color.FromArgb(127, 255, 255, 0) });
			Gradient.GradientStops.Add(new GradientStop() { Offset = 1, Color = Color.FromArgb(127, 255, 0, 0) });
			FlareBackground = new SolidColorBrush(Colors.Red);
			FlareForeground = new SolidColorBrush(Colors.White);
		}

		/// <summary>
		/// <b>MaximumFlareCount</b> is a dependency property and can be
		/// specified through the MaximumFlareCount attribute.
		/// </summary>
		public static readonly DependencyProperty MaximumFlareCountProperty
			= DependencyProperty.Register("MaximumFlareCount", typeof(int),
             typeof(FlareClusterer),
             new PropertyMetadata(10, OnMaximumFlareCountPropertyChanged));
        
		/// <summary>
		/// Gets or sets the maximum number of flares that can be displayed in a cluster.
		/// If the size of the cluster is greater than the MaximumFlareCount property value, then
		/// the cluster is represented as a cluster graphic (a red circle with a counter in it)
		/// that is the same color for all clusters.
		/// </summary>
		/// <remarks>
		/// <para>Cluster sizes less than the MaximumFlareCount value are represented with a
		/// flare symbol.</para>
		/// <para>
		/// Since cluster graphics are the same color, they  are 
		/// good for representing a large number of features when
		/// the ratio between the largest and smallest clusters
		/// has a large range. A good example of this is
		/// counties in a state. Some counties have a few dozen
		/// people per square kilometer and some have thousands.
		/// If the ratio of the most dense county to least dense
		/// county is in the tens of thousands, the flare 
		/// symbols might be too squished if there are many counties.
		/// In this case, you can use the ClusterGraphic class to
		/// represent the clusters.
		///</para>
		///<para>
		///Keep in mind that while the map may look as if it has 
		///lots of features, if the counts are the same across
		///all clusters, it is false to conclude from the map
		///that the features are uniformly distributed across
		///that area. For example, if you are mapping the locations
		///of stone fruit trees by state and your maximum flare count
		///is 8, you may have 1000 trees in Florida. Since 1000 exceeds
		///the maximum flare count, Florida is symbolized with a cluster
		///graphic. This means that while you know there are trees in Florida,
		///the flares for the other states do not give a statistically
		///correct understanding of the relative proportion of trees per
		/// state. 
		///</para>
		/// </remarks>
		public int MaximumFlareCount
		{
			get { return (int)GetValue(MaximumFlareCountProperty); }
			set { SetValue(MaximumFlareCountProperty, value); }
		}

		// <summary>
		// MaximumFlareCountProperty property change handler.
		// </summary>
		// <param name="d">FlareClusterer whose MaximumFlareCount property is changing.</param>
		// <param name="e">Event arguments.</param>
		private static void OnMaximumFlareCountPropertyChanged(
			DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			// The property is registered only on FlareClusterer, so the cast is expected to
			// succeed.
			var layer = d as FlareClusterer;
			layer.OnPropertyChanged("MaximumFlareCount");
			layer.RefreshMaximumFlareCountForFlareSymbols();
		}

		// Refresh attribute information for any flare symbols cached for reuse.
		internal void RefreshMaximumFlareCountForFlareSymbols()
		{
			OnPropertyChanged("MaximumFlareCount");
			// Reclustering is possible only after ClusterGraphicsAsync has run at least once and
			// stored its inputs; before that a changed count only raises the notification.
			if (lastCluster != null && !double.IsNaN(lastResolution))
			{
				ClusterGraphicsAsync(lastCluster, lastResolution);
			}
		}

		private IEnumerable<Graphic> lastCluster;
		private double lastResolution = double.NaN;

		/// <summary>
		/// <see cref="FlareBackground" /> is a dependency property and can be
		/// specified through the FlareBackground attribute.
		/// </summary>
		public static readonly DependencyProperty FlareBackgroundProperty
			= DependencyProperty.Register("FlareBackground", typeof(Brush),
				 typeof(FlareClusterer),
				 new PropertyMetadata(OnFlareBackgroundPropertyChanged));
		/// <summary>
		/// This is a property that gets or sets the color that is used to fill the circular
		/// area around which the flares are drawn.
		/// </summary>
		/// <remarks>
		/// Setting the value of <b>FlareBackground</b> causes the underlying <see 
		/// cref="FlareSymbol" /> classes that have been used to create clusters
		/// to change their fill color to the specified value.
		/// </remarks>
		public Brush FlareBackground
		{
			get { return (Brush)GetValue(FlareBackgroundProperty); }
			set { SetValue(FlareBackgroundProperty, value); }
		}
		private Dictionary<int, FlareSymbol> flareCache = new Dictionary<int, FlareSymbol>();
		// <summary>
		// FlareBackgroundProperty property change handler.
		// </summary>
		// <param name="d">FlareClusterer whose Background property is changing.</param>
		// <param name="e">Event arguments.</param>
		private static void OnFlareBackgroundPropertyChanged(
			DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var layer = d as FlareClusterer;
			// Refresh attribute information for any flare symbols cached for reuse.
			if (layer.flareCache != null)
			{
				// Cached symbols are updated in place so existing flares repaint without a
				// recluster.
				foreach (var fs in layer.flareCache.Values)
					fs.FillColor = layer.FlareBackground;
			}
			layer.OnPropertyChanged("FlareBackground");
			layer.OnLegendChanged();
		}

		/// <summary>
		/// <b>FlareForeground</b> is a dependency property and can be
		/// specified through the FlareForeground attribute.
		/// </summary>
		public static readonly DependencyProperty FlareForegroundProperty
			= DependencyProperty.Register("FlareForeground", typeof(Brush),
				 typeof(FlareClusterer),
				 new PropertyMetadata(OnFlareForegroundPropertyChanged));
		/// <summary>
		/// This is a property that gets or sets the color of the border outline for the
		/// circular area around which the flares are drawn.
		/// </summary>
		/// <remarks>
		/// Setting the value of <b>FlareForeground</b> causes the underlying <see 
		/// cref="FlareSymbol" /> classes that have been used to create clusters
		/// to change their border color to the specified value.
		/// </remarks>
		public Brush FlareForeground
		{
			get { return (Brush)GetValue(FlareForegroundProperty); }
			set { SetValue(FlareForegroundProperty, value); }
		}

		// <summary>
		// FlareForegroundProperty property change handler.
		// </summary>
		// <param name="d">FlareClusterer whose Foreground property is changing.</param>
		// <param name="e">Event arguments.</param>
		private static void OnFlareForegroundPropertyChanged(
			DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var layer = d as FlareClusterer;
			if (layer.flareCache != null)
			{
				foreach (var fs in layer.flareCache.Values)
					fs.ForeColor = layer.FlareForeground;
			}
			layer.OnPropertyChanged("FlareForeground");
			layer.OnLegendChanged();
		}

		/// <summary>
		/// This is a property that gets or sets the gradient brush along which the Opacity of the flare symbol changes.
		/// </summary>
		public LinearGradientBrush Gradient { get; set; }

		/// <summary>
		/// This method creates clusters of different sizes based on the clustering algorithm.
		/// </summary>
		/// <param name="graphics">The graphics to cluster.</param>
		/// <param name="resolution">The distance between two pixels.</param>
		/// <remarks>
		/// Provide an implementation for <b>ClusterGraphics</b> that creates clusters of
		/// different sizes based on your clustering algorithm.
		/// Typically, to obtain a cluster algorithm, for every graphic that's presented in the
		/// cluster, compare its distance with the distance of every known cluster. If the
		/// given graphic falls, within a cluster's radius, add it to that cluster.
		/// </remarks>
		public override void ClusterGraphicsAsync(System.Collections.Generic.IEnumerable<Graphic> graphics, double resolution)
		{
			// Kept so that a later MaximumFlareCount change can recluster the same graphics at the
			// same resolution.
			lastCluster = graphics;
			lastResolution = resolution;
			base.ClusterGraphicsAsync(graphics, resolution);
		}

		/// <summary>
		/// This method overrides the base class implementation to create the kind of
		/// Graphic that is required to represent the cluster.
		/// </summary>
		/// <param name="cluster">The collection of features in the cluster.</param>
		/// <param name="point">The logical point at the center of the cluster.</param>
		/// <param name="maxClusterCount">The maximum number of features in this cluster.</param>
		/// <returns>A graphic to represent the cluster.</returns>
		/// <remarks>
		/// When the cluster symbol calculations are done, a FlareSymbol (for clusters smaller
		/// than <b>MaximumFlareCount</b>) or a ClusterSymbol (for clusters larger than
		/// <b>MaximumFlareCount</b>) is created, and is then used to create the graphic.
		/// The graphic is returned to calling methods and is typically stored in a
		/// cache of graphics to be drawn.
		/// </remarks>
        protected override Graphic OnCreateGraphic(GraphicCollection cluster, MapPoint point, int maxClusterCount)
        {
			// A single feature keeps its own graphic, so no Count, Size or Color attributes are
			// added to it.
			if (cluster.Count == 1)
			{
				// Only one feature in cluster, so return that feature's graphic for display.
				return cluster[0];
			}

			Graphic graphic = null;
			double size = (cluster.Count + 450) / 30;
			// The first size assignment is overwritten here. Both divisions are integer divisions:
			// 25 features gives Log(2)*10+20, about 26.9, while any count below 10 gives Log(0),
			// negative infinity, which the floor below turns into 12.
			size = (Math.Log(cluster.Count / 10) * 10) + 20;
			// Keeps the smallest clusters at a 12-unit diameter and also absorbs the negative
			// infinity from counts under 10.
			if (size < 12) size = 12;
			// A count equal to MaximumFlareCount still draws as a flare; only larger counts become
			// a ClusterGraphic.
			if (cluster.Count <= this.MaximumFlareCount)
			{
				// One FlareSymbol is shared by every cluster of the same count, so brush changes
				// can be pushed to all of them through this cache.
				if (!flareCache.ContainsKey(cluster.Count))
				{
					// Create a flare symbol.  The set the attributes of the flare symbol.
					FlareSymbol fs = new FlareSymbol(cluster.Count)
					{
						ForeColor = this.FlareForeground,
						FillColor = this.FlareBackground
					};
					flareCache.Add(cluster.Count, fs);
				}
				// Create the flare graphic from the cached or precalculated symbol.
				FlareSymbol flareSymbol = flareCache[cluster.Count];
				graphic = new Graphic
				{
					Geometry = point,
					Symbol = flareSymbol
				};
			}
			else
			{
				// Create a cluster graphic.
				graphic = new ClusterGraphic(size) { Geometry = point };
			}
			// Set the one attribute for both Graphic formats
			graphic.Attributes.Add("Count", cluster.Count);
			graphic.Attributes.Add("Size", size);
			// The colour is the cluster count scaled against the largest cluster count, so the
			// largest cluster lands at offset 1 of the gradient.
			graphic.Attributes.Add("Color", InterpolateColor(cluster.Count, maxClusterCount, Gradient));
			return graphic;
        }

		// <summary>
		// This is a utility method that interpolates a value along a specified gradient.
		// </summary>
		// <param name="value">The value to interpolate along the gradient.</param>
		// <param name="max">The maximum value.</param>
		// <param name="brush">The gradient to interpolate along.</param>
		// <returns>A SolidColorBrush that represents the interpolated brush.</returns>
		private static Brush InterpolateColor(double value, int max, LinearGradientBrush brush)
		{
			if (brush == null || brush.GradientStops == null || brush.GradientStops.Count == 0)
			{
				return new SolidColorBrush(Colors.Black);
			}
			else
			{
				if (brush.GradientStops.Count == 1)
				{
					return new SolidColorBrush(brush.GradientStops[0].Color);
				}
				else
				{
					// There are two or more Gradient Stops
					List<GradientStop> stops = new List<GradientStop>(brush.GradientStops.Count);
					foreach (GradientStop stop in brush.GradientStops)
					{
						stops.Add(stop);
					}
				// Sort the gradient stop collection before calculating offsets and colors.
					stops.Sort((g1, g2) => g1.Offset.CompareTo(g2.Offset));

					if (brush.MappingMode == BrushMappingMode.RelativeToBoundingBox)
					{
						// With relative mapping the value becomes a fraction of max: 5 of 20 gives
						// 0.25. With absolute mapping the raw count is compared with the stop
						// offsets.
						value = value / max;
					}

					var firstStop = stops[0].Offset;

					// Values before the first stop or at or past the last stop take that end
					// stop's colour unblended.
					if (firstStop > value)
					{
						return new SolidColorBrush(stops[0].Color);
					}

					var lastStop = stops[stops.Count - 1].Offset;

					if (lastStop <= value)
					{
						return new SolidColorBrush(stops[stops.Count - 1].Color);
					}

					for (int i = 1; i < stops.Count; i++)
					{
						if (stops[i].Offset > value)
						{
							Color color1 = stops[i - 1].Color;
							Color color2 = stops[i].Color;

							// Fraction of the way between the two stops around the value: 0.25
							// between offsets 0 and 1 gives 0.25, mixing each channel 75% first
							// colour and 25% second.
							var ratio = (value - stops[i - 1].Offset)
										/ (stops[i].Offset - stops[i - 1].Offset);

							byte r = (byte)Math.Round(color1.R * (1 - ratio) + color2.R * ratio);
							byte g = (byte)Math.Round(color1.G * (1 - ratio) + color2.G * ratio);
							byte b = (byte)Math.Round(color1.B * (1 - ratio) + color2.B * ratio);
							byte a = (byte)Math.Round(color1.A * (1 - ratio) + color2.A * ratio);

							return new SolidColorBrush(Color.FromArgb(a, r, g, b));
						}
					}
				}
			}
			// Reached only if no stop offset is greater than the value, which the end checks above
			// already handle.
			return new SolidColorBrush(brush.GradientStops[0].Color);
		}

		// <summary>
		// This method implements the ILegendSupport interface. It returns a legend indicating
		// the symbology of this layer.
		// </summary>
		// <param name="callback">A delegate which receives the resulting legend.</param>
		// <param name="errorCallback">A delegate method to call when an error occurs.</param>
		public virtual void QueryLegendInfos(Action<LayerLegendInfo> callback, Action<Exception> errorCallback)
		{
			// The legend shows a sample flare drawn with count 6 and the current brushes, shifted
			// 10 units so it is not clipped.
			var symbol = new FlareSymbol(0)
			{
				ForeColor = this.FlareForeground,
				FillColor = this.FlareBackground
			};
			var legendSymbol = new LegendSymbol(symbol);
			legendSymbol.RenderTransform = new System.Windows.Media.TranslateTransform() { X = 10, Y = 10 };
			legendSymbol.Attributes = new Dictionary<string, object>() { { "Count", 6 } };
			var imageItemInfo = new LegendItemInfo
			{
				ImageSource = legendSymbol.ToImageSource(),
			};
			LegendItemInfo[] legendItemInfos = new LegendItemInfo[] { imageItemInfo };
			var result = new LayerLegendInfo
			{
				LegendItemInfos = legendItemInfos
			};
			if (callback != null)
				callback(result);
		}

		/// <summary>
		/// Event raised when this layer's legend has changed.
		/// <see cref="ILegendSupport"/>
		/// </summary>
		public event EventHandler<EventArgs> LegendChanged;

		// Call the LegendChanged event handler to update the legend.
		private void OnLegendChanged()
		{
			// Copying the handler first keeps a concurrent unsubscribe from nulling it between the
			// check and the call.
			var h = LegendChanged;
			if (h != null)
				h(this, EventArgs.Empty);
		}
	}
}
