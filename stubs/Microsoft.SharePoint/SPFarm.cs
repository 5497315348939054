// Stand-in for Microsoft.SharePoint.dll (SharePoint Server object model): the in-memory farm, its configuration
// objects (services, service applications and their instances, proxies, web applications, timer jobs) and logging.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public enum SPUrlZone { Default, Intranet, Internet, Custom, Extranet }

    public enum SPObjectStatus { Online, Disabled, Offline }

    /// <summary>An object of the farm's configuration: Update stores it, and the collections of its parent find it.</summary>
    public class SPPersistedObject
    {
        private static readonly List<SPPersistedObject> store = new List<SPPersistedObject>();

        protected SPPersistedObject()
        {
            Id = Guid.NewGuid();
            Properties = new Hashtable();
        }

        protected SPPersistedObject(string name, SPPersistedObject parent) : this()
        {
            Name = name;
            Parent = parent;
        }

        public Guid Id { get; private set; }

        public string Name { get; set; }

        public SPPersistedObject Parent { get; private set; }

        public Hashtable Properties { get; private set; }

        public SPObjectStatus Status { get; set; }

        public virtual void Update()
        {
            lock (store)
                if (!store.Contains(this))
                    store.Add(this);
        }

        public virtual void Delete()
        {
            lock (store)
                store.Remove(this);
        }

        internal static List<T> Stored<T>(Func<T, bool> match)
        {
            lock (store)
                return store.OfType<T>().Where(match).ToList();
        }
    }

    /// <summary>The stored objects of one type under one parent.</summary>
    public class SPPersistedObjectCollection<T> : IEnumerable<T> where T : SPPersistedObject
    {
        private readonly SPPersistedObject parent;

        public SPPersistedObjectCollection(SPPersistedObject parent)
        {
            this.parent = parent;
        }

        private List<T> Items
        {
            get { return SPPersistedObject.Stored<T>(o => o.Parent == parent); }
        }

        public int Count { get { return Items.Count; } }

        public U GetValue<U>() where U : T
        {
            return Items.OfType<U>().FirstOrDefault();
        }

        public U GetValue<U>(string name) where U : T
        {
            return Items.OfType<U>().FirstOrDefault(o => (o.Name ?? "") == (name ?? ""));
        }

        public U GetValue<U>(Guid id) where U : T
        {
            return Items.OfType<U>().FirstOrDefault(o => o.Id == id);
        }

        public IEnumerator<T> GetEnumerator() { return Items.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>The local farm, held in memory for the life of the process; its Properties and Services persist there.
    /// It starts with its content service, the Business Data Connectivity service, and a search and a Secure Store
    /// service application.</summary>
    public class SPFarm : SPPersistedObject
    {
        private static SPFarm local;

        public static SPFarm Local
        {
            get
            {
                if (local == null)
                {
                    local = new SPFarm();
                    SPWebService.Create(local);
                    new BusinessData.SharedService.BdcService(local).Update();
                    // A farm with search and Secure Store: each service's application, with the proxy that sites reach it
                    // through, where the service's assembly is installed beside this one.
                    foreach (string[] service in new[] {
                        new[] { "Microsoft.Office.Server.Search.Administration.SearchService, Microsoft.Office.Server.Search", "Search Service Application" },
                        new[] { "Microsoft.Office.SecureStoreService.Server.SecureStoreService, Microsoft.Office.SecureStoreService", "Secure Store Service" } })
                    {
                        Type type = Type.GetType(service[0], false);
                        if (type != null)
                            type.GetMethod("CreateApplication", new[] { typeof(string) }).Invoke(type.GetProperty("Service").GetValue(null), new object[] { service[1] });
                    }
                }
                return local;
            }
        }

        private SPFarm() : base("", null)
        {
            Services = new SPPersistedObjectCollection<SPService>(this);
        }

        public SPPersistedObjectCollection<SPService> Services { get; private set; }

        /// <summary>The farm runs SharePoint 2013 (major version 15), as its sites' CompatibilityLevel says.</summary>
        public Version BuildVersion { get; } = new Version(15, 0, 4569, 1000);

        internal IEnumerable<SPSite> AllSites()
        {
            foreach (SPWebApplication app in SPWebService.ContentService.WebApplications)
                foreach (SPSite site in app.Sites)
                    yield return site;
        }
    }

    public class SPService : SPPersistedObject
    {
        protected SPService(string name, SPFarm farm) : base(name, farm)
        {
            Applications = new SPPersistedObjectCollection<SPServiceApplication>(this);
        }

        public SPPersistedObjectCollection<SPServiceApplication> Applications { get; private set; }
    }

    public class SPServiceApplication : SPPersistedObject
    {
        protected SPServiceApplication(string name, SPService service) : base(name, service)
        {
        }

        public SPService Service { get { return (SPService)Parent; } }

        /// <summary>The class id of the application's type, as its [Guid] attribute gives it.</summary>
        public virtual Guid ApplicationClassId { get { return GetType().GUID; } }

        /// <summary>The stored instances of the application's service.</summary>
        public IEnumerable<SPServiceInstance> ServiceInstances
        {
            get { return Stored<SPServiceInstance>(i => i.Service == Service); }
        }
    }

    public class SPServer : SPPersistedObject
    {
    }

    public class SPServiceInstance : SPPersistedObject
    {
        protected SPServiceInstance(string name, SPServer server, SPService service) : base(name, server)
        {
            Service = service;
        }

        public SPService Service { get; private set; }
    }

    /// <summary>A stored proxy is found by SPServiceContext.GetDefaultProxy.</summary>
    public class SPServiceApplicationProxy : SPPersistedObject
    {
        protected SPServiceApplicationProxy(string name) : base(name, SPFarm.Local)
        {
        }
    }

    /// <summary>The content service starts with one web application whose URL is the setting
    /// SP_WEB_APPLICATION_URL (environment), by default this machine: http://localhost/.</summary>
    public class SPWebService : SPService
    {
        private static SPWebService contentService;

        /// <summary>The farm's content service; the farm creates it with itself.</summary>
        public static SPWebService ContentService
        {
            get
            {
                SPFarm farm = SPFarm.Local;
                return contentService;
            }
        }

        private SPWebService(SPFarm farm) : base("", farm)
        {
        }

        internal static void Create(SPFarm farm)
        {
            contentService = new SPWebService(farm);
            string url = Environment.GetEnvironmentVariable("SP_WEB_APPLICATION_URL");
            contentService.WebApplications.Add(new SPWebApplication(contentService, new Uri(string.IsNullOrEmpty(url) ? "http://localhost/" : url)));
            contentService.Update();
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

    public class SPWebApplication : SPPersistedObject
    {
        private readonly Uri url;

        internal SPWebApplication(SPWebService service, Uri url) : base("", service)
        {
            this.url = url;
            Sites = new SPSiteCollection(this);
            Features = new SPFeatureCollection(this);
            JobDefinitions = new SPPersistedObjectCollection<SPJobDefinition>(this);
        }

        public SPSiteCollection Sites { get; private set; }

        /// <summary>The timer jobs stored under the web application.</summary>
        public SPPersistedObjectCollection<SPJobDefinition> JobDefinitions { get; private set; }

        public SPFeatureCollection Features { get; private set; }

        /// <summary>Every zone answers with the one URL the web application was created with.</summary>
        public Uri GetResponseUri(SPUrlZone zone)
        {
            return url;
        }
    }

    public enum SPJobLockType { None, ContentDatabase, Job }

    public abstract class SPSchedule
    {
    }

    public class SPHourlySchedule : SPSchedule
    {
        public int BeginMinute { get; set; }

        public int EndMinute { get; set; }
    }

    /// <summary>A timer job: Update stores it under its web application; RunNow runs it at once.</summary>
    public class SPJobDefinition : SPPersistedObject
    {
        public SPJobDefinition()
        {
        }

        public SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType) : base(name, webApplication)
        {
        }

        public SPWebApplication WebApplication { get { return Parent as SPWebApplication; } }

        public SPSchedule Schedule { get; set; }

        /// <summary>The job's work; a job class overrides it.</summary>
        public virtual void Execute(Guid targetInstanceId)
        {
        }

        public void RunNow()
        {
            Execute(Guid.Empty);
        }
    }

    public enum TraceSeverity { None, Verbose, Medium, High, Unexpected }

    public enum EventSeverity { None, Information, Warning, Error }

    public class SPDiagnosticsCategory
    {
        public SPDiagnosticsCategory(string name, TraceSeverity traceSeverity, EventSeverity eventSeverity)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>The trace log: entries go to System.Diagnostics.Trace under their category's name.</summary>
    public class SPDiagnosticsService
    {
        public static SPDiagnosticsService Local { get; } = new SPDiagnosticsService();

        public void WriteTrace(uint id, SPDiagnosticsCategory category, TraceSeverity severity, string output, params object[] data)
        {
            string message = data == null || data.Length == 0 ? output : string.Format(output, data);
            Trace.WriteLine(string.Format("{0} {1}: {2}", id, severity, message), category.Name);
        }
    }
}
