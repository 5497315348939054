/*
 * Reads base map definitions from a hidden SharePoint list titled "Esri Maps Base Maps" and
 * creates or upgrades that list. GetBaseMaps finds the list on a site and passes it to
 * getBaseMaps, which turns each list item into a BaseMapInfo. addBaseMapConfigurationList makes
 * sure the list exists, is hidden and has every column, renaming columns that still use old names.
 * A newly created list then gets its default view set up and is seeded with the supplied base maps
 * through addBaseMapEntry, while an existing list only has its view columns adjusted. The labels
 * "ArcGIS Server", "Bing Maps" and "Open Street Map" act as the stored form of BaseMapType, so the
 * reader, the writer and the choice column must all use the same spelling.
 */
using System;
using System.Collections.ObjectModel;
using Microsoft.SharePoint;
using ESRI.ArcGIS.Mapping.Core;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    public static class BaseMapsConfigListHelper
    {
        /// <summary>
        /// Returns null for a null site, or when the lookup by title throws; that error is logged
        /// and not passed on, so callers must treat null as "no base maps available".
        /// </summary>
        public static ObservableCollection<BaseMapInfo> GetBaseMaps(SPWeb web)
        {
            if (web == null)
            {
                return null;
            }
            SPList list = null;
            try
            {
                list = web.Lists["Esri Maps Base Maps"];
            }
            catch (Exception ex)
            {
                Logger.LogError(ex);
            }
            if (list != null)
            {
                return getBaseMaps(list);
            }
            return null;
        }

        /// <summary>
        /// Builds one BaseMapInfo per list item, in list order. Every column except Url is read
        /// only if the list defines it, so an older list still loads and the missing property keeps
        /// its default; the Url column is read without that check.
        /// </summary>
        public static ObservableCollection<BaseMapInfo> getBaseMaps(SPList list)
        {
            if (list == null)
            {
                return null;
            }
            ObservableCollection<BaseMapInfo> basemaps = new ObservableCollection<BaseMapInfo>();

            SPListItemCollection items = list.Items;
            BaseMapInfo basemapInfo;
            foreach (SPListItem item in items)
            {
                basemapInfo = new BaseMapInfo();
                if (list.Fields.ContainsField(ListConstants.BaseMapConfigList_DisplayName))
                    basemapInfo.DisplayName = item[ListConstants.BaseMapConfigList_DisplayName] as String;
                if (list.Fields.ContainsField(ListConstants.BaseMapConfigList_ThumbnailImage))
                {
                    // A SharePoint URL column stores "address, description"; SPFieldUrlValue
                    // splits that value, and only the address part is kept as the thumbnail.
                    SPFieldUrlValue thumbnailURL = new SPFieldUrlValue(item[ListConstants.BaseMapConfigList_ThumbnailImage] as String);
                    if (thumbnailURL != null)
                        basemapInfo.ThumbnailImage = thumbnailURL.Url;
                }

                if (list.Fields.ContainsField(ListConstants.BaseMapConfigList_BaseMapType))
                {
                    string baseMapTypeVal = item[ListConstants.BaseMapConfigList_BaseMapType] as string;
                    // The comparison is exact and case-sensitive against the choice labels written
                    // by addBaseMapConfigurationList. A null or unknown value leaves BaseMapType
                    // at its default.
                    if ("ArcGIS Server".Equals(baseMapTypeVal))
                        basemapInfo.BaseMapType = BaseMapType.ArcGISServer;
                    else if ("Bing Maps".Equals(baseMapTypeVal))
                        basemapInfo.BaseMapType = BaseMapType.BingMaps;
                    else if ("Open Street Map".Equals(baseMapTypeVal))
                        basemapInfo.BaseMapType = BaseMapType.OpenStreetMap;
                }
                
                // Name comes from Title when that column exists and otherwise from LinkTitle,
                // matching how addBaseMapConfigurationList adds Title only when neither exists.
                if (list.Fields.ContainsField(ListConstants.Title))
                    basemapInfo.Name = item[ListConstants.Title] as String;
                else if (list.Fields.ContainsField(ListConstants.LinkTitle))
                    basemapInfo.Name = item[ListConstants.LinkTitle] as string;

                var urlValue = new SPFieldUrlValue(item[ListConstants.BaseMapConfigList_Url] as String);
                if (urlValue != null)
                    basemapInfo.Url = urlValue.Url;

                basemaps.Add(basemapInfo);
            }
            return basemaps;
        }

        /// <summary>
        /// Safe to call again on a site that already has the list: existing columns are kept,
        /// old-named ones are renamed, and seeding happens only when the list is created here.
        /// </summary>
        public static void addBaseMapConfigurationList(SPWeb web, ObservableCollection<BaseMapInfo> baseMaps)
        {
            // Set the current thread's UI culture to the culture of the site.
            System.Globalization.CultureInfo originalCulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
            try
            {
                // Switching to the site's UI culture makes resource strings such as the list
                // description resolve in the site's language. A failure to build the culture is
                // ignored, and setup goes on in the thread's original culture.
                try
                {
                    if (web.UICulture != null && !String.IsNullOrEmpty(web.UICulture.Name))
                        System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(web.UICulture.Name);
                }
                catch
                {
                }

                // isNew chooses between seeding a fresh list and migrating the view of an existing
                // one.
                bool isNew = false;
                SPList basemapConfigList = null;

                if (!web.ListExists("Esri Maps Base Maps"))
                {
                    isNew = true;
                    var basemapConfigListGuid = web.Lists.Add("Esri Maps Base Maps", Resources.Strings.BaseMapConfigListDescription, SPListTemplateType.GenericList);
                    basemapConfigList = web.Lists[basemapConfigListGuid];
                }
                else
                {
                    basemapConfigList = web.Lists["Esri Maps Base Maps"];
                }
                // Update is called only when Hidden actually changes, which avoids a needless
                // write to the server.
                if (!basemapConfigList.Hidden)
                {
                    basemapConfigList.Hidden = true;
                    basemapConfigList.Update();
                }

                if (!basemapConfigList.Fields.ContainsField(ListConstants.Title) &&
                    !basemapConfigList.Fields.ContainsField(ListConstants.LinkTitle))
                    basemapConfigList.Fields.Add(ListConstants.Title, SPFieldType.Text, true);

                if (!basemapConfigList.Fields.ContainsField(ListConstants.BaseMapConfigList_DisplayName))
                    basemapConfigList.Fields.Add(ListConstants.BaseMapConfigList_DisplayName, SPFieldType.Text, true);

                if (!basemapConfigList.Fields.ContainsField(ListConstants.BaseMapConfigList_ThumbnailImage))
                    basemapConfigList.Fields.Add(ListConstants.BaseMapConfigList_ThumbnailImage, SPFieldType.URL, true);

                // If only the old-named column exists, it is retitled instead of adding a new,
                // empty column, so values already stored are kept. Otherwise a required choice
                // column is created whose three labels match the strings parsed in getBaseMaps.
                if (!basemapConfigList.Fields.ContainsField(ListConstants.BaseMapConfigList_BaseMapType))
                {
                    if (basemapConfigList.Fields.ContainsField(ListConstants.BaseMapConfigList_BaseMapType_Old))
                    {
                        var field = basemapConfigList.Fields[ListConstants.BaseMapConfigList_BaseMapType_Old];
                        field.Title = ListConstants.BaseMapConfigList_BaseMapType;
                        field.Update();
                    }
                    else
                    {
                        var choices = new System.Collections.Specialized.StringCollection();
                        choices.AddRange(new string[] { "ArcGIS Server", "Bing Maps", "Open Street Map"});
                        basemapConfigList.Fields.Add(ListConstants.BaseMapConfigList_BaseMapType, SPFieldType.Choice, true, false, choices);
                    }
                }
                    
                // Same rename-or-create rule as the base map type column, applied to the URL
                // column.
                if (!basemapConfigList.Fields.ContainsField(ListConstants.BaseMapConfigList_Url))
                {
                    if (basemapConfigList.Fields.ContainsField(ListConstants.BaseMapConfigList_Url_Old))
                    {
                        var field = basemapConfigList.Fields[ListConstants.BaseMapConfigList_Url_Old];
                        field.Title = ListConstants.BaseMapConfigList_Url;
                        field.Update();
                    }
                    else basemapConfigList.Fields.Add(ListConstants.BaseMapConfigList_Url, SPFieldType.URL, true);
                }

                // Looked up by the current name, which at this point exists either as a new column
                // or as the renamed old one.
                var baseMapUrlField = basemapConfigList.Fields[ListConstants.BaseMapConfigList_Url] as SPFieldUrl;
                if (baseMapUrlField != null)
                    baseMapUrlField.DisplayFormat = SPUrlFieldFormatType.Image;

                // Only a list created in this call gets the view columns and seed items, so items
                // already in an existing list are never duplicated.
                if (isNew)
                {
                    var basemapDefaultView = basemapConfigList.DefaultView;
                    if (!basemapDefaultView.ViewFields.Exists(ListConstants.Title) &&
                        !basemapDefaultView.ViewFields.Exists(ListConstants.LinkTitle))
                    {
                        basemapDefaultView.ViewFields.Add(ListConstants.Title);
                    }
                    basemapDefaultView.ViewFields.Add(ListConstants.BaseMapConfigList_DisplayName);
                    basemapDefaultView.ViewFields.Add(ListConstants.BaseMapConfigList_BaseMapType);
                    basemapDefaultView.ViewFields.Add(ListConstants.BaseMapConfigList_Url);
                    basemapDefaultView.ViewFields.Add(ListConstants.BaseMapConfigList_ThumbnailImage);
                    basemapDefaultView.Update();

                    bool isSandbox = SPCoreUtility.IsSandbox();
                    if (baseMaps != null)
                    {
                        var itemsCollection = basemapConfigList.Items;
                        foreach (var item in baseMaps)
                        {
                            // Defaults to "ArcGIS Server", so any enum value not listed below is
                            // stored as ArcGIS Server.
                            var baseMapType = "ArcGIS Server";
                            if (item.BaseMapType == BaseMapType.ArcGISServer)
                                baseMapType = "ArcGIS Server";
                            else if (item.BaseMapType == BaseMapType.BingMaps)
                                baseMapType = "Bing Maps";
                            else if (item.BaseMapType == BaseMapType.OpenStreetMap)
                                baseMapType = "Open Street Map";
                            string thumbnail = "";
                            // In the sandbox, only the last path segment of the thumbnail is kept
                            // and placed under BasemapThumbnails/. For example, "a/b/x.png" has
                            // its last slash at index 3, which gives "BasemapThumbnails/x.png".
                            // With no slash, or a slash only at index 0, the whole string is
                            // passed on.
                            if (isSandbox)
                            {
                                int lastCacheKeyIndex = item.ThumbnailImage.LastIndexOf("/"); // to remove cachekey
                                if (lastCacheKeyIndex > 0)
                                {
                                    var imageFileName = @"BasemapThumbnails/" + item.ThumbnailImage.Substring(lastCacheKeyIndex + 1);
                                    thumbnail = FrameworkFilesSharedDocumentsListHelper.GetFilePath(imageFileName, null);
                                }
                                else
                                    thumbnail = FrameworkFilesSharedDocumentsListHelper.GetFilePath(item.ThumbnailImage, null);
                            }
                            else
                                thumbnail = FrameworkFilesSharedDocumentsListHelper.GetFilePath(item.ThumbnailImage, null);

                            // Each BaseMapInfo becomes one list item. Its Name fills Title so that
                            // items stay distinguishable.
                            addBaseMapEntry(basemapConfigList, itemsCollection, item.Name, item.DisplayName, thumbnail, baseMapType, item.Url);  
                        }
                    }
                }
                else  // Migration from previous to current version, be sure to include the new fields that other wise won't be shown. 
                {                
                    // Existing lists only have their view brought up to date: old-named view
                    // columns are dropped and the current ones are added if they are absent.
                    var basemapConfigDefaultView = basemapConfigList.DefaultView;
                    if (basemapConfigDefaultView.ViewFields.Exists(ListConstants.BaseMapConfigList_BaseMapType_Old))
                        basemapConfigDefaultView.ViewFields.Delete(ListConstants.BaseMapConfigList_BaseMapType_Old);
                    if (!basemapConfigDefaultView.ViewFields.Exists(ListConstants.BaseMapConfigList_BaseMapType))
                        basemapConfigDefaultView.ViewFields.Add(ListConstants.BaseMapConfigList_BaseMapType);          
                    if (basemapConfigDefaultView.ViewFields.Exists(ListConstants.BaseMapConfigList_Url_Old))
                        basemapConfigDefaultView.ViewFields.Delete(ListConstants.BaseMapConfigList_Url_Old);
                    if (!basemapConfigDefaultView.ViewFields.Exists(ListConstants.BaseMapConfigList_Url))
                        basemapConfigDefaultView.ViewFields.Add(ListConstants.BaseMapConfigList_Url);                                                                  
                }
            }
            finally
            {
                // Runs even when setup throws, so the caller's thread never stays in the site's
                // culture.
                if (System.Threading.Thread.CurrentThread.CurrentUICulture != originalCulture)
                    System.Threading.Thread.CurrentThread.CurrentUICulture = originalCulture;
            }
        }

        /// <summary>
        /// Adds and commits one list item. Title is written only if the list has that column; the
        /// other columns are assumed present because addBaseMapConfigurationList creates them
        /// before seeding.
        /// </summary>
        private static void addBaseMapEntry(SPList baseMapConfigList, SPListItemCollection items, string title, string displayName, string thumbnailImage, string baseMapType, string url)
        {
            var item = items.Add();
            if (baseMapConfigList.Fields.ContainsField(ListConstants.Title)) // Title is not localized, however we need value to be unique, so we still add it. But it won't be showed in sharepoint UI. 
                item[ListConstants.Title] = title;
            item[ListConstants.BaseMapConfigList_DisplayName] = displayName;
            item[ListConstants.BaseMapConfigList_ThumbnailImage] = thumbnailImage;
            item[ListConstants.BaseMapConfigList_BaseMapType] = baseMapType;
            item[ListConstants.BaseMapConfigList_Url] = url;
            item.Update();
        }  
    }
}
