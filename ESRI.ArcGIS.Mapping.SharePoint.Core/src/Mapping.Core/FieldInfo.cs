using System.Runtime.Serialization;

namespace ESRI.ArcGIS.Mapping.Core
{
    /// <summary>
    /// A field of a layer: its name and its type name, e.g. "esriFieldTypeString".
    /// </summary>
    [DataContract]
    public class FieldInfo
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Type { get; set; }
    }
}
