// Stand-in for Microsoft.Office.Server.Search.dll (namespace Microsoft.Office.Server.Search.Administration): the search
// service of the in-memory farm. SearchService.Service.CreateApplication (which the farm calls when it starts) provisions
// a search service application under the query and site settings service, with the proxy that sites reach it through;
// the application holds its schema
// (categories, crawled and managed properties), result sources and result types, and what one call stores the next finds.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Server.Search.Administration.Query;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Microsoft.Office.Server.Search.Administration
{
    public class SearchService : SPService
    {
        private SearchService(SPFarm farm) : base("OSearch15", farm)
        {
        }

        /// <summary>The farm's search service, installed in the farm on first use.</summary>
        public static SearchService Service
        {
            get { return Installed(() => new SearchService(SPFarm.Local)); }
        }

        /// <summary>The search service applications, which the query and site settings service hosts.</summary>
        public SPPersistedObjectCollection<SearchServiceApplication> SearchApplications
        {
            get { return new SPPersistedObjectCollection<SearchServiceApplication>(SearchQueryAndSiteSettingsService.Service); }
        }

        /// <summary>Creates a search service application and connects the farm's sites to it through its proxy.</summary>
        public SearchServiceApplication CreateApplication(string name)
        {
            var application = new SearchServiceApplication(name, SearchQueryAndSiteSettingsService.Service);
            application.Update();
            new SearchServiceApplicationProxy(name, application).Update();
            return application;
        }

        internal static T Installed<T>(Func<T> create) where T : SPService
        {
            lock (typeof(SearchService))
            {
                T service = SPFarm.Local.Services.GetValue<T>();
                if (service == null)
                {
                    service = create();
                    service.Update();
                }
                return service;
            }
        }
    }

    public class SearchQueryAndSiteSettingsService : SPService
    {
        private SearchQueryAndSiteSettingsService(SPFarm farm) : base("SearchQueryAndSiteSettingsService", farm)
        {
        }

        internal static SearchQueryAndSiteSettingsService Service
        {
            get { return SearchService.Installed(() => new SearchQueryAndSiteSettingsService(SPFarm.Local)); }
        }
    }

    /// <summary>A new application holds the SharePoint category, into which SharePoint columns are crawled as
    /// ows_ properties, and the query providers its result sources can use.</summary>
    public class SearchServiceApplication : SPServiceApplication
    {
        internal readonly List<Category> Categories = new List<Category>();
        internal readonly List<ManagedProperty> ManagedProperties = new List<ManagedProperty>();
        internal readonly List<Source> Sources = new List<Source>();
        internal readonly List<ResultItemType> ResultItemTypes = new List<ResultItemType>();
        internal readonly Dictionary<string, ProviderInfo> Providers;

        internal SearchServiceApplication(string name, SPService service) : base(name, service)
        {
            Categories.Add(new Category("SharePoint", new Guid("00130329-0000-0130-c000-000000131346")));
            Providers = new[] { "Local SharePoint Provider", "Remote SharePoint Provider", "OpenSearch Provider", "Exchange Provider", "Local People Provider" }
                .ToDictionary(p => p, p => new ProviderInfo(p));
        }
    }

    public class SearchServiceApplicationProxy : SPServiceApplicationProxy
    {
        internal SearchServiceApplicationProxy(string name, SearchServiceApplication application) : base(name)
        {
            Application = application;
        }

        internal SearchServiceApplication Application { get; private set; }

        /// <summary>The committed result source of that name and owner, or null.</summary>
        public SourceRecord GetResultSourceByName(string name, SearchObjectOwner owner)
        {
            return new FederationManager(this).GetSourceByName(name, owner);
        }

        /// <summary>The result types of the owner (and, with includeHigherLevels, of the search application), with
        /// that name and result source when they are given.</summary>
        public ResultItemType[] GetResultItemTypes(string name, Guid? sourceId, SearchObjectOwner owner, bool includeHigherLevels)
        {
            lock (Application.ResultItemTypes)
                return Application.ResultItemTypes.Where(t => (t.Owner.Equals(owner) || includeHigherLevels && t.Owner.Level == SearchObjectLevel.Ssa)
                    && (name == null || t.Name == name) && (sourceId == null || t.SourceID == sourceId)).ToArray();
        }

        public ResultItemType AddResultItemType(ResultItemType resultItemType)
        {
            lock (Application.ResultItemTypes)
                Application.ResultItemTypes.Add(resultItemType);
            return resultItemType;
        }

        public void DeleteResultItemType(ResultItemType resultItemType)
        {
            lock (Application.ResultItemTypes)
                Application.ResultItemTypes.Remove(resultItemType);
        }
    }

    public enum SearchObjectLevel { SPWeb, SPSite, Ssa }

    /// <summary>Who a search object belongs to: a web, a site collection or the search application.</summary>
    public class SearchObjectOwner
    {
        private readonly Guid id;

        public SearchObjectOwner(SearchObjectLevel level, SPWeb web)
        {
            Level = level;
            id = level == SearchObjectLevel.SPWeb ? web.ID : level == SearchObjectLevel.SPSite ? web.Site.ID : Guid.Empty;
        }

        public SearchObjectLevel Level { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as SearchObjectOwner;
            return other != null && other.Level == Level && other.id == id;
        }

        public override int GetHashCode()
        {
            return id.GetHashCode() ^ (int)Level;
        }
    }

    /// <summary>The search schema of a search service application.</summary>
    public class Schema
    {
        private readonly SearchServiceApplication application;

        public Schema(SearchServiceApplication application)
        {
            this.application = application;
        }

        public ManagedPropertyCollection AllManagedProperties
        {
            get { return new ManagedPropertyCollection(application); }
        }

        public CategoryCollection AllCategories
        {
            get { return new CategoryCollection(application); }
        }

        /// <summary>Up to maxNumber crawled properties whose names hold the filter, of the named category (all for
        /// an empty name), and only those mapped to a managed property unless includeUnmapped; requestId names the call.</summary>
        public IEnumerable<CrawledProperty> QueryCrawledProperties(string filter, int maxNumber, Guid requestId, string categoryName, bool includeUnmapped)
        {
            lock (application.Categories)
                return application.Categories.Where(c => string.IsNullOrEmpty(categoryName) || c.Name == categoryName)
                    .SelectMany(c => c.CrawledProperties)
                    .Where(p => p.Name.IndexOf(filter ?? "", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Where(p => includeUnmapped || application.ManagedProperties.Any(m => m.Mappings.Any(x => x.CrawledPropset == p.Propset && x.CrawledPropertyName == p.Name)))
                    .Take(maxNumber).ToList();
        }
    }

    public class CategoryCollection
    {
        private readonly SearchServiceApplication application;

        internal CategoryCollection(SearchServiceApplication application)
        {
            this.application = application;
        }

        /// <summary>The category of the property set; a KeyNotFoundException when the schema has none.</summary>
        public Category this[Guid propset]
        {
            get
            {
                lock (application.Categories)
                {
                    Category category = application.Categories.FirstOrDefault(c => c.Propset == propset);
                    if (category == null)
                        throw new KeyNotFoundException(string.Format("No category has the property set {0}.", propset));
                    return category;
                }
            }
        }
    }

    /// <summary>A category of crawled properties, named by its property set.</summary>
    public class Category
    {
        internal readonly List<CrawledProperty> CrawledProperties = new List<CrawledProperty>();

        internal Category(string name, Guid propset)
        {
            Name = name;
            Propset = propset;
        }

        public string Name { get; private set; }

        public Guid Propset { get; private set; }

        public CrawledProperty CreateCrawledProperty(string name, bool isNameEnum, Guid propset)
        {
            var property = new CrawledProperty(name, propset);
            lock (CrawledProperties)
                CrawledProperties.Add(property);
            return property;
        }

        /// <summary>The schema holds the category itself, with its crawled properties; Update has nothing left to store.</summary>
        public void Update()
        {
        }
    }

    public class CrawledProperty
    {
        internal CrawledProperty(string name, Guid propset)
        {
            Name = name;
            Propset = propset;
        }

        public string Name { get; private set; }

        public Guid Propset { get; private set; }
    }

    public enum ManagedDataType { Text, Integer, Decimal, DateTime, YesNo, Double, Binary }

    public enum SortableType { None, Enabled }

    public class ManagedPropertyCollection : IEnumerable<ManagedProperty>
    {
        private readonly SearchServiceApplication application;

        internal ManagedPropertyCollection(SearchServiceApplication application)
        {
            this.application = application;
        }

        private List<ManagedProperty> Items
        {
            get { lock (application.ManagedProperties) return application.ManagedProperties.ToList(); }
        }

        public bool Contains(string name)
        {
            return Items.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The managed property of that name (names are case-insensitive), or null.</summary>
        public ManagedProperty this[string name]
        {
            get { return Items.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>Adds a managed property to the schema, with the next free property id.</summary>
        public ManagedProperty Create(string name, ManagedDataType managedType)
        {
            lock (application.ManagedProperties)
            {
                var property = new ManagedProperty(name, managedType, application.ManagedProperties.Select(p => p.PID).DefaultIfEmpty(0).Max() + 1);
                application.ManagedProperties.Add(property);
                return property;
            }
        }

        public IEnumerator<ManagedProperty> GetEnumerator() { return Items.GetEnumerator(); }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ManagedProperty
    {
        internal List<Mapping> Mappings = new List<Mapping>();

        internal ManagedProperty(string name, ManagedDataType managedType, int pid)
        {
            Name = name;
            ManagedType = managedType;
            PID = pid;
        }

        public string Name { get; private set; }

        public ManagedDataType ManagedType { get; private set; }

        public int PID { get; private set; }

        public bool Queryable { get; set; }

        public bool Searchable { get; set; }

        public bool SafeForAnonymous { get; set; }

        public bool Retrievable { get; set; }

        public bool Refinable { get; set; }

        public bool Sortable { get; set; }

        public SortableType SortableType { get; set; }

        public bool HasMultipleValues { get; set; }

        /// <summary>A copy of the crawled properties mapped to this one.</summary>
        public MappingCollection GetMappings()
        {
            var mappings = new MappingCollection();
            mappings.AddRange(Mappings);
            return mappings;
        }

        public void SetMappings(MappingCollection mappings)
        {
            Mappings = mappings.ToList();
        }

        /// <summary>The schema holds the property itself, with its settings; Update has nothing left to store.</summary>
        public void Update()
        {
        }
    }

    public class MappingCollection : List<Mapping>
    {
    }

    /// <summary>Maps a crawled property to a managed property.</summary>
    public class Mapping
    {
        public Guid CrawledPropset { get; set; }

        public string CrawledPropertyName { get; set; }

        public int ManagedPid { get; set; }
    }

    /// <summary>Picks the display template of the search results its rules match.</summary>
    public class ResultItemType
    {
        public ResultItemType(SearchObjectOwner owner)
        {
            Owner = owner;
        }

        public SearchObjectOwner Owner { get; private set; }

        public string Name { get; set; }

        /// <summary>The result source the type applies to; Guid.Empty for all.</summary>
        public Guid SourceID { get; set; }

        public string DisplayTemplateUrl { get; set; }

        public PropertyRuleCollection Rules { get; set; }

        /// <summary>Whether the type's properties are fetched with every query; only search administration sets it.</summary>
        public bool OptimizeForFrequentUse { get; internal set; }
    }

    /// <summary>A result matches the rule when its managed property equals one of the values.</summary>
    public class PropertyRule
    {
        public PropertyRule(string propertyName, params string[] values)
        {
            PropertyName = propertyName;
            PropertyValues = values.ToList();
        }

        public string PropertyName { get; private set; }

        public List<string> PropertyValues { get; private set; }

        /// <summary>The rules of search's built-in result types, by content kind.</summary>
        public static class MappedPropertyRules
        {
            internal static readonly PropertyRule Word = new PropertyRule("FileType", "doc", "docx", "docm", "dot", "dotx", "dotm");
            internal static readonly PropertyRule Excel = new PropertyRule("FileType", "xls", "xlsx", "xlsm", "xlsb", "xlt", "xltx", "xltm");
            internal static readonly PropertyRule PowerPoint = new PropertyRule("FileType", "ppt", "pptx", "pptm", "pot", "potx", "potm", "pps", "ppsx", "ppsm");
            internal static readonly PropertyRule PDF = new PropertyRule("FileType", "pdf");
            internal static readonly PropertyRule Text = new PropertyRule("FileType", "txt");
        }
    }

    public class PropertyRuleCollection : List<PropertyRule>
    {
        public PropertyRuleCollection(IEnumerable<PropertyRule> rules) : base(rules)
        {
        }
    }
}
