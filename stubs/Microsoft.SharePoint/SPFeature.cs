// Stand-in for Microsoft.SharePoint.dll (SharePoint Server object model): activated features and their properties.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint
{
    public class SPFeature
    {
        internal SPFeature(Guid definitionId)
        {
            DefinitionId = definitionId;
            Properties = new SPFeaturePropertyCollection();
        }

        public Guid DefinitionId { get; private set; }

        public SPFeaturePropertyCollection Properties { get; private set; }
    }

    public class SPFeatureCollection : IEnumerable<SPFeature>
    {
        private readonly List<SPFeature> features = new List<SPFeature>();

        /// <summary>The activated feature with this definition id, or null when it is not active.</summary>
        public SPFeature this[Guid featureId]
        {
            get { return features.FirstOrDefault(f => f.DefinitionId == featureId); }
        }

        public int Count { get { return features.Count; } }

        /// <summary>Activates the feature; an active one is returned as it is.</summary>
        public SPFeature Add(Guid featureId)
        {
            SPFeature feature = this[featureId];
            if (feature == null)
            {
                feature = new SPFeature(featureId);
                features.Add(feature);
            }
            return feature;
        }

        public IEnumerator<SPFeature> GetEnumerator() { return features.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPFeatureProperty
    {
        public SPFeatureProperty(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }

        public string Value { get; set; }
    }

    public class SPFeaturePropertyCollection : IEnumerable<SPFeatureProperty>
    {
        private readonly List<SPFeatureProperty> properties = new List<SPFeatureProperty>();

        /// <summary>The property of this name, or null.</summary>
        public SPFeatureProperty this[string name]
        {
            get { return properties.FirstOrDefault(p => p.Name == name); }
        }

        /// <summary>Adds the property, replacing one of the same name.</summary>
        public void Add(SPFeatureProperty property)
        {
            properties.RemoveAll(p => p.Name == property.Name);
            properties.Add(property);
        }

        public IEnumerator<SPFeatureProperty> GetEnumerator() { return properties.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
