// Stand-in for Microsoft.SharePoint.dll (SharePoint Server object model): webs, their users, content types,
// navigation, batch commands and the apps installed in them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint.Navigation;

namespace Microsoft.SharePoint
{
    public partial class SPWeb : IDisposable
    {
        private readonly List<SPAppInstance> appInstances = new List<SPAppInstance>();

        internal SPWeb(SPSite site, SPWeb parent, string url, string title, uint lcid, string template)
        {
            Site = site;
            ParentWeb = parent;
            Url = url;
            Title = title;
            ID = Guid.NewGuid();
            Locale = new CultureInfo((int)lcid);
            WebTemplate = template.Split('#')[0];
            Webs = new SPWebCollection(this);
            RootFolder = new SPFolder(this, null, "");
            Lists = new SPListCollection(this);
            ContentTypes = new SPContentTypeCollection(new SPContentType("0x01", "Item") { ParentWeb = this }, new SPContentType("0x0101", "Document") { ParentWeb = this });
            Navigation = new SPNavigation();
            // The host provisions the catalog library of an app catalog site.
            if (WebTemplate.StartsWith("APPCATALOG", StringComparison.OrdinalIgnoreCase))
                RootFolder.SubFolders.Add("AppCatalog");
            // The host provisions these galleries and libraries in the root web of every site collection.
            if (parent == null)
            {
                Lists.Add("User Information List", "", SPListTemplateType.UserInformation, "_catalogs/users").Hidden = true;
                Lists.Add("Web Part Gallery", "", SPListTemplateType.WebPartCatalog, "_catalogs/wp");
                Lists.Add("Master Page Gallery", "", SPListTemplateType.MasterPageCatalog, "_catalogs/masterpage")
                    .RootFolder.SubFolders.Add("Display Templates").SubFolders.Add("Search");
                Lists.Add("Style Library", "", SPListTemplateType.DocumentLibrary, "Style Library");
            }
        }

        public Guid ID { get; private set; }

        public SPSite Site { get; private set; }

        public SPWeb ParentWeb { get; private set; }

        public string Url { get; private set; }

        /// <summary>The path of the web's URL: "/" for the root of the web application, else "/sites/a".</summary>
        public string ServerRelativeUrl
        {
            get { return Uri.UnescapeDataString(new Uri(Url + "/").AbsolutePath).TrimEnd('/').PadRight(1, '/'); }
        }

        public string Title { get; set; }

        public CultureInfo Locale { get; private set; }

        /// <summary>The web's user interface culture: its language, as the web was created with it.</summary>
        public CultureInfo UICulture { get { return Locale; } }

        /// <summary>The template name the web was created from, without its configuration number.</summary>
        public string WebTemplate { get; private set; }

        public SPWebCollection Webs { get; private set; }

        public SPFolder RootFolder { get; private set; }

        public SPFolderCollection Folders { get { return RootFolder.SubFolders; } }

        public SPFileCollection Files { get { return RootFolder.Files; } }

        public SPListCollection Lists { get; private set; }

        public SPContentTypeCollection ContentTypes { get; private set; }

        public SPNavigation Navigation { get; private set; }

        /// <summary>The URL of the web's master page: default.master of the site collection's master page gallery.</summary>
        public string MasterUrl
        {
            get { return Site.RootWeb.ServerRelativeUrl.TrimEnd('/') + "/_catalogs/masterpage/default.master"; }
        }

        /// <summary>The field types installed in the hive (TEMPLATE/XML/fldtypes*.xml).</summary>
        public SPFieldTypeDefinitionCollection FieldTypeDefinitionCollection
        {
            get { return new SPFieldTypeDefinitionCollection(SPHive.FieldTypes().Select(t => new SPFieldTypeDefinition(t))); }
        }

        public bool AllowUnsafeUpdates { get; set; }

        /// <summary>The site collection's list of users, kept in its root web.</summary>
        public SPList SiteUserInfoList
        {
            get { return Site.RootWeb.Lists.Cast<SPList>().First(l => l.BaseTemplate == SPListTemplateType.UserInformation); }
        }

        /// <summary>Whether the current user administers the site collection: the stand-in farm's site collections
        /// belong to the user the process runs as.</summary>
        public bool UserIsSiteAdmin
        {
            get { return CurrentUser.LoginName.Equals(Environment.UserDomainName + "\\" + Environment.UserName, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>The signed-in user of the current request, else the user the process runs as; listed in
        /// SiteUserInfoList on first use, whose item id is the user's ID.</summary>
        public SPUser CurrentUser
        {
            get
            {
                HttpContext http = HttpContext.Current;
                string login = http != null && http.User != null && !string.IsNullOrEmpty(http.User.Identity.Name)
                    ? http.User.Identity.Name : Environment.UserDomainName + "\\" + Environment.UserName;
                SPList users = SiteUserInfoList;
                SPListItem item = users.Items.Cast<SPListItem>().FirstOrDefault(i => login.Equals(i["Name"] as string, StringComparison.OrdinalIgnoreCase));
                if (item == null)
                {
                    item = users.Items.Add();
                    item["Name"] = login;
                    item["Title"] = login.Substring(login.LastIndexOf('\\') + 1);
                    item.Update();
                }
                return new SPUser(item);
            }
        }

        /// <summary>The gallery of this type of the site collection, or null.</summary>
        public SPList GetCatalog(SPListTemplateType typeCatalog)
        {
            return Site.RootWeb.Lists.Cast<SPList>().FirstOrDefault(l => l.BaseTemplate == typeCatalog);
        }

        /// <summary>The folder at a web-relative, server-relative or absolute URL; one whose Exists is false when there is none.</summary>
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

        /// <summary>The file at a web-relative, server-relative or absolute URL; one whose Exists is false when there is none.</summary>
        public SPFile GetFile(string strUrl)
        {
            string[] parts = Split(strUrl);
            SPFolder folder = GetFolder(string.Join("/", parts.Take(parts.Length - 1)));
            SPFile file = folder.Exists ? folder.Files.Find(parts.Last()) : null;
            return file ?? new SPFile(folder, parts.Last(), null);
        }

        public string GetFileAsString(string strUrl)
        {
            using (var reader = new StreamReader(GetFile(strUrl).OpenBinaryStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>Carries out the batch's methods; of the commands it knows NewWebPage, which adds a web part
        /// page named by Title to the library named by SetList. Each method's result code is 0 when it ran.</summary>
        public string ProcessBatchData(string strBatchData)
        {
            var results = new XElement("Results");
            foreach (XElement method in XDocument.Parse(strBatchData).Descendants("Method"))
            {
                Func<string, string> var = name => method.Elements("SetVar").Where(v => (string)v.Attribute("Name") == name).Select(v => v.Value).FirstOrDefault();
                var result = new XElement("Result", new XAttribute("ID", (string)method.Attribute("ID") ?? ""), new XAttribute("Code", "0"));
                try
                {
                    if (var("Cmd") != "NewWebPage")
                        throw new SPException(string.Format("The command {0} is not supported.", var("Cmd")));
                    SPList list = Lists[new Guid(method.Element("SetList").Value)];
                    list.RootFolder.Files.Add(var("Title") + ".aspx", new byte[0], string.Equals(var("Overwrite"), "true", StringComparison.OrdinalIgnoreCase));
                }
                catch (Exception e)
                {
                    result.SetAttributeValue("Code", "-1");
                    result.Add(new XElement("ErrorText", e.Message));
                }
                results.Add(result);
            }
            return results.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>Changes are held at once; Update has nothing left to save.</summary>
        public void Update()
        {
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

        internal IEnumerable<SPWeb> WithDescendants()
        {
            return new[] { this }.Concat(Webs.SelectMany(w => w.WithDescendants()));
        }

        /// <summary>The segments of a URL below this web; a server-relative or absolute URL loses the web's own path, and any query.</summary>
        internal string[] Split(string url)
        {
            url = url.Split('?')[0].Replace('\\', '/');
            Uri absolute;
            if (Uri.TryCreate(url, UriKind.Absolute, out absolute) && absolute.Scheme.StartsWith("http"))
                url = Uri.UnescapeDataString(absolute.AbsolutePath);
            if (url.StartsWith("/") && ServerRelativeUrl != "/" && (url + "/").StartsWith(ServerRelativeUrl + "/", StringComparison.OrdinalIgnoreCase))
                url = url.Substring(ServerRelativeUrl.Length);
            return url.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public class SPWebCollection : IEnumerable<SPWeb>
    {
        private readonly SPWeb parent;
        private readonly List<SPWeb> webs;

        internal SPWebCollection(SPWeb parent)
        {
            this.parent = parent;
            webs = new List<SPWeb>();
        }

        internal SPWebCollection(IEnumerable<SPWeb> webs)
        {
            this.webs = webs.ToList();
        }

        public int Count { get { return webs.Count; } }

        /// <summary>Creates a web below this one, with its language and template.</summary>
        public SPWeb Add(string strWebUrl)
        {
            var web = new SPWeb(parent.Site, parent, parent.Url + "/" + strWebUrl.Trim('/'), strWebUrl.Trim('/'), (uint)parent.Locale.LCID, parent.WebTemplate);
            webs.Add(web);
            return web;
        }

        public IEnumerator<SPWeb> GetEnumerator() { return webs.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPWebTemplate
    {
        public enum WebTemplate { GROUP_00, APPCATALOG_0 }
    }

    /// <summary>A user of the site collection, as its item in the web's SiteUserInfoList holds it.</summary>
    public class SPUser
    {
        internal SPUser(SPListItem item)
        {
            ID = item.ID;
            LoginName = item["Name"] as string;
            Name = item["Title"] as string;
            Email = item["EMail"] as string;
        }

        public int ID { get; private set; }

        public string LoginName { get; private set; }

        public string Name { get; private set; }

        public string Email { get; private set; }

        public SPUserToken UserToken { get { return new SPUserToken(LoginName); } }
    }

    [Serializable]
    public struct SPContentTypeId
    {
        private readonly string id;

        public SPContentTypeId(string id)
        {
            this.id = id;
        }

        public override string ToString() { return id; }
    }

    public partial class SPContentType
    {
        internal SPContentType(string id, string name)
        {
            Id = new SPContentTypeId(id);
            Name = name;
        }

        public SPContentTypeId Id { get; private set; }

        public string Name { get; private set; }

        /// <summary>The web of a web's content type; null for the copy a list holds.</summary>
        internal SPWeb ParentWeb { get; set; }
    }

    public class SPContentTypeCollection : IEnumerable<SPContentType>
    {
        private readonly List<SPContentType> contentTypes;

        internal SPContentTypeCollection(params SPContentType[] contentTypes)
        {
            this.contentTypes = contentTypes.ToList();
        }

        /// <summary>The content type with this id, or null.</summary>
        public SPContentType this[SPContentTypeId id]
        {
            get { return contentTypes.FirstOrDefault(c => c.Id.Equals(id)); }
        }

        public IEnumerator<SPContentType> GetEnumerator() { return contentTypes.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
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

namespace Microsoft.SharePoint.Navigation
{
    public class SPNavigationNode
    {
        public SPNavigationNode(string title, string url, bool isExternal)
        {
            Title = title;
            Url = url;
            IsExternal = isExternal;
        }

        public string Title { get; set; }

        public string Url { get; set; }

        public bool IsExternal { get; private set; }
    }

    /// <summary>A web's navigation: the links of its search navigation.</summary>
    public class SPNavigation
    {
        private readonly List<SPNavigationNode> searchNav = new List<SPNavigationNode>();

        internal SPNavigation()
        {
        }

        public IEnumerable<SPNavigationNode> SearchNav { get { return searchNav.AsReadOnly(); } }

        public SPNavigationNode AddToSearchNav(SPNavigationNode node)
        {
            searchNav.Add(node);
            return node;
        }
    }
}
