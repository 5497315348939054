using System.Windows;
using System.Windows.Data;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Defines a <seealso cref="ESRI.ArcGIS.Client.GraphicsDataSource"/>
    /// of <seealso cref="ESRI.ArcGIS.Client.PointDataSource"/> type.
    /// This data source provides X and Y properties, which can be bound to
    /// custom X and Y coordinates of the user's data.
    /// </summary>
    public class PointDataSource : GraphicsDataSource
    {
        /// <summary>
        /// Initializes a new instance of the
        /// <seealso cref="ESRI.ArcGIS.Client.PointDataSource"/> class.
        /// </summary>
        public PointDataSource()
        {
            // Points default to WKID 4326, so bound X/Y values are taken as that reference until
            // DataSpatialReference is set; changing it triggers Refresh.
            DataSpatialReference = new SpatialReference(4326);
        }

        /// <summary>
        /// Define internal data point class - X and Y properties are wrapped
        /// for the Geometry's ones.
        /// </summary>
        private class DataPoint : DataObject
        {
            /// <summary>
            /// NaN is the default, so a point whose X binding is missing or yields nothing keeps a
            /// NaN coordinate rather than zero.
            /// </summary>
            public static readonly DependencyProperty XProperty = DependencyProperty.Register("X", typeof(double),
                typeof(DataPoint), new PropertyMetadata(double.NaN, OnXPropertyChanged));
            /// <summary>
            /// Gets or sets the X coordinate of the point.
            /// </summary>
            /// <value>The X coordinate of the point.</value>
            /// <remarks>This property is data ready.</remarks>
            public double X
            {
                get { return (double)GetValue(XProperty); }
                set { SetValue(XProperty, value); }
            }
            private static void OnXPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            {
                // The cast assumes Geometry is the MapPoint given to the constructor; replacing it
                // with another geometry type would make this callback throw.
                DataPoint p = (DataPoint)d;
                double val = (double)e.NewValue;
                ((MapPoint)p.Geometry).X = val;
            }

            public static readonly DependencyProperty YProperty = DependencyProperty.Register("Y", typeof(double),
                typeof(DataPoint), new PropertyMetadata(double.NaN, OnYPropertyChanged));
            /// <summary>
            /// Gets or sets the Y coordinate of the point.
            /// </summary>
            /// <value>The Y coordinate of the point.</value>
            /// <remarks>This property is data ready.</remarks>
            public double Y
            {
                get { return (double)GetValue(YProperty); }
                set { SetValue(YProperty, value); }
            }
            private static void OnYPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            {
                DataPoint p = (DataPoint)d;
                double val = (double)e.NewValue;
                ((MapPoint)p.Geometry).Y = val;
            }

            /// <summary>
            /// The caller owns the MapPoint; X and Y changes are written straight into it, so the
            /// graphic moves without a new geometry being assigned.
            /// </summary>
            internal DataPoint(MapPoint point)
            {
                Geometry = point;
            }
        }

        /// <summary>
        /// Creates an instance of data point.
        /// </summary>
        /// <param name="dataContext">The external data context.</param>
        /// <returns>The constructed data point.</returns>
        protected override DataObject CreateDataPoint(object dataContext)
        {
            // Each point takes the reference current at creation; a later change reaches existing
            // points only through the Refresh raised by the property callback.
            DataPoint point = new DataPoint(new MapPoint() { SpatialReference = DataSpatialReference });
            // The raw data item is kept under the "DataContext" attribute so it can be reached
            // from the graphic.
            point.Graphic.Attributes["DataContext"] = dataContext;
            return point;
        }

        /// <summary>
        /// Performs additional initialization of a data point. 
        /// </summary>
        /// <param name="dataPoint">The data point.</param>
        /// <param name="dataContext">The data context.</param>
        /// <remarks>Binds the X, Y coordinates.</remarks>
        protected override void PrepareDataPoint(DataObject dataPoint, object dataContext)
        {
            // The base runs first; the X and Y bindings are then set against the data point whose
            // callbacks update the geometry.
            base.PrepareDataPoint(dataPoint, dataContext);
            // With no binding the coordinate stays NaN.
            if (XCoordinateBinding != null)
                dataPoint.SetBinding(DataPoint.XProperty, XCoordinateBinding);
            if (YCoordinateBinding != null)
                dataPoint.SetBinding(DataPoint.YProperty, YCoordinateBinding);
        }

        private Binding _xCoordinateBinding;
        /// <summary>
        /// Defines the binding for the X coordinate of the point.
        /// </summary>
        public Binding XCoordinateBinding
        {
            get { return _xCoordinateBinding; }
            // Setting the same Binding instance again is ignored; any other value rebuilds all
            // points so the new binding is applied.
            set { if (value != _xCoordinateBinding) { _xCoordinateBinding = value; Refresh(); } }
        }

        private Binding _yCoordinateBinding;
        /// <summary>
        /// Defines the binding for the Y coordinate of the point.
        /// </summary>
        public Binding YCoordinateBinding
        {
            get { return _yCoordinateBinding; }
            set { if (value != _yCoordinateBinding) { _yCoordinateBinding = value; Refresh(); } }
        }

        /// <summary>
        /// Identifies the DataSpatialReference dependency property.
        /// </summary>
        /// <value>DataSpatialReference dependency property
        /// identifier.</value>
        public static readonly DependencyProperty DataSpatialReferenceProperty = 
            DependencyProperty.Register("DataSpatialReference", typeof(SpatialReference), typeof(PointDataSource), 
                new PropertyMetadata(null, OnDataSpatialReferencePropertyChanged));

        /// <summary>
        /// Any change of reference rebuilds the points, because each MapPoint copied the reference
        /// when it was created.
        /// </summary>
        private static void OnDataSpatialReferencePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PointDataSource source = (PointDataSource)d;
            source.Refresh();
        }

        /// <summary>
        /// Gets or sets the spatial reference of the X, Y coordinates.
        /// </summary>
        public SpatialReference DataSpatialReference
        {
            get { return (SpatialReference)GetValue(DataSpatialReferenceProperty); }
            set { SetValue(DataSpatialReferenceProperty, value); }
        }
    }
}
