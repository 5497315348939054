// Stand-in for Microsoft.SharePoint.dll (SharePoint Server object model): site collections, user tokens and service contexts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>A handle on a site collection of the in-memory farm: every handle opened on the
    /// same site shares its webs, features and content.</summary>
    public partial class SPSite : IDisposable
    {
        private SPSite shared;
        private readonly string requestUrl;

        internal SPSite(SPWebApplication webApplication, string url, string title, uint lcid, string template)
        {
            shared = this;
            ID = Guid.NewGuid();
            Url = requestUrl = Trim(url);
            WebApplication = webApplication;
            Features = new SPFeatureCollection(this);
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

        /// <summary>Opens the site collection for the user of the token; the stand-in keeps one view of the content for every user.</summary>
        public SPSite(string requestUrl, SPUserToken userToken) : this(requestUrl)
        {
        }

        private SPSite(SPSite found, string what)
        {
            if (found == null)
                throw new FileNotFoundException(string.Format("The site {0} could not be found in the Web application.", what));
            shared = found.shared;
            ID = shared.ID;
            Url = shared.Url;
            requestUrl = what.StartsWith(Url, StringComparison.OrdinalIgnoreCase) ? Trim(what) : Url;
            WebApplication = shared.WebApplication;
            RootWeb = shared.RootWeb;
            Features = shared.Features;
        }

        public Guid ID { get; private set; }

        public string Url { get; private set; }

        public SPWeb RootWeb { get; private set; }

        public SPWebApplication WebApplication { get; private set; }

        /// <summary>The site-scoped features activated on the site collection.</summary>
        public SPFeatureCollection Features { get; private set; }

        /// <summary>The site collection has the SharePoint 2013 (15) user interface.</summary>
        public int CompatibilityLevel { get { return 15; } }

        /// <summary>The root web and every web below it.</summary>
        public SPWebCollection AllWebs
        {
            get { return new SPWebCollection(RootWeb.WithDescendants()); }
        }

        /// <summary>The deepest web of the site collection that holds the URL the site was opened with.</summary>
        public SPWeb OpenWeb()
        {
            return RootWeb.WithDescendants().Where(w => requestUrl.Equals(w.Url, StringComparison.OrdinalIgnoreCase)
                    || requestUrl.StartsWith(w.Url + "/", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(w => w.Url.Length).First();
        }

        public SPWeb OpenWeb(Guid gWebId)
        {
            SPWeb web = RootWeb.WithDescendants().FirstOrDefault(w => w.ID == gWebId);
            if (web == null)
                throw new FileNotFoundException(string.Format("There is no web with the id {0}.", gWebId));
            return web;
        }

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

        internal static SPSite Find(string requestUrl)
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

    public class SPException : ExternalException
    {
        public SPException(string message) : base(message)
        {
        }
    }

    /// <summary>Names the user a site collection is opened for.</summary>
    public class SPUserToken
    {
        internal SPUserToken(string loginName)
        {
            LoginName = loginName;
        }

        internal string LoginName { get; private set; }
    }

    /// <summary>The service context of a site collection: the stand-in farm has one group of services, whose stored
    /// service application proxies every context hands out.</summary>
    public class SPServiceContext
    {
        private SPServiceContext()
        {
        }

        public static SPServiceContext GetContext(SPSite site)
        {
            return new SPServiceContext();
        }

        /// <summary>The first stored proxy of this type, or null.</summary>
        public SPServiceApplicationProxy GetDefaultProxy(Type serviceApplicationProxyType)
        {
            return SPPersistedObject.Stored<SPServiceApplicationProxy>(serviceApplicationProxyType.IsInstanceOfType).FirstOrDefault();
        }
    }
}
