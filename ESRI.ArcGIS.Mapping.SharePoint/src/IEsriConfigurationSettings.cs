/*
 * Declares a WCF service contract with three parameterless operations. Each is exposed as an HTTP
 * GET whose UriTemplate matches its method name, and each returns a string serialized as JSON.
 */
using ESRI.ArcGIS.Mapping.Core;
using ESRI.ArcGIS.Mapping.EUEI;
using System;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Web;
using System.Web.Caching;

namespace ESRI.ArcGIS.Mapping.SharePoint
{
    [ServiceContract]
    interface IEsriConfigurationSettings
    {
        [OperationContract]
        [WebGet(UriTemplate = "GetPortalUrl", ResponseFormat = WebMessageFormat.Json)]
        string GetPortalUrl();

        [OperationContract]
        [WebGet(UriTemplate = "GetAppId", ResponseFormat = WebMessageFormat.Json)]
        string GetAppId();

        [OperationContract]
        [WebGet(UriTemplate = "GetToken", ResponseFormat = WebMessageFormat.Json)]
        string GetToken();
    }
}
