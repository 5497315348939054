using System.Runtime.Serialization;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    /// <summary>
    /// Description for the MapWebPart StartupOptions (passed by the client).
    /// </summary>
    [DataContract]
    public class MapWebPartStartupOptions
    {
        /// <summary>
        /// Indicates whether the feature collection needs to be filtered by the map extent client-side
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool FilterByMapExtent { get; set; }

        /// <summary>
        /// Objects built in code start at true. The data contract serializer skips this initializer
        /// and omits false when writing, so a payload without this member deserializes to false.
        /// </summary>
        private bool autoScrollToRow = true;

        /// <summary>
        /// AutoScrollToRow
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool AutoScrollToRow {
            get
            {
                return autoScrollToRow;
            }
            set
            {
                autoScrollToRow = value;
            }
        }

        /// <summary>
        /// ApplicationColorSet
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public ESRI.ArcGIS.Mapping.Core.ApplicationColorSet ApplicationColorSet { get; set; }
    }//class
}//namespace
