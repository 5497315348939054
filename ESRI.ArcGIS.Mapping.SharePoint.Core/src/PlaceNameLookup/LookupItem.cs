using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ESRI.ArcGIS.Mapping.PlaceNameLookup
{
    /// <summary>
    /// One place to look up: the value for each lookup field, and an id that the hosted lookup
    /// tags the item's matches with (as their FID attribute).
    /// </summary>
    public class LookupItem
    {
        public int Id { get; set; }

        public Dictionary<string, object> LookupValues { get; set; }
    }

    /// <summary>
    /// A field of a custom lookup layer (Id, its name) copied into the list column named Alias;
    /// Type is its type name, e.g. "esriFieldTypeString".
    /// </summary>
    [DataContract]
    public class CustomLocationTypeField
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Alias { get; set; }

        [DataMember]
        public string Type { get; set; }
    }
}
