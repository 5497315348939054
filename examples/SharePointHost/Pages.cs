// SharePoint's own pages that lead to the solution's, each in its plainest form: site settings, the site's lists and
// a list's columns, the item form, workflow settings, and the web part page (the site's home page).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Workflow;

namespace SharePointHost
{
    /// <summary>A page of the request's web: the site's links, its heading, then what the page builds.</summary>
    public abstract class SharePointPage : Page
    {
        /// <summary>
        /// Both come from the request's SPContext; List is null when the request names no list,
        /// which ListsPage and WorkflowSettings test to pick their site-wide form.
        /// </summary>
        protected SPWeb Web { get { return SPContext.Current.Web; } }

        protected SPList List { get { return SPContext.Current.List; } }

        /// <summary>
        /// Shown in both the title and the heading, HTML-encoded by OnInit.
        /// </summary>
        protected abstract string Heading { get; }

        protected abstract void Build();

        /// <summary>
        /// Building the controls during Init, before base.OnInit, lets ASP.NET restore posted
        /// values into them and raise their Click events on the postback. The literals frame the
        /// output: the header before Build's controls and the closing tags after them.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            Controls.Add(new LiteralControl(string.Format("<!DOCTYPE html><html><head><title>{0}</title></head><body><p>{1} | {2} | {3}</p><h1>{0}</h1>",
                Encode(Heading), Link(Layouts("settings.aspx"), "Site Settings"), Link(Layouts("viewlsts.aspx"), "Site Contents"), Link(Web.ServerRelativeUrl, "Home"))));
            Build();
            Controls.Add(new LiteralControl("</body></html>"));
            base.OnInit(e);
        }

        /// <summary>
        /// Each page calls this once, since ASP.NET renders only one server form per page.
        /// </summary>
        protected HtmlForm AddForm()
        {
            var form = new HtmlForm { ID = "aspnetForm" };
            Controls.Add(form);
            return form;
        }

        /// <summary>
        /// The arguments are inserted as given, so callers pass text through Encode or Link first.
        /// </summary>
        protected void AddHtml(Control parent, string format, params object[] args)
        {
            parent.Controls.Add(new LiteralControl(string.Format(format, args)));
        }

        /// <summary>
        /// Trimming the slash keeps a root web's / from doubling: / gives
        /// /_layouts/15/settings.aspx and /sites/a gives /sites/a/_layouts/15/settings.aspx.
        /// </summary>
        protected string Layouts(string page)
        {
            return Web.ServerRelativeUrl.TrimEnd('/') + "/_layouts/15/" + page;
        }

        protected static string Encode(string text)
        {
            return HttpUtility.HtmlEncode(text);
        }

        protected static string Link(string url, string text)
        {
            // The URL is attribute-encoded and the text HTML-encoded, so either can hold quotes or
            // angle brackets.
            return string.Format("<a href=\"{0}\">{1}</a>", HttpUtility.HtmlAttributeEncode(url), Encode(text));
        }
    }

    /// <summary>Site settings (settings.aspx): the site's own settings pages, and the CustomAction links that the features
    /// activated on the site collection place on this page, under their CustomActionGroup.</summary>
    public class SiteSettings : SharePointPage
    {
        protected override string Heading { get { return "Site Settings"; } }

        protected override void Build()
        {
            AddHtml(this, "<h2>Site Administration</h2><ul><li>{0}</li><li>{1}</li></ul>", Link(Layouts("viewlsts.aspx"), "Site libraries and lists"), Link(Layouts("WrkSetng.aspx"), "Workflow settings"));
            // Reads the element XML of every feature activated on the site collection, in the
            // web's UI culture, and keeps the groups and actions placed at the site settings
            // location.
            List<XmlNode> elements = Web.Site.Features.SelectMany(f => f.Definition.GetElementDefinitions(Web.UICulture))
                .Select(element => element.XmlDefinition).Where(element => Attribute(element, "Location") == "Microsoft.SharePoint.SiteSettings").ToList();
            // Each group lists the actions whose GroupId equals its Id; an action whose group is
            // not among these elements is not shown.
            foreach (XmlNode group in elements.Where(element => element.LocalName == "CustomActionGroup"))
            {
                AddHtml(this, "<h2>{0}</h2><ul>", Encode(Attribute(group, "Title")));
                foreach (XmlNode action in elements.Where(element => element.LocalName == "CustomAction" && Attribute(element, "GroupId") == Attribute(group, "Id")))
                {
                    // First throws when a custom action has no UrlAction child.
                    XmlNode urlAction = action.ChildNodes.Cast<XmlNode>().First(node => node.LocalName == "UrlAction");
                    // The action's Url is taken relative to the web: _layouts/15/x.aspx on
                    // /sites/a gives /sites/a/_layouts/15/x.aspx.
                    AddHtml(this, "<li>{0}</li>", Link(Web.ServerRelativeUrl.TrimEnd('/') + "/" + Attribute(urlAction, "Url"), Attribute(action, "Title")));
                }
                AddHtml(this, "</ul>");
            }
        }

        private static string Attribute(XmlNode node, string name)
        {
            XmlAttribute attribute = node.Attributes[name];
            return attribute == null ? null : attribute.Value;
        }
    }

    /// <summary>The site's lists (viewlsts.aspx), where a list is created; with List, that list: its items, columns and
    /// workflow settings, and a new column of a chosen type, with the type's field editor control when it has one.</summary>
    public class ListsPage : SharePointPage
    {
        protected override string Heading { get { return List == null ? "Site Contents" : List.Title; } }

        protected override void Build()
        {
            if (List == null)
            {
                // Hidden lists are left out; each link carries the list's ID, which makes List
                // non-null on that page.
                AddHtml(this, "<ul>{0}</ul>", string.Concat(Web.Lists.Where(l => !l.Hidden).Select(l => "<li>" + Link(Layouts("viewlsts.aspx?List=" + l.ID), l.Title) + "</li>")));
                HtmlForm form = AddForm();
                var title = new TextBox { ID = "ListTitle" };
                var create = new Button { ID = "Create", Text = "Create list" };
                // Lists.Add returns the new list's ID, so the redirect opens the list just made;
                // passing false lets the request finish instead of ending the response at once.
                create.Click += (sender, e) => Response.Redirect(Layouts("viewlsts.aspx?List=" + Web.Lists.Add(title.Text, "", SPListTemplateType.GenericList)), false);
                AddHtml(form, "<h2>Create a list</h2>Name: ");
                form.Controls.Add(title);
                form.Controls.Add(create);
                return;
            }
            AddHtml(this, "<p>{0} | {1}</p><h2>Items</h2><ul>", Link(Layouts("listform.aspx?Mode=New&List=" + List.ID), "New item"), Link(Layouts("WrkSetng.aspx?List=" + List.ID), "Workflow settings"));
            // Each item links to its display form, labelled with its Title and ID, and to its edit
            // form.
            foreach (SPListItem item in List.Items)
                AddHtml(this, "<li>{0} ({1})</li>", Link(Layouts(string.Format("listform.aspx?List={0}&ID={1}", List.ID, item.ID)), Convert.ToString(item["Title"]) + " #" + item.ID),
                    Link(Layouts(string.Format("listform.aspx?Mode=Edit&List={0}&ID={1}", List.ID, item.ID)), "edit"));
            AddHtml(this, "</ul><h2>Columns</h2><ul>{0}</ul>", string.Concat(List.Fields.Where(f => !f.Hidden).Select(f => "<li>" + Encode(f.Title + " (" + f.TypeAsString + ")") + "</li>")));

            // A new column of the chosen type, with the type's field editor control when it has one.
            List<SPFieldTypeDefinition> types = Web.FieldTypeDefinitionCollection.Where(t => t.UserCreatable).ToList();
            // Without a Type in the query, the first user-creatable type is chosen; every other
            // type is shown as a link that reloads this page with its Type.
            string typeName = Request.QueryString["Type"] ?? types[0].TypeName;
            HtmlForm columnForm = AddForm();
            var name = new TextBox { ID = "ColumnName" };
            AddHtml(columnForm, "<h2>Create column</h2><p>Type: {0}</p>Name: ", string.Join(" | ", types.Select(t => t.TypeName == typeName ? Encode(t.TypeDisplayName)
                : Link(Layouts(string.Format("viewlsts.aspx?List={0}&Type={1}", List.ID, HttpUtility.UrlEncode(t.TypeName))), t.TypeDisplayName))));
            columnForm.Controls.Add(name);
            // First throws when Type names no user-creatable type; a type with no editor control
            // gets only the name box.
            string editorUrl = types.First(t => t.TypeName == typeName).FieldEditorUserControl;
            IFieldEditor editor = null;
            if (editorUrl != null)
            {
                // Loaded during Init with a fixed ID, so on the postback the same control receives
                // its posted settings before Click runs.
                Control editorControl = LoadControl(editorUrl);
                editorControl.ID = "FieldEditor";
                columnForm.Controls.Add(editorControl);
                editor = (IFieldEditor)editorControl;
                // Passing null prepares the editor for a new column rather than an existing one.
                editor.InitializeWithField(null);
            }
            var add = new Button { ID = "AddColumn", Text = "OK" };
            // The editor writes its settings into the unsaved field before the field is added; the
            // page then reloads at the same URL to show the new column.
            add.Click += (sender, e) =>
            {
                SPField field = List.Fields.CreateNewField(typeName, name.Text);
                if (editor != null)
                    editor.OnSaveChange(field, true);
                List.Fields.Add(field);
                Response.Redirect(Request.RawUrl, false);
            };
            columnForm.Controls.Add(add);
        }
    }

    /// <summary>The item form (listform.aspx?List=..&amp;ID=..&amp;Mode=New|Edit|Display): each field of the list through its
    /// control; saving sets each control's value in the item and updates it, so that the list's event receivers and
    /// the workflows that start on it run.</summary>
    public class ItemForm : SharePointPage
    {
        private SPControlMode mode;
        private SPListItem item;

        /// <summary>
        /// For a new item the heading reads New item, since the item has no Title yet.
        /// </summary>
        protected override string Heading { get { return List.Title + ": " + (mode == SPControlMode.New ? "New item" : Convert.ToString(item["Title"])); } }

        /// <summary>
        /// mode and item are set before base.OnInit because that call builds the header from
        /// Heading and runs Build, which both read them.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            // A missing or unknown Mode means Display.
            mode = Request.QueryString["Mode"] == "New" ? SPControlMode.New : Request.QueryString["Mode"] == "Edit" ? SPControlMode.Edit : SPControlMode.Display;
            // A new item exists only in memory until Save calls Update; otherwise the item comes
            // from the request's ID through SPContext.
            item = mode == SPControlMode.New ? List.Items.Add() : SPContext.Current.ListItem;
            base.OnInit(e);
        }

        protected override void Build()
        {
            HtmlForm form = AddForm();
            // The iterator creates one control per field of the list, in the chosen mode.
            var fields = new ListFieldIterator { List = List, Item = item, ControlMode = mode };
            form.Controls.Add(fields);
            if (mode == SPControlMode.Display)
            {
                AddHtml(form, "<p>{0}</p>", Link(Layouts(string.Format("listform.aspx?Mode=Edit&List={0}&ID={1}", List.ID, item.ID)), "Edit item"));
                return;
            }
            var save = new Button { ID = "Save", Text = "Save" };
            save.Click += (sender, e) =>
            {
                // FormFields walks the iterator's whole control tree, since the field controls sit
                // below it, and each control copies its posted value into the item.
                foreach (FormField field in FormFields(fields))
                    field.UpdateFieldValueInItem();
                item.Update();
                // The redirect uses the item's ID, which a new item gets when it is saved, and
                // opens its display form.
                Response.Redirect(Layouts(string.Format("listform.aspx?List={0}&ID={1}", List.ID, item.ID)), false);
            };
            form.Controls.Add(save);
        }

        private static IEnumerable<FormField> FormFields(Control control)
        {
            // Depth-first, it stops descending at a FormField, so controls inside one are not
            // searched.
            return control.Controls.Cast<Control>().SelectMany(child => child is FormField ? new[] { (FormField)child } : FormFields(child));
        }
    }

    /// <summary>Workflow settings (WrkSetng.aspx, with List for a list's): the associations, and for each workflow
    /// template a form that posts the new association's settings to the template's association form.</summary>
    public class WorkflowSettings : SharePointPage
    {
        protected override string Heading { get { return "Workflow Settings" + (List == null ? "" : ": " + List.Title); } }

        protected override void Build()
        {
            // Without a list, the web's own associations are shown; otherwise the list's.
            IEnumerable<SPWorkflowAssociation> associations = List == null ? Web.WorkflowAssociations : List.WorkflowAssociations;
            AddHtml(this, "<h2>Workflows</h2><ul>{0}</ul>", string.Concat(associations.Select(a => "<li>" + Encode(a.Name) + "</li>")));
            // One form per workflow template on the web. Each posts to the template's association
            // page, adding the list's ID when a list is open, and its WorkflowDefinition carries
            // the template's Id. The template name fills both the heading and the default workflow
            // name.
            foreach (SPWorkflowTemplate template in Web.WorkflowTemplates)
                AddHtml(this, "<h2>Add a workflow: {0}</h2><form method=\"post\" action=\"{1}\"><input type=\"hidden\" name=\"WorkflowDefinition\" value=\"{2}\" />"
                    + "Name: <input name=\"WorkflowName\" value=\"{0}\" /> Task list: <select name=\"TaskList\">{3}</select> History list: <select name=\"HistoryList\">{4}</select> "
                    + "<label><input type=\"checkbox\" name=\"AutoStartCreate\" value=\"ON\" /> Start when an item is created</label> "
                    + "<label><input type=\"checkbox\" name=\"AutoStartChange\" value=\"ON\" /> Start when an item is changed</label> "
                    + "<label><input type=\"checkbox\" name=\"AllowManual\" value=\"ON\" checked /> Allow manual start</label> <input type=\"submit\" value=\"Next\" /></form>",
                    Encode(template.Name), HttpUtility.HtmlAttributeEncode(Web.ServerRelativeUrl.TrimEnd('/') + "/" + template.AssociationUrl + (List == null ? "" : "?List=" + List.ID)),
                    template.Id, Options(SPListTemplateType.Tasks, "Tasks"), Options(SPListTemplateType.WorkflowHistory, "Workflow History"));
        }

        /// <summary>The web's lists of the template, and a new one ("z" and its name).</summary>
        private string Options(SPListTemplateType template, string newList)
        {
            // The new list's option value is z followed by the name, for example zTasks, which
            // sets it apart from the existing lists' IDs.
            return string.Concat(Web.Lists.Where(l => l.BaseTemplate == template).Select(l => string.Format("<option value=\"{0}\">{1}</option>", l.ID, Encode(l.Title))))
                + string.Format("<option value=\"z{0}\">New list: {0}</option>", Encode(newList));
        }
    }

    /// <summary>A web part page of the web (its home page, default.aspx): each web part placed on it, with the part's
    /// editor parts, and a web part from the web part gallery to add.</summary>
    public class WebPartPage : SharePointPage
    {
        protected override string Heading { get { return Web.Title; } }

        protected override void Build()
        {
            HtmlForm form = AddForm();
            // The manager covers the file at the request's path in the shared scope, so the parts
            // listed and added are the ones every user sees.
            SPLimitedWebPartManager manager = Web.GetFile(Request.FilePath).GetLimitedWebPartManager(PersonalizationScope.Shared);
            // Each part is wrapped in PartChrome to render under its title, followed by its editor
            // parts.
            foreach (WebPart part in manager.WebParts)
            {
                var chrome = new PartChrome();
                chrome.Controls.Add(part);
                form.Controls.Add(chrome);
                AddHtml(form, "<h3>Edit the web part</h3>");
                // A part whose editor parts fail to build shows the exception text instead, and
                // the rest of the page still renders.
                try
                {
                    foreach (EditorPart editor in EditorParts(part))
                        form.Controls.Add(editor);
                }
                catch (Exception e)
                {
                    AddHtml(form, "<pre>{0}</pre>", Encode(e.ToString()));
                }
            }
            SPList gallery = Web.GetCatalog(SPListTemplateType.WebPartCatalog);
            var choice = new DropDownList { ID = "WebPart" };
            // Each entry shows the gallery item's name and group, and posts back its file name.
            choice.Items.AddRange(gallery.Items.Cast<SPListItem>().Select(i => new ListItem(i.Name + " (" + i["Group"] + ")", i.Name)).ToArray());
            var add = new Button { ID = "Add", Text = "Add" };
            add.Click += (sender, e) =>
            {
                // Opens the gallery file with the chosen name as XML; First throws when no file
                // has that name.
                using (XmlReader reader = XmlReader.Create(gallery.RootFolder.Files.Cast<SPFile>().First(f => f.Name == choice.SelectedValue).OpenBinaryStream()))
                {
                    string error;
                    WebPart part = manager.ImportWebPart(reader, out error);
                    // ImportWebPart returns null and an error message when the XML yields no part;
                    // the message is raised as an SPException.
                    if (part == null)
                        throw new SPException(error);
                    // The part goes first, at index 0, in the zone named Main.
                    manager.AddWebPart(part, "Main", 0);
                }
                // The reader is closed by this point, and the reload shows the page with the new
                // part.
                Response.Redirect(Request.RawUrl, false);
            };
            AddHtml(form, "<h2>Add a web part from the gallery</h2>");
            form.Controls.Add(choice);
            form.Controls.Add(add);
        }

        /// <summary>Renders its web part as a zone's chrome does: the part's title, then its controls.</summary>
        private class PartChrome : Control
        {
            /// <summary>
            /// Writes the part's title and then each of its child controls, rather than rendering
            /// the part itself; the part must be the chrome's first control.
            /// </summary>
            protected override void Render(HtmlTextWriter writer)
            {
                var part = (WebPart)Controls[0];
                writer.Write("<h2>{0}</h2>", Encode(part.Title));
                foreach (Control control in part.Controls)
                    control.RenderControl(writer);
            }
        }

        /// <summary>The part's editor parts, as the page's tool pane asks for them.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static EditorPartCollection EditorParts(WebPart part)
        {
            // NoInlining keeps this call as its own frame, so the stack trace the page prints on
            // failure names it.
            return part.CreateEditorParts();
        }
    }
}
