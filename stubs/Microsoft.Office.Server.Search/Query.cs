// Stand-in for Microsoft.Office.Server.Search.dll (namespaces Microsoft.Office.Server.Search.Administration.Query,
// .Query.Rules and .WebControls): result sources of a search service application, and the search result web part.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls.WebParts;
using Microsoft.Office.Server.Search.Query.Rules;

namespace Microsoft.Office.Server.Search.Administration.Query
{
    public class SourceRecord
    {
        public Guid Id { get; protected set; }

        public string Name { get; set; }
    }

    /// <summary>A result source: the query its provider runs, transformed by its query template.</summary>
    public class Source : SourceRecord
    {
        private readonly SearchServiceApplication application;

        internal Source(SearchServiceApplication application, SearchObjectOwner owner)
        {
            this.application = application;
            Id = Guid.NewGuid();
            Owner = owner;
        }

        public SearchObjectOwner Owner { get; private set; }

        public string Description { get; set; }

        public Guid ProviderId { get; set; }

        public string QueryTemplate { get; private set; }

        public QueryTransformProperties QueryTransformProperties { get; private set; }

        public void CreateQueryTransform(QueryTransformProperties overrideProperties, string queryTemplate)
        {
            QueryTransformProperties = overrideProperties;
            QueryTemplate = queryTemplate;
        }

        /// <summary>Stores the source in its search application, in place of its earlier state.</summary>
        public void Commit()
        {
            lock (application.Sources)
            {
                application.Sources.RemoveAll(s => s.Id == Id);
                application.Sources.Add(this);
            }
        }
    }

    public class ProviderInfo
    {
        internal ProviderInfo(string name)
        {
            Id = Guid.NewGuid();
            Name = name;
        }

        public Guid Id { get; private set; }

        public string Name { get; private set; }
    }

    /// <summary>The result sources of the proxy's search application.</summary>
    public class FederationManager
    {
        private readonly SearchServiceApplication application;

        public FederationManager(SearchServiceApplicationProxy proxy)
        {
            application = proxy.Application;
        }

        /// <summary>The committed source of that name and owner, or null.</summary>
        public Source GetSourceByName(string name, SearchObjectOwner owner)
        {
            lock (application.Sources)
                return application.Sources.FirstOrDefault(s => s.Name == name && s.Owner.Equals(owner));
        }

        /// <summary>A new source of the owner; Commit stores it.</summary>
        public Source CreateSource(SearchObjectOwner owner)
        {
            return new Source(application, owner);
        }

        public void RemoveSource(Source source)
        {
            lock (application.Sources)
                application.Sources.RemoveAll(s => s.Id == source.Id);
        }

        /// <summary>The query providers, by name.</summary>
        public Dictionary<string, ProviderInfo> ListProviders()
        {
            return new Dictionary<string, ProviderInfo>(application.Providers);
        }
    }
}

namespace Microsoft.Office.Server.Search.Query.Rules
{
    /// <summary>Query properties that a query transform overrides, by name.</summary>
    public class QueryTransformProperties : Dictionary<string, object>
    {
    }
}

namespace Microsoft.Office.Server.Search.WebControls
{
    /// <summary>The search results web part: its item display template, whether result types choose the template
    /// instead, and the query its data provider sends (as JSON). The results themselves come from the search engine,
    /// which the stand-in farm has not.</summary>
    public class ResultScriptWebPart : WebPart
    {
        public string ItemTemplateId { get; set; }

        public bool BypassResultTypes { get; set; }

        public string DataProviderJSON { get; set; }
    }
}
