// Stand-in for Microsoft.SharePoint.dll (SharePoint Server object model): site collections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>A handle on a site collection of the in-memory farm: every handle opened on the
    /// same site shares its webs, features and content.</summary>
    public class SPSite : IDisposable
    {
        private SPSite shared;

        internal SPSite(SPWebApplication webApplication, string url, string title, uint lcid, string template)
        {
            shared = this;
            ID = Guid.NewGuid();
            Url = Trim(url);
            WebApplication = webApplication;
            RootWeb = new SPWeb(this, null, Url, title, lcid, template);
        }

        /// <summary>Opens the site collection with this id; throws FileNotFoundException when there is none.</summary>
        public SPSite(Guid id) : this(SPFarm.Local.AllSites().FirstOrDefault(s => s.ID == id), id.ToString())
        {
        }

        /// <summary>Opens the site collection that holds this URL (the longest matching site URL).</summary>
        public SPSite(string requestUrl) : this(Find(requestUrl), requestUrl)
        {
        }

        private SPSite(SPSite found, string what)
        {
            if (found == null)
                throw new FileNotFoundException(string.Format("The site {0} could not be found in the Web application.", what));
            shared = found.shared;
            ID = shared.ID;
            Url = shared.Url;
            WebApplication = shared.WebApplication;
            RootWeb = shared.RootWeb;
        }

        public Guid ID { get; private set; }

        public string Url { get; private set; }

        public SPWeb RootWeb { get; private set; }

        public SPWebApplication WebApplication { get; private set; }

        public static bool Exists(Uri url)
        {
            return SPFarm.Local.AllSites().Any(s => string.Equals(s.Url, Trim(url.AbsoluteUri), StringComparison.OrdinalIgnoreCase));
        }

        public void Dispose()
        {
        }

        internal static string Trim(string url)
        {
            return url.TrimEnd('/');
        }

        private static SPSite Find(string requestUrl)
        {
            string url = Trim(requestUrl);
            return SPFarm.Local.AllSites()
                .Where(s => string.Equals(s.Url, url, StringComparison.OrdinalIgnoreCase)
                    || url.StartsWith(s.Url + "/", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(s => s.Url.Length)
                .FirstOrDefault();
        }
    }

    public class SPSiteCollection : IEnumerable<SPSite>
    {
        private readonly SPWebApplication webApplication;
        private readonly List<SPSite> sites = new List<SPSite>();

        internal SPSiteCollection(SPWebApplication webApplication)
        {
            this.webApplication = webApplication;
        }

        public int Count { get { return sites.Count; } }

        public SPSite this[int index] { get { return sites[index]; } }

        /// <summary>Creates a site collection at an absolute URL of this web application.</summary>
        public SPSite Add(string siteUrl, string title, string description, uint nLCID, string webTemplate, string ownerLogin, string ownerName, string ownerEmail)
        {
            if (string.IsNullOrEmpty(ownerLogin))
                throw new ArgumentException("The site owner login is required.", "ownerLogin");
            if (!siteUrl.StartsWith(SPSite.Trim(webApplication.GetResponseUri(SPUrlZone.Default).AbsoluteUri), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(string.Format("{0} is not in this web application.", siteUrl), "siteUrl");
            if (SPSite.Exists(new Uri(siteUrl)))
                throw new SPException(string.Format("Another site already exists at {0}.", siteUrl));
            var site = new SPSite(webApplication, siteUrl, title, nLCID, webTemplate);
            sites.Add(site);
            return site;
        }

        public IEnumerator<SPSite> GetEnumerator() { return sites.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPException : Exception
    {
        public SPException(string message) : base(message)
        {
        }
    }
}
