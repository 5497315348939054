using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Microsoft.Win32;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using ESRI.ArcGIS.Mapping.Core;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    public static class SharepointUtils
    {
        private const string SharePoint2010ProductsRegistryPath = @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\14.0\WSS\InstalledProducts\";
        private const string SharePoint2013ProductsRegistryPath = @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\15.0\WSS\InstalledProducts\";
        private const string SharePoint2010FoundationVersionGuid = "BEED1F75-C398-4447-AEF1-E66E1F0DF91E";
        private const string SharePoint2013FoundationVersionGuid = "9FF54EBC-8C12-47D7-854F-3865D4BE8118";

        #region SharePoint 2010 Product Versions

        public static Dictionary<string, string> _sharePoint2010ServerProducts;
        /// <summary>
        /// The product versions for SharePoint 2010.
        /// </summary>
        private static Dictionary<string, string> SharePoint2010ServerProducts
        {
            get
            {
                // Filled once on first read. Only the keys are matched; the names are descriptive.
                if (_sharePoint2010ServerProducts == null)
                {
                    _sharePoint2010ServerProducts = new Dictionary<string, string>();
                    _sharePoint2010ServerProducts.Add("B2C0B444-3914-4ACB-A0B8-7CF50A8F7AA0", "SharePoint Server 2010 Standard Trial");
                    _sharePoint2010ServerProducts.Add("3FDFBCC8-B3E4-4482-91FA-122C6432805C", "SharePoint Server 2010 Standard");
                    _sharePoint2010ServerProducts.Add("88BED06D-8C6B-4E62-AB01-546D6005FE97", "SharePoint Server 2010 Enterprise Trial");
                    _sharePoint2010ServerProducts.Add("D5595F62-449B-4061-B0B2-0CBAD410BB51", "SharePoint Server 2010 Enterprise");
                }
                return _sharePoint2010ServerProducts;
            }
        }
        #endregion // SharePoint 2010 Product Versions

        #region SharePoint 2013 Product Versions

        public static Dictionary<string, string> _sharePoint2013ServerProducts;
        /// <summary>
        /// The product versions for SharePoint 2013.
        /// </summary>
        private static Dictionary<string, string> SharePoint2013ServerProducts
        {
            get
            {
                if (_sharePoint2013ServerProducts == null)
                {
                    _sharePoint2013ServerProducts = new Dictionary<string, string>();
                    _sharePoint2013ServerProducts.Add("C5D855EE-F32B-4A1C-97A8-F0A28CE02F9C", "SharePoint Server 2013");
                    _sharePoint2013ServerProducts.Add("CBF97833-C73A-4BAF-9ED3-D47B3CFF51BE", "SharePoint Server 2013 Preview");
                    _sharePoint2013ServerProducts.Add("B7D84C2B-0754-49E4-B7BE-7EE321DCE0A9", "SharePoint Server 2013 Enterprise");
                    _sharePoint2013ServerProducts.Add("298A586A-E3C1-42F0-AFE0-4BCFDC2E7CD0", "SharePoint Server 2013 Enterprise Preview");
                }
                return _sharePoint2013ServerProducts;
            }
        }
        #endregion // SharePoint 2013 Product Versions

        /// <summary>
        /// Ensure whether Microsoft SharePoint Server Secure Store Service is running on the server.
        /// </summary>
        public static bool IsSecureStoreServiceRunning()
        {
            var secureStoreClassId = new Guid("{3b4573cc-a89d-458c-8ac1-3447531285cc}");
            var localFarmServices = SPFarm.Local.Services;

            // Returns true on the first Online instance of any application with this class id.
            // Farm object model errors are not caught here and reach the caller.
            foreach (SPService localFarmService in localFarmServices)
            {
                foreach (SPServiceApplication serviceApp in localFarmService.Applications)
                {
                    if (secureStoreClassId.Equals(serviceApp.ApplicationClassId))
                    {
                        foreach (SPServiceInstance instance in serviceApp.ServiceInstances)
                        {
                            if (instance.Status == SPObjectStatus.Online)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        public static bool IsSharePointFoundation()
        {
            // The 2010 check runs first, and 2013 is read only when 2010 reports false.
            return CheckSharePointFoundation(SharePoint2010ProductsRegistryPath, SharePoint2010FoundationVersionGuid, SharePoint2010ServerProducts)
                || CheckSharePointFoundation(SharePoint2013ProductsRegistryPath, SharePoint2013FoundationVersionGuid, SharePoint2013ServerProducts);
        }

        /// <summary>
        /// Returns true only when the foundation GUID appears and no listed server GUID does. A
        /// server GUID forces false and ends the scan, so a server edition installed over the base
        /// edition still counts as not foundation-only.
        /// </summary>
        private static bool CheckSharePointFoundation(string registryKeyPath, string foundationGuid, Dictionary<string, string> noneFoundationVersions)
        {
            bool sharePointFoundationInstalled = false;
            try
            {
                // OpenSubKey returns null when the version is not installed. The resulting
                // exception is swallowed by the outer catch, so a missing key yields false.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryKeyPath, false))
                {
                    foreach (var productValue in key.GetValueNames())
                    {
                        try
                        {
                            // A value that is not a string gives null here. ContainsKey then
                            // throws, and the catch below skips just that value.
                            string version = key.GetValue(productValue) as string;
                            if (String.Equals(foundationGuid, version, StringComparison.InvariantCultureIgnoreCase))
                            {
                                sharePointFoundationInstalled = true;
                            }
                            else if (noneFoundationVersions.ContainsKey(version))
                            {
                                sharePointFoundationInstalled = false;
                                break;
                            }
                        }
                        catch (Exception) {}
                    }
                }
            }
            catch (Exception) { }

            return sharePointFoundationInstalled;
        }

        /// <summary>
        /// The version folder of the layouts URLs: "15/" on SharePoint 2013 and later (2016 keeps
        /// the 15 folder), empty on SharePoint 2010, whose layouts sit directly under /_layouts/.
        /// </summary>
        public static string GetHivePrefix()
        {
            return SPFarm.Local.BuildVersion.Major >= 15 ? "15/" : string.Empty;
        }

        /// <summary>
        /// The product year of the farm's build (2010, 2013 or 2016), 0 when it is none of them.
        /// </summary>
        public static int GetInstalledSharePointVersion()
        {
            SharepointVersion version;
            switch (SPFarm.Local.BuildVersion.Major)
            {
                case 14: version = SharepointVersion.SP2010; break;
                case 15: version = SharepointVersion.SP2013; break;
                case 16: version = SharepointVersion.SP2016; break;
                default: version = SharepointVersion.NOT_INSTALLED; break;
            }
            return (int)version;
        }

        /// <summary>
        /// The portal URL of the site collection: the ArcGISConnection setting of its configuration
        /// list, the public portal when that setting is empty, and null when the list or the setting
        /// does not exist.
        /// </summary>
        public static string GetArcGISConnectionString(SPSite site)
        {
            SPList list = site.RootWeb.Lists.TryGetList(ListConstants.ConfigurationSettingList);
            SPListItem item = GetConfigurationSetting(list, "ArcGISConnection");
            if (item == null)
                return null;
            return (item[ListConstants.ConfigurationSettingList_Value] ?? ListConstants.ArcGISConnection) as string;
        }

        /// <summary>
        /// Whether the credentials key comes from the Secure Store: the UseSSS setting, else the
        /// farm property m4sp_usesss, else true (the defaults the settings list is seeded with).
        /// </summary>
        public static bool IsUseSSS(SPList configurationSettingList)
        {
            return GetBooleanSetting(configurationSettingList, "UseSSS", "m4sp_usesss");
        }

        /// <summary>
        /// Whether the site takes part in the user experience log: the JoinEUEI setting, else the
        /// farm property m4sp_joineuei, else true.
        /// </summary>
        public static bool IfparticipateEUEI(SPList configurationSettingList)
        {
            return GetBooleanSetting(configurationSettingList, "JoinEUEI", "m4sp_joineuei");
        }

        private static SPListItem GetConfigurationSetting(SPList configurationSettingList, string title)
        {
            if (configurationSettingList == null)
                return null;
            return configurationSettingList.Items.Cast<SPListItem>().FirstOrDefault(item => Equals(item[ListConstants.Title], title));
        }

        private static bool GetBooleanSetting(SPList configurationSettingList, string title, string farmProperty)
        {
            SPListItem item = GetConfigurationSetting(configurationSettingList, title);
            bool value;
            if (item != null && bool.TryParse(Convert.ToString(item[ListConstants.ConfigurationSettingList_Value]), out value))
                return value;
            if (SPFarm.Local.Properties.Contains(farmProperty) && bool.TryParse(Convert.ToString(SPFarm.Local.Properties[farmProperty]), out value))
                return value;
            return true;
        }

        /// <summary>
        /// The URL of the hosted page of the mapping components in the layouts folder, with the
        /// parameters in its query string.
        /// </summary>
        public static string GetFullHostedPageUrl(Dictionary<string, string> parameters)
        {
            string query = string.Join("&", parameters.Select(p => HttpUtility.UrlEncode(p.Key) + "=" + HttpUtility.UrlEncode(p.Value ?? string.Empty)));
            return ListConstants.EsriMapsWebRootPath + "/pages/HostedPage.html?" + query;
        }

        public static bool isGUID(string value)
        {
            Guid guid;
            return Guid.TryParse(value, out guid);
        }

        /// <summary>
        /// The first field of the list whose type is typeName, or null.
        /// </summary>
        public static SPField GetFirstFieldOfTypeName(this SPList list, string typeName)
        {
            if (list == null)
                return null;
            return list.Fields.Cast<SPField>().FirstOrDefault(field => field.TypeAsString == typeName);
        }

        public static int GetNumOfFieldOfTypeName(SPList list, string typeName)
        {
            return list.Fields.Cast<SPField>().Count(field => field.TypeAsString == typeName);
        }

        /// <summary>
        /// The column that place-name lookups write their geometry JSON to, or null.
        /// </summary>
        public static SPField GetShapeColumn(SPList list)
        {
            return list.Fields.ContainsField(SPConstants.ShapeColumn) ? list.Fields.GetField(SPConstants.ShapeColumn) : null;
        }

        /// <summary>
        /// Returns null when the item or field is missing, the read throws, or the value is null.
        /// Read errors are swallowed.
        /// </summary>
        public static string GetFieldValueForListItem(SPListItem spListItem, string fieldName)
        {
            if (spListItem == null)
                return null;

            if (!spListItem.Fields.ContainsField(fieldName))
                return null; 

            Object objectColumnValue = null;
            try
            {
                var spField = spListItem.Fields.GetField(fieldName);
                if (spField == null)
                    return null;

                // Multi-line text is read through GetFieldValueAsText to get its text form.
                if (spField.Type == SPFieldType.Note)
                {
                    objectColumnValue = spField.GetFieldValueAsText(spListItem[fieldName]);
                }
                else
                {
                    // The value is read by internal name, so a mapping that uses the display name
                    // still resolves.
                    objectColumnValue = spListItem[spField.InternalName];
                }
            }
            catch
            {
            }

            if (objectColumnValue == null)
            {
                return null;
            }

            return objectColumnValue.ToString();
        }

        /// <summary>
        /// The item's visible field values for the hosted location control, as text: as the display
        /// form shows them in display mode, none for a new item.
        /// </summary>
        public static SharePointListItem GetRecordForListItem(SPListItem listItem, bool isNew, bool isDisplay)
        {
            if (listItem == null)
                return null;

            var record = new SharePointListItem { Id = isNew ? 0 : listItem.ID, ListId = listItem.ParentList.ID.ToString("B"), Values = new Dictionary<string, string>() };
            if (!isNew)
            {
                foreach (SPField field in listItem.Fields)
                {
                    if (!field.Hidden)
                        record.Values[field.InternalName] = isDisplay ? field.GetFieldValueAsText(listItem[field.Id]) : GetFieldValueForListItem(listItem, field.InternalName);
                }
            }
            return record;
        }

        /// <summary>
        /// Adds the multi-line Shape column that place-name lookups write to, when the list lacks it.
        /// </summary>
        public static void CreateShapeColumnIfNotExists(SPList list)
        {
            if (!list.Fields.ContainsField(SPConstants.ShapeColumn))
                AddShapeField(list, SPFieldType.Note, SPConstants.ShapeColumn);
        }

        /// <summary>
        /// Adds the number columns the configuration maps the coordinates to (ShapeX and ShapeY when
        /// it maps none) and points the mapping at the columns' internal names.
        /// </summary>
        public static void CreateShapeColumnsForList(SPList list, ref LocationFieldConfiguration configuration)
        {
            string xColumn, yColumn;
            bool xIsText, yIsText;
            EnsureShapeColumns(list, configuration, true, out xColumn, out yColumn, out xIsText, out yIsText);
        }

        /// <summary>
        /// Finds the X and Y columns the configuration maps (ShapeX and ShapeY when it maps none),
        /// adding missing ones as number columns when it creates fields automatically. True when both
        /// exist; the out values give their internal names and whether they hold text.
        /// </summary>
        public static bool EnsureShapeColumnsForListExist(SPList list, LocationFieldConfiguration configuration, out string xColumn, out string yColumn, out bool shapeXIsText, out bool shapeYIsText)
        {
            return EnsureShapeColumns(list, configuration, configuration.CreateFieldsAutomatically, out xColumn, out yColumn, out shapeXIsText, out shapeYIsText);
        }

        private static bool EnsureShapeColumns(SPList list, LocationFieldConfiguration configuration, bool create, out string xColumn, out string yColumn, out bool shapeXIsText, out bool shapeYIsText)
        {
            if (configuration.CoordinateFieldsMapping == null)
                configuration.CoordinateFieldsMapping = new CoordinateFieldsMapping();
            CoordinateFieldsMapping mapping = configuration.CoordinateFieldsMapping;
            SPField xField = EnsureCoordinateField(list, mapping.XCoordinateFieldName, SPConstants.ShapeX, create);
            SPField yField = EnsureCoordinateField(list, mapping.YCoordinateFieldName, SPConstants.ShapeY, create);
            xColumn = xField != null ? xField.InternalName : null;
            yColumn = yField != null ? yField.InternalName : null;
            shapeXIsText = xField != null && xField.Type != SPFieldType.Number;
            shapeYIsText = yField != null && yField.Type != SPFieldType.Number;
            if (xField == null || yField == null)
                return false;
            mapping.XCoordinateFieldName = xColumn;
            mapping.YCoordinateFieldName = yColumn;
            return true;
        }

        private static SPField EnsureCoordinateField(SPList list, string mappedName, string defaultName, bool create)
        {
            string name = string.IsNullOrEmpty(mappedName) || mappedName == SPConstants.None ? defaultName : mappedName;
            if (!list.Fields.ContainsField(name))
            {
                if (!create)
                    return null;
                AddShapeField(list, SPFieldType.Number, name);
            }
            return list.Fields.GetField(name);
        }

        private static void AddShapeField(SPList list, SPFieldType type, string name)
        {
            SPField field = list.Fields.CreateNewField(type.ToString(), name);
            field.ShowInDisplayForm = false;
            field.ShowInViewForms = true;
            list.Fields.Add(field);
            list.Update();
        }

        /// <summary>
        /// Creates every folder of a web-relative path that does not exist yet; both slashes
        /// separate folders.
        /// </summary>
        public static void EnsureFoldersExist(SPWeb web, string folderPath)
        {
            SPFolder folder = web.RootFolder;
            string path = string.Empty;
            foreach (string name in folderPath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                path += "/" + name;
                SPFolder subFolder = web.GetFolder(path.Substring(1));
                folder = subFolder.Exists ? subFolder : folder.SubFolders.Add(name);
            }
        }
    }
}
