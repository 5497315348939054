// Stand-in for Microsoft.SharePoint.dll (SharePoint Server object model): activated features and their properties,
// feature receivers, and the installed definitions read from the hive (the folder of the setting SP_HIVE,
// environment, by default the program's folder): TEMPLATE/FEATURES/*/feature.xml and TEMPLATE/XML/fldtypes*.xml.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPFeature
    {
        internal SPFeature(Guid definitionId, object parent)
        {
            DefinitionId = definitionId;
            Parent = parent;
            Properties = new SPFeaturePropertyCollection();
        }

        public Guid DefinitionId { get; private set; }

        /// <summary>The web application, site collection or web the feature is activated on.</summary>
        public object Parent { get; private set; }

        public SPFeaturePropertyCollection Properties { get; private set; }
    }

    public class SPFeatureCollection : IEnumerable<SPFeature>
    {
        private readonly object parent;
        private readonly List<SPFeature> features = new List<SPFeature>();

        internal SPFeatureCollection(object parent)
        {
            this.parent = parent;
        }

        /// <summary>The activated feature with this definition id, or null when it is not active.</summary>
        public SPFeature this[Guid featureId]
        {
            get { return features.FirstOrDefault(f => f.DefinitionId == featureId); }
        }

        public int Count { get { return features.Count; } }

        /// <summary>Activates the feature, then runs the FeatureActivated of the receiver its installed definition
        /// names; an active one is returned as it is.</summary>
        public SPFeature Add(Guid featureId)
        {
            SPFeature feature = this[featureId];
            if (feature == null)
            {
                feature = new SPFeature(featureId, parent);
                features.Add(feature);
                SPFeatureReceiver receiver = SPHive.FeatureReceiver(featureId);
                if (receiver != null)
                    receiver.FeatureActivated(new SPFeatureReceiverProperties(feature));
            }
            return feature;
        }

        /// <summary>Runs the receiver's FeatureDeactivating, then deactivates the feature.</summary>
        public void Remove(Guid featureId)
        {
            SPFeature feature = this[featureId];
            if (feature == null)
                throw new ArgumentException(string.Format("The feature {0} is not activated.", featureId));
            SPFeatureReceiver receiver = SPHive.FeatureReceiver(featureId);
            if (receiver != null)
                receiver.FeatureDeactivating(new SPFeatureReceiverProperties(feature));
            features.Remove(feature);
        }

        public IEnumerator<SPFeature> GetEnumerator() { return features.ToList().GetEnumerator(); }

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

    public class SPFeatureReceiverProperties
    {
        internal SPFeatureReceiverProperties(SPFeature feature)
        {
            Feature = feature;
        }

        public SPFeature Feature { get; private set; }
    }

    /// <summary>Base of a feature's receiver; each event does nothing unless the receiver overrides it.</summary>
    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
    }

    /// <summary>The installed definitions: features by their Id, with ReceiverAssembly and ReceiverClass, and
    /// field types by their TypeName, with FieldTypeClass.</summary>
    internal static partial class SPHive
    {
        private static IEnumerable<XElement> Load(string folder, string pattern)
        {
            string hive = Environment.GetEnvironmentVariable("SP_HIVE");
            string path = Path.Combine(string.IsNullOrEmpty(hive) ? AppDomain.CurrentDomain.BaseDirectory : hive, "TEMPLATE", folder);
            return Directory.Exists(path)
                ? Directory.GetFiles(path, pattern, SearchOption.AllDirectories).Select(f => XDocument.Load(f, LoadOptions.SetBaseUri).Root)
                : Enumerable.Empty<XElement>();
        }

        internal static SPFeatureReceiver FeatureReceiver(Guid featureId)
        {
            XElement feature = Load("FEATURES", "feature.xml").FirstOrDefault(f => new Guid((string)f.Attribute("Id")) == featureId);
            if (feature == null || feature.Attribute("ReceiverClass") == null)
                return null;
            return (SPFeatureReceiver)Activator.CreateInstance(Type.GetType((string)feature.Attribute("ReceiverClass") + ", " + (string)feature.Attribute("ReceiverAssembly"), true));
        }

        internal static Type FieldTypeClass(string typeName)
        {
            Func<XElement, string, string> field = (fieldType, name) =>
                fieldType.Elements().Where(e => e.Name.LocalName == "Field" && (string)e.Attribute("Name") == name).Select(e => e.Value.Trim()).FirstOrDefault();
            return Load("XML", "fldtypes*.xml").SelectMany(types => types.Elements().Where(e => e.Name.LocalName == "FieldType"))
                .Where(t => field(t, "TypeName") == typeName).Select(t => Type.GetType(field(t, "FieldTypeClass"), true)).FirstOrDefault();
        }
    }
}
