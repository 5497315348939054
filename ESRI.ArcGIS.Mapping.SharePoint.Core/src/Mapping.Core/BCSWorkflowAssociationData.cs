using System.Runtime.Serialization;

namespace ESRI.ArcGIS.Mapping.Core
{
    /// <summary>
    /// What the Connect wizard chose: the SQL table, its id and geometry columns, the external
    /// content type and the list to create. The same member names serve the association data JSON
    /// and the page methods' arguments.
    /// </summary>
    [DataContract]
    public class BCSWorkflowAssociationData
    {
        [DataMember]
        public string ECTName { get; set; }

        [DataMember]
        public bool UseExistECT { get; set; }

        [DataMember]
        public string DBConnString { get; set; }

        [DataMember]
        public string DBTableName { get; set; }

        [DataMember]
        public string IDField { get; set; }

        [DataMember]
        public string GeometryField { get; set; }

        /// <summary>
        /// The type name of the geometry column, e.g. "Microsoft.SqlServer.Types.SqlGeography".
        /// </summary>
        [DataMember]
        public string NativeSpatialType { get; set; }

        [DataMember]
        public string[] ExcludedFields { get; set; }

        [DataMember]
        public string ConnectListName { get; set; }

        /// <summary>
        /// Whether the table's rows already hold geometries.
        /// </summary>
        [DataMember]
        public bool HasData { get; set; }

        /// <summary>
        /// Whether locations are kept as ShapeX and ShapeY rather than as Shape JSON.
        /// </summary>
        [DataMember]
        public bool IsShapeXY { get; set; }
    }
}
