/*
 * A data contract carrying only an error message.
 */
namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    using System.Runtime.Serialization;

    [DataContract]
    public class SoapServiceException
    {
        [DataMember]
        public string Message { get; set; }
    }
}
