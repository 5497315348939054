/*
 * Gets an ArcGIS portal token for a site from a stored user name and password. Like the app
 * generator, it first requires the stored ArcGISConnection to equal the site's configured
 * connection, ignoring case. It then posts to generateToken with the credentials, a 20160-minute
 * expiration and the site URL as referer in the query string. Request failures are logged and
 * rethrown, and other failed checks return an empty string.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Web;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core.Security
{
    internal class UserTokenGenerator : TokenGeneratorBase
    {
        /// <summary>
        /// TokenProvider reads credentials with this list when the app fields are not usable.
        /// </summary>
        internal static string[] _fields = new string[] { "UserName", "Password", "ArcGISConnection", "AutoSignGuest" };

        public UserTokenGenerator() :
            base(_fields)
        {
        }

        public override bool GetSupportsGuest(SPSite site)
        {
            // Sites using user credentials never support guest sign-in.
            return false;
        }

        public override string GenerateToken(SPSite site, string[] fields)
        {
            string token = String.Empty;
            Dictionary<string, string> values = CredentialsManager.GetCredentials(site, fields);
            if (values != null)
            {
                // The indexer throws KeyNotFoundException if a field is absent.
                string username = values["UserName"];
                string password = values["Password"];
                string arcgisUrl = values["ArcGISConnection"];
                if (!String.IsNullOrEmpty(arcgisUrl))
                {
                   
                    string tokenCheckUrl = SharepointUtils.GetArcGISConnectionString(site);
                    if (!string.IsNullOrEmpty(tokenCheckUrl) && string.Equals(tokenCheckUrl, arcgisUrl, StringComparison.InvariantCultureIgnoreCase))
                    {
                        tokenCheckUrl = tokenCheckUrl.Replace("http://", "https://");

                        string tokenJSON;
                        string tokenServiceUrl;
                        try
                        {
                            // expiration=20160 minutes is 14 days. Each value is URL-encoded, so
                            // "a&b" becomes "a%26b".
                            tokenServiceUrl = string.Format("{0}/sharing/rest/generateToken?username={1}&password={2}&f=json&expiration=20160&client=referer&referer={3}", tokenCheckUrl, HttpUtility.UrlEncode(username), HttpUtility.UrlEncode(password), HttpUtility.UrlEncode(site.Url));
                            var webClient = new WebClient();
                            // UploadString with an empty body sends a POST and returns the reply
                            // as text.
                            tokenJSON = webClient.UploadString(new Uri(tokenServiceUrl), "");
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(new Exception(string.Format(ESRI.ArcGIS.Mapping.SharePoint.Core.Resources.Strings.UserTokenGenerationError, username, ex.Message)));
                            throw ex;
                        }
                        IDictionary<string, object> tokenData = new JavaScriptSerializer().DeserializeObject(tokenJSON) as IDictionary<string, object>;
                        // If no "token" key is present, the result stays empty.
                        foreach (var pair in tokenData)
                        {
                            if (pair.Key == "token")
                            {
                                // The cast throws if the JSON value is not a string.
                                token = (string)pair.Value;
                            }
                        }
                    }
                }

            }
            return token;
        }

    }
}
