using ESRI.ArcGIS.Client;
using ESRI.ArcGIS.Client.Geometry;
#if WPF
using System.Windows;
#elif SILVERLIGHT
using System.Windows.Browser;
#endif

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// A GPFeatureRecordSetLayer is a specific type of <see cref="ESRI.ArcGIS.Client.Tasks.GPParameter"/> used as 
    /// either Input or Output  to a <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor"/> Task.
    /// </summary>
    public class GPFeatureRecordSetLayer : GPRecordSet
    {
        /// <summary>
        /// Creates a new instance of GPFeatureRecordSetLayer
        /// </summary>
        /// <param name="name">
        /// The name associated with the GPFeatureRecordSetLayer
        /// </param>
        public GPFeatureRecordSetLayer(string name)
            : base(name)
        {
            includeGeometryInJson = true;
        }

        /// <summary>
        /// Creates a new instance of GPFeatureRecordSetLayer
        /// </summary>
        /// <param name="name">
        /// The name associated with the GPFeatureRecordSetLayer
        /// </param>
        /// <param name="features">
        /// The FeatureSet associated with the GPFeatureRecordSetLayer
        /// </param>
        public GPFeatureRecordSetLayer(string name, FeatureSet features)
            : base(name, features)
        {
            includeGeometryInJson = true;
        }

        /// <summary>
        /// Creates a new instance of GPFeatureRecordSetLayer
        /// </summary>
        /// <param name="name">
        /// The name associated with the GPFeatureRecordSetLayer
        /// </param>
        /// <param name="geometry">
        /// The Geometry to be used to create a FeatureSet that will be associated
        /// with the GPFeatureRecordSetLayer
        /// </param>
        public GPFeatureRecordSetLayer(string name, ESRI.ArcGIS.Client.Geometry.Geometry geometry)
            : base(name, new FeatureSet(geometry))
        {
            includeGeometryInJson = true;
        }

        /// <summary>
        /// Creates a new instance of GPFeatureRecordSetLayer
        /// </summary>
        /// <param name="name">
        /// The name of the parameter
        /// </param>
        /// <param name="url">
        /// The URL of the RecordSetLayer
        /// </param>
        public GPFeatureRecordSetLayer(string name, string url)
            : base(name, url)
        {
            this.Url = url;
        }
    }
}
