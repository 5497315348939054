/*
 * Sets up a hidden document library titled "Esri Maps Configuration Files" and fills it with the
 * map configuration files. AddConfigurationFilesSharedDocumentsLibrary creates the library if it
 * is missing and returns the new id. AddDefaultConfigurationFiles then writes the default
 * documents into the library with that id. MigrateTo21ConfigrationFiles upgrades an existing
 * library: it moves the old default map document to the current name, copies it for the location
 * field map, rewrites the main documents and adds the same fixed set of extra files.
 * processToolIconsURLs is shared by both writers and points tool icon paths at files held in the
 * framework files library.
 */
using System;
using System.Text;
using System.Xml.Linq;
using Microsoft.SharePoint;
using SP = Microsoft.SharePoint;
using ESRI.ArcGIS.Mapping.Core;
using System.Collections.Generic;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    public static class ConfigurationFilesSharedDocumentsListHelper
    {
        /// <summary>
        /// Returns Guid.Empty when the library already exists, because an id is produced only by
        /// creating it. The description is reset and the library is hidden on every call.
        /// </summary>
        public static System.Guid AddConfigurationFilesSharedDocumentsLibrary(SPWeb web)
        {
            Guid confFilesListId = Guid.Empty; //id for config files library
            if (!web.ListExists("Esri Maps Configuration Files"))
            {
                //create the configuration files directory - do not display this in the ui.
                confFilesListId = web.Lists.Add("Esri Maps Configuration Files", Resources.Strings.ConfigFilesDocumentLibraryDescription, SPListTemplateType.DocumentLibrary);
            }

            var filesFolder = web.Lists["Esri Maps Configuration Files"];
            filesFolder.Description = Resources.Strings.ConfigFilesDocumentLibraryDescription;

            if (!filesFolder.Hidden)
            {
                filesFolder.Hidden = true;
                filesFolder.Update();
            }

            return confFilesListId;
        }

        public static void AddDefaultConfigurationFiles(SPWeb web, Guid docLibraryId, string defaultConfigurationXml, string defaultLayoutXaml, string defaultToolsConfigurationXml)
        {
            // Returns silently if the id does not refer to a document library.
            var docLibrary = web.Lists[docLibraryId] as SPDocumentLibrary;
            if (docLibrary == null) return;

            // The folder is found by using the library title as a path relative to the site.
            var folder = web.GetFolder(docLibrary.Title);
            if (folder == null) return;

            SPUser currentUser = null;
            if (web != null)
                currentUser = web.CurrentUser;

            // The same bytes are written under two names, so the location field map document
            // starts as an exact copy of the main map document.
            if (!string.IsNullOrEmpty(defaultConfigurationXml))
            {
                byte[] configDataBytes = System.Text.Encoding.UTF8.GetBytes(defaultConfigurationXml);
                folder.Files.Add(ListConstants.MAP_DOCUMENT_NAME, configDataBytes, currentUser, currentUser, DateTime.Now.ToUniversalTime(), DateTime.Now.ToUniversalTime());

                // Location Field map document should be always available
                folder.Files.Add(ListConstants.LOCATION_FIELD_MAP_DOCUMENT_NAME, configDataBytes, currentUser, currentUser, DateTime.Now.ToUniversalTime(), DateTime.Now.ToUniversalTime());
            }

            if (!string.IsNullOrEmpty(defaultLayoutXaml))
            {
                folder.Files.Add(ListConstants.DEFAULT_LAYOUT_DOCUMENT_NAME, System.Text.Encoding.UTF8.GetBytes(defaultLayoutXaml), currentUser, currentUser, DateTime.Now.ToUniversalTime(), DateTime.Now.ToUniversalTime());
            }

            if (!string.IsNullOrEmpty(defaultToolsConfigurationXml))
            {   
                // Icon paths are rewritten before saving, so the stored tools document points at
                // files in the framework files library.
                defaultToolsConfigurationXml = processToolIconsURLs(defaultToolsConfigurationXml);
                folder.Files.Add(ListConstants.DEFAULT_TOOLS_DOCUMENT_NAME, System.Text.Encoding.UTF8.GetBytes(defaultToolsConfigurationXml), currentUser, currentUser, DateTime.Now.ToUniversalTime(), DateTime.Now.ToUniversalTime());
            }
            // These five files are added whatever the arguments, and their content comes from
            // ListHelperUtility.
            ListHelperUtility.AddTextFileToFolder(folder, currentUser, ListConstants.DEFAULT_LINEAR_GRADIENT_BRUSHES_DOCUMENT_NAME);
            ListHelperUtility.AddTextFileToFolder(folder, currentUser, ListConstants.HEAT_MAP_GRADIENT_BRUSHES_DOCUMENT_NAME);
            ListHelperUtility.AddTextFileToFolder(folder, currentUser, ListConstants.LOCATE_WORKFLOW_CONFIGURATION_NAME);
            ListHelperUtility.AddBinaryFileToFolder(folder, currentUser, ListConstants.DEFAULT_ESRI_MAP_TOOLS_CONFIGURATION_NAME);
            ListHelperUtility.AddBinaryFileToFolder(folder, currentUser, ListConstants.DEFAULT_ESRI_MAP_BEHAVIORS_CONFIGURATION_NAME);
        }

        // rename icons
        private static string processToolIconsURLs(string toolPanelsXml)
        {            
            // Rewrites the Icon attribute of every Tool element at any depth. In the sandbox, the
            // search for "/" starts at index 1 so a leading slash is skipped, and everything up to
            // that second slash is dropped: "/Images/t.png" gives "t.png". A value with no later
            // slash is left as it is. Outside the sandbox, only leading slashes are trimmed,
            // giving "Images/t.png". The document is then serialized again.
            var doc = XDocument.Parse(toolPanelsXml);
            IEnumerable<XElement> elements = doc.Descendants("Tool");
            string iconURL;

            foreach (var element in elements)
            {
                XAttribute iconAttribute = element.Attribute("Icon");
                if (iconAttribute != null)
                {
                    iconURL = iconAttribute.Value;
                    if (SPCoreUtility.IsSandbox())
                    {
                        int seperatorIndex = iconURL.IndexOf("/", 1, StringComparison.Ordinal);
                        if(seperatorIndex > 0)
                        {   
                            var buttonImageFileName = iconURL.Substring(seperatorIndex + 1);
                            iconAttribute.Value = FrameworkFilesSharedDocumentsListHelper.GetFilePath(buttonImageFileName);
                        }
                    }
                    else 
                        iconAttribute.Value = FrameworkFilesSharedDocumentsListHelper.GetFilePath(iconURL.TrimStart(new[] {'/'}));
                }
            }

            return doc.ToString();
        }

        /// <summary>
        /// Everything runs inside one try block. Any failure, including a missing library, is
        /// logged together with the migration error message and is not rethrown, so the caller
        /// cannot tell whether migration succeeded.
        /// </summary>
        public static void MigrateTo21ConfigrationFiles(SPWeb web, string defaultMapDocumentXml, string defaultLayoutXaml, string defaultToolsConfigurationXml)
        {
            try
            {
                string folderName = "Esri Maps Configuration Files";

                if (web.ListExists("Esri Maps Configuration Files"))
                {
                    folderName = "Esri Maps Configuration Files";
                }
             
                SPDocumentLibrary docLibrary = web.Lists[folderName] as SPDocumentLibrary;
                if (docLibrary == null) return;

                var folder = web.GetFolder(docLibrary.Title);
                if (folder != null)
                {
                    if(folder.Exists)
                    {
                        SPUser currentUser = null;
                        if (web != null)
                            currentUser = web.CurrentUser;

                        // The old default map document is moved to the current map document name
                        // only if nothing already has that name, so an existing current document
                        // is never overwritten by the move.
                        SPFile file = web.GetFile(folder.ServerRelativeUrl + "/" + ListConstants.DEFAULT_MAP_DOCUMENT_NAME);

                        SPListItem item = (file != null && file.Exists) ? file.ListItemAllFields : null;
                        if (item != null && item.File != null && item.File.Exists)
                        {
                            file = web.GetFile(folder.ServerRelativeUrl + "/" + ListConstants.MAP_DOCUMENT_NAME);
                            if (file == null || !file.Exists)
                                item.File.MoveTo(folder.ServerRelativeUrl + "/" + ListConstants.MAP_DOCUMENT_NAME);
                        }

                        // If there is no location field map document yet, one is created by
                        // copying the old default map document.
                        file = web.GetFile(folder.ServerRelativeUrl + "/" + ListConstants.LOCATION_FIELD_MAP_DOCUMENT_NAME);
                        if (item != null && item.File != null && item.File.Exists && (file == null || !file.Exists))
                        {
                            item.File.CopyTo(folder.ServerRelativeUrl + "/" + ListConstants.LOCATION_FIELD_MAP_DOCUMENT_NAME);
                        }

                        // Runs after the move and copy above, so any earlier content already sits
                        // under the current names when the new defaults are written through the
                        // helper.
                        ListHelperUtility.AddFileToFolderAndBackUpExsiting(folder, currentUser, ListConstants.MAP_DOCUMENT_NAME, defaultMapDocumentXml);                       
                        ListHelperUtility.AddFileToFolderAndBackUpExsiting(folder, currentUser, ListConstants.LOCATION_FIELD_MAP_DOCUMENT_NAME, defaultMapDocumentXml);
                        ListHelperUtility.AddFileToFolderAndBackUpExsiting(folder, currentUser, ListConstants.DEFAULT_LAYOUT_DOCUMENT_NAME, defaultLayoutXaml);  

                        if (!string.IsNullOrEmpty(defaultToolsConfigurationXml))
                        {
                            defaultToolsConfigurationXml = processToolIconsURLs(defaultToolsConfigurationXml);
                            // Unlike the map and layout documents, the tools document is added
                            // straight to the folder instead of going through the helper. Its icon
                            // paths are rewritten first, just as in AddDefaultConfigurationFiles.
                            folder.Files.Add(ListConstants.DEFAULT_TOOLS_DOCUMENT_NAME, System.Text.Encoding.UTF8.GetBytes(defaultToolsConfigurationXml), currentUser, currentUser, DateTime.Now.ToUniversalTime(), DateTime.Now.ToUniversalTime());
                        }

                        // These are the same five fixed files that a fresh install adds, so a
                        // migrated library ends up holding the same set.
                        ListHelperUtility.AddTextFileToFolder(folder, currentUser, ListConstants.DEFAULT_LINEAR_GRADIENT_BRUSHES_DOCUMENT_NAME);
                        ListHelperUtility.AddTextFileToFolder(folder, currentUser, ListConstants.HEAT_MAP_GRADIENT_BRUSHES_DOCUMENT_NAME);
                        ListHelperUtility.AddTextFileToFolder(folder, currentUser, ListConstants.LOCATE_WORKFLOW_CONFIGURATION_NAME);
                        ListHelperUtility.AddBinaryFileToFolder(folder, currentUser, ListConstants.DEFAULT_ESRI_MAP_TOOLS_CONFIGURATION_NAME);
                        ListHelperUtility.AddBinaryFileToFolder(folder, currentUser, ListConstants.DEFAULT_ESRI_MAP_BEHAVIORS_CONFIGURATION_NAME);
                    }
                }
            }
            catch (Exception ex)
            {                
                ESRI.ArcGIS.Mapping.SharePoint.Core.Logger.LogError(new Exception(String.Format("{0} {1}", ESRI.ArcGIS.Mapping.SharePoint.Core.Resources.Strings.MigrationErrorMessage, ex.Message)));
            }
        }
    }
}
