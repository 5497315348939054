using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Mapping.Core;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    /// <summary>
    /// In case the map is a consumer of a Query connection, it's the layer that's
    /// the source of the connection metadata
    /// </summary>
    [DataContract]
    public class MapWebPartConsumerConnectionLayerInfo
    {
        /// <summary>
        /// ID
        /// </summary>
        [DataMember]
        public string ID { get; set; }

        /// <summary>
        /// LayerDisplayName
        /// </summary>
        [DataMember]
        public string LayerDisplayName { get; set; }

        /// <summary>
        /// Gets or sets the fields.
        /// </summary>
        /// <value>
        /// The fields.
        /// </value>
        [DataMember]
        public Collection<FieldInfo> Fields { get; set; }

        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>
        /// The data.
        /// </value>
        [DataMember]
        public IEnumerable<Dictionary<string, object>> Data { get; set; }

        /// <summary>
        /// Gets or sets the name of the X column.
        /// </summary>
        /// <value>
        /// The name of the X column.
        /// </value>
        [DataMember]
        public string XColumnName { get; set; }

        /// <summary>
        /// Gets or sets the name of the Y column.
        /// </summary>
        /// <value>
        /// The name of the Y column.
        /// </value>
        [DataMember]
        public string YColumnName { get; set; }

        /// <summary>
        /// Gets or sets the name of the shape column.
        /// </summary>
        /// <value>
        /// The name of the shape column.
        /// </value>
        [DataMember]
        public string ShapeColumnName { get; set; }

        /// <summary>
        /// Gets or sets the layer spatial reference.
        /// </summary>
        /// <value>
        /// The layer spatial reference.
        /// </value>
        [DataMember]
        public SpatialReference LayerSpatialReference { get; set; }

    }//class
}//namespace
