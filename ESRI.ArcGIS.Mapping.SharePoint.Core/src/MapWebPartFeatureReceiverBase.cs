/*
 * Prepares a SharePoint site collection when the feature is activated and cleans it up when it is
 * deactivated. Activation works on the root web: it renames lists that carry older titles, deletes
 * several list groups, creates the extension, configuration settings, configuration file and
 * security stores from the default configuration, and attaches a workflow association to each web
 * if the workflow template is installed. It then adds a field to the user info list, moves a
 * custom configuration value to a new property key and removes an older web part from the gallery.
 * Deactivation removes gallery web parts by group and removes the workflow association from each
 * web. Any exception inside the activation's try block is logged against the site and rethrown.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Workflow;
using System;
using System.IO;
using System.Security.Principal;
using ESRI.ArcGIS.Mapping.Core;
using ESRI.ArcGIS.Mapping.SharePoint.Core.Resources;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    /// <summary>
    /// Written for a site-scoped feature, since activation casts Feature.Parent to SPSite and
    /// deactivation asks for a site.
    /// </summary>
    public class MapWebPartFeatureReceiverBase : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // Activation stops without logging or throwing when the properties, the feature or its
            // parent is missing.
            if (properties == null || properties.Feature == null || properties.Feature.Parent == null)
            {
                return;
            }

            // A parent that is not an SPSite throws InvalidCastException here, before the try
            // block, so that failure is not logged.
            SPSite site = (SPSite)properties.Feature.Parent;
            try
            {
                // Every activation step below works on this one root web, and this method never
                // disposes it.
                SPWeb eweb = SPCoreUtility.GetSPWebNoDisposeRequired(site);
               
                // Lists are renamed to their current titles first; the delete blocks further down
                // still test both the older and the current title.
                ListHelperUtility.RenameList(eweb, "ArcGIS Mapping Base Maps", "Esri Maps Base Maps");
                ListHelperUtility.RenameList(eweb, "ArcGIS Mapping Connections", "Esri Maps Connections");
                ListHelperUtility.RenameList(eweb, "ArcGIS Mapping Locators", "Esri Maps Locators");
                ListHelperUtility.RenameList(eweb, "ArcGIS Printing Files", "Esri Maps Printing Files");
                ListHelperUtility.RenameList(eweb, "ArcGIS Mapping Symbols", "Esri Maps Symbols");
                ListHelperUtility.RenameList(eweb, "ArcGIS Mapping Configuration Files", "Esri Maps Configuration Files");
                // Unlike the RenameList calls, the current-style title comes first and the older
                // title second.
                ExtensionsSharedDocumentsListHelper.RenameOldExtensibilityToArcGISMappingExtensions(eweb, "Esri Maps Extensions", "ArcGIS Mapping Extensions");

                #region Add Lists
                // The default store supplies the geometry service, the connection and the app id
                // for the settings list; without it activation ends with the localized failure
                // message.
                ConfigurationStore configurationStore = null;
                // Read default configuration
                configurationStore = new ConfigurationStoreProvider().GetConfigurationStore();
                if (configurationStore == null)
                {
                    throw new System.Exception(Strings.RetrieveDefaultStoreFailMessage);
                }

                // Delete the old list
                try
                {
                    // Each delete block has an empty catch, so a failure in one group is ignored
                    // and activation moves on; eweb.Update runs only if both deletes in that block
                    // succeed.
                    if (eweb.ListExists("Esri Maps Connections"))
                    {
                        eweb.Lists["Esri Maps Connections"].Delete();
                    }
                    if (eweb.ListExists("ArcGIS Mapping Connections"))
                    {
                        eweb.Lists["ArcGIS Mapping Connections"].Delete();
                    }
                    eweb.Update();
                }
                catch { }
                try
                {
                    if (eweb.ListExists("Esri Maps Locators"))
                    {
                        eweb.Lists["Esri Maps Locators"].Delete();
                    }
                    if (eweb.ListExists("ArcGIS Mapping Locators"))
                    {
                        eweb.Lists["ArcGIS Mapping Locators"].Delete();
                    }
                    eweb.Update();
                }
                catch { }
                try
                {
                    if (eweb.ListExists("Esri Maps Base Maps"))
                    {
                        eweb.Lists["Esri Maps Base Maps"].Delete();
                    }
                    if (eweb.ListExists("ArcGIS Mapping Base Maps"))
                    {
                        eweb.Lists["ArcGIS Mapping Base Maps"].Delete();
                    }
                    eweb.Update();
                }
                catch { }
  
                 // Only the older extensions title is deleted; the extensions list and document
                 // library are created right after.
                 try
                {
                    if (eweb.ListExists("ArcGIS Mapping Extensions"))
                    {
                        eweb.Lists["ArcGIS Mapping Extensions"].Delete();
                    }
                    eweb.Update();
                }
                catch { }
                 ExtensionsSharedDocumentsListHelper.CreateJSExtentionsList(eweb);
                 ExtensionsSharedDocumentsListHelper.CreateJSExtentionsDocumentLibrary(eweb);

                string proxyUrl = "http://" + Environment.MachineName + "/_layouts/" + SharepointUtils.GetHivePrefix() + "ESRI.ArcGIS.Mapping.SharePoint/pages/proxy.ashx";
                ConfigurationSettingsListHelper.addConfigurationSettingList(eweb, configurationStore.GeometryService, configurationStore.ArcGISConnection, proxyUrl, configurationStore.BingMapsAppId);

                try
                {
                    if (eweb.ListExists("Esri Maps Symbols"))
                    {
                        eweb.Lists["Esri Maps Symbols"].Delete();
                    }
                    if (eweb.ListExists("ArcGIS Mapping Symbols"))
                    {
                        eweb.Lists["ArcGIS Mapping Symbols"].Delete();
                    }
                    eweb.Update();
                }
                catch { }

                // These three strings become the default configuration files.
                // GetManifestResourceStream returns null for an unknown resource name, and the
                // StreamReader constructor then throws ArgumentNullException, which reaches the
                // outer catch.
                string configuration = new ConfigurationProvider().GetConfiguration();
                string layoutFile = new LayoutFileProvider().GetDefaultLayoutFile();
                string exportTools = string.Empty;
                using (StreamReader sr = new StreamReader(typeof(ConfigurationProvider).Assembly.GetManifestResourceStream("ESRI.ArcGIS.Mapping.Core.Embedded.DefaultTools.xml")))
                {
                    exportTools = sr.ReadToEnd();
                }

                // A non-empty Guid is taken as the id of the new library that receives the three
                // defaults; Guid.Empty sends them through MigrationHelper instead.
                Guid g=ConfigurationFilesSharedDocumentsListHelper.AddConfigurationFilesSharedDocumentsLibrary(eweb);
                if (g != Guid.Empty)
                {
                    // Add the 3 default configuration file to the new list
                        ConfigurationFilesSharedDocumentsListHelper.AddDefaultConfigurationFiles(eweb, g, configuration, layoutFile, exportTools);
                }
                else
                {
                    // Fallback to not using the new "Configuration Files" document library, just use the old 3 lists.
                    MigrationHelper.MigrateConfigurationLists(eweb, configuration, layoutFile, exportTools);
                }
               

                // Printing file lists under either title are removed after the configuration files
                // have been stored.
                try
                {
                    if (eweb.ListExists("Esri Maps Printing Files"))
                    {
                        eweb.Lists["Esri Maps Printing Files"].Delete();
                    }
                    if (eweb.ListExists("ArcGIS Printing Files"))
                    {
                        eweb.Lists["ArcGIS Printing Files"].Delete();
                    }
                    {
                        eweb.Update();
                    }
                }
                catch{}

                // No empty catch wraps this call, so its exceptions reach the outer catch.
                SecurityListHelper.addSecurityList(eweb);

                // Get EsriConnectSiteWorkflow's id and set its association
                SPWorkflowTemplate esriConnectWorkflowTemplate = eweb.WorkflowTemplates.GetTemplateByBaseID(new Guid("d4d8368e-a14c-4fd5-9161-b050effb6abe"));
                // The template is found by base ID; that ID must match the one
                // deleteEsriConnectSiteWorkflow compares against, or repeated activations would
                // add duplicate associations. If the template is absent, no web gets an
                // association.
                if (esriConnectWorkflowTemplate != null)
                {
                    // add associtions
                    foreach (SPWeb web in site.AllWebs)
                    {
                        // AllWebs gives out SPWeb objects that the caller must dispose, hence the
                        // finally; an exception still leaves the loop and reaches the outer catch,
                        // so later webs are skipped.
                        try
                        {
                            string name;
                            // Association names must not collide, so a subweb gets a suffix made
                            // from its server-relative URL with the root path removed: root
                            // /sites/a and subweb /sites/a/team give the base name followed by
                            // (/team).
                            if (web.Url.Equals(eweb.Url)) // Root web name can't be duplicated with any sub-name
                            {
                                name = "ArcGIS Maps Connect";
                            }
                            else
                            {
                                name = string.Format("{0} ({1})", "ArcGIS Maps Connect", web.ServerRelativeUrl.Replace(eweb.ServerRelativeUrl, ""));
                            }

                            // include checking for tasks and Workflow History lists
                            if (!web.ListExists("Tasks"))
                            {
                                // Lists are found by title, so an existing list titled Tasks with
                                // another template is kept, fails the check below, and leaves that
                                // web with no association.
                                web.Lists.Add("Tasks", "Tasks", SPListTemplateType.Tasks);
                                web.Update();
                            }

                            if (!web.ListExists("Workflow History"))
                            {
                                web.Lists.Add("Workflow History", "Workflow History", SPListTemplateType.WorkflowHistory);
                                web.Update();
                            }

                            SPList spTaskList = web.Lists["Tasks"];
                            SPList histListobj = web.Lists["Workflow History"];

                            //DELETE the existing workflow association
                            deleteEsriConnectSiteWorkflow(web);

                            // The association is created only when both titled lists have the
                            // expected templates.
                            if (spTaskList.BaseTemplate == SPListTemplateType.Tasks && histListobj.BaseTemplate == SPListTemplateType.WorkflowHistory)
                            {
                                // Any earlier association with the same base ID was removed just
                                // before, so reactivation replaces it; AllowManual lets users
                                // start the workflow by hand.
                                SPWorkflowAssociation asso = SPWorkflowAssociation.CreateWebAssociation(esriConnectWorkflowTemplate, name, spTaskList, histListobj);
                                asso.AllowManual = true;
                                web.WorkflowAssociations.Add(asso);
                                web.Update();
                            }
                        }
                        finally
                        {
                            if (web != null)
                            {
                                web.Dispose();
                            }
                        }
                    }
                }
                #endregion

                // Append "EsriCustomLocationType" field to SiteUserInfoList
                SPList usermgrList = eweb.SiteUserInfoList;
                // The Note field is added once, as not required, so repeated activations do not
                // fail on a duplicate field.
                if (!usermgrList.Fields.ContainsField("EsriCustomLocationType"))
                {
                    usermgrList.Fields.Add("EsriCustomLocationType", SPFieldType.Note, false);
                }
                usermgrList.Update();

                // The value is written under the new key and saved before the old key is removed
                // and saved, so a failed second save leaves both keys rather than neither.
                if (eweb.ListExists(ListConstants.ConfigurationSettingList))
                {
                    // Already got the configuration setting lists, change the key of custom configuration.
                    SPList configList = eweb.Lists[ListConstants.ConfigurationSettingList];
                    if (configList != null && configList.RootFolder != null && configList.RootFolder.Properties.ContainsKey("EsriWorkflowConfiguration"))
                    {
                        // The as cast gives null for a non-string value, and the new key then
                        // stores null.
                        string customConfig = configList.RootFolder.Properties["EsriWorkflowConfiguration"] as string;
                        configList.RootFolder.Properties["esri_m4spconfig"] = customConfig;
                        configList.RootFolder.Update();
                        configList.RootFolder.Properties.Remove("EsriWorkflowConfiguration");
                        configList.RootFolder.Update();
                    }
                }

                // cleanup the 1.0 version webpart
                deletePartFromGalleryByName(site, "ArcGIS Map Web Part.webpart");
            }
            catch (Exception ex)
            {
                // Rethrowing lets SharePoint report the activation as failed once the error is
                // logged.
                Logger.LogError(ex, site);
                throw ex;
            }
        }
        #region part clean up methods
        /// <summary>
        /// Deletes the specified webpart and all relative files from the gallery.
        /// </summary>
        /// <param name="site">The site.</param>
        /// <param name="webPartName">The web part.</param>
        private static void deletePartFromGalleryByName(SPSite site, string webPartName)
        {
            // Item names are matched by substring, so any gallery file whose name contains
            // webPartName is deleted. Items are collected first and deleted after the loop,
            // because deleting while enumerating Items would change the collection being
            // enumerated.
            SPWeb web = SPCoreUtility.GetSPWebNoDisposeRequired(site);
            SPList list = web.GetCatalog(SPListTemplateType.WebPartCatalog);
            System.Collections.Generic.List<SPListItem> deletedWebParts = new System.Collections.Generic.List<SPListItem>();
            if (list != null)
            {
                SPListItemCollection items = list.Items;
                foreach (SPListItem item in items)
                {
                    if (item.Name.Contains(webPartName))
                    {
                        deletedWebParts.Add(item);
                    }
                }
            }

            foreach (SPListItem item in deletedWebParts)
            {
                item.Delete();
            }
        }

        /// <summary>
        /// Deletes the specified webpart and all relative files from the gallery.
        /// </summary>
        /// <param name="site">The site.</param>
        private static void deletePartFromGallery(SPSite site)
        {
            SPWeb web = SPCoreUtility.GetSPWebNoDisposeRequired(site);
            SPList list = web.GetCatalog(SPListTemplateType.WebPartCatalog);
            System.Collections.Generic.List<SPListItem> deletedWebParts = new System.Collections.Generic.List<SPListItem>();
            if (list != null)
            {
                SPListItemCollection items = list.Items;
                foreach (SPListItem item in items)
                {
                    // The Group value is compared case-insensitively with both group names; a null
                    // group compares as less than either name, so such items are kept.
                    if (string.Compare((string)item["Group"], "ArcGIS", true) == 0 || string.Compare((string)item["Group"], "Esri Maps", true) == 0)
                    {
                        deletedWebParts.Add(item);
                    }
                }
            }

            foreach(SPListItem item in deletedWebParts)
            {
                item.Delete();
            }
        }
        
        /// <summary>
        /// Deletes the esri connect site workflow.
        /// </summary>
        /// <param name="web">The web.</param>
        private static void deleteEsriConnectSiteWorkflow(SPWeb web)
        {
            // Guid.ToString gives lowercase hyphenated text, matching the literal. The break right
            // after Remove stops enumeration of the changed collection, so each call removes only
            // the first matching association.
            foreach (SPWorkflowAssociation ass in web.WorkflowAssociations)
            {
                if (ass.BaseId.ToString() == "d4d8368e-a14c-4fd5-9161-b050effb6abe")
                {
                    web.WorkflowAssociations.Remove(ass);
                    web.Update();
                    break;
                }
            }
        }
        #endregion

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // The properties are not null-checked here; every step is skipped when no site is
            // returned.
            SPSite site = SPCoreUtility.GetSPSiteNoDisposeRequired(properties.Feature);
            if (site != null)
            {
                // Remove webpart
                deletePartFromGallery(site);

                // Each web from AllWebs is disposed in finally, as in the activation loop.
                foreach (SPWeb web in site.AllWebs)
                {
                    try
                    {
                        deleteEsriConnectSiteWorkflow(web);
                    }
                    finally
                    {
                        if (web != null)
                        {
                            web.Dispose();
                        }
                    }
                }
            }

        }
        /// <summary>
        /// Install and uninstall do nothing; all setup and cleanup happen on activation and
        /// deactivation.
        /// </summary>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }

    }

}
