using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using ESRI.ArcGIS.Client.Clustering;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Base class of the clusterers that a <see cref="GraphicsLayer"/> uses to draw groups of
    /// nearby graphics as one graphic each. Clustering runs asynchronously and ends with
    /// <see cref="ClusteringCompleted"/>.
    /// </summary>
    public abstract class Clusterer : DependencyObject, INotifyPropertyChanged
    {
        /// <summary>
        /// Identifies the Cluster attached property: set on a graphic that stands for a cluster,
        /// it holds the graphics of the cluster.
        /// </summary>
        public static readonly DependencyProperty ClusterProperty =
            DependencyProperty.RegisterAttached("Cluster", typeof(GraphicCollection), typeof(Clusterer), null);

        /// <summary>
        /// Identifies the ClusterChildElements attached property: set on the root of a cluster
        /// symbol's template, it lists, comma separated, the names of the elements that stand for
        /// the cluster's graphics, in the graphics' order.
        /// </summary>
        public static readonly DependencyProperty ClusterChildElementsProperty =
            DependencyProperty.RegisterAttached("ClusterChildElements", typeof(string), typeof(Clusterer), null);

        /// <summary>
        /// Gets the names of the elements that stand for the cluster's graphics.
        /// </summary>
        public static string GetClusterChildElements(DependencyObject element)
        {
            return (string)element.GetValue(ClusterChildElementsProperty);
        }

        /// <summary>
        /// Sets the names of the elements that stand for the cluster's graphics.
        /// </summary>
        public static void SetClusterChildElements(DependencyObject element, string value)
        {
            element.SetValue(ClusterChildElementsProperty, value);
        }

        /// <summary>
        /// Starts clustering the graphics at the map resolution.
        /// </summary>
        /// <param name="graphics">The graphics to cluster.</param>
        /// <param name="resolution">The map resolution.</param>
        public abstract void ClusterGraphicsAsync(IEnumerable<Graphic> graphics, double resolution);

        /// <summary>
        /// Cancels the clustering in progress, whose result is then never reported.
        /// </summary>
        public abstract void CancelAsync();

        /// <summary>
        /// Clusters a layer's graphics where they are drawn: a graphic drawn at another geometry
        /// than its own (projected to the map) is clustered through a stand-in at that geometry,
        /// which the result gives back as the graphic itself.
        /// </summary>
        internal void ClusterGraphicsAsyncInternal(IEnumerable<GraphicsLayer.DisplayGraphic> graphics, double resolution)
        {
            var list = new List<Graphic>();
            foreach (var displayGraphic in graphics)
            {
                if (displayGraphic.DisplayGeometry == displayGraphic.Graphic.Geometry)
                    list.Add(displayGraphic.Graphic);
                else
                    list.Add(new DGraphic(displayGraphic.Graphic, displayGraphic.DisplayGeometry));
            }
            ClusterGraphicsAsync(list, resolution);
        }

        /// <summary>
        /// Occurs when clustering has completed.
        /// </summary>
        public event EventHandler<ClusterEventArgs> ClusteringCompleted;

        /// <summary>
        /// Raises <see cref="ClusteringCompleted"/> with the graphics to draw: the cluster
        /// graphics and the graphics that stayed alone.
        /// </summary>
        /// <param name="clusters">The graphics to draw.</param>
        protected void OnClusteringCompleted(GraphicCollection clusters)
        {
            var handler = ClusteringCompleted;
            if (handler != null)
                handler(this, new ClusterEventArgs { Clusters = clusters });
        }

        /// <summary>
        /// Occurs when a property changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises <see cref="PropertyChanged"/> for the named property.
        /// </summary>
        /// <param name="propertyName">The name of the property that changed.</param>
        protected void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Data of the <see cref="ClusteringCompleted"/> event.
        /// </summary>
        public sealed class ClusterEventArgs : EventArgs
        {
            /// <summary>
            /// Gets the graphics to draw: the cluster graphics and the graphics that stayed alone.
            /// </summary>
            public GraphicCollection Clusters { get; internal set; }
        }
    }
}
