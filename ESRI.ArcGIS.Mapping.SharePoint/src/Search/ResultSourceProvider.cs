/*
 * Two fluent builders set up search objects at site collection level for a given web.
 * ResultSourceBuilder replaces any result source of the same name with a new one carrying a
 * description, provider and query transform. ResultTypeBuilder deletes result types of the same
 * name and returns a new one with a display template and property rules. Setters only record
 * values and return the builder, so callers chain them before build, which reads the recorded
 * values at that point. CommonPropertyRule fetches a built-in property rule by field name through
 * reflection.
 */
using System;
using Microsoft.Office.Server.Search.Administration.Query;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.Office.Server.Search.Query.Rules;
using Microsoft.SharePoint;
using System.Reflection;

namespace ESRI.ArcGIS.Mapping.SharePoint.Search
{
    public class ResultSourceBuilder
    {
        private SPWeb Web;
        private SearchServiceApplicationProxy SearchAppProxy;
        private string Name;
        private string Description;
        private Guid ProviderId;
        private string Transform;
        private FederationManager FedManager;
        public ResultSourceBuilder(SearchServiceApplicationProxy SearchAppProxy, SPWeb Web)
        {
            this.Web = Web;
            this.SearchAppProxy = SearchAppProxy;
            FedManager = new FederationManager(SearchAppProxy);
        }
        public Source build()
        {
            SearchObjectOwner owner = new SearchObjectOwner(SearchObjectLevel.SPSite, Web);
            // Any source with this name at site collection level is removed first, so repeated
            // builds leave one source of that name instead of duplicates.
            Source source = FedManager.GetSourceByName(Name, owner);
            if (source != null)
            {
                FedManager.RemoveSource(source);
            }
            source = FedManager.CreateSource(owner);
            source.Name = Name;
            source.Description = Description;
            source.ProviderId = ProviderId;
            // The stored transform text is attached with default QueryTransformProperties.
            source.CreateQueryTransform(new QueryTransformProperties(), Transform);
            return source;
        }

        public ResultSourceBuilder setName(string Name) {
            this.Name = Name;
            return this;
        }

        public ResultSourceBuilder setDescription(string Description) {
            this.Description = Description;
            return this;
        }

        public ResultSourceBuilder setProvider(string ProviderId) {
            // Looks the provider up by name in the federation manager's provider list and keeps
            // only its id; the lookup happens at this call, not in build.
            this.ProviderId = FedManager.ListProviders()[ProviderId].Id;
            return this;
        }

        public ResultSourceBuilder setTransform(string Transform) {
            this.Transform = Transform;
            return this;
        }
            

    }

    public class ResultTypeBuilder
    {
        private SPWeb Web;
        private SearchServiceApplicationProxy SearchAppProxy;
        private string Name;
        private string DisplayTemplateUrl;
        private bool OptimizeForFrequentUse;
        private PropertyRuleCollection Rules;

        public ResultTypeBuilder(SearchServiceApplicationProxy SearchAppProxy, SPWeb Web)
        {
            this.Web = Web;
            this.SearchAppProxy = SearchAppProxy;
        }

        public ResultItemType build()
        {
            SearchObjectOwner owner = new SearchObjectOwner(SearchObjectLevel.SPSite, Web);

            // Every result type with a matching name is deleted, not just the first, before the
            // new one is created.
            foreach (ResultItemType type in SearchAppProxy.GetResultItemTypes(null, null, owner, false))
            {
                if (type.Name.Equals(Name))
                {
                    SearchAppProxy.DeleteResultItemType(type);
                }
            }

            ResultItemType resultItemType = new ResultItemType(owner);
            resultItemType.Name = Name;
            resultItemType.SourceID = Guid.Empty;
            resultItemType.DisplayTemplateUrl = DisplayTemplateUrl;
            resultItemType.Rules = Rules;
            // The flag is set through reflection on a property found by name; if no such public
            // property exists, GetProperty returns null and SetValue throws.
            PropertyInfo onlyResultYouCareAbout = typeof(ResultItemType).GetProperty("OptimizeForFrequentUse");
            onlyResultYouCareAbout.SetValue(resultItemType, OptimizeForFrequentUse);
            // The new type is returned without this method adding it to the proxy.
            return resultItemType;
        }

        public ResultTypeBuilder setName(string Name)
        {
            this.Name = Name;
            return this;
        }

        public ResultTypeBuilder setDisplayTemplateUrl(string DisplayTemplateUrl)
        {
            this.DisplayTemplateUrl = DisplayTemplateUrl;
            return this;
        }

        public ResultTypeBuilder setRules(PropertyRule[] rules)
        {
            // The rules array is copied into a new list, so later changes to the caller's array do
            // not reach the collection.
            Rules = new PropertyRuleCollection(new System.Collections.Generic.List<PropertyRule>(rules));
            return this;
        }

        public ResultTypeBuilder setOptimizeForFrequentUse(bool flag)
        {
            OptimizeForFrequentUse = flag;
            return this;
        }

        public static PropertyRule CommonPropertyRule(string typeOfContent)
        {
            Type tClass = typeof(PropertyRule.MappedPropertyRules);
            // Reads the non-public static field of PropertyRule.MappedPropertyRules named by
            // typeOfContent; an unknown name makes GetField return null and the next line throw
            // NullReferenceException.
            FieldInfo staticFieldInfo = tClass.GetField(typeOfContent, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            object baseRule = staticFieldInfo.GetValue(null);
            return (PropertyRule)baseRule;
        }
    }
}
