using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ESRI.ArcGIS.Mapping.Core;
using ESRI.ArcGIS.Mapping.SharePoint.Core;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.Office.Server.Search.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using Xunit;

namespace ESRI.ArcGIS.Mapping.Tests.SharePoint
{
    [Collection("farm")]
    public class FeatureActivationTests
    {
        static readonly Guid SearchFeature = new Guid("c6982639-3c1c-42a7-bb47-1ffda8e3b9af");

        // Activating the maps feature creates and seeds the settings list, whose settings the code reads back,
        // the configuration files library with its default files, the extension and storage lists, and the Connect
        // workflow's association with its task and history lists, and its Module puts the map web part in the gallery;
        // deactivating removes the association and the web part. Seeding the settings again keeps what an administrator set.
        [Fact]
        public void ActivationSeedsTheSettingsFilesAndConnectWorkflowAndReseedingKeepsTheAdministratorsSettings()
        {
            SPSite site = TestSite.Create();
            site.Features.Add(TestSite.MapsFeature);

            SPWeb web = site.RootWeb;
            Assert.Equal(ListConstants.ArcGISConnection, SharepointUtils.GetArcGISConnectionString(site));
            Assert.True(SharepointUtils.IsUseSSS(web.Lists[ListConstants.ConfigurationSettingList]));
            Assert.True(web.Lists[ListConstants.SecurityList].Hidden);
            Assert.True(web.ListExists(ListConstants.ExtensionsList) && web.ListExists(ListConstants.ExtensionsDocumentLibrary));
            XDocument tools = XDocument.Parse(web.GetFileAsString("Esri Maps Configuration Files/DefaultTools.xml"));
            Assert.All(tools.Descendants("Tool"), tool => Assert.StartsWith("/_layouts/15/ESRI.ArcGIS.Mapping.SharePoint/Images/", (string)tool.Attribute("Icon")));
            Assert.Equal("[]", web.GetFileAsString("Esri Maps Configuration Files/behaviors.json.txt").Trim());
            SPWorkflowAssociation connect = web.WorkflowAssociations.GetAssociationByBaseID(new Guid(SPConstants.BCSWorkflowId));
            Assert.Equal("ArcGIS Maps Connect", connect.Name);
            Assert.Equal(web.Lists["Tasks"].ID, connect.TaskListId);
            SPList gallery = web.GetCatalog(SPListTemplateType.WebPartCatalog);
            Assert.Equal("Esri Maps", gallery.Items.Cast<SPListItem>().Single(i => i.Name == "MapWebPart.webpart")["Group"]);
            site.Features.Remove(TestSite.MapsFeature);
            Assert.Null(web.WorkflowAssociations.GetAssociationByBaseID(new Guid(SPConstants.BCSWorkflowId)));
            Assert.Equal(0, gallery.ItemCount);
            site.Features.Add(TestSite.MapsFeature);

            SPSite administered = TestSite.WithSettings();
            TestSite.SetSetting(administered, "ArcGISConnection", "https://portal.test.example/portal");
            TestSite.SetSetting(administered, "UseSSS", "False");
            ConfigurationSettingsListHelper.addConfigurationSettingList(administered.RootWeb, "", ListConstants.ArcGISConnection, "", "");

            Assert.Equal("https://portal.test.example/portal", SharepointUtils.GetArcGISConnectionString(administered));
            Assert.False(SharepointUtils.IsUseSSS(administered.RootWeb.Lists[ListConstants.ConfigurationSettingList]));
        }

        // With no settings file to read in the hive, there are no defaults, and activation stops with its message.
        [Fact]
        public void TheDefaultsAreNullWithoutTheHivesSettingsFile()
        {
            Environment.SetEnvironmentVariable("SP_HIVE", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            try
            {
                Assert.Null(new ConfigurationStoreProvider().GetConfigurationStore());
            }
            finally
            {
                Environment.SetEnvironmentVariable("SP_HIVE", null);
            }
        }

        // Activating the search feature provisions, through the farm's search service application, the location
        // result source and the map results page (whose search web parts are missing from the gallery, so it stays
        // empty), then the search navigation link to it.
        [Fact]
        public void SearchActivationProvisionsTheResultSourceAndTheMapResultsPage()
        {
            SPSite site = TestSite.Create();
            site.Features.Add(SearchFeature);

            var proxy = (SearchServiceApplicationProxy)SPServiceContext.GetContext(site).GetDefaultProxy(typeof(SearchServiceApplicationProxy));
            Assert.NotNull(proxy.GetResultSourceByName("Esri Locations", new SearchObjectOwner(SearchObjectLevel.SPSite, site.RootWeb)));
            Assert.True(site.RootWeb.GetFile("ArcGIS Maps Pages/MapResult.aspx").Exists);
            Assert.Contains(site.RootWeb.Navigation.SearchNav, node => node.Url.EndsWith("/ArcGIS Maps Pages/MapResult.aspx"));

            // At the web application's root, as in the host example, the link stays server-relative.
            SPWebApplication webApp = SPWebService.ContentService.WebApplications.First();
            SPSite root = webApp.Sites.Add(webApp.GetResponseUri(SPUrlZone.Default).AbsoluteUri, "Root", "", 1033, "STS#0", "TEST\\admin", "Admin", "admin@test.example");
            root.Features.Add(SearchFeature);
            Assert.Contains(root.RootWeb.Navigation.SearchNav, node => node.Url == "/ArcGIS Maps Pages/MapResult.aspx");
        }

        // With the search web parts in the gallery, the map results page holds all five, the refiner among them.
        [Fact]
        public void TheMapResultsPageHoldsTheGallerysSearchWebPartsWithTheRefiner()
        {
            SPSite site = TestSite.Create();
            SPFolder gallery = site.RootWeb.GetCatalog(SPListTemplateType.WebPartCatalog).RootFolder;
            foreach (string name in new[] { "SearchBoxScript", "Navigation", "ResultScript", "RefinementScript", "MSScriptEditor" })
            {
                Type type = name == "ResultScript" ? typeof(ResultScriptWebPart) : typeof(Microsoft.SharePoint.WebPartPages.ScriptEditorWebPart);
                gallery.Files.Add(name + ".webpart", Encoding.UTF8.GetBytes("<webParts><webPart><metaData><type name=\"" + type.AssemblyQualifiedName +
                    "\" /></metaData><data><properties><property name=\"Title\">" + name + "</property></properties></data></webPart></webParts>"), true);
            }
            site.Features.Add(SearchFeature);

            var webParts = site.RootWeb.GetFile("ArcGIS Maps Pages/MapResult.aspx").GetLimitedWebPartManager(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared).WebParts;
            Assert.Equal(new[] { "MSScriptEditor", "Navigation", "RefinementScript", "ResultScript", "SearchBoxScript" }, webParts.Select(p => p.Title).OrderBy(t => t));
        }
    }
}
