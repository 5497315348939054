// The configuration settings service under /_vti_bin/, which Mono's WCF cannot activate from its .svc: its
// SvcHttpHandlerFactory does not find the WebServiceHostFactory that the file names with its assembly's full name.
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Web;
using System.Web;
using ESRI.ArcGIS.Mapping.SharePoint;

namespace SharePointHost
{
    /// <summary>Calls the service class as its WebServiceHost would: the operation of its contract whose WebGet
    /// UriTemplate the path info names, on a new service object, its result written as JSON.</summary>
    public class ConfigurationSettingsService : IHttpHandler
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            MethodInfo operation = typeof(EsriConfigurationSettingsService).GetInterfaces().SelectMany(contract => contract.GetMethods())
                .FirstOrDefault(method => method.GetCustomAttributes<WebGetAttribute>().Any(get => "/" + get.UriTemplate == context.Request.PathInfo));
            if (operation == null)
                throw new HttpException(404, "The service has no operation " + context.Request.PathInfo);
            object result = operation.Invoke(new EsriConfigurationSettingsService(), null);
            context.Response.ContentType = "application/json; charset=utf-8";
            new DataContractJsonSerializer(operation.ReturnType).WriteObject(context.Response.OutputStream, result);
        }
    }
}
