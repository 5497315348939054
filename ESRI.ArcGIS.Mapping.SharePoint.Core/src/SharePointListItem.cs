using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    /// <summary>
    /// A list item as the hosted location control reads it: its id (0 for a new item), its list's
    /// id, and its visible field values as text by internal name.
    /// </summary>
    [DataContract]
    public class SharePointListItem
    {
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public string ListId { get; set; }

        [DataMember]
        public Dictionary<string, string> Values { get; set; }
    }
}
