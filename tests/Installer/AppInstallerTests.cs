/*
 * Registers the app package into a catalog for the farm's first web application and installs it
 * into that application's root web. It then removes the app's instances and unregisters the
 * package. The checks look up one product id, so the calls must run in this order for each check
 * to see the state the one before it left.
 */
using System;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.Mapping.SharePoint.Installer;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace ESRI.ArcGIS.Mapping.Tests.Installer
{
    /// <summary>The app installed into webs from the catalog, its instances removed, and its package unregistered.</summary>
    [Collection("farm")]
    public class AppInstallerTests
    {
        /// <summary>
        /// Every instance count in the test is looked up by this product id.
        /// </summary>
        static readonly Guid ProductId = new Guid("ec972155-4418-4cc4-811a-6b710eeb56e1");
        static readonly string Package = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, InstallerForm.AppPackageFileName);

        [Fact]
        public void AppIsInstalledFromTheCatalogThenRemovedAndUnregistered()
        {
            SPWebApplication webApp = SPWebService.ContentService.WebApplications.First();
            AppInstaller installer = AppInstaller.GetInstance();
            installer.RegisterAppToAppStore(Package, "Apps", webApp);
            SPWeb web = new SPSite(webApp.GetResponseUri(SPUrlZone.Default).AbsoluteUri).RootWeb;

            installer.InstallAppFromAppCatalog(web);
            // Installing from the catalog and again from the file still leaves exactly one
            // instance, as the next check requires.
            installer.InstallAppFromAppFile(Package, web);
            Assert.Single(web.GetAppInstancesByProductId(ProductId));

            installer.RemoveAllAppInstance(web);
            Assert.Empty(web.GetAppInstancesByProductId(ProductId));

            installer.UnRegisterAppFromStore(webApp);
            // After unregistration, a catalog install is expected to throw SPException rather than
            // add an instance.
            Assert.Throws<SPException>(() => installer.InstallAppFromAppCatalog(web));
        }
    }
}
