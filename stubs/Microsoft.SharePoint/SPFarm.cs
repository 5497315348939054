// Stand-in for Microsoft.SharePoint.dll (SharePoint Server object model): the in-memory farm and its web applications.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Administration
{
    public enum SPUrlZone { Default, Intranet, Internet, Custom, Extranet }

    /// <summary>The local farm, held in memory for the life of the process.</summary>
    public class SPFarm
    {
        private static SPFarm local;

        public static SPFarm Local
        {
            get { return local ?? (local = new SPFarm()); }
        }

        private SPFarm()
        {
            Services = new List<SPService> { SPWebService.ContentService };
        }

        public List<SPService> Services { get; private set; }

        internal IEnumerable<SPSite> AllSites()
        {
            foreach (SPWebApplication app in SPWebService.ContentService.WebApplications)
                foreach (SPSite site in app.Sites)
                    yield return site;
        }
    }

    public class SPService
    {
        public string Name { get; set; }
    }

    /// <summary>The content service starts with one web application whose URL is the setting
    /// SP_WEB_APPLICATION_URL (environment), by default this machine: http://localhost/.</summary>
    public class SPWebService : SPService
    {
        private static SPWebService contentService;

        public static SPWebService ContentService
        {
            get
            {
                if (contentService == null)
                {
                    contentService = new SPWebService { Name = "" };
                    string url = Environment.GetEnvironmentVariable("SP_WEB_APPLICATION_URL");
                    contentService.WebApplications.Add(new SPWebApplication(new Uri(string.IsNullOrEmpty(url) ? "http://localhost/" : url)));
                }
                return contentService;
            }
        }

        public SPWebApplicationCollection WebApplications { get; } = new SPWebApplicationCollection();
    }

    public class SPWebApplicationCollection : IEnumerable<SPWebApplication>
    {
        private readonly List<SPWebApplication> items = new List<SPWebApplication>();

        internal void Add(SPWebApplication app) { items.Add(app); }

        public int Count { get { return items.Count; } }

        public IEnumerator<SPWebApplication> GetEnumerator() { return items.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPWebApplication
    {
        private readonly Uri url;

        internal SPWebApplication(Uri url)
        {
            this.url = url;
            Id = Guid.NewGuid();
            Sites = new SPSiteCollection(this);
            Features = new SPFeatureCollection();
        }

        public Guid Id { get; private set; }

        public SPSiteCollection Sites { get; private set; }

        public SPFeatureCollection Features { get; private set; }

        /// <summary>Every zone answers with the one URL the web application was created with.</summary>
        public Uri GetResponseUri(SPUrlZone zone)
        {
            return url;
        }
    }
}
