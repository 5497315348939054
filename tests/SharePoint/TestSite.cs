using System;
using System.IO;
using System.Linq;
using System.Web;
using ESRI.ArcGIS.Mapping.SharePoint.Core;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace ESRI.ArcGIS.Mapping.Tests.SharePoint
{
    /// <summary>A new site collection of the in-memory farm, and what its host hands the code: a request in
    /// it, and the site feature activated on it.</summary>
    static class TestSite
    {
        public static SPSite Create()
        {
            SPWebApplication webApp = SPWebService.ContentService.WebApplications.First();
            string url = webApp.GetResponseUri(SPUrlZone.Default).AbsoluteUri + "sites/test" + Guid.NewGuid().ToString("N");
            return webApp.Sites.Add(url, "Test", "", 1033, "STS#0", "TEST\\admin", "Admin", "admin@test.example");
        }

        /// <summary>The site with its settings list as activation seeds it.</summary>
        public static SPSite WithSettings(string arcGISConnection = "http://www.arcgis.com")
        {
            SPSite site = Create();
            ConfigurationSettingsListHelper.addConfigurationSettingList(site.RootWeb, "http://127.0.0.1:1/Geometry/GeometryServer", arcGISConnection, "", "");
            return site;
        }

        public static void SetSetting(SPSite site, string title, string value)
        {
            SPListItem item = site.RootWeb.Lists[ListConstants.ConfigurationSettingList].Items.Cast<SPListItem>().First(i => Equals(i[ListConstants.Title], title));
            item[ListConstants.ConfigurationSettingList_Value] = value;
            item.Update();
        }

        /// <summary>A request to a page of the site until disposed, so SPContext.Current is the site's.</summary>
        public static IDisposable Request(SPSite site)
        {
            HttpContext.Current = new HttpContext(new HttpRequest("", site.Url + "/_layouts/15/page.aspx", ""), new HttpResponse(new StringWriter()));
            return new EndRequest();
        }

        /// <summary>The maps feature (002's TEMPLATE/FEATURES/EsriMaps), which is activated on a site collection.</summary>
        public static readonly Guid MapsFeature = new Guid("0c7a4f47-c4f6-44cd-96ec-e30897f07bfc");

        sealed class EndRequest : IDisposable
        {
            public void Dispose()
            {
                HttpContext.Current = null;
            }
        }
    }
}
