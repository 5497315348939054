using Microsoft.SharePoint;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core.Security
{
    /// <summary>
    /// Uses a passphrase that the site administrator sets as the key. The passphrase is kept in a
    /// root folder property of the site's internal storage list, itself encrypted.
    /// </summary>
    public class CustomKeyEncryptionManager : EncryptionManager
    {
        private const string KeyPropertyName = "esri_m4spkey";

        protected static CustomKeyEncryptionManager _instance;

        /// <summary>
        /// Created on first access and reused on every later call.
        /// </summary>
        public static EncryptionManager Default
        {
            get
            {
                if (_instance == null)
                    _instance = new CustomKeyEncryptionManager();

                return _instance;
            }
        }

        /// <summary>
        /// Stores the passphrase, creating the internal storage list when the site lacks it. Runs
        /// elevated, like GetKey.
        /// </summary>
        public override void SetKey(SPSite site1, string passPhrase)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(site1.ID))
                {
                    SPList list = SecurityListHelper.addSecurityList(site.RootWeb);
                    list.RootFolder.Properties[KeyPropertyName] = StringCipher.Encrypt(passPhrase, SPConstants.Cipher);
                    list.RootFolder.Update();
                }
            });
        }

        /// <summary>
        /// The stored passphrase; an empty string when none is set.
        /// </summary>
        public override string GetKey(SPSite site1)
        {
            string key = string.Empty;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(site1.ID))
                {
                    SPList list = site.RootWeb.Lists.TryGetList(ListConstants.SecurityList);
                    string storedKey = list != null ? list.RootFolder.Properties[KeyPropertyName] as string : null;
                    if (!string.IsNullOrEmpty(storedKey))
                        key = StringCipher.Decrypt(storedKey, SPConstants.Cipher);
                }
            });
            return key;
        }

        /// <summary>
        /// True when the passphrase is the one that is set.
        /// </summary>
        public bool ValidatePassPhrase(string passPhrase, SPSite site)
        {
            return string.Equals(GetKey(site), passPhrase, System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Decrypts a value with the previous key and encrypts it with the key now set. A value
        /// stored while no key was set is returned as it is.
        /// </summary>
        public string ReEncrypt(SPSite site, string encryptedValue, string previousKey)
        {
            if (string.IsNullOrEmpty(encryptedValue) || string.IsNullOrEmpty(previousKey))
                return encryptedValue;

            return EncryptData(site, StringCipher.Decrypt(encryptedValue, previousKey));
        }
    }
}
