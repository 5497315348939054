// Stand-in for Microsoft.SharePoint.dll (SharePoint Server object model): the page and form controls (plain ASP.NET
// controls over SPContext) with the rendering templates of the hive's TEMPLATE/CONTROLTEMPLATES, the web part manager of a
// page, and the namespaces the callers import.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.SharePoint.WebControls
{
    public enum SPControlMode { Invalid, Display, Edit, New }

    /// <summary>A page under _layouts; its web is that of the request's context. The stand-in has no permission
    /// model, so every user passes as the site administrator a page may require.</summary>
    public class LayoutsPageBase : Page
    {
        protected virtual bool RequireSiteAdministrator { get { return false; } }

        public SPWeb Web { get { return SPContext.Current.Web; } }

        /// <summary>The page directive's master page token: "~masterurl/default.master" is the web's MasterUrl.</summary>
        public string DynamicMasterPageFile { get; set; }

        protected override void OnPreInit(EventArgs e)
        {
            if (string.Equals(DynamicMasterPageFile, "~masterurl/default.master", StringComparison.OrdinalIgnoreCase))
                MasterPageFile = Web.MasterUrl;
            base.OnPreInit(e);
        }
    }

    /// <summary>A control of an item form: its list and item are those set on it, else those of the request's context.</summary>
    public class FormComponent : Control
    {
        private SPList list;
        private object item;

        public SPList List
        {
            get { return list ?? (SPContext.Current != null ? SPContext.Current.List : null); }
            set { list = value; }
        }

        public object Item
        {
            get { return item ?? (SPContext.Current != null ? SPContext.Current.ListItem : null); }
            set { item = value; }
        }

        public SPWeb Web
        {
            get { return List != null ? List.ParentWeb : SPContext.Current.Web; }
        }

        public virtual SPControlMode ControlMode { get; set; }

        /// <summary>The control's child controls are made when it loads, so that a postback's values reach them.</summary>
        protected override void OnLoad(EventArgs e)
        {
            EnsureChildControls();
            base.OnLoad(e);
        }
    }

    public class TemplateContainer : Control, INamingContainer
    {
    }

    /// <summary>The control of one field of an item form: its Template, by default the hive's rendering template
    /// of its template name (DisplayTemplateName in display mode, else DefaultTemplateName), is instantiated in its
    /// TemplateContainer.</summary>
    public class BaseFieldControl : FormComponent
    {
        private string displayTemplateName;

        public string FieldName { get; set; }

        /// <summary>The list's field of this FieldName, or null.</summary>
        public SPField Field
        {
            get { return List != null && FieldName != null && List.Fields.ContainsField(FieldName) ? List.Fields.GetField(FieldName) : null; }
        }

        public ITemplate Template { get; set; }

        public TemplateContainer TemplateContainer { get; private set; }

        /// <summary>The name of the control's rendering template: its class name.</summary>
        protected virtual string DefaultTemplateName { get { return GetType().Name; } }

        public virtual string DisplayTemplateName
        {
            get { return displayTemplateName ?? DefaultTemplateName; }
            set { displayTemplateName = value; }
        }

        public virtual object Value { get; set; }

        /// <summary>The value the item holds in the control's field.</summary>
        public virtual object ItemFieldValue
        {
            get { return ((SPListItem)Item)[FieldName]; }
            set { ((SPListItem)Item)[FieldName] = value; }
        }

        /// <summary>Sets the control's value in its item, which the form then updates.</summary>
        public virtual void UpdateFieldValueInItem()
        {
            ItemFieldValue = Value;
        }

        /// <summary>On the form's first request, a stored item's value is shown in the control.</summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            var item = Item as SPListItem;
            if (!Page.IsPostBack && item != null && item.ID != 0 && Field != null)
                Value = ItemFieldValue;
        }

        protected override void CreateChildControls()
        {
            Controls.Clear();
            TemplateContainer = new TemplateContainer();
            ITemplate template = Template ?? SPHive.RenderingTemplate(ControlMode == SPControlMode.Display ? DisplayTemplateName : DefaultTemplateName);
            if (template != null)
                template.InstantiateIn(TemplateContainer);
            Controls.Add(TemplateContainer);
        }
    }

    /// <summary>The form control of a text field: a text box, whose text a display form shows as it is.</summary>
    public class TextField : BaseFieldControl
    {
        private TextBox textBox;

        public override object Value
        {
            get
            {
                EnsureChildControls();
                return textBox.Text;
            }
            set
            {
                EnsureChildControls();
                textBox.Text = Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture);
            }
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            textBox = new TextBox { ID = GetType().Name, TextMode = this is NoteField ? TextBoxMode.MultiLine : TextBoxMode.SingleLine };
            TemplateContainer.Controls.Add(textBox);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            if (ControlMode == SPControlMode.Display)
                writer.WriteEncodedText(textBox.Text);
            else
                base.Render(writer);
        }
    }

    /// <summary>The form control of a Note field: a text box of several lines.</summary>
    public class NoteField : TextField
    {
    }

    /// <summary>Renders its field's FieldRenderingControl, with its own list, item and mode.</summary>
    public class FormField : BaseFieldControl
    {
        protected override void CreateChildControls()
        {
            Controls.Clear();
            if (Field == null)
                return;
            BaseFieldControl control = Field.FieldRenderingControl;
            control.List = List;
            control.Item = Item;
            control.ControlMode = ControlMode;
            Controls.Add(control);
        }

        /// <summary>Sets the value of its field's control in the item.</summary>
        public override void UpdateFieldValueInItem()
        {
            EnsureChildControls();
            ((BaseFieldControl)Controls[0]).UpdateFieldValueInItem();
        }
    }

    /// <summary>Renders a FormField, each in a row of its own after the field's title, for every field of the list that is
    /// neither hidden nor read-only.</summary>
    public class ListFieldIterator : FormComponent
    {
        protected override void CreateChildControls()
        {
            Controls.Clear();
            if (List == null)
                return;
            foreach (SPField field in List.Fields.Where(f => !f.Hidden && !f.ReadOnlyField))
            {
                var row = new Control();
                row.Controls.Add(new LiteralControl("<div>" + System.Web.HttpUtility.HtmlEncode(field.Title) + ": "));
                row.Controls.Add(new FormField { FieldName = field.InternalName, List = List, Item = Item, ControlMode = ControlMode });
                row.Controls.Add(new LiteralControl("</div>"));
                Controls.Add(row);
            }
        }
    }

    /// <summary>The editor of a field type's own settings on the field's settings page.</summary>
    public interface IFieldEditor
    {
        bool DisplayAsNewSection { get; }

        void InitializeWithField(SPField field);

        void OnSaveChange(SPField field, bool isNewField);
    }
}

namespace Microsoft.SharePoint
{
    internal static partial class SPHive
    {
        /// <summary>The RenderingTemplate of this ID in the hive's TEMPLATE/CONTROLTEMPLATES/*.ascx, or null. The
        /// stand-in reads the control templates that are written as XML: server controls of the asp prefix become the
        /// Web controls of their name, other elements with runat="server" HTML controls, and the rest literal markup.</summary>
        internal static ITemplate RenderingTemplate(string id)
        {
            string path = Path.Combine(Root, "TEMPLATE", "CONTROLTEMPLATES");
            if (!Directory.Exists(path))
                return null;
            foreach (string file in Directory.GetFiles(path, "*.ascx"))
            {
                XElement markup;
                try
                {
                    markup = XElement.Parse("<ascx xmlns:asp='asp' xmlns:SharePoint='SharePoint'>"
                        + Regex.Replace(File.ReadAllText(file), "<%@.*?%>", "", RegexOptions.Singleline) + "</ascx>");
                }
                catch (XmlException)
                {
                    continue;
                }
                XElement template = markup.Elements().Where(e => e.Name.LocalName == "RenderingTemplate" && (string)e.Attribute("ID") == id)
                    .SelectMany(e => e.Elements().Where(t => t.Name.LocalName == "Template")).FirstOrDefault();
                if (template != null)
                    return new MarkupTemplate(template);
            }
            return null;
        }

        private class MarkupTemplate : ITemplate
        {
            private readonly XElement template;

            public MarkupTemplate(XElement template)
            {
                this.template = template;
            }

            public void InstantiateIn(Control container)
            {
                foreach (XNode node in template.Nodes())
                    container.Controls.Add(Build(node));
            }

            private static Control Build(XNode node)
            {
                var element = node as XElement;
                if (element == null || element.Attribute("runat") == null)
                    return new LiteralControl(node.ToString());
                Control control;
                IEnumerable<XAttribute> attributes = element.Attributes().Where(a => a.Name.LocalName != "runat");
                if (element.Name.NamespaceName == "asp")
                {
                    control = (Control)Activator.CreateInstance(typeof(WebControl).Assembly.GetType("System.Web.UI.WebControls." + element.Name.LocalName, true));
                    foreach (XAttribute attribute in attributes)
                    {
                        PropertyDescriptor property = TypeDescriptor.GetProperties(control).Find(attribute.Name.LocalName, true);
                        property.SetValue(control, property.Converter.ConvertFromInvariantString(attribute.Value));
                    }
                }
                else
                {
                    var html = new HtmlGenericControl(element.Name.LocalName);
                    foreach (XAttribute attribute in attributes)
                    {
                        if (attribute.Name.LocalName.Equals("id", StringComparison.OrdinalIgnoreCase))
                            html.ID = attribute.Value;
                        else
                            html.Attributes[attribute.Name.LocalName] = attribute.Value;
                    }
                    control = html;
                }
                foreach (XNode child in element.Nodes())
                    control.Controls.Add(Build(child));
                return control;
            }
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>The web parts of a page file.</summary>
    public class SPLimitedWebPartManager : IDisposable
    {
        private readonly SPFile page;

        internal SPLimitedWebPartManager(SPFile page)
        {
            this.page = page;
        }

        /// <summary>Makes the web part a .webpart document describes: an object of its type, with its properties set
        /// from their text. When the type cannot be loaded, the document's import error message comes back instead.</summary>
        public WebPart ImportWebPart(XmlReader reader, out string errorMessage)
        {
            XElement document = XElement.Load(reader);
            Func<string, XElement> element = name => document.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == name);
            Type type = Type.GetType((string)element("type").Attribute("name"));
            if (type == null)
            {
                errorMessage = element("importErrorMessage") != null ? element("importErrorMessage").Value : "Cannot import this Web Part.";
                return null;
            }
            var webPart = (WebPart)Activator.CreateInstance(type);
            foreach (XElement property in document.Descendants().Where(e => e.Name.LocalName == "property"))
            {
                PropertyInfo info = type.GetProperty((string)property.Attribute("name"));
                if (info != null && info.CanWrite)
                    info.SetValue(webPart, TypeDescriptor.GetConverter(info.PropertyType).ConvertFromInvariantString(property.Value));
            }
            errorMessage = null;
            return webPart;
        }

        /// <summary>The web parts placed on the page.</summary>
        public IList<WebPart> WebParts { get { return page.WebParts.AsReadOnly(); } }

        /// <summary>Places the web part on the page.</summary>
        public void AddWebPart(WebPart webPart, string zoneId, int zoneIndex)
        {
            page.WebParts.Add(webPart);
        }

        /// <summary>The page holds its web parts' changes at once; SaveChanges has nothing left to save.</summary>
        public void SaveChanges(WebPart webPart)
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>A web part that renders the script or markup of its Content as it is.</summary>
    public class ScriptEditorWebPart : WebPart
    {
        public string Content { get; set; }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write(Content);
        }
    }
}

namespace Microsoft.SharePoint.Client.Services
{
    /// <summary>Marks a WCF service to which the host adds a metadata exchange endpoint over basic HTTP binding.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BasicHttpBindingServiceMetadataExchangeEndpointAttribute : Attribute
    {
    }
}

// Namespaces of the real assembly that the callers import without using any of their types.
namespace Microsoft.SharePoint.Security
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Microsoft.SharePoint.ApplicationRuntime
{
    internal static class NamespaceAnchor
    {
    }
}
