using System;
using System.Linq;
using Microsoft.Office.SecureStoreService.Server;
using Microsoft.BusinessData.Infrastructure.SecureStore;

using System.Runtime.InteropServices;
using System.Security;
using Microsoft.SharePoint;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core.Security
{
    /// <summary>
    /// Class that will handle encrypting and decrypting data with the application key
    /// </summary>
    public abstract class EncryptionManager
    {
        /// <summary>
        /// Set the value of the secure store application key
        /// </summary>
        /// <param name="site">The SPSite where the key's list is located</param>
        /// <param name="passPhrase">The key passphrase</param>
        public abstract void SetKey(SPSite site, string passPhrase);


        /// <summary>
        /// Gets the secure store application key
        /// </summary>
        /// <param name="site">The SPSite where the key's list is located</param>
        /// <returns>The application key passphrase</returns>
        public abstract string GetKey(SPSite site);


        /// <summary>
        /// Encrypt a string value with the key value
        /// </summary>
        /// <param name="site">The SPSite where the key's list is located</param>
        /// <param name="value">The plain text value</param>
        /// <returns>A string that contains the encrypted data</returns>
        public string EncryptData(SPSite site, string value)
        {
            // Returns null both when no key is configured and when encryption throws, so callers
            // cannot tell the two cases apart.
            var key = GetKey(site);
            if (string.IsNullOrEmpty(key))
                return null; // cannot encrypt

            try
            {
                return StringCipher.Encrypt(value, key);
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Decrypt a string value with the key value
        /// </summary>
        /// <param name="site">The SPSite where the key's list is located</param>
        /// <param name="value">The encrypted value</param>
        /// <returns>A plain text value</returns>
        public string DecryptData(SPSite site, string value)
        {
            // A null result covers a missing key and any decryption failure, including a value
            // that was stored unencrypted.
            var key = GetKey(site);
            if (string.IsNullOrEmpty(key))
                return null; // cannot decrypt

            try
            {
                // if this fails, the value is probably not encrypted
                return StringCipher.Decrypt(value, key);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The key is read from the store on every call; nothing is cached.
        /// </summary>
        public bool IsKeySet(SPSite site)
        {
            return !string.IsNullOrEmpty(GetKey(site));
        }
    }



    


    /// <summary>
    /// Reads the key from the Secure Store target application named in the site's configuration
    /// list. SetKey does nothing, so the key must already be provisioned in the store.
    /// </summary>
    public class SSSKeyEncryptionManager : EncryptionManager
    {
        protected static SSSKeyEncryptionManager _instance;

        /// <summary>
        /// Created on first access and reused on every later call.
        /// </summary>
        public static EncryptionManager Default
        {
            get
            {
                if (_instance == null)
                    _instance = new SSSKeyEncryptionManager();

                return _instance;
            }
        }


        /// <summary>
        /// Sets the key (NOT ON SERVER)
        /// </summary>
        /// <param name="site"></param>
        /// <param name="passPhrase"></param>
        public override void SetKey(SPSite site, string passPhrase)
        { 
            // do nothing on server, should be setup already
        }


        /// <summary>
        /// Runs elevated and reopens the site by ID, so the list and the Secure Store are read
        /// under the application pool account rather than the caller's identity. First throws if no
        /// item is titled TargetApplicationID. Returns an empty string when no Key credential
        /// exists; if there are several, the last one wins.
        /// </summary>
        public override string GetKey(SPSite site1)
        {
            string key = string.Empty;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(site1.ID))
                {
                    // Open a Web site.               
                    using (SPWeb web = site.OpenWeb(site.RootWeb.ID))
                    {
                        SPList list = web.Lists[ListConstants.ConfigurationSettingList];
                        // Get a ListItem Using LINQ                        
                        SPListItem item = list.Items.Cast<SPListItem>().First(item1 => object.Equals(item1[ListConstants.Title], "TargetApplicationID"));
                        string storeName = (item[ListConstants.ConfigurationSettingList_Value] ?? "") as string;
                        SecureStoreProvider secureStoreProvider = new SecureStoreProvider();
                        secureStoreProvider.Context = SPServiceContext.GetContext(site);
                        using (SecureStoreCredentialCollection credentialCollection = secureStoreProvider.GetCredentials(storeName))
                        {
                            foreach (ISecureStoreCredential cred in credentialCollection)
                            {
                                var credential = (SecureStoreCredential)cred;
                                if (credential.CredentialType == SecureStoreCredentialType.Key)
                                    key = GetStringFromSecureString(credential.Credential);
                            }
                        }
                    }
                }
            });
            return key;
        }


        /// <summary>
        /// Returns null for null input. The unmanaged BSTR copy is freed in finally, so it is
        /// released even if the conversion throws.
        /// </summary>
        string GetStringFromSecureString(SecureString secureString)
        {
            if (secureString == null)
                return null;

            IntPtr bstr = IntPtr.Zero;
            try
            {
                bstr = Marshal.SecureStringToBSTR(secureString);
                return Marshal.PtrToStringBSTR(bstr);
            }
            finally
            {
                if (bstr != IntPtr.Zero)
                {
                    Marshal.FreeBSTR(bstr);
                }
            }
        }
    }

}
