/*
 * Obtains an ArcGIS OAuth access token for a SharePoint site from an app ID and secret read
 * through CredentialsManager. TokenGeneratorBase.GetToken calls GenerateToken whenever it has no
 * cached token. GenerateToken checks that the stored ArcGISConnection equals the site's configured
 * ArcGIS connection, then posts a client_credentials request to the portal's OAuth endpoint.
 * Errors from the request are logged and rethrown, and any other failed check yields an empty
 * string.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using Microsoft.SharePoint;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Web;
using ESRI.ArcGIS.Client.Utils;
using System.Collections;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core.Security
{
    internal class AppTokenGenerator : TokenGeneratorBase
    {
        /// <summary>
        /// TokenProvider also reads credentials with this list to decide whether a site uses this
        /// generator.
        /// </summary>
        internal static string[] _fields = new string[] { "UserName", "AppId", "AppSecret", "ArcGISConnection", "AutoSignGuest" };

        public AppTokenGenerator() :
            base(_fields)
        {
        }

        public override bool GetSupportsGuest(SPSite site)
        {
            // Guest support depends only on a non-empty AppSecret; GetCredentialValue returns null
            // when the field is not stored.
            return !String.IsNullOrEmpty(GetCredentialValue(site, "AppSecret"));
        }

        public override string GenerateToken(SPSite site, string[] fields)
        {
            return GetOAuthAppToken(site, fields);
        }

        private string GetOAuthAppToken(SPSite site, string[] fields)
        {
            // An empty result counts as "no token" in GetToken, so the next call tries again.
            string token = String.Empty;
            Dictionary<string, string> values = CredentialsManager.GetCredentials(site, fields);
            if (values != null)
            {
                // The indexer throws KeyNotFoundException if a field is absent from the returned
                // dictionary.
                string username = values["AppId"];
                string password = values["AppSecret"];
                string arcgisUrl = values["ArcGISConnection"];
                if (!String.IsNullOrEmpty(arcgisUrl))
                {
                    string tokenCheckUrl = SharepointUtils.GetArcGISConnectionString(site);
                    if (!string.IsNullOrEmpty(tokenCheckUrl) && string.Equals(tokenCheckUrl, arcgisUrl, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (!string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(username))
                        {
                            tokenCheckUrl = tokenCheckUrl.Replace("http://", "https://"); // force security

                            try
                            {
                                string tokenServiceUrl = String.Format("{0}/sharing/oauth2/token", tokenCheckUrl);
                                using (var webClient = new WebClient())
                                {

                                    var credentials = new NameValueCollection()
                                    {
                                        {"client_id", username},
                                        {"client_secret", password},
                                        {"grant_type", "client_credentials"}
                                    };

                                    webClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                                    // UploadValues form-encodes the collection into the request
                                    // body and throws a WebException on an error status; the catch
                                    // below handles it.
                                    var response = webClient.UploadValues(tokenServiceUrl, "POST", credentials);
                                    string responseString = Encoding.UTF8.GetString(response as byte[]);
                                    IDictionary<string, object> tokenData = new JavaScriptSerializer().DeserializeObject(responseString) as IDictionary<string, object>;

                                    // A JSON reply without access_token leaves the token empty.
                                    if (tokenData.ContainsKey("access_token"))
                                    {
                                        token = tokenData["access_token"] as string;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // The log message includes the app ID as the user name. Rethrowing
                                // lets TokenProvider.GetToken callers see the failure.
                                Logger.LogError(new Exception(string.Format(ESRI.ArcGIS.Mapping.SharePoint.Core.Resources.Strings.AppTokenGenerationError, username, ex.Message)));
                                throw ex;
                            }
                        }
                    }
                }


            }
            return token;
        }
    }
}
