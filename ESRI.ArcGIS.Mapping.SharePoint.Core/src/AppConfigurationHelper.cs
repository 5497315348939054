/*
 * Stores and reads the current site's ArcGIS sign-in settings, and checks the related Secure Store
 * setup. The writers (SetConfiguration and SetAutoSignGuest) build a dictionary of string fields
 * such as UserName, AppId, AppSecret or Password, ArcGISConnection and AutoSignGuest, and pass it
 * to CredentialsManager.SetCredentials for the site. GetConfiguration reads those fields back
 * through TokenProvider. CheckTargetApplication and CanManage open a new SPSite under elevated
 * privileges to query the Secure Store, and SetEncryptionKey swaps the site's passphrase. Most
 * methods read SPContext.Current, so they need a SharePoint request context.
 */
using ESRI.ArcGIS.Mapping.SharePoint.Core.Security;
using Microsoft.Office.SecureStoreService.Server;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Security.Principal;
using System.Web.Script.Serialization;
using ESRI.ArcGIS.Mapping.SharePoint.Core.Portal;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    public static class AppConfigurationHelper
    {
        /// <summary>
        /// One serializer is shared by every method, both to parse incoming JSON and to produce the
        /// JSON string that CheckTargetApplication returns.
        /// </summary>
        private static JavaScriptSerializer _serializer = new JavaScriptSerializer();

        /// <summary>
        /// Saves settings about the portal to the SharePoint Data.
        /// </summary>
        /// <param name="configuration"></param>
        public static void SetConfiguration(String configuration)
        {
            try
            {
                // A null or empty configuration string is ignored, so nothing is stored and no
                // error is raised.
                if (!string.IsNullOrEmpty(configuration))
                {
					// The input is first read as an app registration, and it counts as one only
					// when both client_id and owner are non-empty; otherwise the same JSON is
					// parsed again as a plain dictionary of user name and password.
					var appDetails = _serializer.Deserialize<AppDetails>(configuration);
					if (appDetails != null && !string.IsNullOrEmpty(appDetails.client_id) && !string.IsNullOrEmpty(appDetails.owner))
					{
						var appValues = new Dictionary<string, string>();
                        appValues.Add("UserName", appDetails.owner);
                        appValues.Add("AppId", appDetails.client_id);
                        appValues.Add("AppSecret", appDetails.noSecret ? "" : appDetails.client_secret);
                        // The current portal connection string is saved with the credentials so
                        // GetConfiguration can tell whether they were saved for the same portal.
                        appValues.Add("ArcGISConnection", SharepointUtils.GetArcGISConnectionString(SPContext.Current.Site));
						appValues.Add("AutoSignGuest", appDetails.autoSignGuest ? "true" : "false");
						CredentialsManager.SetCredentials(SPContext.Current.Site, appValues);
					}
					else
					{
						// In this user/password path a missing key or a non-string value is stored
						// as null, and AutoSignGuest is always reset to false.
						var values = _serializer.Deserialize<Dictionary<string, object>>(configuration);

						if (values != null)
						{
							var userValues = new Dictionary<string, string>();
							userValues.Add("UserName", values.ContainsKey("UserName") ? values["UserName"] as string : null);
							userValues.Add("Password", values.ContainsKey("Password") ? values["Password"] as string : null);
							userValues.Add("ArcGISConnection", SharepointUtils.GetArcGISConnectionString(SPContext.Current.Site));
							userValues.Add("AutoSignGuest", "false");
							CredentialsManager.SetCredentials(SPContext.Current.Site, userValues);
						}
					}
				}
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns a JSON object with "code" and "error"; a Group target application with at least
        /// one Key-type credential field gives {"code":"SUCCESS","error":""}, and each failure maps
        /// to its own code plus the exception message.
        /// </summary>
        public static String CheckTargetApplication(string targetApplicationId)
        {
            string code = "SUCCESS";
            string errorMessage = string.Empty;

            // Only the site ID is taken from the request context, and a new SPSite is opened
            // inside the elevated delegate so that it runs with elevated rights rather than the
            // caller's.
            Guid spSiteId = SPContext.Current.Site.ID;

            SPSecurity.RunWithElevatedPrivileges(delegate () {
                using (SPSite site = new SPSite(spSiteId))
                {
                    SecureStoreProvider provider = new SecureStoreProvider();
                    provider.Context = SPServiceContext.GetContext(site);

                    bool isCorrectTargetApp = false;
                    try
                    {
                        //We need at least a Group target application with one Key field
                        var targetApp = provider.GetTargetApplication(targetApplicationId);
                        if (targetApp.Type != Microsoft.BusinessData.Infrastructure.SecureStore.TargetApplicationType.Group)
                        {
                            code = "TARGET_APPLICATION_NOT_VALID";
                            throw new ArgumentException("The specified target application must be a group target application.");
                        }
                        // Reading the stored credentials throws when none have been set for the
                        // target application, and the handler below maps that to
                        // CREDENTIALS_NOT_SET.
                        using (var credentials = provider.GetCredentials(targetApplicationId))
                        {
                            foreach (var credential in credentials)
                            {
                                var scredential = (SecureStoreCredential)credential;
                                if (scredential.CredentialType == Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreCredentialType.Key)
                                {
                                    isCorrectTargetApp = true;
                                }
                            }
                        }
                        // Stays false when every credential has a type other than Key, or when the
                        // collection is empty.
                        if (!isCorrectTargetApp)
                        {
                            code = "TARGET_APPLICATION_NOT_VALID";
                            throw new ArgumentException("The specified target application doesn't contain a field of the type Key.");
                        }
                    }
                    catch (SecureStoreServiceTargetApplicationNotFoundException e)
                    {
                        code = "TARGET_APPLICATION_NOT_FOUND";
                        errorMessage = e.Message;
                    }

                    catch (Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreTargetApplicationNotFoundException e)
                    {
                        code = "TARGET_APPLICATION_NOT_FOUND";
                        errorMessage = e.Message;
                    }
                    catch (Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreCredentialsNotFoundException e)
                    {
                        code = "CREDENTIALS_NOT_SET";
                        errorMessage = e.Message;
                    }
                    catch (Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreException e)
                    {
                        code = "CANNOT_MANAGE";
                        errorMessage = e.Message;
                    }
                    catch (ArgumentException e)
                    {
                        // The code was already set to TARGET_APPLICATION_NOT_VALID before each
                        // ArgumentException thrown above, so only the message is copied here.
                        errorMessage = e.Message;
                    }
                    catch (Exception e)
                    {
                        code = "OTHER";
                        errorMessage = e.Message;
                    }
                }
            });

            Dictionary<string, string> result = new Dictionary<string, string>();
            result.Add("code", code);
            result.Add("error", errorMessage);
            return _serializer.Serialize(result);
        }

        /// <summary>
        /// The test of management rights is whether listing all Secure Store target applications
        /// succeeds under elevation; any exception gives false.
        /// </summary>
        public static bool CanManage()
        {
            bool canManage = false;

            Guid spSiteId = SPContext.Current.Site.ID;
            SPSecurity.RunWithElevatedPrivileges(delegate () {
                using (SPSite site = new SPSite(spSiteId))
                {
                    try
                    {
                        SecureStoreProvider provider = new SecureStoreProvider();
                        provider.Context = SPServiceContext.GetContext(site);
                        // The returned list is discarded; only whether the call throws matters.
                        provider.GetTargetApplications();
                        canManage = true;
                    }
                    catch (Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreException)
                    {
                        //We don't have enough rights to grab the secure store target applications list
                        canManage = false;
                    }
                    catch (Exception)
                    {
                        canManage = false;
                    }
                }
            });

            return canManage;
        }

        /// <summary>
        /// Reads the stored fields back and writes them again together with the new AutoSignGuest
        /// flag.
        /// </summary>
        public static void SetAutoSignGuest(Boolean autoSignGuest)
        {
            try
            {
                var credentials = TokenProvider.GetCredentials(SPContext.Current.Site);
                var appSecret = TokenProvider.GetCredentialValue(credentials, "AppSecret");
                var userName = TokenProvider.GetCredentialValue(credentials, "UserName");
				// The mode is chosen by whether a secret is stored: a non-empty AppSecret copies
				// AppId and AppSecret, and otherwise only the Password is carried over.
				var isOAuth = !string.IsNullOrEmpty(appSecret);

				var fields = new Dictionary<string, string>();
                if (isOAuth)
                {
                    var appId = TokenProvider.GetCredentialValue(credentials, "AppId");
                    fields.Add("AppId", appId);
                    fields.Add("AppSecret", appSecret);
                }
                else
                {
                    var password = TokenProvider.GetCredentialValue(credentials, "Password");
                    fields.Add("Password", password);
				}
				fields.Add("UserName", userName);
                // The connection string is taken from the site now, not copied from the stored
                // value, so saving here records the current portal.
                fields.Add("ArcGISConnection", SharepointUtils.GetArcGISConnectionString(SPContext.Current.Site));
                fields.Add("AutoSignGuest", autoSignGuest ? "true" : "false");
                CredentialsManager.SetCredentials(SPContext.Current.Site, fields);
            }
            catch (Exception e)
            {
                throw e;
            }

        }

		/// <summary>
		/// Removes every stored credential field for the current site through CredentialsManager.
		/// </summary>
		public static void DeleteConfiguration()
		{
			try
			{
				CredentialsManager.DeleteCredentials(SPContext.Current.Site);
			}
			catch (Exception e)
			{
				throw e;
			}
		}

		public static String GetAllowSigninOverHttp()
		{
			var list = SPContext.Current.Site.RootWeb.Lists[ListConstants.ConfigurationSettingList];
			// First throws if no item in the configuration list has the title
			// AllowSignInOverHttpProxy; an item whose value is null yields the string "False".
			var item = list.Items.Cast<SPListItem>().First(item1 => Equals(item1[ListConstants.Title], "AllowSignInOverHttpProxy"));
			return (String)item[ListConstants.ConfigurationSettingList_Value] ?? "False";
		}

		/// <summary>
		/// The argument is URL-encoded JSON. If oldPassPhrase is present it must validate against
		/// the site before a key is set, and a wrong one throws with a resource message. If only
		/// passPhrase is present it is set without any check, and with neither key nothing changes.
		/// </summary>
		public static void SetEncryptionKey(string encyptionKey)
		{
			//get encryption key dictionary
			var jsonObject = _serializer.DeserializeObject(System.Web.HttpUtility.UrlDecode(encyptionKey));
			if (jsonObject != null)
			{
				var dictionaryRecord = jsonObject as IDictionary<string, object>;
				var encryptionManager = new CustomKeyEncryptionManager();
				if (dictionaryRecord.ContainsKey("oldPassPhrase"))
				{
					// this means used provide a value for oldpassphrase text-box,
					// which means he might want to re-encrypt the passphrase with new one,
					//first we will check if this is the encryption key

					string oldPassPhrase = dictionaryRecord["oldPassPhrase"] as string;
					if (encryptionManager.ValidatePassPhrase(oldPassPhrase, SPContext.Current.Site))
					{
						// When passPhrase is absent the old passphrase is set again, which still
						// re-encrypts the stored configuration with an unchanged key.
						SetKey(encryptionManager, dictionaryRecord.ContainsKey("passPhrase") ? dictionaryRecord["passPhrase"] as string : oldPassPhrase);
					}
					else
					{
						// we cannot recover from this, just inform the user that old key is wrong
						throw new Exception(Resources.Strings.PassPhraseNotMatchMessage);
					}
				}
				else if (dictionaryRecord.ContainsKey("passPhrase"))
				{
					// this means user wants to set a new key and he doesnot have the old passphrase
					string encryptionKeyString = dictionaryRecord["passPhrase"] as string;
					SetKey(encryptionManager, encryptionKeyString);
				}
			}
		}

		/// <summary>
		/// The previous key must be read before the new one is set, because ReEncrypt needs it to
		/// decrypt the stored configuration value.
		/// </summary>
		private static void SetKey(CustomKeyEncryptionManager encryptionManager, string passPhrase)
		{
			var configListItem = SPContext.Current.Site.RootWeb.Lists[ListConstants.ConfigurationSettingList];
			// If the configuration list or its root folder is missing, nothing is changed, not
			// even the key.
			if (null != configListItem && null != configListItem.RootFolder)
			{
				SPSite currentSite = SPContext.Current.Site;

				string previousKey = encryptionManager.GetKey(currentSite);
				encryptionManager.SetKey(currentSite, passPhrase);

				/* 
                    Set the old key to the connection string property bag value, encrypted(again) with the new key.
                    In this scenario where we  re-encryption for the connection string property bag value, 
                    Because the whats get stored in the encryption key property bag,
                    is the passphrase and not the actual key as its encrypted(look at SetDataEncryptionKey method in encryption manager)
                */
				if(configListItem.RootFolder.Properties.ContainsKey("esri_m4spconfig"))
				{
					// The esri_m4spconfig property bag value is re-encrypted from the previous key
					// to the new one, and Update persists it; if that property is absent, only the
					// key changes.
					configListItem.RootFolder.Properties["esri_m4spconfig"]
						 = encryptionManager.ReEncrypt(currentSite
						 , (string)configListItem.RootFolder.Properties["esri_m4spconfig"]
						 , previousKey);
					configListItem.RootFolder.Update();
				}
			}
        }

        /// <summary>
        /// Reads settings about the portal from the SharePoint Data.
        /// </summary>
        /// <returns></returns>
        public static Configuration GetConfiguration()
        {
            // Fields that are not filled in below keep their defaults, null for strings and false
            // for autoSignGuest.
            var configuration = new Configuration();

            var credentials = TokenProvider.GetCredentials(SPContext.Current.Site);

            // A failure while reading the user name is reported through errorMessage instead of
            // being thrown, while the later reads have no guard.
            try
            {
                configuration.userName = TokenProvider.GetCredentialValue(credentials, "UserName");             
            }
            catch (Exception e)
            {
                configuration.errorMessage = e.Message;
            }

            // App settings are read only when the stored and current connection strings match,
            // ignoring case; after the portal changes, appId stays null.
            var spArcGISConnection = TokenProvider.GetCredentialValue(credentials, "ArcGISConnection");
            var arcGISConnection = SharepointUtils.GetArcGISConnectionString(SPContext.Current.Site);
            configuration.portalUrl = arcGISConnection;
            // app settings are only read while the portal url is unchanged
            if (String.Equals(spArcGISConnection, arcGISConnection, StringComparison.InvariantCultureIgnoreCase))
            {
				configuration.appId = TokenProvider.GetCredentialValue(credentials, "AppId");

				if (!string.IsNullOrEmpty(configuration.appId))
				{
					var appSecret = TokenProvider.GetCredentialValue(credentials, "AppSecret");
					if (string.IsNullOrEmpty(appSecret))
					{
						configuration.userName = string.Empty;
					}
				}
            }

            var autoSignGuestString = TokenProvider.GetCredentialValue(credentials, "AutoSignGuest");
            Boolean autoSignGuest;
            // TryParse ignores case, so "true" and "True" both enable the flag, while a missing or
            // unparsable value leaves it false.
            if (Boolean.TryParse(autoSignGuestString, out autoSignGuest))
            {
                if (autoSignGuest == true)
                {
                    configuration.autoSignGuest = true;
                }
            }

            return configuration;
        }
		
		/// <summary>
		/// A plain holder that GetConfiguration fills in and returns.
		/// </summary>
		public class Configuration
		{
			public string errorMessage
			{
				get; set;
			}

			public string userName
			{
				get; set;
			}

			public string appId
			{
				get; set;
			}

			public bool autoSignGuest
			{
				get; set;
			}

			public string portalUrl
			{
				get; set;
			}

			public Configuration() { }
		}
	}
}
