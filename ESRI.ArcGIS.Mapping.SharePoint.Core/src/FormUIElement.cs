/*
 * Holds one form field's binding: a client ID, a field name and a type string are data contract
 * members and serialize, while ControlRef has no DataMember attribute and stays in memory only.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Workflow;
using System;
using System.Security.Principal;
using System.Runtime.Serialization;
using ESRI.ArcGIS.Mapping.Core;
using ESRI.ArcGIS.Mapping.SharePoint.Core.Resources;
using System.Web.UI;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    [DataContract]
    public class FormUIElement
    {
        [DataMember]
        public string ClientID { get; set; }//client ID
        [DataMember]
        public string FieldName { get; set; }
        [DataMember]
        public string Type { get; set; }
        /// <summary>
        /// The server control behind the field; it is left out of serialized output.
        /// </summary>
        public Control ControlRef { get; set; }

    }
}
