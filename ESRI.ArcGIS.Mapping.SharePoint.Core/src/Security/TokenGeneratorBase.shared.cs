/*
 * Base class for per-site token generators. It caches one portal token per instance and a map of
 * server tokens keyed by server URL. GetToken calls the subclass GenerateToken only when the
 * cached token is null or empty. GetServerToken, under a lock, trades the portal token for a
 * server-specific token at the portal's generateToken endpoint and caches it. A daily timer
 * started in the constructor prunes old server tokens.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using ESRI.ArcGIS.Mapping.SharePoint.Core.Portal;

using System.Net;
using System.Runtime.Serialization.Json;
using System.Timers;
using ESRI.ArcGIS.Client.Utils;


namespace ESRI.ArcGIS.Mapping.SharePoint.Core.Security
{
    internal abstract class TokenGeneratorBase : ITokenGenerator
    {
        public TokenGeneratorBase(string[] fields)
        {
            _fields = fields;

            // create a timer to clear any idle tokens
            Timer tokenTimer = new Timer(1000 * 60 * 60 * 24); // run daily
            // System.Timers raises Elapsed on a thread-pool thread, which is why the sweep takes
            // the same lock as GetServerToken. The interval is 1000 * 60 * 60 * 24 = 86,400,000
            // ms, or one day.
            tokenTimer.Elapsed += new ElapsedEventHandler((object source, ElapsedEventArgs e) =>

                {
                    // get the current unix timestamp
                    double now = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                    lock (_lock)
                    {
                        // Enumerating a ToList copy lets Remove run without invalidating the loop.
                        // The threshold is 1,209,600 seconds. Because expires holds the fetch
                        // time, entries fetched more than 14 days ago are dropped, and the next
                        // GetServerToken for that URL fetches again.
                        foreach (var token in _serverToken.ToList())
                        {
                            // anything older than 2 weeks
                            if (now - token.Value.expires > (2 * 7 * 24 * 60 * 60))
                                _serverToken.Remove(token.Key);
                        }
                    }
                });
            // The first sweep runs one day after construction.
            tokenTimer.Enabled = true;
        }

        #region ITokenGenerator Members

        /// <summary>
        /// TokenProvider keeps one generator per site ID, so this is effectively one portal token
        /// per site. It is read and written without the lock.
        /// </summary>
        protected string _token;

        private string[] _fields;

        /// <summary>
        /// Passing reset discards the cached token and forces a new request.
        /// </summary>
        public string GetToken(SPSite site, bool reset = false)
        {
            if (reset)
                _token = null;
            if (_token == null || string.IsNullOrEmpty(_token))
                _token = GenerateToken(site, this.Fields);
            return _token;
        }

        /// <summary>
        /// Credentials are read again on every call. The result is null when nothing is stored or
        /// the name is not among the stored fields.
        /// </summary>
        public string GetCredentialValue(SPSite site, string credentialName)
        {
            var values = CredentialsManager.GetCredentials(site, this.Fields);
            if (values != null && values.ContainsKey(credentialName))
                return values[credentialName];
            else
                return null;
        }

        public Dictionary<string,string> GetCredentials(SPSite site)
        {
            return CredentialsManager.GetCredentials(site, this.Fields); ;
        }

        public string[] Fields
        {
            get
            {
                return _fields;
            }
        }

        public abstract string GenerateToken(SPSite site, string[] fields);

        public abstract bool GetSupportsGuest(SPSite site);

        #endregion

        #region server token 

        object _lock = new object();

        Dictionary<string, TokenInfo> _serverToken = new Dictionary<string, TokenInfo>();

        /// <summary>
        /// The lock is held across the network fetch, so concurrent calls for any server URL wait
        /// on it. If the fetch throws, the error is logged, null is returned and any existing entry
        /// stays. If the fetch returns null, the result is null even when an older entry exists.
        /// </summary>
        public string GetServerToken(SPSite site, string serverUrl, bool reset = false)
        {
            string token = null;

            lock (_lock)
            {              
                if (reset || !_serverToken.ContainsKey(serverUrl))
                {
                    try
                    {
                        var newToken = FetchServerToken(serverUrl, site);
                        if (newToken != null)
                        {
                            if (_serverToken.ContainsKey(serverUrl))
                                _serverToken[serverUrl] = newToken;
                            else
                                _serverToken.Add(serverUrl, newToken);                           
                            token = newToken.token;                            
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(new Exception(string.Format(ESRI.ArcGIS.Mapping.SharePoint.Core.Resources.Strings.ServerTokenGenerationError, serverUrl, ex.Message)));
                        return null;
                    }
                }
                else if (_serverToken.ContainsKey(serverUrl) && _serverToken[serverUrl] != null)
                {
                    token = _serverToken[serverUrl].token;
                }
            }
            return token;
        }


        /// <summary>
        /// Depends on GetToken for the portal token, which may itself trigger GenerateToken.
        /// </summary>
        TokenInfo FetchServerToken(string serverUrl, SPSite site)
        {
            TokenInfo ti = null;
            string arcgisUrl = SharepointUtils.GetArcGISConnectionString(site);
            if (!string.IsNullOrEmpty(arcgisUrl))
            {
                arcgisUrl = arcgisUrl.Replace("http://", "https://"); // force security
                var tokenServiceUrl = String.Format("{0}/sharing/rest/generateToken", arcgisUrl);

                using (var webClient = new WebClient())
                {
                    var credentials = new NameValueCollection()
                            {
                                {"request", "getToken"},
                                {"serverUrl", serverUrl},
                                {"token", GetToken(site, false)},
                                {"referer", Environment.MachineName},
                                {"f", "json"}
                            };

                    webClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    var response = webClient.UploadValues(tokenServiceUrl, "POST", credentials);
                    string responseString = Encoding.UTF8.GetString(response as byte[]);

                    var tokenData = new JavaScriptSerializer().DeserializeObject(responseString) as IDictionary<string, object>;
                    // Both keys are required. Otherwise null is returned and GetServerToken caches
                    // nothing.
                    if (tokenData.ContainsKey("token") && tokenData.ContainsKey("expires"))
                    {
                        // expires records the current Unix time in seconds, not the response's
                        // expires value; the daily sweep ages entries from this value.
                        ti = new TokenInfo()
                        {
                            token = tokenData["token"] as string,
                            expires = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds
                        };

                        

                        // preload the server so no redirect for the initial request with the token
                        WebClient baseClient = new WebClient();
                        string proxyUrl = String.Format("f=json&token={0}", ti.token);
                        baseClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                        baseClient.Headers[HttpRequestHeader.Referer] = Environment.MachineName;
                        // This posts "f=json&token=..." to the server URL with the same referer.
                        // If it throws, the exception reaches GetServerToken's catch and the new
                        // token is not cached.
                        baseClient.UploadString(serverUrl, proxyUrl);
                    }
                }
            }

            return ti;
        }

        #endregion
    }    
}
