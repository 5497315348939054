using System;
using System.Linq;
using System.Xml.Linq;
using ESRI.ArcGIS.Mapping.SharePoint.Core;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Xunit;

namespace ESRI.ArcGIS.Mapping.Tests.SharePoint
{
    [Collection("farm")]
    public class FeatureActivationTests
    {
        // S1: activating the maps feature creates and seeds the settings list, whose settings the code reads back,
        // the configuration files library with its default files, the extension and storage lists, and the Connect
        // workflow's association with its task and history lists; deactivating removes the association. Seeding
        // the settings again keeps what an administrator set.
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
            site.Features.Remove(TestSite.MapsFeature);
            Assert.Null(web.WorkflowAssociations.GetAssociationByBaseID(new Guid(SPConstants.BCSWorkflowId)));

            SPSite administered = TestSite.WithSettings();
            TestSite.SetSetting(administered, "ArcGISConnection", "https://portal.test.example/portal");
            TestSite.SetSetting(administered, "UseSSS", "False");
            ConfigurationSettingsListHelper.addConfigurationSettingList(administered.RootWeb, "", ListConstants.ArcGISConnection, "", "");

            Assert.Equal("https://portal.test.example/portal", SharepointUtils.GetArcGISConnectionString(administered));
            Assert.False(SharepointUtils.IsUseSSS(administered.RootWeb.Lists[ListConstants.ConfigurationSettingList]));
        }
    }
}
