// Stand-in for Microsoft.SharePoint.dll (SharePoint Server object model): lists and libraries held in memory,
// their items, views, queries (the CAML the callers build) and the event receivers that run on their changes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPListTemplateType
    {
        GenericList = 100,
        DocumentLibrary = 101,
        Tasks = 107,
        UserInformation = 112,
        WebPartCatalog = 113,
        MasterPageCatalog = 116,
        WebPageLibrary = 119,
        WorkflowHistory = 140
    }

    public enum DraftVisibilityType { Reader, Author, Approver }

    [Flags]
    public enum SPBasePermissions : ulong
    {
        ManageLists = 1,
        ManageWeb = 2
    }

    public partial class SPList
    {
        private readonly List<SPListItem> items = new List<SPListItem>();
        private int lastItemId;

        internal SPList(SPWeb web, string title, string description, SPListTemplateType template, string url)
        {
            ParentWeb = web;
            ID = Guid.NewGuid();
            Title = title;
            Description = description;
            BaseTemplate = template;
            RootFolder = web.RootFolder;
            foreach (string part in url.Split('/'))
                RootFolder = RootFolder.SubFolders.Add(part);
            RootFolder.List = this;
            Fields = new SPFieldCollection(this);
            DefaultView = new SPView(this);
            EventReceivers = new SPEventReceiverDefinitionCollection();
            // A list holds its own copy of the web's content type, with associations of its own.
            SPContentType contentType = web.ContentTypes.First(c => c.Name == (this is SPDocumentLibrary ? "Document" : "Item"));
            ContentTypes = new SPContentTypeCollection(new SPContentType(contentType.Id.ToString(), contentType.Name));
            // The columns the host gives every list of these templates.
            Fields.AddBuiltIn("Text", "Title", "Title", Guid.Empty);
            Fields.AddBuiltIn("User", "Editor", "Modified By", SPBuiltInFieldId.Editor, true);
            if (template == SPListTemplateType.UserInformation)
            {
                Fields.AddBuiltIn("Text", "Name", "Account", Guid.Empty);
                Fields.AddBuiltIn("Text", "EMail", "Work e-mail", Guid.Empty);
            }
            else if (template == SPListTemplateType.WebPartCatalog)
                Fields.AddBuiltIn("Text", "Group", "Group", Guid.Empty);
            else if (template == SPListTemplateType.Tasks)
            {
                Fields.AddBuiltIn("Choice", "Status", "Status", Guid.Empty);
                Fields.AddBuiltIn("Number", "PercentComplete", "% Complete", Guid.Empty);
                Fields.AddBuiltIn("User", "AssignedTo", "Assigned To", Guid.Empty);
                Fields.AddBuiltIn("Note", "Body", "Description", Guid.Empty);
                Fields.AddBuiltIn("DateTime", "DueDate", "Due Date", Guid.Empty);
            }
            else if (template == SPListTemplateType.WorkflowHistory)
            {
                Fields.AddBuiltIn("Text", "WorkflowInstance", "Workflow History Parent Instance", Guid.Empty);
                Fields.AddBuiltIn("WorkflowEventType", "Event", "Event Type", Guid.Empty);
                Fields.AddBuiltIn("User", "User", "User ID", Guid.Empty);
                Fields.AddBuiltIn("Number", "Duration", "Duration", Guid.Empty);
                Fields.AddBuiltIn("Text", "Outcome", "Outcome", Guid.Empty);
                Fields.AddBuiltIn("Text", "Description", "Description", Guid.Empty);
                Fields.AddBuiltIn("Note", "Data", "Data", Guid.Empty);
            }
        }

        public Guid ID { get; private set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public bool Hidden { get; set; }

        public bool OnQuickLaunch { get; set; }

        public bool EnableMinorVersions { get; set; }

        public bool EnableModeration { get; set; }

        public DraftVisibilityType DraftVersionVisibility { get; set; }

        public Guid DefaultContentApprovalWorkflowId { get; set; }

        public SPListTemplateType BaseTemplate { get; private set; }

        public SPWeb ParentWeb { get; private set; }

        public SPFolder RootFolder { get; private set; }

        public SPFieldCollection Fields { get; private set; }

        public SPView DefaultView { get; private set; }

        public SPEventReceiverDefinitionCollection EventReceivers { get; private set; }

        public SPContentTypeCollection ContentTypes { get; private set; }

        public int ItemCount { get { return items.Count; } }

        /// <summary>The items as they are now; items added or deleted later do not change this collection.</summary>
        public SPListItemCollection Items { get { return new SPListItemCollection(this, items); } }

        /// <summary>The item with this ID; throws ArgumentException when there is none.</summary>
        public SPListItem GetItemById(int id)
        {
            SPListItem item = items.FirstOrDefault(i => i.ID == id);
            if (item == null)
                throw new ArgumentException(string.Format("Item does not exist. It may have been deleted by another user. ({0})", id));
            return item;
        }

        /// <summary>The items that the query's Where clause selects, up to its RowLimit. The clause may test a
        /// field with Eq against a Value; the value's text is compared with the field's.</summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            XElement where = XElement.Parse("<Query>" + query.Query + "</Query>").Element("Where");
            IEnumerable<SPListItem> found = items.Where(i => where == null || Matches(where.Elements().Single(), i));
            return new SPListItemCollection(this, query.RowLimit > 0 ? found.Take((int)query.RowLimit) : found);
        }

        private static bool Matches(XElement condition, SPListItem item)
        {
            if (condition.Name.LocalName != "Eq")
                throw new SPException(string.Format("The query element {0} is not supported.", condition.Name.LocalName));
            object value = item[(string)condition.Element("FieldRef").Attribute("Name")];
            return string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), condition.Element("Value").Value);
        }

        /// <summary>Changes are held at once; Update has nothing left to save.</summary>
        public void Update()
        {
        }

        /// <summary>Removes the list, its folder and files from the web, then runs its ListDeleted receivers.</summary>
        public void Delete()
        {
            ParentWeb.Lists.Remove(this);
            RootFolder.Delete();
            Fire(SPEventReceiverType.ListDeleted, new SPListEventProperties(this));
        }

        /// <summary>Stores a new item under the next ID and runs ItemAdded, or runs ItemUpdated for a stored one;
        /// then starts the workflows that the list's associations start on that.</summary>
        internal void Commit(SPListItem item)
        {
            bool added = item.ID == 0;
            if (added)
            {
                item.ID = ++lastItemId;
                items.Add(item);
                Fire(SPEventReceiverType.ItemAdded, new SPItemEventProperties(item, item.ID));
            }
            else
                Fire(SPEventReceiverType.ItemUpdated, new SPItemEventProperties(item, item.ID));
            ParentWeb.Site.WorkflowManager.AutoStart(item, added);
        }

        internal void Remove(SPListItem item)
        {
            if (items.Remove(item))
                Fire(SPEventReceiverType.ItemDeleted, new SPItemEventProperties(null, item.ID) { List = this });
        }

        /// <summary>Runs the receivers registered for this event, by sequence number, each a new object of the
        /// class its definition names in its assembly.</summary>
        private void Fire(SPEventReceiverType type, object properties)
        {
            if (SPItemEventReceiver.FiringDisabled)
                return;
            foreach (SPEventReceiverDefinition definition in EventReceivers.Where(d => d.Type == type).OrderBy(d => d.SequenceNumber).ToList())
            {
                object receiver = Activator.CreateInstance(Type.GetType(definition.Class + ", " + definition.Assembly, true));
                try
                {
                    receiver.GetType().GetMethod(type.ToString()).Invoke(receiver, new[] { properties });
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }
        }
    }

    public class SPDocumentLibrary : SPList
    {
        internal SPDocumentLibrary(SPWeb web, string title, string description, SPListTemplateType template, string url)
            : base(web, title, description, template, url)
        {
        }
    }

    public class SPListCollection : IEnumerable<SPList>
    {
        private readonly SPWeb web;
        private readonly List<SPList> lists = new List<SPList>();

        internal SPListCollection(SPWeb web)
        {
            this.web = web;
        }

        public int Count { get { return lists.Count; } }

        /// <summary>The list of this title; throws ArgumentException when there is none.</summary>
        public SPList this[string strListName]
        {
            get
            {
                SPList list = TryGetList(strListName);
                if (list == null)
                    throw new ArgumentException(string.Format("List '{0}' does not exist at site with URL '{1}'.", strListName, web.Url));
                return list;
            }
        }

        /// <summary>The list with this id; throws SPException when there is none.</summary>
        public SPList this[Guid uniqueID]
        {
            get
            {
                SPList list = lists.FirstOrDefault(l => l.ID == uniqueID);
                if (list == null)
                    throw new SPException(string.Format("List does not exist: {0}.", uniqueID));
                return list;
            }
        }

        public SPList TryGetList(string listTitle)
        {
            return lists.FirstOrDefault(l => string.Equals(l.Title, listTitle, StringComparison.OrdinalIgnoreCase));
        }

        public SPList GetList(Guid listId, bool bFetchMetadata)
        {
            return this[listId];
        }

        /// <summary>Creates the list: a library at the web's folder of its title, any other list under Lists/.</summary>
        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            return Add(title, description, templateType, IsLibrary(templateType) ? title : "Lists/" + title).ID;
        }

        internal SPList Add(string title, string description, SPListTemplateType templateType, string url)
        {
            if (TryGetList(title) != null)
                throw new SPException(string.Format("A list, survey, discussion board, or document library with the specified title already exists in this Web site: {0}.", title));
            SPList list = IsLibrary(templateType) ? new SPDocumentLibrary(web, title, description, templateType, url) : new SPList(web, title, description, templateType, url);
            lists.Add(list);
            return list;
        }

        internal void Remove(SPList list)
        {
            lists.Remove(list);
        }

        private static bool IsLibrary(SPListTemplateType templateType)
        {
            return templateType != SPListTemplateType.GenericList && templateType != SPListTemplateType.Tasks
                && templateType != SPListTemplateType.WorkflowHistory && templateType != SPListTemplateType.UserInformation;
        }

        public IEnumerator<SPList> GetEnumerator() { return lists.ToList().GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPView
    {
        internal SPView(SPList list)
        {
            ViewFields = new SPViewFieldCollection(list);
        }

        public SPViewFieldCollection ViewFields { get; private set; }

        /// <summary>Changes are held at once; Update has nothing left to save.</summary>
        public void Update()
        {
        }
    }

    /// <summary>The internal names of the fields a view shows; a field may be named by its title.</summary>
    public class SPViewFieldCollection : IEnumerable<string>
    {
        private readonly SPList list;
        private readonly List<string> names = new List<string>();

        internal SPViewFieldCollection(SPList list)
        {
            this.list = list;
        }

        public int Count { get { return names.Count; } }

        public void Add(string strField)
        {
            names.Add(Resolve(strField));
        }

        public void Delete(string strField)
        {
            names.Remove(Resolve(strField));
        }

        public bool Exists(string strField)
        {
            return names.Contains(Resolve(strField));
        }

        private string Resolve(string name)
        {
            SPField field = list.Fields.Find(name);
            return field != null ? field.InternalName : name;
        }

        public IEnumerator<string> GetEnumerator() { return names.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPQuery
    {
        /// <summary>The CAML of the query: a Where clause.</summary>
        public string Query { get; set; }

        public uint RowLimit { get; set; }

        public string ViewFields { get; set; }
    }

    public class SPListItemCollection : IEnumerable<SPListItem>
    {
        private readonly SPList list;
        private readonly List<SPListItem> items;

        internal SPListItemCollection(SPList list, IEnumerable<SPListItem> items)
        {
            this.list = list;
            this.items = items.ToList();
        }

        public int Count { get { return items.Count; } }

        public SPListItem this[int index] { get { return items[index]; } }

        /// <summary>A new item of the list; it is stored when it is updated.</summary>
        public SPListItem Add()
        {
            return new SPListItem(list);
        }

        public IEnumerator<SPListItem> GetEnumerator() { return items.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>An item: its values by field internal name, each kept as its field stores it.</summary>
    public partial class SPListItem
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal SPListItem(SPList list)
        {
            ParentList = list;
        }

        /// <summary>0 until the item is first updated.</summary>
        public int ID { get; internal set; }

        public SPList ParentList { get; private set; }

        public SPFieldCollection Fields { get { return ParentList.Fields; } }

        /// <summary>The file of an item of a library.</summary>
        public SPFile File { get; internal set; }

        public string Name { get { return File != null ? File.Name : null; } }

        /// <summary>The value of the field of this internal name or title; throws ArgumentException for a field the list lacks.</summary>
        public object this[string fieldName]
        {
            get { return Get(Field(Fields.Find(fieldName))); }
            set { Set(Field(Fields.Find(fieldName)), value); }
        }

        public object this[Guid fieldId]
        {
            get { return Get(Field(Fields.FirstOrDefault(f => f.Id == fieldId))); }
            set { Set(Field(Fields.FirstOrDefault(f => f.Id == fieldId)), value); }
        }

        private static SPField Field(SPField field)
        {
            if (field == null)
                throw new ArgumentException("Value does not fall within the expected range: the list has no such field.");
            return field;
        }

        private object Get(SPField field)
        {
            object value;
            return values.TryGetValue(field.InternalName, out value) ? value : null;
        }

        private void Set(SPField field, object value)
        {
            values[field.InternalName] = field.ToStored(value, ParentList.ParentWeb.Locale);
        }

        public void Update()
        {
            ParentList.Commit(this);
        }

        /// <summary>Removes the item, and the file of a library's item.</summary>
        public void Delete()
        {
            if (File != null)
                File.Delete();
            else
                ParentList.Remove(this);
        }
    }

    public enum SPEventReceiverType { ItemAdded, ItemUpdated, ItemDeleted, ListDeleted }

    public enum SPEventHostType { Site, Web, List, ListItem }

    public enum SPEventReceiverSynchronization { Default, Synchronous, Asynchronous }

    /// <summary>Names a receiver class that runs on an event of the list; it is registered when it is updated.</summary>
    public class SPEventReceiverDefinition
    {
        private readonly SPEventReceiverDefinitionCollection owner;

        internal SPEventReceiverDefinition(SPEventReceiverDefinitionCollection owner)
        {
            this.owner = owner;
        }

        public string Assembly { get; set; }

        public string Class { get; set; }

        public SPEventReceiverSynchronization Synchronization { get; set; }

        public int SequenceNumber { get; set; }

        public SPEventReceiverType Type { get; set; }

        public void Update()
        {
            owner.Register(this);
        }
    }

    public class SPEventReceiverDefinitionCollection : IEnumerable<SPEventReceiverDefinition>
    {
        private readonly List<SPEventReceiverDefinition> definitions = new List<SPEventReceiverDefinition>();

        public int Count { get { return definitions.Count; } }

        public SPEventReceiverDefinition Add()
        {
            return new SPEventReceiverDefinition(this);
        }

        internal void Register(SPEventReceiverDefinition definition)
        {
            if (!definitions.Contains(definition))
                definitions.Add(definition);
        }

        public IEnumerator<SPEventReceiverDefinition> GetEnumerator() { return definitions.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>What an item event concerns; a deleted item is known by its ListItemId alone.</summary>
    public class SPItemEventProperties
    {
        internal SPItemEventProperties(SPListItem item, int itemId)
        {
            ListItem = item;
            ListItemId = itemId;
            List = item != null ? item.ParentList : null;
        }

        public SPListItem ListItem { get; private set; }

        public int ListItemId { get; private set; }

        public SPList List { get; internal set; }

        public SPWeb Web { get { return List.ParentWeb; } }
    }

    public class SPListEventProperties
    {
        internal SPListEventProperties(SPList list)
        {
            List = list;
        }

        public SPList List { get; private set; }

        public string ListTitle { get { return List.Title; } }

        public SPWeb Web { get { return List.ParentWeb; } }
    }

    /// <summary>Base of the item receivers a list runs after an item is added, updated or deleted.</summary>
    public class SPItemEventReceiver
    {
        [ThreadStatic]
        internal static bool FiringDisabled;

        /// <summary>False while a receiver changes items that no receiver should run on: on this thread, lists
        /// then run none.</summary>
        public bool EventFiringEnabled
        {
            get { return !FiringDisabled; }
            set { FiringDisabled = !value; }
        }

        public virtual void ItemAdded(SPItemEventProperties properties)
        {
        }

        public virtual void ItemUpdated(SPItemEventProperties properties)
        {
        }

        public virtual void ItemDeleted(SPItemEventProperties properties)
        {
        }
    }

    /// <summary>Base of the list receivers a list runs after it is deleted.</summary>
    public class SPListEventReceiver
    {
        public virtual void ListDeleted(SPListEventProperties properties)
        {
        }
    }
}
