/*
 * Sets up SharePoint search so that Esri location items show up in a site collection. Provision
 * runs in a fixed order. It turns on a site feature, then uses the site's default search proxy to
 * upload display templates and CSS, create a result source and a result type, build the map result
 * page, and add that page to the root web's search navigation. Each step turns its exception into
 * a message, and that message stops the chain. ProvisionSchemasforSearch is a separate farm-level
 * entry point. It adds the managed properties that the result source query filters on, and it does
 * not catch exceptions.
 */
using Microsoft.Office.Server.Search.Administration;
using Microsoft.Office.Server.Search.Administration.Query;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Navigation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace ESRI.ArcGIS.Mapping.SharePoint.Search
{
    public class SearchFeatureProvisioner
    {
        public const string ESRI_SEARCH_RESULT_SOURCE_TITLE = "Esri Locations";
        public const string ESRI_SEARCH_RESULT_TYPE_TITLE = "EsriLocation";
        /// <summary>
        /// Points into the same Display Templates/Search folder that
        /// ProvisionCustomDisplayTemplateforSearch uploads Item_EsriLocation.html to. The result
        /// type depends on this path.
        /// </summary>
        public const string ESRI_SEARCH_DISPLAY_TEMPLATE_URL = "~sitecollection/_catalogs/masterpage/Display Templates/Search/Item_EsriLocation.js";
        /// <summary>
        /// Also forms the page file name used in the search navigation link, so "MapResult" becomes
        /// "MapResult.aspx" under "ArcGIS Maps Pages".
        /// </summary>
        private const string ESRI_SEARCH_RESULTPAGE_TITLE = "MapResult";
        private const string ESRI_STYLE_FOLDER_NAME = "esri";
        private const string ESRI_STYLE_CSS_FILENAME = "template.css";

        /// <summary>
        /// Definition id of the site-scoped feature that ProvisionDependencyFeature looks for and
        /// activates before any search step runs.
        /// </summary>
        private static Guid PUBLISH_FEATURE_ID = new Guid("f6924d36-2fa8-4f0b-b16d-06b7250180fa");

        public static void Provision(SPWeb rootWeb)
        {
            // Each step reports failure through errorMessage, and a non-empty message stops every
            // later step, so nothing is built on top of a missing dependency; the message is then
            // thrown, so the activation fails with it.
            string errorMessage = string.Empty;
            ProvisionDependencyFeature(rootWeb.Site.Url, out errorMessage);

            if (string.IsNullOrEmpty(errorMessage))
            {
                //get Search app proxy
                SPServiceContext context = SPServiceContext.GetContext(rootWeb.Site);
                // If the site has no service context, every later step is skipped and errorMessage
                // stays empty. Provision then returns without throwing, having done only the
                // dependency feature.
                if (context != null)
                {
                    // Provisioning does not stop if the site has no default search proxy;
                    // searchAppProxy is then null, and the first step that uses it fails and is
                    // reported.
                    SPServiceApplicationProxy proxy = context.GetDefaultProxy(typeof(SearchServiceApplicationProxy));
                    SearchServiceApplicationProxy searchAppProxy = proxy as SearchServiceApplicationProxy;

                    // Display templates go first because the result type created later refers to a
                    // template URL inside the folder filled here.
                    ProvisionCustomDisplayTemplateforSearch(rootWeb, out errorMessage);
                    if (string.IsNullOrEmpty(errorMessage))
                    {
                        ProvisionCustomResultSource(searchAppProxy, rootWeb, out errorMessage);
                        if (string.IsNullOrEmpty(errorMessage))
                        {
                            ProvisionCustomResultType(searchAppProxy, rootWeb, out errorMessage);
                            if (string.IsNullOrEmpty(errorMessage))
                            {
                                ProvisionMapResultPage(searchAppProxy, rootWeb, out errorMessage);
                                if (string.IsNullOrEmpty(errorMessage))
                                {
                                    //adding the new map result page to search navigation.
                                    ProvisionSearchNavigation(rootWeb);
                                }
                            }
                        }
                    }
                }
            }
            if (!string.IsNullOrEmpty(errorMessage))
            {
                throw new InvalidOperationException(errorMessage);
            }
        }

        /// <summary>
        /// Opens its own SPSite from the URL, which the using block disposes, and scans the
        /// activated site features for PUBLISH_FEATURE_ID. It adds the feature only when it is
        /// missing, so running it again does nothing. Any exception, including a failed activation,
        /// ends up in errorMessage instead of propagating.
        /// </summary>
        private static void ProvisionDependencyFeature(string siteUrl, out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                using (SPSite spSite = new SPSite(siteUrl))
                {
                    bool isFeatureEnabled = false;
                    foreach (SPFeature feature in spSite.Features)
                    {
                        if (feature.DefinitionId == PUBLISH_FEATURE_ID)
                        {
                            isFeatureEnabled = true;
                            break;
                        }
                    }
                    if (!isFeatureEnabled)
                    {
                        spSite.Features.Add(PUBLISH_FEATURE_ID);
                    }
                }
            }
            catch (Exception exp)
            {
                errorMessage = exp.Message;
            }
        }

        /// <summary>
        /// Walks every service in the farm and adds the Esri managed properties to each search
        /// service application it finds. Exceptions from lookup or property creation are not caught
        /// here and reach the caller.
        /// </summary>
        public static void ProvisionSchemasforSearch(SPFarm farm)
        {
            foreach (SPService service in farm.Services)
            {
                // Services are matched by runtime type name plus Online status. Any other service,
                // or one of this type that is not online, is skipped.
                if (service.GetType().Name == "SearchQueryAndSiteSettingsService" && service.Status == SPObjectStatus.Online)
                {
                    foreach (SPServiceApplication app in service.Applications)
                    {
                        // Each application of the service is looked up by id among the search
                        // applications. An id with no matching SearchServiceApplication gives null
                        // and is skipped.
                        SearchServiceApplication searchApp = SearchService.Service.SearchApplications.GetValue<SearchServiceApplication>(app.Id);

                        if (searchApp != null)
                        {
                            ManagedPropertyManager managedPropManager = new ManagedPropertyManager(searchApp);

                            // EsriShapeX and EsriShapeY are decimal properties fed by the crawled
                            // properties ShapeX/X and ShapeY/Y. The result source's numeric range
                            // filter relies on them being decimal.
                            managedPropManager.AddManagedPropertyWithMapping("EsriShapeX", new List<string>() { "ShapeX", "X" }, PropertySetGuid.SharePoint, ManagedDataType.Decimal, true);
                            managedPropManager.AddManagedPropertyWithMapping("EsriShapeY", new List<string>() { "ShapeY", "Y" }, PropertySetGuid.SharePoint, ManagedDataType.Decimal, true);
                            managedPropManager.AddManagedPropertyWithMapping("EsriShape", new List<string>() { "Shape"}, PropertySetGuid.SharePoint, ManagedDataType.Text, true);

                            // Unlike the three shape properties above, EsriMultiLocation is added
                            // with the final flag false; the meaning of that flag is set by
                            // ManagedPropertyManager.
                            managedPropManager.AddManagedPropertyWithMapping("EsriMultiLocation", new List<string>() { "EsriMultiLocation" }, PropertySetGuid.SharePoint, ManagedDataType.Text, false);
                        }
                    }
                }
            }
        }

        private static void ProvisionCustomContentProcessingforSearch()
        {
        }

        /// <summary>
        /// Add new result source (Use this for limit searching shape).
        /// </summary>
        private static void ProvisionCustomResultSource(SearchServiceApplicationProxy searchAppProxy, SPWeb rootWeb, out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                // The builder is created with the proxy, so if the site has no default search
                // proxy a null proxy reaches it here, and any exception it raises is reported
                // through errorMessage.
                ResultSourceBuilder builder = new ResultSourceBuilder(searchAppProxy, rootWeb);
                // The transform keeps the user's search terms and limits results to items with
                // EsriShapeX in -180..180 and EsriShapeY in -90..90 (any point within longitude
                // and latitude degree ranges), or items whose EsriShape text contains
                // "spatialReference". An item with X=10, Y=95 and no such shape text is therefore
                // excluded.
                builder.setName(ESRI_SEARCH_RESULT_SOURCE_TITLE)
                    .setDescription("")
                    .setProvider("Local SharePoint Provider")
                    .setTransform("'{searchTerms}' (EsriShapeX=-180..180 EsriShapeY=-90..90) OR EsriShape:*spatialReference*").build().Commit();

            }
            catch (Exception exp)
            {
                errorMessage = exp.Message;
            }
        }

        /// <summary>
        /// Add new Result Type based on ResultSource and custom display template.
        /// </summary>
        private static void ProvisionCustomResultType(SearchServiceApplicationProxy searchAppProxy, SPWeb rootWeb, out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                ResultTypeBuilder resultTypeBuilder = new ResultTypeBuilder(searchAppProxy, rootWeb);
                // The built type uses the Esri display template and five CommonPropertyRule
                // entries: Word, Excel, PowerPoint, PDF and Text. It is registered through the
                // proxy, so a null proxy fails here and is reported.
                searchAppProxy.AddResultItemType(resultTypeBuilder
                    .setName(ESRI_SEARCH_RESULT_TYPE_TITLE)
                    .setDisplayTemplateUrl(ESRI_SEARCH_DISPLAY_TEMPLATE_URL)
                    .setRules(new PropertyRule[] {
                        ResultTypeBuilder.CommonPropertyRule("Word"),
                        ResultTypeBuilder.CommonPropertyRule("Excel"),
                        ResultTypeBuilder.CommonPropertyRule("PowerPoint"),
                        ResultTypeBuilder.CommonPropertyRule("PDF"),
                        ResultTypeBuilder.CommonPropertyRule("Text"),
                    })
                    .setOptimizeForFrequentUse(true)
                    .build());
            }
            catch (Exception exp)
            {
                errorMessage = exp.Message;
            }
        }

        private static void ProvisionCustomDisplayTemplateforSearch(SPWeb rootWeb, out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                string displayTemplateContent = string.Empty;
                string hoverPanelContent = string.Empty;
                string cssContent = string.Empty;

                // Each template comes from a resource embedded in this assembly. If a resource
                // name is missing, the stream is null, the StreamReader constructor throws, and
                // the catch below reports it.
                using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("ESRI.ArcGIS.Mapping.SharePoint.Search.Item_EsriLocation.html")))
                {
                    displayTemplateContent = reader.ReadToEnd();
                }

                using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("ESRI.ArcGIS.Mapping.SharePoint.Search.Item_EsriLocation_HoverPanel.html")))
                {
                    hoverPanelContent = reader.ReadToEnd();
                }

                using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("ESRI.ArcGIS.Mapping.SharePoint.Search.template.css")))
                {
                    cssContent = reader.ReadToEnd();
                }

                // If any of the three resources is empty, nothing is uploaded and no error is
                // reported, so Provision goes on to the result source.
                if (!string.IsNullOrEmpty(hoverPanelContent) && !string.IsNullOrEmpty(displayTemplateContent) && !string.IsNullOrEmpty(cssContent))
                {
                    // TrimEnd keeps the root web from producing a double slash. For example, "/"
                    // gives "/_catalogs/masterpage/Display Templates/Search" and "/sites/a" gives
                    // "/sites/a/_catalogs/masterpage/Display Templates/Search".
                    SPFolder folder = rootWeb.GetFolder(rootWeb.ServerRelativeUrl.TrimEnd('/') + "/_catalogs/masterpage/Display Templates/Search");
                    // Both HTML files are added with overwrite set, so a rerun replaces earlier
                    // copies instead of failing on a name clash.
                    folder.Files.Add("Item_EsriLocation.html", Encoding.UTF8.GetBytes(displayTemplateContent), true);
                    folder.Files.Add("Item_EsriLocation_HoverPanel.html", Encoding.UTF8.GetBytes(hoverPanelContent), true);
                    folder.Update();

                    SPFolder tempParentFolder = rootWeb.GetFolder(rootWeb.ServerRelativeUrl + "/Style Library");
                    SPFolder pageFolder = rootWeb.Folders["Style Library"];
                    bool hasEsriFolder = false;
                    // The "esri" subfolder is found by an exact, case-sensitive name match and is
                    // created only when absent. This lets the indexer lookup after the block find
                    // it.
                    foreach (SPFolder subFolder in pageFolder.SubFolders)
                    {
                        if (subFolder.Name.Equals(ESRI_STYLE_FOLDER_NAME))
                        {
                            hasEsriFolder = true;
                            break;
                        }
                    }
                    if (!hasEsriFolder)
                    {
                        pageFolder.SubFolders.Add(ESRI_STYLE_FOLDER_NAME);
                        pageFolder.Update();
                    }

                    SPFolder esriFolder = pageFolder.SubFolders[ESRI_STYLE_FOLDER_NAME];
                    {
                        bool hasCSSFile = false;
                        SPFile esriEditCSSPageFile = null;
                        foreach (SPFile file in esriFolder.Files)
                        {
                            if (file.Name.Equals(ESRI_STYLE_CSS_FILENAME))
                            {
                                hasCSSFile = true;
                                esriEditCSSPageFile = file;
                                break;
                            }
                        }
                        // An existing template.css is checked out before it is overwritten, and
                        // the new file is then checked in with an empty comment. On a first run
                        // there is nothing to check out, and only the check-in happens.
                        if (hasCSSFile)
                        {
                            esriEditCSSPageFile.CheckOut();
                        }

                        esriEditCSSPageFile = esriFolder.Files.Add(ESRI_STYLE_CSS_FILENAME, Encoding.UTF8.GetBytes(cssContent), true);
                        esriEditCSSPageFile.CheckIn("");
                        esriFolder.Update();
                    }
                }
            }
            catch (Exception exp)
            {
                errorMessage = exp.Message;
            }
        }

        private static void ProvisionMapResultPage(SearchServiceApplicationProxy searchAppProxy, SPWeb rootWeb, out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                // MapResultPageManager builds the page with the title "MapResult".
                // ProvisionSearchNavigationOnWeb later expects this page at "ArcGIS Maps
                // Pages/MapResult.aspx", so the two must agree.
                MapResultPageManager.CreateEsriSearchResultPage(searchAppProxy, rootWeb, ESRI_SEARCH_RESULTPAGE_TITLE);
            }
            catch (Exception exp)
            {
                errorMessage = exp.Message;
            }
        }

        /// <summary>
        /// With mode false, the default that Provision uses, only the given web gets the link. With
        /// true, every web in the site collection gets it.
        /// </summary>
        private static void ProvisionSearchNavigation(SPWeb rootWeb, bool mode = false)
        {
            if (mode)
            {
                foreach (SPWeb tempWeb in rootWeb.Site.AllWebs)
                {
                    ProvisionSearchNavigationOnWeb(tempWeb);
                }
            }
            else
            {
                ProvisionSearchNavigationOnWeb(rootWeb);
            }

        }

        private static void ProvisionSearchNavigationOnWeb(SPWeb web)
        {
            bool resultNodeExist = false;
            // Example: ServerRelativeUrl "/sites/a" gives "/sites/a/ArcGIS Maps
            // Pages/MapResult.aspx", and the root web "/" gives "/ArcGIS Maps
            // Pages/MapResult.aspx".
            string resultPageUrl = web.ServerRelativeUrl.TrimEnd('/') + string.Format("/{0}/{1}.aspx", "ArcGIS Maps Pages", ESRI_SEARCH_RESULTPAGE_TITLE);
            foreach (SPNavigationNode node in web.Navigation.SearchNav)
            {
                // The comparison ignores case, so an existing node whose URL differs only in case
                // counts as present, and reruns do not add duplicate links.
                if (node.Url.Equals(resultPageUrl, StringComparison.InvariantCultureIgnoreCase))
                {
                    resultNodeExist = true;
                    break;
                }
            }
            if (!resultNodeExist)
            {
                // The node is titled "ArcGIS Maps" and marked as not external. web.Update saves
                // the change to the search navigation.
                SPNavigationNode node = new SPNavigationNode("ArcGIS Maps", resultPageUrl, false);
                web.Navigation.AddToSearchNav(node);
                web.Update();
            }
        }
    }

    /// <summary>
    /// This is the crawled property set id prefix.
    /// It is used to associate crawled properties and managed properties when we create the managed properties through our own code.
    /// </summary>
    struct CrawledPropertyPrefix
    {
        public const string SharePoint = "ows_";
    }

    /// <summary>
    /// You can find various Property set from MSDN.
    /// http://msdn.microsoft.com/en-us/library/office/jj163933.aspx
    /// http://msdn.microsoft.com/en-us/library/jj163973.aspx
    /// </summary>
    public enum PropertySet
    {
        Basic,
        Mail,
        Office,
        People,
        SharePoint
    }
}
