using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Data;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Turns the items of <see cref="ItemsSource"/> into graphics, one a data item, whose geometry
    /// derived classes bind to the item's data. Set it as a layer's
    /// <see cref="GraphicsLayer.GraphicsSource"/> to draw the items.
    /// </summary>
    public abstract class GraphicsDataSource : DependencyObject, IEnumerable<Graphic>, INotifyCollectionChanged
    {
        private readonly ObservableCollection<Graphic> graphics = new ObservableCollection<Graphic>();
        // The data points stay referenced here, since their bindings move the graphics.
        private readonly List<DataObject> dataPoints = new List<DataObject>();
        private WeakEventListener<GraphicsDataSource, object, NotifyCollectionChangedEventArgs> itemsSourceListener;

        /// <summary>
        /// Initializes a new instance of the <see cref="GraphicsDataSource"/> class.
        /// </summary>
        protected GraphicsDataSource()
        {
            graphics.CollectionChanged += (s, e) =>
            {
                if (CollectionChanged != null)
                    CollectionChanged(this, e);
            };
        }

        /// <summary>
        /// Identifies the <see cref="ItemsSource"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(GraphicsDataSource), new PropertyMetadata(OnItemsSourcePropertyChanged));

        /// <summary>
        /// Gets or sets the data items. A collection that reports its changes is followed.
        /// </summary>
        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        private static void OnItemsSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GraphicsDataSource source = (GraphicsDataSource)d;
            if (source.itemsSourceListener != null)
            {
                source.itemsSourceListener.Detach();
                source.itemsSourceListener = null;
            }
            INotifyCollectionChanged items = e.NewValue as INotifyCollectionChanged;
            if (items != null)
            {
                // A weak listener keeps the items from holding this source alive.
                var listener = new WeakEventListener<GraphicsDataSource, object, NotifyCollectionChangedEventArgs>(source);
                listener.OnEventAction = (instance, sender, args) => instance.Refresh();
                listener.OnDetachAction = (weakEventListener) => items.CollectionChanged -= weakEventListener.OnEvent;
                items.CollectionChanged += listener.OnEvent;
                source.itemsSourceListener = listener;
            }
            source.Refresh();
        }

        /// <summary>
        /// Builds the graphics anew from the data items.
        /// </summary>
        public void Refresh()
        {
            graphics.Clear();
            dataPoints.Clear();
            if (ItemsSource == null)
                return;
            foreach (object item in ItemsSource)
            {
                DataObject dataPoint = CreateDataPoint(item);
                PrepareDataPoint(dataPoint, item);
                dataPoints.Add(dataPoint);
                graphics.Add(dataPoint.Graphic);
            }
        }

        /// <summary>
        /// Creates the data point of a data item.
        /// </summary>
        /// <param name="dataContext">The data item.</param>
        protected abstract DataObject CreateDataPoint(object dataContext);

        /// <summary>
        /// Prepares a data point for binding: the data item becomes its data context, so its
        /// bindings read the item.
        /// </summary>
        /// <param name="dataPoint">The data point.</param>
        /// <param name="dataContext">The data item.</param>
        protected virtual void PrepareDataPoint(DataObject dataPoint, object dataContext)
        {
            dataPoint.DataContext = dataContext;
        }

        /// <summary>
        /// Occurs when the graphics change.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Enumerates the graphics.
        /// </summary>
        public IEnumerator<Graphic> GetEnumerator()
        {
            return graphics.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return graphics.GetEnumerator();
        }

        /// <summary>
        /// The bindable stand-in of one data item: derived classes give it dependency properties
        /// that bindings to the item set, and that move its geometry.
        /// </summary>
        protected class DataObject : FrameworkContentElement
        {
            private global::ESRI.ArcGIS.Client.Geometry.Geometry geometry;

            /// <summary>
            /// Initializes a new instance of the <see cref="DataObject"/> class.
            /// </summary>
            public DataObject()
            {
                Graphic = new Graphic();
            }

            /// <summary>
            /// Gets the graphic that draws the data item.
            /// </summary>
            public Graphic Graphic { get; private set; }

            /// <summary>
            /// Gets or sets the geometry of the data item, which is its graphic's geometry.
            /// </summary>
            public global::ESRI.ArcGIS.Client.Geometry.Geometry Geometry
            {
                get { return geometry; }
                protected set { geometry = value; Graphic.Geometry = value; }
            }
        }
    }
}
