using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Microsoft.SharePoint.Administration;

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
        
    }
}
