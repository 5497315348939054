/*
 * Static entry point that maps each SharePoint site to a token generator and forwards token and
 * credential calls to it. FindTokenGenerator caches generators by site ID. On a miss it picks
 * AppTokenGenerator when AppId and AppSecret are stored, otherwise UserTokenGenerator when
 * UserName and Password are stored, otherwise null, and it caches nothing. Credential and guest
 * queries swallow exceptions and return null or false, while token calls let exceptions propagate.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;


namespace ESRI.ArcGIS.Mapping.SharePoint.Core.Security
{
    public static class TokenProvider
    {
        /// <summary>
        /// Guards only tokenGeneratorCache.
        /// </summary>
        static object _lock = new object();

        private static Dictionary<string, ITokenGenerator> tokenGeneratorCache = new Dictionary<string, ITokenGenerator>();

        #region Public API

        public static string GetToken(SPSite site, bool reset = false)
        {
            var tokenGenerator = FindTokenGenerator(site);
            if (tokenGenerator != null)
                return tokenGenerator.GetToken(site, reset);

            return null;
        }

        public static string GetServerToken(SPSite site, string serverUrl, bool reset = false)
        {
            var tokenGenerator = FindTokenGenerator(site);
            if (tokenGenerator != null)
                return tokenGenerator.GetServerToken(site, serverUrl, reset);

            return null;
        }

        /// <summary>
        /// With bubbleErrors false, exceptions from generator lookup or the credential read become
        /// a null result.
        /// </summary>
        public static string GetCredentialValue(SPSite site, string credentialName, bool bubbleErrors = false)
        {
            try
            {
                var tokenGenerator = FindTokenGenerator(site);
                if (tokenGenerator != null)
                    return tokenGenerator.GetCredentialValue(site, credentialName);
            }
            catch (Exception ex)
            {
                if (bubbleErrors)
                    throw ex;
            }
            return null;
        }

        /// <summary>
        /// A plain dictionary lookup on credentials already read; no site access.
        /// </summary>
        public static string GetCredentialValue(Dictionary<string, string> credentials, string credentialName)
        {
            if (credentials != null && credentials.ContainsKey(credentialName))
                return credentials[credentialName];
            else
                return null;
        }

        /// <summary>
        /// Returns null when no generator matches or anything throws.
        /// </summary>
        public static Dictionary<string, string> GetCredentials(SPSite site)
        {
            try
            {
                var tokenGenerator = FindTokenGenerator(site);
                if (tokenGenerator != null)
                    return tokenGenerator.GetCredentials(site);
            }
            catch { }

            return null;
        }

        public static bool GetSupportsGuest(SPSite site)
        {
            try
            {
                var tokenGenerator = FindTokenGenerator(site);
                if (tokenGenerator != null)
                    return tokenGenerator.GetSupportsGuest(site);
            }
            catch { }

            return false;
        }

        #endregion

        /// <summary>
        /// Keying by site GUID means different SPSite objects for the same site share one
        /// generator.
        /// </summary>
        private static string GetTokenGeneratorId(SPSite site)
        {
            return site.ID.ToString();
        }

        private static ITokenGenerator FindTokenGenerator(SPSite site)
        {
            if (site == null)
                return null;

            string key = GetTokenGeneratorId(site);
            // The lock is released between this check and the insert below. Two threads can each
            // build a generator for the same site; the insert keeps the first, and the other
            // thread returns its own uncached instance.
            lock (_lock)
            {
                if (tokenGeneratorCache.ContainsKey(key))
                    return tokenGeneratorCache[key];
            }

            ITokenGenerator generator = null;

            Dictionary<string, string> values = null;
            try
            {
                values = CredentialsManager.GetCredentials(site, AppTokenGenerator._fields);
                // try app token
                if (values != null && values.ContainsKey("AppId") && values.ContainsKey("AppSecret"))
                {
                    // The thrown exception sends both "app fields missing" and "app read failed"
                    // into the user-credential fallback.
                    generator = new AppTokenGenerator();
                }
                else
                    throw new Exception();
            }
            catch
            {
                // try user token next
                values = CredentialsManager.GetCredentials(site, UserTokenGenerator._fields);
                // An exception from this second read leaves FindTokenGenerator and reaches the
                // caller.
                if (values != null && values.ContainsKey("UserName") && values.ContainsKey("Password"))
                {
                    generator = new UserTokenGenerator();
                }
            }

            // store the cache (if we've found something)
            lock (_lock)
            {
                // A site with no matching credentials is not cached, so each later call checks it
                // again.
                if (generator != null && !tokenGeneratorCache.ContainsKey(key))
                    tokenGeneratorCache.Add(key, generator);
            }

            return generator;
        }

        /// <summary>
        /// After this, the next call re-detects the credential type and starts with an empty
        /// portal-token and server-token cache.
        /// </summary>
        public static void RemoveTokenGenerator(SPSite site)
        {
            string key = GetTokenGeneratorId(site);
            lock (_lock)
            {
                if (tokenGeneratorCache.ContainsKey(key))
                    tokenGeneratorCache.Remove(key);
            }
        }
    }



}
