// Stand-in for Microsoft.SharePoint.dll (SharePoint Server object model): webs and the apps installed in them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPWeb : IDisposable
    {
        private readonly List<SPAppInstance> appInstances = new List<SPAppInstance>();

        internal SPWeb(SPSite site, SPWeb parent, string url, string title, uint lcid, string template)
        {
            Site = site;
            ParentWeb = parent;
            Url = url;
            Title = title;
            Locale = new CultureInfo((int)lcid);
            WebTemplate = template.Split('#')[0];
            Webs = new SPWebCollection();
            RootFolder = new SPFolder(this, null, "");
            // The host provisions the catalog library of an app catalog site.
            if (WebTemplate.StartsWith("APPCATALOG", StringComparison.OrdinalIgnoreCase))
                RootFolder.SubFolders.Add("AppCatalog");
        }

        public SPSite Site { get; private set; }

        public SPWeb ParentWeb { get; private set; }

        public string Url { get; private set; }

        public string Title { get; set; }

        public CultureInfo Locale { get; private set; }

        /// <summary>The template name the web was created from, without its configuration number.</summary>
        public string WebTemplate { get; private set; }

        public SPWebCollection Webs { get; private set; }

        public SPFolder RootFolder { get; private set; }

        /// <summary>The folder at a web-relative URL ('/' or '\' separated); one whose Exists is false when there is none.</summary>
        public SPFolder GetFolder(string strUrl)
        {
            SPFolder folder = RootFolder;
            foreach (string part in Split(strUrl))
            {
                folder = folder.SubFolders.Find(part);
                if (folder == null)
                    return new SPFolder(this, null, strUrl);
            }
            return folder;
        }

        /// <summary>The file at a web-relative URL; one whose Exists is false when there is none.</summary>
        public SPFile GetFile(string strUrl)
        {
            string[] parts = Split(strUrl);
            SPFolder folder = GetFolder(string.Join("/", parts.Take(parts.Length - 1)));
            SPFile file = folder.Exists ? folder.Files.Find(parts.Last()) : null;
            return file ?? new SPFile(folder, parts.Last(), null);
        }

        public IList<SPAppInstance> GetAppInstancesByProductId(Guid productId)
        {
            return appInstances.Where(a => a.App.ProductId == productId).ToList();
        }

        /// <summary>Installs an app package: a zip whose AppManifest.xml names the app's ProductID.</summary>
        public SPAppInstance LoadAndInstallApp(Stream appPackageStream)
        {
            XDocument manifest;
            using (var package = new ZipArchive(appPackageStream, ZipArchiveMode.Read, true))
            {
                ZipArchiveEntry entry = package.GetEntry("AppManifest.xml");
                if (entry == null)
                    throw new SPException("The app package holds no AppManifest.xml.");
                using (Stream s = entry.Open())
                    manifest = XDocument.Load(s);
            }
            var productId = (string)manifest.Root.Attribute("ProductID");
            if (productId == null)
                throw new SPException("The app manifest names no ProductID.");
            var instance = new SPAppInstance(this, new SPApp(new Guid(productId), (string)manifest.Root.Attribute("Name")));
            appInstances.Add(instance);
            return instance;
        }

        internal void RemoveAppInstance(SPAppInstance instance)
        {
            appInstances.Remove(instance);
        }

        public void Dispose()
        {
        }

        internal static string[] Split(string url)
        {
            return url.Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public class SPWebCollection : IEnumerable<SPWeb>
    {
        private readonly List<SPWeb> webs = new List<SPWeb>();

        public int Count { get { return webs.Count; } }

        public IEnumerator<SPWeb> GetEnumerator() { return webs.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPWebTemplate
    {
        public enum WebTemplate { GROUP_00, APPCATALOG_0 }
    }

    public class SPApp
    {
        internal SPApp(Guid productId, string name)
        {
            ProductId = productId;
            Name = name;
        }

        public Guid ProductId { get; private set; }

        public string Name { get; private set; }
    }

    public class SPAppInstance
    {
        private readonly SPWeb web;

        internal SPAppInstance(SPWeb web, SPApp app)
        {
            this.web = web;
            App = app;
            Id = Guid.NewGuid();
        }

        public Guid Id { get; private set; }

        public SPApp App { get; private set; }

        public void Uninstall()
        {
            web.RemoveAppInstance(this);
        }
    }
}
