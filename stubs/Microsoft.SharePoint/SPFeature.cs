// Stand-in for Microsoft.SharePoint.dll (SharePoint Server object model): activated features and their properties,
// feature receivers, the elements of their manifests (Module files are put in their lists on activation), and the
// installed definitions read from the hive (the folder of the setting SP_HIVE, environment, by default the program's
// folder): TEMPLATE/FEATURES/*/feature.xml and TEMPLATE/XML/fldtypes*.xml.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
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

        /// <summary>The installed definition the feature was activated from.</summary>
        public SPFeatureDefinition Definition { get { return new SPFeatureDefinition(DefinitionId); } }
    }

    /// <summary>An installed feature: its feature.xml in the hive, with the elements of its element manifests.</summary>
    public class SPFeatureDefinition
    {
        internal SPFeatureDefinition(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; private set; }

        /// <summary>The elements of the feature's manifests, their "$Resources:file,key;" attribute values read in
        /// this culture from the web application's global resources while a request runs.</summary>
        public SPElementDefinitionCollection GetElementDefinitions(CultureInfo ci)
        {
            return new SPElementDefinitionCollection(SPHive.Elements(Id).Select(element =>
            {
                foreach (XAttribute attribute in element.DescendantsAndSelf().Attributes())
                    attribute.Value = Regex.Replace(attribute.Value, @"\$Resources:([^,;]+),([^;]+);", m => HttpContext.Current == null ? m.Value
                        : HttpContext.GetGlobalResourceObject(m.Groups[1].Value, m.Groups[2].Value, ci) as string ?? m.Value);
                var document = new XmlDocument();
                document.Load(element.CreateReader());
                return new SPElementDefinition(element.Name.LocalName, document.DocumentElement);
            }));
        }
    }

    /// <summary>An element of a feature's manifest (Module, CustomAction, CustomActionGroup, Workflow): its name and its XML.</summary>
    public class SPElementDefinition
    {
        internal SPElementDefinition(string elementType, XmlNode xmlDefinition)
        {
            ElementType = elementType;
            XmlDefinition = xmlDefinition;
        }

        public string ElementType { get; private set; }

        public XmlNode XmlDefinition { get; private set; }
    }

    public class SPElementDefinitionCollection : IEnumerable<SPElementDefinition>
    {
        private readonly List<SPElementDefinition> elements;

        internal SPElementDefinitionCollection(IEnumerable<SPElementDefinition> elements)
        {
            this.elements = elements.ToList();
        }

        public int Count { get { return elements.Count; } }

        public IEnumerator<SPElementDefinition> GetEnumerator() { return elements.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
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

        /// <summary>Activates the feature: puts the files of its Module elements in the site's root web (or the web),
        /// then runs the FeatureActivated of the receiver its installed definition names; an active one is returned as it is.</summary>
        public SPFeature Add(Guid featureId)
        {
            SPFeature feature = this[featureId];
            if (feature == null)
            {
                feature = new SPFeature(featureId, parent);
                features.Add(feature);
                SPWeb web = parent as SPWeb ?? (parent is SPSite ? ((SPSite)parent).RootWeb : null);
                if (web != null)
                    SPHive.ProvisionModules(featureId, web);
                SPFeatureReceiver receiver = SPHive.FeatureReceiver(featureId);
                if (receiver != null)
                    receiver.FeatureActivated(new SPFeatureReceiverProperties(feature));
            }
            return feature;
        }

        /// <summary>Runs the receiver's FeatureDeactivating, then deactivates the feature; as in SharePoint, the files
        /// its Modules put in lists stay there.</summary>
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
        /// <summary>The hive's folder: the setting SP_HIVE (environment), by default the program's folder.</summary>
        internal static string Root
        {
            get
            {
                string hive = Environment.GetEnvironmentVariable("SP_HIVE");
                return string.IsNullOrEmpty(hive) ? AppDomain.CurrentDomain.BaseDirectory : hive;
            }
        }

        private static IEnumerable<XElement> Load(string folder, string pattern)
        {
            string path = Path.Combine(Root, "TEMPLATE", folder);
            return Directory.Exists(path)
                ? Directory.GetFiles(path, pattern, SearchOption.AllDirectories).Select(f => XDocument.Load(f, LoadOptions.SetBaseUri).Root)
                : Enumerable.Empty<XElement>();
        }

        /// <summary>The feature.xml of the installed feature with this id, or null.</summary>
        private static XElement Feature(Guid featureId)
        {
            return Load("FEATURES", "feature.xml").FirstOrDefault(f => new Guid((string)f.Attribute("Id")) == featureId);
        }

        /// <summary>A path below the folder of the feature.xml.</summary>
        private static string FeaturePath(XElement feature, string location)
        {
            return Path.Combine(Path.GetDirectoryName(new Uri(feature.BaseUri).LocalPath), location.Replace('\\', Path.DirectorySeparatorChar));
        }

        /// <summary>The elements of the element manifests that the feature's feature.xml lists (ElementManifests/ElementManifest,
        /// Location relative to the feature's folder).</summary>
        internal static IEnumerable<XElement> Elements(Guid featureId)
        {
            XElement feature = Feature(featureId);
            return feature == null ? Enumerable.Empty<XElement>() : feature.Descendants().Where(e => e.Name.LocalName == "ElementManifest")
                .SelectMany(m => XDocument.Load(FeaturePath(feature, (string)m.Attribute("Location"))).Root.Elements()).ToList();
        }

        /// <summary>Adds each File of the feature's Module elements (its Path below the feature's folder and the Module's Path)
        /// to the web's folder at the Module's Url, under the File's Url, and sets its Property elements on the file's item.</summary>
        internal static void ProvisionModules(Guid featureId, SPWeb web)
        {
            XElement feature = Feature(featureId);
            foreach (XElement module in Elements(featureId).Where(e => e.Name.LocalName == "Module"))
                foreach (XElement file in module.Elements().Where(e => e.Name.LocalName == "File"))
                {
                    string source = FeaturePath(feature, Path.Combine((string)module.Attribute("Path") ?? "", (string)file.Attribute("Path")));
                    SPFile added = web.GetFolder((string)module.Attribute("Url") ?? "").Files.Add((string)file.Attribute("Url") ?? Path.GetFileName(source), File.ReadAllBytes(source), true);
                    if (added.ListItemAllFields == null)
                        continue;
                    foreach (XElement property in file.Elements().Where(e => e.Name.LocalName == "Property"))
                        added.ListItemAllFields[(string)property.Attribute("Name")] = (string)property.Attribute("Value");
                    added.ListItemAllFields.Update();
                }
        }

        internal static SPFeatureReceiver FeatureReceiver(Guid featureId)
        {
            XElement feature = Feature(featureId);
            if (feature == null || feature.Attribute("ReceiverClass") == null)
                return null;
            return (SPFeatureReceiver)Activator.CreateInstance(Type.GetType((string)feature.Attribute("ReceiverClass") + ", " + (string)feature.Attribute("ReceiverAssembly"), true));
        }

        /// <summary>The FieldType elements of the hive's field types.</summary>
        internal static IEnumerable<XElement> FieldTypes()
        {
            return Load("XML", "fldtypes*.xml").SelectMany(types => types.Elements().Where(e => e.Name.LocalName == "FieldType"));
        }

        /// <summary>The text of a FieldType's Field element of this name, or null.</summary>
        internal static string FieldTypeValue(XElement fieldType, string name)
        {
            return fieldType.Elements().Where(e => e.Name.LocalName == "Field" && (string)e.Attribute("Name") == name).Select(e => e.Value.Trim()).FirstOrDefault();
        }

        internal static Type FieldTypeClass(string typeName)
        {
            return FieldTypes().Where(t => FieldTypeValue(t, "TypeName") == typeName && FieldTypeValue(t, "FieldTypeClass") != null)
                .Select(t => Type.GetType(FieldTypeValue(t, "FieldTypeClass"), true)).FirstOrDefault();
        }
    }
}
