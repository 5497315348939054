/*
 * Creates or updates a search managed property and maps crawled properties to it.
 * ManagedPropertyManager reads the search schema once at construction, caching up to 1000000
 * crawled properties and the managed property collection. AddManagedPropertyWithMapping finds or
 * creates the managed property, turns on its query, search, retrieve, refine and sort flags, and
 * for each crawled name finds or creates an ows_-prefixed crawled property, adding a mapping when
 * none exists for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Server.Search.Administration;

namespace ESRI.ArcGIS.Mapping.SharePoint.Search
{
    class PropertySetGuid
    {
        public static Guid SharePoint = new Guid("00130329-0000-0130-c000-000000131346");
    }

    class ManagedPropertyManager
    {
        private Schema _schema;
        private IEnumerable<CrawledProperty> _crawledProperties;
        private ManagedPropertyCollection _allManagedProperties;
        public ManagedPropertyManager(SearchServiceApplication searchApp)
        {
           this._schema = new Schema(searchApp);
           // Fetched once here; lookups in AddCrawledProperty search this snapshot rather than
           // querying the schema again.
           this._crawledProperties = _schema.QueryCrawledProperties(string.Empty, 1000000, Guid.NewGuid(), string.Empty, true).Cast<CrawledProperty>();
           this._allManagedProperties = _schema.AllManagedProperties;
        }

        private CrawledProperty AddCrawledProperty(string propertyName, Guid propSetId)
        {
            // Names are matched and created with the ows_ prefix, so passing Title looks for
            // ows_Title, compared case-sensitively.
            propertyName = "ows_" + propertyName;
            CrawledProperty c_property =  _crawledProperties.FirstOrDefault(c => c.Name.Equals(propertyName));
            if (c_property == null)
            {
                // The new crawled property is created in the category whose id equals the property
                // set id passed in.
                Category propertyCategory = _schema.AllCategories[propSetId];
                c_property = propertyCategory.CreateCrawledProperty(propertyName, false, propSetId);
                propertyCategory.Update();
            }
            return c_property;
        }

        public void AddManagedPropertyWithMapping(string m_propertyName, IEnumerable<string> c_propertyNames, Guid propSetId, ManagedDataType dataType, bool supportMultiple)
        {
            // A null or empty name throws before the schema is touched.
            if (string.IsNullOrEmpty(m_propertyName))
            {
                throw new ArgumentNullException("propertyName");
            }

            ManagedProperty managedProperty = null;
            CrawledProperty crawledProperty = null;

            // An existing managed property is reused as is, so dataType only takes effect when the
            // property is created.
            if (_allManagedProperties.Contains(m_propertyName))
            {
                managedProperty = _allManagedProperties[m_propertyName];
            }
            else
            {
                managedProperty = _allManagedProperties.Create(m_propertyName, dataType);
            }

            if (managedProperty != null)
            {
                managedProperty.Queryable = true;
                managedProperty.Searchable = true;
                managedProperty.SafeForAnonymous = true;
                managedProperty.Retrievable = true;
                managedProperty.Refinable = true;
                managedProperty.Sortable = true;
                managedProperty.HasMultipleValues = supportMultiple;
                managedProperty.SortableType = SortableType.None;

                foreach (string c_propertyName in c_propertyNames)
                {
                    crawledProperty = AddCrawledProperty(c_propertyName, propSetId);
                    if(crawledProperty!=null)
                    {
                        var mappings = managedProperty.GetMappings();
                        // Mappings are compared by crawled property name; a match skips adding, so
                        // repeated calls do not duplicate a mapping.
                        Microsoft.Office.Server.Search.Administration.Mapping existing = mappings
                            .FirstOrDefault(c => c.CrawledPropertyName.Equals(crawledProperty.Name));
                        if (existing == null)
                        {
                            mappings.Add(new Microsoft.Office.Server.Search.Administration.Mapping()
                            {
                                CrawledPropset = crawledProperty.Propset,
                                CrawledPropertyName = crawledProperty.Name,
                                ManagedPid = managedProperty.PID
                            });
                            managedProperty.SetMappings(mappings);
                        }
                    }
                }
                // Update persists the flag settings made above.
                managedProperty.Update();
            }
            else
            {
                throw new System.Exception("ManagedProperty creation failed.");
            }
        }
    }
}
