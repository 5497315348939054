/*
 * Keeps site credentials as one encrypted JSON object in a property of the root folder of the
 * configuration settings list on the site's root web. The EncryptionManager passed in does the
 * encryption and decryption, so the same storage code serves both managers CredentialsManager
 * chooses between. GetCredentials decrypts, parses and copies the requested fields, and rejects
 * the stored data when its ArcGIS connection differs from the site's current one. SetCredentials
 * replaces the whole object and then drops the site's cached token generator; DeleteCredentials
 * removes the property.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core.Security
{
    /// <summary>
    /// Store provider for Secret Store/List Property
    /// (Encrypts secrets before setting them and decripts them upon retrieval)
    /// </summary>
    internal class ConfigSettingsListPropertyStorage : IStoreProvider
    {
        /// <summary>
        /// Supplied by the caller; it decides which key GetCredentials and SetCredentials use.
        /// </summary>
        private EncryptionManager encryptionManager;
        private readonly string listPropertyName = SPConstants.ConfigSettingsListPropertyAppName;
        private static readonly System.Text.RegularExpressions.Regex protocolRegex = new System.Text.RegularExpressions.Regex(@"^(https?://)?", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// Strips any run of trailing slashes, so a value ending in // compares equal to the same
        /// value without them.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex trailingSlashRegex = new System.Text.RegularExpressions.Regex(@"(/)+$");

        /// <summary>
        /// Store provider for Secret Store/List Property
        /// (Encrypts secrets before setting them and decripts them upon retrieval)
        /// </summary>
        /// <param name="encryptionManager">Encryption Manager used for encrypting secrets before setting them and decripts them upon retrieval</param>
        public ConfigSettingsListPropertyStorage(EncryptionManager encryptionManager)
        {
            this.encryptionManager = encryptionManager;
        }

        /// <summary>
        /// Get credentials info from Secret Store/List Property
        /// </summary>
        /// <param name="site"></param>
        /// <param name="fields"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetCredentials(SPSite site, string[] fields)
        {
            // Returned empty, not null, when the site, the list, the field names, the stored
            // property or the decrypted text is missing.
            var credentials = new Dictionary<string, string>();

            if (site != null && site.RootWeb.ListExists(ListConstants.ConfigurationSettingList) && fields != null)
            {
                var configurationSettingsList = site.RootWeb.Lists[ListConstants.ConfigurationSettingList];
                if (configurationSettingsList != null &&
                    configurationSettingsList.RootFolder != null &&
                   !string.IsNullOrEmpty(listPropertyName) &&
                   configurationSettingsList.RootFolder.Properties.ContainsKey(listPropertyName))
                {
                    var serializedCredentialsInfo = configurationSettingsList.RootFolder.Properties[listPropertyName] as string;
                    if (!string.IsNullOrEmpty(serializedCredentialsInfo))
                    {
                        var serializedCredentialsInfoDecrypted = encryptionManager.DecryptData(site, serializedCredentialsInfo);
                        if (!string.IsNullOrEmpty(serializedCredentialsInfoDecrypted))
                        {
                            var jss = new System.Web.Script.Serialization.JavaScriptSerializer();
                            Dictionary<string, object> settings;

                            // Text that is not valid JSON ends the lookup with null instead of an
                            // exception.
                            try
                            {
                                // A JSON array or scalar fails this cast and leaves settings null,
                                // which returns the empty dictionary.
                                settings = jss.DeserializeObject(serializedCredentialsInfoDecrypted) as Dictionary<string, object>;
                            }
                            catch
                            {
                                return null;
                            }

                            if (settings != null)
                            {
                                // Copies, as strings, only the requested fields present in the
                                // stored object. A name repeated in fields makes Add throw
                                // ArgumentException.
                                foreach (var field in fields)
                                {
                                    if (settings.ContainsKey(field))
                                    {
                                        credentials.Add(field, settings[field].ToString());
                                    }
                                }
                                // The check runs only when the stored object has an
                                // ArcGISConnection entry. Because it runs after the copy, a
                                // mismatch discards the copied fields.
                                if(settings.ContainsKey(SPConstants.SecureStoreServiceArcGisConnection))
                                {
                                    var connectionString = settings[SPConstants.SecureStoreServiceArcGisConnection].ToString();
                                    var siteConnectionString = SharepointUtils.GetArcGISConnectionString(site);
                                    if(!String.Equals(trailingSlashRegex.Replace(protocolRegex.Replace(connectionString,""), ""), trailingSlashRegex.Replace(protocolRegex.Replace(siteConnectionString,""),""),StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        // Credentials saved for a different connection are
                                        // reported as null, not as missing fields.
                                        return null;
                                    }
                                }

                            }
                        }
                    }
                }
            }
            return credentials;
        }

        /// <summary>
        /// Set credentials info in Secret Store/List Property
        /// </summary>
        /// <param name="site"></param>
        /// <param name="credentials"></param>
        public void SetCredentials(SPSite site, Dictionary<string, string> credentials)
        {
            if (site.RootWeb.ListExists(ListConstants.ConfigurationSettingList))
            {
                var configurationSettingsList = site.RootWeb.Lists[ListConstants.ConfigurationSettingList];

                var jss = new System.Web.Script.Serialization.JavaScriptSerializer();
                // The whole dictionary is serialized, so any previously stored field missing from
                // credentials is lost when this is written.
                var serializedCredentialsInfo = jss.Serialize(credentials);

                if (configurationSettingsList != null &&
                    configurationSettingsList.RootFolder != null &&
                   !string.IsNullOrEmpty(listPropertyName))
                {
                    // The property holds only the encrypted JSON; Update persists the folder's
                    // property bag.
                    configurationSettingsList.RootFolder.Properties[listPropertyName] = encryptionManager.EncryptData(site, serializedCredentialsInfo);
                    configurationSettingsList.RootFolder.Update();
                }

                // Drops the site's cached token generator so the next token is made from the new
                // credentials. This runs whenever the list exists, even if the folder was not
                // written.
                TokenProvider.RemoveTokenGenerator(site);
            }

        }

        /// <summary>
        /// Delete credentials info in Secret Store/List Property
        /// </summary>
        /// <param name="site"></param>
        public void DeleteCredentials(SPSite site)
        {
            if (site.RootWeb.ListExists(ListConstants.ConfigurationSettingList))
            {
                var configurationSettingsList = site.RootWeb.Lists[ListConstants.ConfigurationSettingList];

                if (configurationSettingsList != null &&
                    configurationSettingsList.RootFolder != null && 
                    !string.IsNullOrEmpty(listPropertyName) &&
                     configurationSettingsList.RootFolder.Properties.ContainsKey(listPropertyName))
                {
                    // Removes the whole credential object; the Update call is what makes the
                    // removal persist.
                    configurationSettingsList.RootFolder.Properties.Remove(listPropertyName);
                    configurationSettingsList.RootFolder.Update();
                }
            }
        }
    }
}
