/*
 * A data contract for a user's name, login name, title and email, each serialized as a string
 * DataMember.
 */
using System.Runtime.Serialization; 

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    [DataContractAttribute]
    public class UserEntity
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string LoginName { get; set; }
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public string Email { get; set; }
    }
}
