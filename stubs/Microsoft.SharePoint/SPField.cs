// Stand-in for Microsoft.SharePoint.dll (SharePoint Server object model): list fields, each held as its schema XML,
// whose attributes the properties read and write; custom field types come from the hive's fldtypes*.xml.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint
{
    public enum SPFieldType
    {
        Invalid, Text, Note, DateTime, Counter, Choice, Lookup, Number, URL, Computed, Attachments, User, Recurrence,
        ContentTypeId, ThreadIndex, WorkflowStatus, AllDayEvent, WorkflowEventType, Geolocation
    }

    public enum SPAddFieldOptions { Default }

    public enum SPUrlFieldFormatType { Hyperlink, Image }

    public static class SPBuiltInFieldId
    {
        /// <summary>The "Modified By" field of every list.</summary>
        public static readonly Guid Editor = new Guid("5e0b8a92-3c7d-4f16-9b2e-7a41d6c0e853");
    }

    /// <summary>The value of a URL field, stored as "url, description".</summary>
    public class SPFieldUrlValue
    {
        public SPFieldUrlValue()
        {
        }

        public SPFieldUrlValue(string fieldValue)
        {
            if (fieldValue == null)
                return;
            int separator = fieldValue.Replace(",,", "\0\0").IndexOf(", ", StringComparison.Ordinal);
            Url = (separator < 0 ? fieldValue : fieldValue.Substring(0, separator)).Replace(",,", ",");
            Description = separator < 0 ? null : fieldValue.Substring(separator + 2);
        }

        public string Url { get; set; }

        public string Description { get; set; }

        public override string ToString()
        {
            return (Url ?? "").Replace(",", ",,") + ", " + Description;
        }
    }

    public class SPField
    {
        private readonly XElement schema;

        /// <summary>The field of this internal name in the collection, or the one the collection is adding from its schema.</summary>
        public SPField(SPFieldCollection fields, string fieldName)
        {
            ParentCollection = fields;
            schema = fields.SchemaOf(fieldName);
        }

        /// <summary>A new field of this type, to be added to the collection.</summary>
        public SPField(SPFieldCollection fields, string typeName, string displayName)
        {
            ParentCollection = fields;
            schema = new XElement("Field", new XAttribute("Type", typeName), new XAttribute("DisplayName", displayName));
        }

        internal SPFieldCollection ParentCollection { get; private set; }

        internal XElement Schema { get { return schema; } }

        public SPList ParentList { get { return ParentCollection.List; } }

        public Guid Id { get { return schema.Attribute("ID") == null ? Guid.Empty : new Guid((string)schema.Attribute("ID")); } }

        public string InternalName { get { return GetFieldAttributeValue("Name"); } }

        public string Title
        {
            get { return GetFieldAttributeValue("DisplayName"); }
            set { SetFieldAttributeValue("DisplayName", value); }
        }

        public string TypeAsString { get { return GetFieldAttributeValue("Type"); } }

        /// <summary>The built-in type the schema names; Invalid for a custom type.</summary>
        public SPFieldType Type
        {
            get { return Enum.GetNames(typeof(SPFieldType)).Contains(TypeAsString) ? (SPFieldType)Enum.Parse(typeof(SPFieldType), TypeAsString) : SPFieldType.Invalid; }
        }

        public bool Hidden { get { return Flag("Hidden"); } set { Flag("Hidden", value); } }

        public bool Required { get { return Flag("Required"); } set { Flag("Required", value); } }

        internal bool ReadOnlyField { get { return Flag("ReadOnly"); } }

        public bool ShowInDisplayForm { get { return Flag("ShowInDisplayForm"); } set { Flag("ShowInDisplayForm", value); } }

        public bool ShowInViewForms { get { return Flag("ShowInViewForms"); } set { Flag("ShowInViewForms", value); } }

        /// <summary>The id of the list (or web) the field was created in.</summary>
        public string SourceId { get { return GetFieldAttributeValue("SourceID"); } }

        public string SchemaXml { get { return schema.ToString(SaveOptions.DisableFormatting); } }

        /// <summary>A property of the schema's Customization, or null.</summary>
        public object GetCustomProperty(string propertyName)
        {
            return schema.Descendants().Where(e => e.Name.LocalName == "Property")
                .Where(p => p.Elements().Any(n => n.Name.LocalName == "Name" && n.Value == propertyName))
                .SelectMany(p => p.Elements().Where(v => v.Name.LocalName == "Value").Select(v => (object)v.Value)).FirstOrDefault();
        }

        public virtual string GetFieldValueAsText(object value)
        {
            return value == null ? string.Empty : value.ToString();
        }

        /// <summary>The control that renders the field in a form: a text box, of several lines for a Note field.</summary>
        public virtual BaseFieldControl FieldRenderingControl
        {
            get
            {
                BaseFieldControl control = Type == SPFieldType.Note ? new NoteField() : new TextField();
                control.FieldName = InternalName;
                return control;
            }
        }

        /// <summary>The schema holds every change at once; the field's OnUpdated runs.</summary>
        public void Update()
        {
            OnUpdated();
        }

        public virtual void OnAdded(SPAddFieldOptions op)
        {
        }

        public virtual void OnUpdated()
        {
        }

        internal void SetFieldAttributeValue(string attrName, string attrValue)
        {
            schema.SetAttributeValue(attrName, attrValue);
        }

        internal string GetFieldAttributeValue(string attrName)
        {
            return (string)schema.Attribute(attrName);
        }

        private bool Flag(string name)
        {
            return string.Equals(GetFieldAttributeValue(name), "TRUE", StringComparison.OrdinalIgnoreCase);
        }

        private void Flag(string name, bool value)
        {
            SetFieldAttributeValue(name, value ? "TRUE" : "FALSE");
        }

        /// <summary>A value as the field stores it: text for text fields, a double for a Number field (text is read in the web's culture).</summary>
        internal object ToStored(object value, CultureInfo culture)
        {
            if (value == null)
                return null;
            switch (Type)
            {
                case SPFieldType.Text:
                case SPFieldType.Note:
                case SPFieldType.Choice:
                case SPFieldType.URL:
                    return value.ToString();
                case SPFieldType.Number:
                    var text = value as string;
                    return text == null ? Convert.ToDouble(value, culture) : text.Length == 0 ? null : (object)double.Parse(text, culture);
                default:
                    return value;
            }
        }
    }

    public class SPFieldMultiLineText : SPField
    {
        public SPFieldMultiLineText(SPFieldCollection fields, string fieldName) : base(fields, fieldName)
        {
        }

        public SPFieldMultiLineText(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName)
        {
        }
    }

    public class SPFieldUrl : SPField
    {
        public SPFieldUrl(SPFieldCollection fields, string fieldName) : base(fields, fieldName)
        {
        }

        public SPFieldUrl(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName)
        {
        }

        public SPUrlFieldFormatType DisplayFormat
        {
            get { return GetFieldAttributeValue("Format") == "Image" ? SPUrlFieldFormatType.Image : SPUrlFieldFormatType.Hyperlink; }
            set { SetFieldAttributeValue("Format", value.ToString()); }
        }
    }

    public class SPFieldChoice : SPField
    {
        public SPFieldChoice(SPFieldCollection fields, string fieldName) : base(fields, fieldName)
        {
        }

        public SPFieldChoice(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName)
        {
        }

        public bool FillInChoice
        {
            get { return GetFieldAttributeValue("FillInChoice") == "TRUE"; }
            set { SetFieldAttributeValue("FillInChoice", value ? "TRUE" : "FALSE"); }
        }
    }

    /// <summary>An external data column: it names an entity of the Business Data Connectivity service, and its
    /// related field holds each item's encoded entity instance id.</summary>
    public class SPBusinessDataField : SPField
    {
        public SPBusinessDataField(SPFieldCollection fields, string fieldName) : base(fields, fieldName)
        {
        }

        public SPBusinessDataField(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName)
        {
        }

        public string EntityNamespace { get { return GetFieldAttributeValue("EntityNamespace"); } set { SetFieldAttributeValue("EntityNamespace", value); } }

        public string EntityName { get { return GetFieldAttributeValue("EntityName"); } set { SetFieldAttributeValue("EntityName", value); } }

        public string SystemInstanceName { get { return GetFieldAttributeValue("SystemInstance"); } set { SetFieldAttributeValue("SystemInstance", value); } }

        public string RelatedField { get { return GetFieldAttributeValue("RelatedField"); } set { SetFieldAttributeValue("RelatedField", value); } }

        /// <summary>Adds the hidden related field "name_ID" when the column names none.</summary>
        public override void OnAdded(SPAddFieldOptions op)
        {
            if (string.IsNullOrEmpty(RelatedField))
            {
                RelatedField = InternalName + "_ID";
                if (!ParentCollection.ContainsField(RelatedField))
                    ParentCollection.AddFieldAsXml(new XElement("Field", new XAttribute("Type", "Text"), new XAttribute("Name", RelatedField),
                        new XAttribute("DisplayName", RelatedField), new XAttribute("Hidden", "TRUE")).ToString());
            }
        }
    }

    /// <summary>An installed field type, as its FieldType element in the hive describes it.</summary>
    public class SPFieldTypeDefinition
    {
        internal SPFieldTypeDefinition(XElement fieldType)
        {
            TypeName = SPHive.FieldTypeValue(fieldType, "TypeName");
            TypeDisplayName = SPHive.FieldTypeValue(fieldType, "TypeDisplayName");
            FieldEditorUserControl = SPHive.FieldTypeValue(fieldType, "FieldEditorUserControl");
            UserCreatable = string.Equals(SPHive.FieldTypeValue(fieldType, "UserCreatable"), "TRUE", StringComparison.OrdinalIgnoreCase);
        }

        public string TypeName { get; private set; }

        public string TypeDisplayName { get; private set; }

        /// <summary>The URL of the control that edits a field's settings of this type, or null.</summary>
        public string FieldEditorUserControl { get; private set; }

        public bool UserCreatable { get; private set; }
    }

    public class SPFieldTypeDefinitionCollection : IEnumerable<SPFieldTypeDefinition>
    {
        private readonly List<SPFieldTypeDefinition> definitions;

        internal SPFieldTypeDefinitionCollection(IEnumerable<SPFieldTypeDefinition> definitions)
        {
            this.definitions = definitions.ToList();
        }

        public IEnumerator<SPFieldTypeDefinition> GetEnumerator() { return definitions.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>The fields of a list, held as their schemas: as in SharePoint, each read of a field makes a new object of
    /// its type's class over its schema, so that what one object writes to the schema the next one reads.</summary>
    public class SPFieldCollection : IEnumerable<SPField>
    {
        private readonly List<XElement> schemas = new List<XElement>();

        /// <summary>The schema whose field object this thread is making.</summary>
        [ThreadStatic]
        private static XElement adding;

        internal SPFieldCollection(SPList list)
        {
            List = list;
        }

        internal SPList List { get; private set; }

        public int Count { get { return schemas.Count; } }

        /// <summary>The field of this title or internal name; throws ArgumentException when there is none.</summary>
        public SPField this[string strDisplayName] { get { return Required(Find(strDisplayName), strDisplayName); } }

        public SPField this[Guid id] { get { return Required(this.FirstOrDefault(f => f.Id == id), id.ToString()); } }

        public bool ContainsField(string fieldName)
        {
            return FindSchema(fieldName) != null;
        }

        public SPField GetField(string strName)
        {
            return Required(Find(strName), strName);
        }

        public string Add(string strDisplayName, SPFieldType type, bool bRequired)
        {
            return Add(strDisplayName, type, bRequired, false, null);
        }

        public string Add(string strDisplayName, SPFieldType type, bool bRequired, bool bCompactName, StringCollection choices)
        {
            var schema = new XElement("Field", new XAttribute("Type", type), new XAttribute("DisplayName", strDisplayName),
                new XAttribute("Required", bRequired ? "TRUE" : "FALSE"));
            if (choices != null)
                schema.Add(new XElement("CHOICES", choices.Cast<string>().Select(c => new XElement("CHOICE", c))));
            return AddFieldAsXml(schema.ToString());
        }

        /// <summary>Adds a field made by CreateNewField; its OnAdded runs.</summary>
        public string Add(SPField field)
        {
            Register(field.Schema);
            schemas.Add(field.Schema);
            field.OnAdded(SPAddFieldOptions.Default);
            return field.InternalName;
        }

        /// <summary>A new field of a built-in or installed custom type, not yet added.</summary>
        public SPField CreateNewField(string typeName, string displayName)
        {
            return (SPField)Activator.CreateInstance(ClassOf(typeName), this, typeName, displayName);
        }

        /// <summary>Adds the field the schema describes, as an object of its type's class; its OnAdded runs.</summary>
        public string AddFieldAsXml(string strXml)
        {
            XElement schema = XElement.Parse(strXml);
            Register(schema);
            schemas.Add(schema);
            SPField field = Create(schema);
            field.OnAdded(SPAddFieldOptions.Default);
            return field.InternalName;
        }

        public void Delete(string strName)
        {
            schemas.Remove(Required(Find(strName), strName).Schema);
        }

        internal SPField Find(string name)
        {
            XElement schema = FindSchema(name);
            return schema == null ? null : Create(schema);
        }

        private XElement FindSchema(string name)
        {
            return schemas.FirstOrDefault(s => (string)s.Attribute("Name") == name) ?? schemas.FirstOrDefault(s => (string)s.Attribute("DisplayName") == name);
        }

        /// <summary>A new object of the class of the schema's field type over the schema.</summary>
        private SPField Create(XElement schema)
        {
            XElement outer = adding;
            adding = schema;
            try
            {
                return (SPField)Activator.CreateInstance(ClassOf((string)schema.Attribute("Type")), this, (string)schema.Attribute("Name"));
            }
            finally
            {
                adding = outer;
            }
        }

        internal XElement SchemaOf(string fieldName)
        {
            return adding != null && (string)adding.Attribute("Name") == fieldName ? adding : Required(FindSchema(fieldName), fieldName);
        }

        internal void AddBuiltIn(string type, string name, string displayName, Guid id, bool readOnly = false)
        {
            var schema = new XElement("Field", new XAttribute("Type", type), new XAttribute("Name", name), new XAttribute("StaticName", name),
                new XAttribute("DisplayName", displayName), new XAttribute("ReadOnly", readOnly ? "TRUE" : "FALSE"));
            if (id != Guid.Empty)
                schema.SetAttributeValue("ID", id.ToString("B"));
            AddFieldAsXml(schema.ToString());
        }

        /// <summary>Gives a new field's schema its internal name (its title, encoded, made unique), its id and its source list.</summary>
        private void Register(XElement schema)
        {
            if (schema.Attribute("Name") == null)
            {
                string encoded = XmlConvert.EncodeLocalName((string)schema.Attribute("DisplayName"));
                string name = encoded;
                for (int i = 0; schemas.Any(f => (string)f.Attribute("Name") == name); i++)
                    name = encoded + i;
                schema.SetAttributeValue("Name", name);
                schema.SetAttributeValue("StaticName", name);
            }
            if (schema.Attribute("ID") == null)
                schema.SetAttributeValue("ID", Guid.NewGuid().ToString("B"));
            if (schema.Attribute("SourceID") == null)
                schema.SetAttributeValue("SourceID", List.ID.ToString("B"));
        }

        private static Type ClassOf(string typeName)
        {
            switch (typeName)
            {
                case "Note": return typeof(SPFieldMultiLineText);
                case "URL": return typeof(SPFieldUrl);
                case "Choice": return typeof(SPFieldChoice);
                case "BusinessData": return typeof(SPBusinessDataField);
            }
            if (Enum.GetNames(typeof(SPFieldType)).Contains(typeName))
                return typeof(SPField);
            Type custom = SPHive.FieldTypeClass(typeName);
            if (custom == null)
                throw new SPException(string.Format("Field type {0} is not installed properly.", typeName));
            return custom;
        }

        private static T Required<T>(T field, string name) where T : class
        {
            if (field == null)
                throw new ArgumentException(string.Format("Field '{0}' does not exist.", name));
            return field;
        }

        public IEnumerator<SPField> GetEnumerator() { return schemas.ToList().Select(Create).GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
