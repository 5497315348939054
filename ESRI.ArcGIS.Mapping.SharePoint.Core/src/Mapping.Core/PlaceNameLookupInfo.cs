using System.Collections.Generic;
using System.Runtime.Serialization;
using ESRI.ArcGIS.Mapping.PlaceNameLookup;

namespace ESRI.ArcGIS.Mapping.Core
{
    /// <summary>
    /// Where a location column looks its places up by name: the layer (Source), the layer fields
    /// matched against the item's mapped columns, and, for a custom layer, the layer fields copied
    /// into columns of the list.
    /// </summary>
    [DataContract]
    public class PlaceNameLookupInfo
    {
        [DataMember]
        public string Source { get; set; }

        /// <summary>
        /// A layer of the site's own choosing, queried with the site's token; otherwise a public
        /// hosted layer.
        /// </summary>
        [DataMember]
        public bool IsCustom { get; set; }

        [DataMember]
        public List<FieldInfo> Fields { get; set; }

        [DataMember]
        public List<CustomLocationTypeField> OutFields { get; set; }
    }
}
