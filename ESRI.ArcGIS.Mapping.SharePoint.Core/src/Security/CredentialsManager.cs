namespace ESRI.ArcGIS.Mapping.SharePoint.Core.Security
{
    using Microsoft.SharePoint;
    using System.Collections.Generic;

    /// <summary>
    /// Store provider for Secret Store/List Property
    /// (Encrypts secrets before setting them and decripts them upon retrieval)
    /// </summary>
    public static class CredentialsManager
    {
        #region members

        /// <summary>
        /// One provider for each encryption mode, created on first use and shared by all sites.
        /// </summary>
        private static IStoreProvider _storeProviderSSS;
        private static IStoreProvider _storeProviderNonSSS;

        #endregion

        #region public methods

        /// <summary>
        /// Get credentials info from Secret Store/List Property
        /// </summary>
        /// <param name="site"></param>
        /// <param name="fields"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetCredentials(SPSite site, string[] fields)
        {            
            return GetStoreProvider(site).GetCredentials(site, fields);
        }

        /// <summary>
        /// Set credentials info in Secret Store/List Property
        /// </summary>
        /// <param name="site"></param>
        /// <param name="credentials"></param>
        public static void SetCredentials(SPSite site, Dictionary<string, string> credentials)
        {            
            GetStoreProvider(site).SetCredentials(site, credentials);
        }

        /// <summary>
        /// Delete credentials info in Secret Store/List Property
        /// </summary>
        /// <param name="site"></param>
        public static void DeleteCredentials(SPSite site)
        {            
             GetStoreProvider(site).DeleteCredentials(site);
        }

        #endregion

        #region private methods


        /// <summary>
        /// The mode is read from the site's configuration list on every call, so changing it takes
        /// effect on the next call without any reset.
        /// </summary>
        private static IStoreProvider GetStoreProvider(SPSite site)
        {
            if(SharepointUtils.IsUseSSS(site.RootWeb.Lists[ListConstants.ConfigurationSettingList]))
            {
                if(_storeProviderSSS == null)
                {
                    // Both modes use the same list property and differ only in the encryption
                    // manager.
                    _storeProviderSSS = new ConfigSettingsListPropertyStorage(SSSKeyEncryptionManager.Default);
                }
                return _storeProviderSSS;
            }
            if(_storeProviderNonSSS == null)
            {
                _storeProviderNonSSS = new ConfigSettingsListPropertyStorage(CustomKeyEncryptionManager.Default);
            }
            return _storeProviderNonSSS;

        }

        #endregion
    }
}
