/*
 * A WCF service for the site collection in the current SharePoint context. It returns the ArcGIS
 * connection URL from the root web's configuration list, and an app id and a token from
 * TokenProvider.
 */
using ESRI.ArcGIS.Mapping.SharePoint.Core;
using ESRI.ArcGIS.Mapping.SharePoint.Core.Security;
using Microsoft.SharePoint.WebPartPages;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using Microsoft.SharePoint.Client.Services;
using System.Linq;

namespace ESRI.ArcGIS.Mapping.SharePoint
{
    [AspNetCompatibilityRequirementsAttribute(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [BasicHttpBindingServiceMetadataExchangeEndpointAttribute]
    public class EsriConfigurationSettingsService : IEsriConfigurationSettings
    {
        public string GetPortalUrl()
        {

            var list = Microsoft.SharePoint.SPContext.Current.Site.RootWeb.Lists[ListConstants.ConfigurationSettingList];
            // First throws InvalidOperationException when no item has the title
            // "ArcGISConnection", so the list must contain that item.
            var displaySetting = list.Items
                .Cast<Microsoft.SharePoint.SPListItem>()
                .First(item1 => Equals(item1[ListConstants.Title], "ArcGISConnection"));

            // An empty Value column yields an empty string rather than null.
            var url = displaySetting[ListConstants.ConfigurationSettingList_Value] ?? "";

            return url as string;
        }

        public string GetAppId()
        {
            return TokenProvider. GetCredentialValue(Microsoft.SharePoint.SPContext.Current.Site, "AppId", false);
        }

        public string GetToken()
        {
            // Wraps the token in a one-property JSON object; for a token abc the result is
            // {"token":"abc"}.
            return string.Format(@"{{""token"":""{0}""}}", TokenProvider.GetToken(Microsoft.SharePoint.SPContext.Current.Site, true));
        }
    }
}
