using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Web;
using System.Web.Script.Serialization;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

using ComponentAce.Compression.ZipForge;
using ComponentAce.Compression.Archiver;

using ESRI.ArcGIS.Mapping.SharePoint.Core.Resources;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    /// <summary>
    /// A helper class for manage extensions.
    /// </summary>
    public static class ManageExtensionsHelper
    {
        /// <summary>
        /// Populates the extension entry and the list of extensions with a given extension URL
        /// </summary>
        /// <param name="extensionUrl">The extension URL.</param>
        public static void PopulateExtensionFromAddress(string extensionUrl)
        {
            string jsonString = HttpUtility.UrlDecode(extensionUrl);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> objectFromJson = serializer.DeserializeObject(jsonString) as Dictionary<string, object>;

            if (objectFromJson != null)
            {
                string manifestFile = string.Empty;
                
                string url = objectFromJson.ContainsKey("url") ? objectFromJson["url"] as string : string.Empty;
                string source = objectFromJson.ContainsKey("source") ? objectFromJson["source"] as string : string.Empty;

                if (string.Equals(source, "sharepoint", StringComparison.InvariantCultureIgnoreCase))
                {
                    // The manifest file is inside SharePoint
                    manifestFile = DownloadManifestFromSharePoint(url);
                }
                else
                {
                    // The manifest file is from a remote server
                    manifestFile = DownloadManifestFromAddress(url);
                }

                // Get config for the extension
                Extension extension = GetExtensionInformationFromManifest(manifestFile);

                if (extension != null)
                {
                    // Discard the manifest URL and keep the position of the extension
                    extension.Url = url;

                    if (CanAddExtension(extension))
                    {
                        // Add an entry to our extension list
                        AddExtenstionsEntry(SPContext.Current.Web, extension);

                        // Redirect to our view page, displaying a welcome notification
                        string sRedirect = string.Format("ExtensionUrl={0}&ExtensionName={1}&ExtensionAdded=true", 
                            HttpUtility.UrlPathEncode(extension.Url),
                            HttpUtility.UrlPathEncode(extension.Name));

                        SPUtility.Redirect("ESRI.ArcGIS.Mapping.SharePoint/pages/ViewExtension.aspx", 
    				        SPRedirectFlags.UseSource | SPRedirectFlags.Trusted, 
					        HttpContext.Current,
                            sRedirect
                        );
                    }
                }
                else
                {
                    throw new Exception(Strings.ExtensionManifestNotFound);
                }
            }
        }

        /// <summary>
        /// Uploads extensions in document library.
        /// </summary>
        /// <param name="file">The file.</param>
        public static void UploadExtensionsInDocumentLibrary(HttpPostedFile file)
        {
            Extension extension = null;
            string extensionFolder = null;
            string manifestContent = null;

            // Temporarily elevate privileges because we're going to add
            // folders to the site even if the user doesn't have write permissions
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPSite elevatedSite = new SPSite(SPContext.Current.Site.ID);
                SPWeb web = elevatedSite.OpenWeb(SPContext.Current.Web.ID);
                ZipForge archiver = new ZipForge();

                try
                {
                    // Open archive from the posted file stream
                    archiver.OpenArchive(file.InputStream, false);

                    // Do not recurse inside the archive
                    archiver.Options.Recurse = false;

                    try
                    {
                        // We need the content of the manifest to create an extensions entry
                        archiver.ExtractToString("manifest.json.txt", out manifestContent);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(Strings.ExtensionManifestNotFound, ex);
                    }

                    // Recurse into the archive
                    archiver.Options.Recurse = true;

                    // First we do have to parse the config, since we need it to attach an info
                    // to our extensions entry
                    extension = GetExtensionInformationFromManifest(manifestContent);

                    // The config file should be exsiting and valid
                    if (extension == null)
                    {
                        throw new Exception(Strings.ExtensionManifestNotFound);
                    }

                    // The extension name becomes part of the destination folder
                    if (ContainsParentSegment(extension.Name))
                    {
                        throw new Exception(Strings.ExtensionInvalidManifestFile);
                    }

                    // Get the destination folder for our extension
                    extensionFolder = "Esri Maps Extension Packs/" + extension.Name;

                    // We now now the location of our extension, so we're going to attach
                    // this to our extensions entry
                    extension.Url = web.Url + "/" + extensionFolder;

                    // Is it a valid extension? If so, add an entry in our extensions list...
                    if (CanAddExtension(extension))
                    {
                        try
                        {
                            try
                            {
                                // Walk through all items stored in the archive
                                ArchiveItem item = new ArchiveItem();

                                if (archiver.FindFirst("*.*", ref item))
                                {
                                    do
                                    {
                                        // Entries have to stay within the extension folder
                                        if (ContainsParentSegment(item.StoredPath) || ContainsParentSegment(item.FullName))
                                        {
                                            throw new Exception(Strings.ExtensionPackageUnzipError);
                                        }

                                        // Make sure that every folder of our stored path exists -> folders are not stored within the archive
                                        SharepointUtils.EnsureFoldersExist(web, extensionFolder + "/" + item.StoredPath);

                                        if (!String.IsNullOrEmpty(item.FileName))
                                        {
                                            using (MemoryStream stream = new MemoryStream())
                                            {
                                                // Extract the file to the stream
                                                archiver.ExtractToStream(item.FullName, stream);

                                                // Prepare the stream for uploading
                                                stream.Position = 0;

                                                // Add the file to the SP folder
                                                web.Files.Add(extensionFolder + "/" + item.FullName, stream, true);
                                            }
                                        }
                                    } while (archiver.FindNext(ref item));
                                }
                            }
                            catch (Exception ex)
                            {
                                throw new Exception(Strings.ExtensionPackageUnzipError, ex);
                            }

                            // Add an entry to our extension list
                            AddExtenstionsEntry(web, extension);
                        }
                        catch (Exception ex)
                        {
                            // Something is going wrong; remove the folder and throw the exception
                            SPFolder folder = web.GetFolder(extensionFolder);

                            if (folder.Exists)
                            {
                                folder.Delete();
                            }

                            throw ex;
                        }
                    }
                }
                finally
                {
                    // Finally close the archive
                    archiver.CloseArchive();
                    web.Dispose();
                    elevatedSite.Dispose();
                }

                // Redirect to our view page, displaying a welcome notification
                string sRedirect = string.Format("ExtensionUrl={0}&ExtensionName={1}&ExtensionAdded=true",
                    HttpUtility.UrlPathEncode(extension.Url),
                    HttpUtility.UrlPathEncode(extension.Name));

                SPUtility.Redirect("ESRI.ArcGIS.Mapping.SharePoint/pages/ViewExtension.aspx",
                    SPRedirectFlags.UseSource | SPRedirectFlags.Trusted,
                    HttpContext.Current,
                    sRedirect
                );
            });
        }

        /// <summary>
        /// Gets the extension manager configuration.
        /// </summary>
        public static string GetConfigurationStr()
        {
            Configuration config = new Configuration();

            config.IsFoundation = SharepointUtils.IsSharePointFoundation();
            config.HivePrefix = SharepointUtils.GetHivePrefix();

            JavaScriptSerializer jSerializer = new JavaScriptSerializer();

            return jSerializer.Serialize(config);
        }

        #region private methods

        // Check whether a relative path refers to a parent folder
        private static bool ContainsParentSegment(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                return false;
            }

            foreach (string segment in path.Split('/', '\\'))
            {
                if (segment.Trim() == "..")
                {
                    return true;
                }
            }

            return false;
        }

        // Add the magic number to the url address to prevent caching
        private static string GetManifestUrlFromExtensionUrl(string url)
        {
            return url + "/manifest.json.txt?r=" + DateTime.Now.Ticks;
        }

        // Download manifest file from desired address
        private static string DownloadManifestFromAddress(string url)
        {
            WebClient client = new WebClient();

            try
            {
                // Try to download the extension content from the given URL
                return client.DownloadString(GetManifestUrlFromExtensionUrl(url));
            }
            catch
            {
                throw new Exception(Strings.ExtensionManifestNotFound);
            }
        }

        // Download manifest file from sharepoint library
        private static string DownloadManifestFromSharePoint(string url)
        {
            string source = url + "/manifest.json.txt";
            SPFile file = SPContext.Current.Site.RootWeb.GetFile(source);

            if (file.Exists)
            {
                using (Stream strem = file.OpenBinaryStream())
                {
                    using(StreamReader reader = new StreamReader(strem))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }

            throw new Exception(Strings.ExtensionManifestNotFound);
        }

        // Get the extension information from manifest file
        private static Extension GetExtensionInformationFromManifest(string manifestFile)
        {
            Extension extension = null;
            Dictionary<string, object> manifestFromJson = null;

            // Try to parse the given config file
            try 
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();

                manifestFromJson = serializer.DeserializeObject(manifestFile) as Dictionary<string, object>;
            }
            catch(Exception ex) 
            {
                 throw new Exception(Strings.ExtensionManifestInvalidJsonFormat, ex);
            }
		
            if (manifestFromJson != null)
            {
                extension = new Extension();

                if (manifestFromJson.ContainsKey("name"))
                {
                    extension.Name = manifestFromJson["name"] as string;
                }
                else
                {
                    throw new Exception(Strings.ExtensionManifestNameNotSet);
                }
                    
                if (manifestFromJson.ContainsKey("description"))
                {
                    extension.Description = manifestFromJson["description"] as string;
                }
                    
                if (manifestFromJson.ContainsKey("thumbnailUrl"))
                {
                    extension.ThumbnailUrl = manifestFromJson["thumbnailUrl"] as string;
                }
            }
            else
            {
                throw new Exception(Strings.ExtensionManifestInvalidJsonFormat);
            }

            return extension;
        }

        // A given extension can only added once!
        private static bool CanAddExtension(Extension extension)
        {
            // Perform some validation of the given extension
            if (extension == null || String.IsNullOrEmpty(extension.Url) || String.IsNullOrEmpty(extension.Name))
            {
                throw new Exception(Strings.ExtensionInvalidManifestFile);
            }

            // First we have to check whether our list is existing
            SPList list = SPContext.Current.Web.Lists.TryGetList("Esri Maps Extensions");

            if (list == null)
            {
                throw new Exception(Strings.ExtensionListMissing);
            }

            // We do have to check whether our extension already exists in our list of extensions
            if (ContainsExtenstionEntry(list, extension.Name))
            {
                // We're done.. nothing to be added
                throw new Exception(Strings.ExtensionAlreadyExisting);
            }

            return true;
        }

        // Simple Add a new entry for the given extension
        private static void AddExtenstionsEntry(SPWeb web, Extension extension)
        {
            // First we have to check whether our list is existing
            SPList list = web.Lists.TryGetList("Esri Maps Extensions");

            if (list == null)
            {
                throw new Exception(Strings.ExtensionListMissing);
            }

            SPListItem item = list.Items.Add();

            item[ListConstants.Title] = SPEncode.HtmlEncode(extension.Name);
            item[ListConstants.Description] = SPEncode.HtmlEncode(extension.Description);
            item[ListConstants.ThumbnailUrl] = extension.ThumbnailUrl;

            SPFieldUrlValue url = new SPFieldUrlValue();

            url.Url = extension.Url;
            item[ListConstants.URL] = url;

            item.Update();
        }

        // Check whether a given extension name already exists in the provided list
        private static bool ContainsExtenstionEntry(SPList list, string extensionName)
        {
            SPQuery query = new SPQuery();

            query.Query = String.Format(@"<Where><Eq><FieldRef Name=""{0}"" /><Value Type=""Text"">{1}</Value></Eq></Where>", ListConstants.Title, SPEncode.HtmlEncode(extensionName));
            query.RowLimit = 1;
            query.ViewFields = "";

            return list.GetItems(query).Count > 0;
        }

        #endregion
    }
}
