/*
 * Ensures a web has a hidden generic list of named configuration settings and seeds it with
 * default values. addConfigurationSettingList finds or creates the list, hides it, makes sure a
 * non-required text Value column exists, calls populateConfigurationSettings, and finally shows
 * Value in the default view. populateConfigurationSettings first reads a Bing key and a geometry
 * service URL from XML files in a fixed folder and from a separate fixed list, then deletes those
 * sources. For each setting title it adds an item only when no item with that title exists, so
 * values already in the list stay as they are. It also deletes a few obsolete titles and blanks
 * the ArcGISProxy value when it equals the proxy passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Xml;
using ESRI.ArcGIS.Mapping.SharePoint.Core.Resources;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    /// <summary>
    /// Class to create web configuration settings list.
    /// </summary>
    public static class ConfigurationSettingsListHelper
    {
        /// <summary>
        /// Can run again on a web that already has the list: the description is rewritten, but
        /// existing items and their values are kept. The four string parameters are only defaults
        /// for items that are missing.
        /// </summary>
        public static void addConfigurationSettingList(SPWeb web, string geometryService, string ArcGISConnection, string EsriMapsProxy, string BingKey)
        {
            SPList list = null;

            if (web.ListExists(ListConstants.ConfigurationSettingList))
            {
                // List already exists, set the list object.
                list = web.Lists[ListConstants.ConfigurationSettingList];
                // Update the description.
                list.Description = Strings.ConfigurationSettingList_Description;
            }
            else
            {
                // Create a generic list and add to the current web object.
                Guid connectionListInstanceId = web.Lists.Add
                    (ListConstants.ConfigurationSettingList,
                    Strings.ConfigurationSettingList_Description,
                    SPListTemplateType.GenericList);

                // The list has been successfully created.
                list = web.Lists[connectionListInstanceId];
            }
            // Update is only issued when the flag actually changes from visible to hidden.
            if (list.Hidden == false)
            {
                list.Hidden = true;
                list.Update();
            }

            // Create the fields required for custom list.
            if (!list.Fields.ContainsField(ListConstants.ConfigurationSettingList_Value))
            {
                // Field Value is a text field.
                list.Fields.Add(ListConstants.ConfigurationSettingList_Value 
                    , SPFieldType.Text, false);
            }
            else
            {
                // An existing Value column is made non-required so that items can hold an empty
                // value, such as the blank ArcGISProxy setting written later.
                SPField field = list.Fields[ListConstants.ConfigurationSettingList_Value];
                field.Required = false;
                field.Update();
            }


            // Population must come after the Value column exists, because every seeded item writes
            // to that column.
            populateConfigurationSettings(list, geometryService, ArcGISConnection, EsriMapsProxy, BingKey);
            
           

            list.Update();

            // The Exists check keeps repeated runs from adding the Value column to the default
            // view a second time.
            SPView view = list.DefaultView;

            if (!view.ViewFields.Exists(ListConstants.ConfigurationSettingList_Value))
            {
                view.ViewFields.Add(ListConstants.ConfigurationSettingList_Value);
            }
            view.Update();
        }

        

        /// <summary>
        /// Returns null instead of a folder object whose Exists is false, so callers can test for
        /// null.
        /// </summary>
        private static SPFolder getFolderByName(SPWeb spweb, string name)
        {
            SPFolder spfolder = spweb.GetFolder(name);
            if (spfolder.Exists)
                return spfolder;
            return null;
        }

        /// <summary>
        /// Looks the list up by its fixed title; null when the web has no such list.
        /// </summary>
        private static SPList getOldGetometryServiceList(SPWeb web)
        {
            if (web.ListExists("ArcGIS Mapping Geometry Services"))
                return web.Lists["ArcGIS Mapping Geometry Services"];

            return null;
        }

        /// <summary>
        /// Returns the inner text of the first direct child of BingKey.xml's root element whose
        /// local name is BingMapsAppId; for example, a root holding
        /// &lt;BingMapsAppId&gt;abc&lt;/BingMapsAppId&gt; yields "abc". A missing file, malformed
        /// XML, a missing element or any exception yields null.
        /// </summary>
        private static string getOldBingKey(SPFolder folder)
        {
            try
            {
                SPWeb spweb = folder.ParentWeb;

                if (spweb.GetFile(folder.Url + "/BingKey.xml").Exists)
                {
                    var bingFile = spweb.GetFileAsString(folder.Url + "/BingKey.xml");
                    var bingXDoc = new XmlDocument();
                    bingXDoc.LoadXml(bingFile);
                    // Only direct children of the root are scanned, so a BingMapsAppId element
                    // nested deeper is not found.
                    foreach (XmlNode node in bingXDoc.DocumentElement.ChildNodes)
                    {
                        XmlNode key = node;
                        if (key.LocalName == "BingMapsAppId")
                        {
                            if (key != null)
                            {
                                return key.InnerText;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Only the first item's URL column is read. SPFieldUrlValue parses the stored "url,
        /// description" text. An empty list or any exception returns null.
        /// </summary>
        private static string getOldGeometryServiceUrl(SPList list)
        {

            try
            {
                SPListItemCollection items = list.Items;
                if (items.Count < 1) return null;
                SPListItem item = items[0];
                SPFieldUrlValue urlValue = new SPFieldUrlValue(item[ListConstants.GeometryServiceList_Url] as string);
                return urlValue.Url;
            }
            catch
            {
                return null;
            }


        }

        /// <summary>
        /// Returns the text of the first Configuration/ProxyServer node in ArcGISOnline.xml; a
        /// missing file or node, or any exception, gives null.
        /// </summary>
        private static string getOldArcGISProxyUrl(SPFolder folder)
        {
            try
            {
                SPWeb spweb = folder.ParentWeb;

                if (spweb.GetFile(folder.Url + "/ArcGISOnline.xml").Exists)
                {
                    var arcgisFile = spweb.GetFileAsString(folder.Url + "/ArcGISOnline.xml");
                    var arcgisXDoc = new XmlDocument();
                    arcgisXDoc.LoadXml(arcgisFile);
                    // The XPath is evaluated from the document, so ProxyServer must sit directly
                    // under a root element named Configuration.
                    XmlNode key = arcgisXDoc.SelectNodes("Configuration/ProxyServer")[0];
                    return key.InnerText;

                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Writes to the Value column without checking for it, so the list must already have that
        /// column, as addConfigurationSettingList ensures. The folder and list reads must happen
        /// before the items are seeded, because their values take precedence over the BingKey and
        /// geometryServiceUrl parameters.
        /// </summary>
        public static void populateConfigurationSettings(SPList list, string geometryServiceUrl, string ArcGISConnection, string EsriMapsProxy, string BingKey)
        {
            SPWeb spweb = list.ParentWeb;
            string oldBingKey = null;
            string oldGeometryServiceUrl = null;

            // in old 3.1 versions, these setting resides in a document library, read them before deleting old structures
            SPFolder spfolder = getFolderByName(spweb,"Esri Maps Configuration Files");
            // Each value is read before its file is deleted; on later runs the files are gone and
            // the parameters are used instead.
            if (spfolder != null && spfolder.Exists)
            {
                oldBingKey = getOldBingKey(spfolder);
                if (spweb.GetFile(spfolder.Url + "/BingKey.xml").Exists)
                    spweb.GetFile(spfolder.Url + "/BingKey.xml").Delete();
                getOldArcGISProxyUrl(spfolder);
                if (spweb.GetFile(spfolder.Url + "/ArcGISOnline.xml").Exists)
                    spweb.GetFile(spfolder.Url + "/ArcGISOnline.xml").Delete();
            }

            // in old 3.1 versions, these setting resides in a list, read them before deleting the old list
            var geometrySvcList = getOldGetometryServiceList(spweb);
            // The URL is captured before the whole list is deleted, so this migration takes place
            // at most once per web.
            if (geometrySvcList != null)
            {
                oldGeometryServiceUrl = getOldGeometryServiceUrl(geometrySvcList);
                geometrySvcList.Delete();
            }


        
            // Each block below scans all items for a matching Title and adds a new item only when
            // none matches. The static Equals compares the stored value with the string, so a
            // title that differs only in case counts as missing and gets its own item.
            if (!list.Items.Cast<SPListItem>().Any(item => Equals(item[ListConstants.Title], @"AllowSignInOverHttpProxy")))
            {
                var arcGISConnectionItem = list.Items.Add();
                if (arcGISConnectionItem.Fields.ContainsField(ListConstants.Title))
                {
                    arcGISConnectionItem[ListConstants.Title] = @"AllowSignInOverHttpProxy";
                }

                // Stored as the text "False", whereas IsWebTier below stores a bool.
                arcGISConnectionItem[ListConstants.ConfigurationSettingList_Value] = "False";
                arcGISConnectionItem.Update();
            }

            if (!list.Items.Cast<SPListItem>().Any(item => Equals(item[ListConstants.Title], @"ArcGISConnection")))
            {
                var arcGISConnectionItem = list.Items.Add();
                if (arcGISConnectionItem.Fields.ContainsField(ListConstants.Title))
                {
                    arcGISConnectionItem[ListConstants.Title] = @"ArcGISConnection";
                }

                arcGISConnectionItem[ListConstants.ConfigurationSettingList_Value] = ArcGISConnection;
                arcGISConnectionItem.Update();
            }

            // A new ArcGISProxy item starts blank; an existing one keeps its value unless that
            // value equals the EsriMapsProxy argument.
            if (!list.Items.Cast<SPListItem>().Any(item => Equals(item[ListConstants.Title], @"ArcGISProxy")))
            {
                var eSRIMapsProxyItem = list.Items.Add();
                if (eSRIMapsProxyItem.Fields.ContainsField(ListConstants.Title))
                {
                    eSRIMapsProxyItem[ListConstants.Title] = @"ArcGISProxy";
                }

                eSRIMapsProxyItem[ListConstants.ConfigurationSettingList_Value] = "";
                eSRIMapsProxyItem.Update();
            }
            else
            {
                // Cannot be null here, because the Any check above matched the same title.
                SPListItem arcGISProxyItem = list.Items.Cast<SPListItem>().FirstOrDefault(item => Equals(item[ListConstants.Title], @"ArcGISProxy"));
                if (Equals(arcGISProxyItem[ListConstants.ConfigurationSettingList_Value], EsriMapsProxy))
                {
                    // in 3.1 versions the setting always had esrimaps proxy, inorder to be backward compatible initialize it to empty, 
                    // later it can be set by the site admins to the arcgiswtih proxy url if needed.
                    arcGISProxyItem[ListConstants.ConfigurationSettingList_Value] = "";
                }
                arcGISProxyItem.Update();
            }

            if (!list.Items.Cast<SPListItem>().Any(item => Equals(item[ListConstants.Title], @"EsriMapsProxy")))
            {
                var eSRIMapsProxyItem = list.Items.Add();
                if (eSRIMapsProxyItem.Fields.ContainsField(ListConstants.Title))
                {
                    eSRIMapsProxyItem[ListConstants.Title] = @"EsriMapsProxy";
                }

                // The default is the fixed relative path "proxy.ashx", not the EsriMapsProxy
                // parameter.
                eSRIMapsProxyItem[ListConstants.ConfigurationSettingList_Value] = "proxy.ashx";
                eSRIMapsProxyItem.Update();
            }

            if (!list.Items.Cast<SPListItem>().Any(item => Equals(item[ListConstants.Title], @"BingKey")))
            {
                var bingKeyItem = list.Items.Add();
                if (bingKeyItem.Fields.ContainsField(ListConstants.Title))
                {
                    bingKeyItem[ListConstants.Title] = @"BingKey";
                }

                // A key read from BingKey.xml wins; the parameter is used only when none was read.
                // For example, oldBingKey null and BingKey "k" store "k".
                bingKeyItem[ListConstants.ConfigurationSettingList_Value] = oldBingKey??BingKey;
                bingKeyItem.Update();
            }

            // The LocationAnalystRoot, EsriMapsWebRoot and OAuthAppId blocks each delete only the
            // first matching item per run.
            if (list.Items.Cast<SPListItem>().Any(item => Equals(item[ListConstants.Title], @"LocationAnalystRoot")))
            {
                var locationAnalystRootItem = list.Items.Cast<SPListItem>().FirstOrDefault(item => Equals(item[ListConstants.Title], @"LocationAnalystRoot"));

                locationAnalystRootItem.Delete();
            }

            if (list.Items.Cast<SPListItem>().Any(item => Equals(item[ListConstants.Title], @"EsriMapsWebRoot")))
            {
                var esriMapsWebRootItem = list.Items.Cast<SPListItem>().FirstOrDefault(item => Equals(item[ListConstants.Title], @"EsriMapsWebRoot"));

                esriMapsWebRootItem.Delete();
            }

            if (!list.Items.Cast<SPListItem>().Any(item => Equals(item[ListConstants.Title], @"GeometryService")))
            {
                var geometryServiceItem = list.Items.Add();
                if (geometryServiceItem.Fields.ContainsField(ListConstants.Title))
                {
                    geometryServiceItem[ListConstants.Title] = @"GeometryService";
                }

                // Same precedence as the Bing key: a URL read from the separate geometry service
                // list wins over the parameter.
                geometryServiceItem[ListConstants.ConfigurationSettingList_Value] = oldGeometryServiceUrl ?? geometryServiceUrl;
                geometryServiceItem.Update();
            }

            if (!list.Items.Cast<SPListItem>().Any(item => Equals(item[ListConstants.Title], @"IsWebTier")))
            {
                var isWebTierSettingItem = list.Items.Add();
                if (isWebTierSettingItem.Fields.ContainsField(ListConstants.Title))
                {
                    isWebTierSettingItem[ListConstants.Title] = @"IsWebTier";
                }

                // Stored as a bool value rather than as text.
                isWebTierSettingItem[ListConstants.ConfigurationSettingList_Value] = false;
                isWebTierSettingItem.Update();
            }


            if (list.Items.Cast<SPListItem>().Any(item => Equals(item[ListConstants.Title], @"OAuthAppId")))
            {
                var ouathAppIdItem = list.Items.Cast<SPListItem>().FirstOrDefault(item => Equals(item[ListConstants.Title], @"OAuthAppId"));

                ouathAppIdItem.Delete();
            }

            if (!list.Items.Cast<SPListItem>().Any(item => Equals(item[ListConstants.Title], @"UseSSS")))
            {
                // Defaults to true, and the farm property overrides it when present. A missing
                // farm, a property that is not a bool (the cast throws) or any other exception
                // leaves true, written as "True".
                bool useSSS = true;
                try
                {
                    if (SPFarm.Local.Properties.Contains("m4sp_usesss"))
                    {
                        useSSS = (bool)SPFarm.Local.Properties["m4sp_usesss"];
                    }
                }
                catch { }
                var useSSSItem = list.Items.Add();

                if (useSSSItem.Fields.ContainsField(ListConstants.Title))
                {
                    useSSSItem[ListConstants.Title] = @"UseSSS";
                }

                useSSSItem[ListConstants.ConfigurationSettingList_Value] = useSSS.ToString();
                useSSSItem.Update();
            }

            if (!list.Items.Cast<SPListItem>().Any(item => Equals(item[ListConstants.Title], @"JoinEUEI")))
            {
                // Same rule as UseSSS: true unless the farm property holds a bool, and stored as
                // "True" or "False".
                bool join = true;
                try
                {
                    if (SPFarm.Local.Properties.Contains("m4sp_joineuei"))
                    {
                        join = (bool)SPFarm.Local.Properties["m4sp_joineuei"];
                    }
                }
                catch { }
                var joinItem = list.Items.Add();

                if (joinItem.Fields.ContainsField(ListConstants.Title))
                {
                    joinItem[ListConstants.Title] = @"JoinEUEI";
                }

                joinItem[ListConstants.ConfigurationSettingList_Value] = join.ToString();
                joinItem.Update();
            }

            if (!list.Items.Cast<SPListItem>().Any(item => Equals(item[ListConstants.Title], @"SupportsOAuth")))
            {
                var supportOAuthItem = list.Items.Add();
                if (supportOAuthItem.Fields.ContainsField(ListConstants.Title))
                {
                    supportOAuthItem[ListConstants.Title] = @"SupportsOAuth";
                }

                // Stored as a bool true, not as text.
                supportOAuthItem[ListConstants.ConfigurationSettingList_Value] = true;
                supportOAuthItem.Update();
            }

            if (!list.Items.Cast<SPListItem>().Any(item => Equals(item[ListConstants.Title], @"TargetApplicationID")))
            {
                var supportOAuthItem = list.Items.Add();
                if (supportOAuthItem.Fields.ContainsField(ListConstants.Title))
                {
                    supportOAuthItem[ListConstants.Title] = @"TargetApplicationID";
                }

                // A fixed default that does not depend on any parameter.
                supportOAuthItem[ListConstants.ConfigurationSettingList_Value] = "arcgismapsforsharepoint";
                supportOAuthItem.Update();
            }
        }
    }
}
