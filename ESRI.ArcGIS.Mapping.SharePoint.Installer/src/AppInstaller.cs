/*
 * Registers an app package in a SharePoint web application's app catalog, and installs or removes
 * the app on webs. RegisterAppToAppStore finds or creates the catalog site collection, whose id is
 * stored as a property of the feature identified by AppMgrFeatureId. It then uploads the package
 * into the AppCatalog folder, raises Success, and makes sure a root site collection exists. The
 * install methods first remove existing instances that carry the wabAppProductId product id,
 * recursing through subwebs and polling until the uninstalls finish, and then load the package
 * from a file or from the catalog. Callers reach the one shared instance through GetInstance.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Permissions;
using System.Security.Principal;
using System.Threading;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Collections;
using System.DirectoryServices.AccountManagement;

namespace ESRI.ArcGIS.Mapping.SharePoint.Installer
{
    public class AppInstaller
    {
        /// <summary>
        /// Appended to the web application's default-zone URL to form the catalog site collection
        /// URL, so it has no leading slash.
        /// </summary>
        private const string AppCatalogRelativePath = "sites/appCatalog";
        private static AppInstaller _instance;

        /// <summary>
        /// Creates the instance on the first call and returns that same object afterwards; the
        /// private constructor makes this the only way to get one.
        /// </summary>
        public static AppInstaller GetInstance()
        {
            if (_instance == null)
                _instance = new AppInstaller();

            return _instance;
        }

        private AppInstaller()
        { 
        }

        /// <summary>
        /// Fixed GUID of the web-application feature whose properties GetAppCatalogSiteId reads to
        /// find the catalog site id.
        /// </summary>
        private Guid AppMgrFeatureId = new Guid("f8bea737-255e-4758-ab82-e34bb46f5828");
        /// <summary>
        /// Product id used to find instances of the app on a web, both to remove them and to poll
        /// in WaitForJobDone.
        /// </summary>
        private Guid wabAppProductId = new Guid("ec972155-4418-4cc4-811a-6b710eeb56e1");

        /// <summary>
        /// Raised by RegisterAppToAppStore after the upload step, carrying the web application's
        /// default-zone URL.
        /// </summary>
        public event AppInstallationSuccess Success;

        public delegate void AppInstallationSuccess(AppInstallationEventArgs e);

        protected virtual void OnSuccess(AppInstallationEventArgs e)
        {
            // Does nothing when no handler is attached.
            if (Success != null)
                Success(e);
        }

        public void UnRegisterAppFromStore(SPWebApplication webApp)
        {
            // If no catalog is registered there is nothing to remove, so the method returns
            // without opening any site.
            string siteId = GetAppCatalogSiteId(webApp);
            if (!string.IsNullOrEmpty(siteId))
            {
                using (SPSite site = new SPSite(new Guid(siteId)))
                {
                    // Same file name that RegisterAppToAppStore uploads; if the file is missing,
                    // the method does nothing.
                    SPFile file = site.RootWeb.GetFile("AppCatalog/Esri.Maps.SP.App.app");
                    if (file.Exists)
                        file.Delete();
                }
            }
        }

        /// <summary>
        /// Register app, will first provision site collection.
        /// </summary>
        /// <param name="appFilePath"></param>
        public void RegisterAppToAppStore(string appFilePath, string appCatalogSiteTitle, SPWebApplication webApp)
        {

            // provision app catalog site
            string appCatalogSiteUrl = ProvisionAppCatalogSite(webApp, appCatalogSiteTitle);
            // ProvisionAppCatalogSite has returned the catalog URL, creating and registering the
            // catalog site collection first if no catalog id was recorded.
            using (SPSite site = new SPSite(appCatalogSiteUrl))
            {
                SPWeb spWeb = site.RootWeb;
                SPFolder folder = spWeb.GetFolder("AppCatalog");
                // The stream is closed in the finally block after the upload succeeds or fails.
                FileStream fileStream = File.OpenRead(appFilePath);
                try
                {
                    // The upload happens only if the catalog root web has an AppCatalog folder;
                    // the true argument to Add overwrites a package of the same name, so
                    // registering again replaces it.
                    if(folder.Exists)
                    {
                        // copy app file into the app catalog
                        folder.Files.Add("Esri.Maps.SP.App.app", fileStream, true);
                        folder.Update();
                    }
                                      
                    // Success is raised whether or not the folder existed, and before the root
                    // site collection is provisioned.
                    OnSuccess(new AppInstallationEventArgs() { webAppAbsoluteUrl = webApp.GetResponseUri(SPUrlZone.Default).AbsoluteUri });
                }
                catch (Exception e)
                {
                    throw e;
                }
                finally 
                {
                    fileStream.Close();
                }
            }
            // Runs after the catalog site has been released, and creates a site collection at the
            // web application root only when none exists there.
            ProvisionRootSiteCollection(webApp);
        }

        private void UpdateSPAppCatalogConfiguration(SPSite site)
        {
            // Registers the site collection as the web application's catalog by passing the
            // Update-SPAppCatalogConfiguration command to PowerShellCommander.Run.
            var result = PowerShellCommander.Run(new[]
            {
            string.Format("Update-SPAppCatalogConfiguration -Site {0} -Force:$true -SkipWebTemplateChecking:$true", site.Url)
            });
        }

        /// <summary>
        /// Remove all wab instance from this SpWeb
        /// </summary>
        /// <param name="web"></param>
        public void RemoveAllAppInstance(SPWeb web)
        {
            // Starts an uninstall for each matching instance on this web only; the recursion below
            // handles subwebs.
            IList<SPAppInstance> instances = web.GetAppInstancesByProductId(wabAppProductId);   
            foreach(SPAppInstance instance in instances)
            {
                instance.Uninstall();
            }
            // Polls until the uninstalls finish, for at most about eleven seconds; the result is
            // ignored, so the method continues even if instances remain.
            WaitForJobDone(web, 10);

            // Walks the whole subweb tree depth first, so each web in a deep tree adds its own
            // wait.
            foreach(SPWeb w in web.Webs)
            {
                RemoveAllAppInstance(w);
            }
        }

        /// <summary>
        /// Install app from app file instead of app catalog
        /// </summary>
        /// <param name="appFilePath"></param>
        /// <param name="web"></param>
        public void InstallAppFromAppFile(string appFilePath, SPWeb web)
        {
            // Webs made from the GROUP_00 template are skipped entirely; they are neither cleaned
            // nor installed.
            if (!web.WebTemplate.Equals(SPWebTemplate.WebTemplate.GROUP_00.ToString()))
            {
                //check if installed instance exist and clean it
                RemoveAllAppInstance(web);

                // The stream is disposed once LoadAndInstallApp returns or throws.
                using(Stream stream = File.OpenRead(appFilePath))
                {
                    web.LoadAndInstallApp(stream);
                }
            }   
        }

        /// <summary>
        /// Install app from app catalog, app store must have been registered before this method is called.
        /// </summary>
        /// <param name="web"></param>
        public void InstallAppFromAppCatalog(SPWeb web)
        {
            if (!web.WebTemplate.Equals(SPWebTemplate.WebTemplate.GROUP_00.ToString()))
            {
                // Assumes a catalog was registered; if none was, siteId is empty and the Guid
                // constructor throws a FormatException.
                string siteId = GetAppCatalogSiteId(web.Site.WebApplication);
                using (SPSite site = new SPSite(new Guid(siteId)))
                {
                    //check if installed instance exist and clean it
                    RemoveAllAppInstance(web);


                    // Reads the package that RegisterAppToAppStore uploaded; existing instances
                    // were removed just above, so the web ends with one fresh install.
                    using (Stream stream = site.RootWeb.GetFile("AppCatalog\\Esri.Maps.SP.App.app").OpenBinaryStream())
                    {
                        web.LoadAndInstallApp(stream);
                    }
                }
            }
        }

        private string ProvisionAppCatalogSite(SPWebApplication webApp, string siteTitle, string siteDescription = "")
        {
            string webapp = webApp.GetResponseUri(SPUrlZone.Default).AbsoluteUri;
            string appCatalogSiteUrl = string.Format("{0}{1}", webapp, AppCatalogRelativePath);
            // A recorded catalog id means the web application already has a catalog, so the
            // computed URL is returned without creating or registering anything.
            if (string.IsNullOrEmpty(GetAppCatalogSiteId(webApp)))
            {
                SPSite site;
                // The locale comes from the first site collection's root web, or is LCID 1033 if
                // the web application has none; the current Windows account becomes the owner,
                // with its name and email taken from its user principal.
                if (!SPSite.Exists(new Uri(appCatalogSiteUrl)))
                {
                    // create appcatalog site collection
                    site = webApp.Sites.Add(
                        appCatalogSiteUrl,
                        siteTitle,
                        siteDescription,
                        (uint)(webApp.Sites.Count > 0 ? webApp.Sites[0].RootWeb.Locale.LCID : 1033),
                        SPWebTemplate.WebTemplate.APPCATALOG_0.ToString(),
                        WindowsIdentity.GetCurrent().Name,
                        UserPrincipal.Current.DisplayName,
                        UserPrincipal.Current.EmailAddress
                    );
                        
                }
                else
                { 
                    // app catalog site exist
                    site = new SPSite(appCatalogSiteUrl);
                }

                // Both a newly created site and an existing site are registered as the catalog
                // before their URL is returned.
                UpdateSPAppCatalogConfiguration(site);

                return site.Url;
            }
            else
            { 
                // app catalog site id exist
                return appCatalogSiteUrl;
            }
        }
        
        /// <summary>
        /// Provision root site collection of given web app if not exist.
        /// </summary>
        /// <param name="siteTitle"></param>
        /// <param name="siteDescription"></param>
        private void ProvisionRootSiteCollection(SPWebApplication webApp, string siteTitle = "/", string siteDescription = "")
        {
            string webapp = webApp.GetResponseUri(SPUrlZone.Default).AbsoluteUri;
            // Uses the same locale fallback and owner as the catalog site; the template string is
            // passed as it stands.
            if (!SPSite.Exists(new Uri(webapp)))
            {
                
                webApp.Sites.Add(
                       webapp,
                       siteTitle,
                       siteDescription,
                       (uint)(webApp.Sites.Count > 0 ? webApp.Sites[0].RootWeb.Locale.LCID : 1033),
                       "STS#1",
                       WindowsIdentity.GetCurrent().Name,
                       UserPrincipal.Current.DisplayName,
                       UserPrincipal.Current.EmailAddress
                   );
            }
        }

        private string GetAppCatalogSiteId(SPWebApplication webApplication)
        {
            try
            {
                // Any exception here, such as a missing feature or property collection, is caught
                // below and returned as an empty id, which callers treat as no catalog.
                SPFeature feature = webApplication.Features[AppMgrFeatureId];
                SPFeatureProperty property = feature.Properties["__AppCatSiteId"];
                if (property != null)
                {
                    return property.Value;
                }
                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Sleeps one second before each query, and the post-increment lets the loop run maxTry
        /// plus one times, so maxTry 10 allows up to 11 queries; returns true only if the last
        /// query found no instances.
        /// </summary>
        private bool WaitForJobDone(SPWeb web, short maxTry)
        {
            short count = 0;
            IList<SPAppInstance> instances;
            do
            {
                System.Threading.Thread.Sleep(1000);
                instances = web.GetAppInstancesByProductId(wabAppProductId);
            }
            while (count++ < maxTry && instances.Count > 0);

            if (instances.Count == 0)
                return true;
            return false;
        }
    }
}
