// Stand-in for Microsoft.SharePoint.dll (SharePoint Server object model): workflow templates read from the element
// manifests of the features activated on the site collection, associations of webs, lists and content types, and the
// workflow manager, which runs a template's workflow class through the Workflow Foundation 3 stand-in
// (System.Workflow.*) and writes to the association's task and history lists.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Workflow.Activities;
using System.Workflow.Runtime;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    public partial class SPSite
    {
        private SPWorkflowManager workflowManager;

        /// <summary>The site collection's workflow manager, shared by every handle on it.</summary>
        public SPWorkflowManager WorkflowManager
        {
            get { return shared.workflowManager ?? (shared.workflowManager = new SPWorkflowManager()); }
        }
    }

    public partial class SPWeb
    {
        private SPWorkflowAssociationCollection workflowAssociations;

        /// <summary>The workflow templates of the features activated on the site collection.</summary>
        public SPWorkflowTemplateCollection WorkflowTemplates
        {
            get { return new SPWorkflowTemplateCollection(SPHive.WorkflowTemplates(Site.Features.Select(f => f.DefinitionId).ToList())); }
        }

        /// <summary>The associations of the web's site workflows.</summary>
        public SPWorkflowAssociationCollection WorkflowAssociations
        {
            get { return workflowAssociations ?? (workflowAssociations = new SPWorkflowAssociationCollection(this)); }
        }
    }

    public partial class SPList
    {
        private SPWorkflowAssociationCollection workflowAssociations;

        public SPWorkflowAssociationCollection WorkflowAssociations
        {
            get { return workflowAssociations ?? (workflowAssociations = new SPWorkflowAssociationCollection(ParentWeb)); }
        }
    }

    public partial class SPListItem
    {
        /// <summary>The workflows started on the item.</summary>
        public SPWorkflowCollection Workflows
        {
            get { return new SPWorkflowCollection(ParentList.ParentWeb.Site.WorkflowManager.Instances(w => w.Item == this)); }
        }
    }

    public partial class SPContentType
    {
        private SPWorkflowAssociationCollection workflowAssociations;

        public SPWorkflowAssociationCollection WorkflowAssociations
        {
            get { return workflowAssociations ?? (workflowAssociations = new SPWorkflowAssociationCollection(null)); }
        }

        /// <summary>Adds the associations of a web's content type to the copies of it that the lists of the web and of
        /// the webs below it hold; a list's content type has no children.</summary>
        public void UpdateWorkflowAssociationsOnChildren(bool generateFullChangeList)
        {
            if (ParentWeb == null)
                return;
            foreach (SPContentType child in ParentWeb.WithDescendants().SelectMany(w => w.Lists).SelectMany(l => l.ContentTypes).Where(c => c.Id.Equals(Id)))
                foreach (SPWorkflowAssociation association in WorkflowAssociations.Where(a => child.WorkflowAssociations[a.Id] == null))
                    child.WorkflowAssociations.Add(association);
        }
    }

    internal static partial class SPHive
    {
        /// <summary>The Workflow elements of these features' element manifests.</summary>
        internal static List<SPWorkflowTemplate> WorkflowTemplates(ICollection<Guid> featureIds)
        {
            return featureIds.SelectMany(Elements).Where(e => e.Name.LocalName == "Workflow").Select(w => new SPWorkflowTemplate(w)).ToList();
        }
    }
}

namespace Microsoft.SharePoint.Workflow
{
    [Flags]
    public enum SPWorkflowState { None = 0, Running = 2, Completed = 4, Cancelled = 8, Faulting = 64 }

    public enum SPWorkflowRunOptions { Synchronous, Asynchronous }

    public enum SPWorkflowHistoryEventType { None = 0, WorkflowError = 10 }

    /// <summary>A feature's Workflow element: its Id, Name, the AssociationUrl of its association form, and the class
    /// (CodeBesideClass in CodeBesideAssembly) whose object runs each workflow started from it.</summary>
    public class SPWorkflowTemplate
    {
        private readonly string workflowClass;

        internal SPWorkflowTemplate(XElement element)
        {
            Id = new Guid((string)element.Attribute("Id"));
            Name = (string)element.Attribute("Name");
            AssociationUrl = (string)element.Attribute("AssociationUrl");
            workflowClass = (string)element.Attribute("CodeBesideClass") + ", " + (string)element.Attribute("CodeBesideAssembly");
        }

        public Guid Id { get; private set; }

        public string Name { get; private set; }

        public string AssociationUrl { get; private set; }

        internal Type WorkflowType
        {
            get { return Type.GetType(workflowClass, true); }
        }
    }

    public class SPWorkflowTemplateCollection : IEnumerable<SPWorkflowTemplate>
    {
        private readonly List<SPWorkflowTemplate> templates;

        internal SPWorkflowTemplateCollection(List<SPWorkflowTemplate> templates)
        {
            this.templates = templates;
        }

        /// <summary>The template with this id, or null.</summary>
        public SPWorkflowTemplate this[Guid newTemplateId]
        {
            get { return templates.FirstOrDefault(t => t.Id == newTemplateId); }
        }

        /// <summary>The template of this base id (its id: the stand-in keeps one version of each), or null.</summary>
        public SPWorkflowTemplate GetTemplateByBaseID(Guid baseId)
        {
            return this[baseId];
        }

        public IEnumerator<SPWorkflowTemplate> GetEnumerator() { return templates.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>Binds a template to a list, web or content type, with the task and history lists its workflows use:
    /// by id once set, else by title in the web the workflow runs in.</summary>
    public class SPWorkflowAssociation
    {
        private SPWorkflowAssociation(SPWorkflowTemplate baseTemplate, string name, SPList taskList, SPList historyList)
        {
            Id = Guid.NewGuid();
            BaseId = baseTemplate.Id;
            BaseTemplate = baseTemplate;
            Name = name;
            if (taskList != null)
                SetTaskList(taskList);
            if (historyList != null)
                SetHistoryList(historyList);
        }

        public static SPWorkflowAssociation CreateListAssociation(SPWorkflowTemplate baseTemplate, string name, SPList taskList, SPList historyList)
        {
            return new SPWorkflowAssociation(baseTemplate, name, taskList, historyList);
        }

        public static SPWorkflowAssociation CreateWebAssociation(SPWorkflowTemplate baseTemplate, string name, SPList taskList, SPList historyList)
        {
            return new SPWorkflowAssociation(baseTemplate, name, taskList, historyList);
        }

        public static SPWorkflowAssociation CreateListContentTypeAssociation(SPWorkflowTemplate baseTemplate, string name, SPList taskList, SPList historyList)
        {
            return new SPWorkflowAssociation(baseTemplate, name, taskList, historyList);
        }

        public static SPWorkflowAssociation CreateWebContentTypeAssociation(SPWorkflowTemplate baseTemplate, string name, string strTaskList, string strHistoryList)
        {
            return new SPWorkflowAssociation(baseTemplate, name, null, null) { TaskListTitle = strTaskList, HistoryListTitle = strHistoryList };
        }

        public Guid Id { get; private set; }

        public Guid BaseId { get; private set; }

        internal SPWorkflowTemplate BaseTemplate { get; private set; }

        /// <summary>The web of the collection the association was added to; null for a content type's.</summary>
        internal SPWeb ParentWeb { get; set; }

        public string Name { get; set; }

        public bool AllowManual { get; set; }

        /// <summary>The workflow starts on each item added to the list.</summary>
        public bool AutoStartCreate { get; set; }

        /// <summary>The workflow starts on each item of the list that changes.</summary>
        public bool AutoStartChange { get; set; }

        public bool LockItem { get; set; }

        public bool ContentTypePushDown { get; set; }

        public SPBasePermissions PermissionsManual { get; set; }

        public string AssociationData { get; set; }

        public Guid TaskListId { get; private set; }

        public string TaskListTitle { get; set; }

        internal Guid HistoryListId { get; private set; }

        public string HistoryListTitle { get; set; }

        public void SetTaskList(SPList list)
        {
            TaskListId = list.ID;
            TaskListTitle = list.Title;
        }

        public void SetHistoryList(SPList list)
        {
            HistoryListId = list.ID;
            HistoryListTitle = list.Title;
        }

        /// <summary>The web's list of this id, else of this title, or null.</summary>
        internal static SPList List(SPWeb web, Guid id, string title)
        {
            return web.Lists.FirstOrDefault(l => l.ID == id) ?? (title == null ? null : web.Lists.TryGetList(title));
        }
    }

    public class SPWorkflowAssociationCollection : IEnumerable<SPWorkflowAssociation>
    {
        private readonly SPWeb web;
        private readonly List<SPWorkflowAssociation> associations = new List<SPWorkflowAssociation>();

        internal SPWorkflowAssociationCollection(SPWeb web)
        {
            this.web = web;
        }

        /// <summary>The association with this id, or null.</summary>
        public SPWorkflowAssociation this[Guid associationId]
        {
            get { return associations.FirstOrDefault(a => a.Id == associationId); }
        }

        public SPWorkflowAssociation Add(SPWorkflowAssociation associationTemplate)
        {
            associationTemplate.ParentWeb = web;
            associations.Add(associationTemplate);
            return associationTemplate;
        }

        /// <summary>Changes are held at once; Update has nothing left to save.</summary>
        public void Update(SPWorkflowAssociation associationTemplate)
        {
        }

        public void Remove(Guid associationId)
        {
            associations.RemoveAll(a => a.Id == associationId);
        }

        public void Remove(SPWorkflowAssociation association)
        {
            Remove(association.Id);
        }

        /// <summary>The first association of the template with this base id, or null.</summary>
        public SPWorkflowAssociation GetAssociationByBaseID(Guid baseID)
        {
            return associations.FirstOrDefault(a => a.BaseId == baseID);
        }

        public IEnumerator<SPWorkflowAssociation> GetEnumerator() { return associations.ToList().GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>What a started workflow is handed: its web, site, item (null for a site workflow), its association's
    /// data, its instance id and the user who started it.</summary>
    public class SPWorkflowActivationProperties
    {
        public SPWeb Web { get; internal set; }

        public SPSite Site { get; internal set; }

        public SPListItem Item { get; internal set; }

        public string AssociationData { get; internal set; }

        public Guid WorkflowId { get; internal set; }

        public string Originator { get; internal set; }

        public SPUser OriginatorUser { get; internal set; }

        internal SPWorkflow Workflow { get; set; }

        internal SPList TaskList { get; set; }
    }

    public class SPWorkflowTaskProperties
    {
        public string Title { get; set; }

        public string Description { get; set; }

        public string AssignedTo { get; set; }

        public float PercentComplete { get; set; }

        public DateTime DueDate { get; set; }
    }

    public class SPActivationEventArgs : ExternalDataEventArgs
    {
        public SPWorkflowActivationProperties properties;

        internal SPActivationEventArgs(SPWorkflowActivationProperties properties) : base(properties.WorkflowId)
        {
            this.properties = properties;
        }
    }

    /// <summary>A workflow instance: Running while its workflow runs, then Completed, Faulting after a fault that
    /// none of its fault handlers took, or Cancelled.</summary>
    public class SPWorkflow
    {
        internal SPWorkflow(SPWorkflowAssociation association, SPListItem item, SPList historyList)
        {
            InstanceId = Guid.NewGuid();
            ParentAssociation = association;
            Item = item;
            HistoryList = historyList;
            InternalState = SPWorkflowState.Running;
        }

        internal Guid InstanceId { get; private set; }

        internal SPListItem Item { get; private set; }

        internal SPList HistoryList { get; private set; }

        public SPWorkflowAssociation ParentAssociation { get; private set; }

        public SPWorkflowState InternalState { get; internal set; }

        public bool IsCompleted
        {
            get { return (InternalState & SPWorkflowState.Running) == 0; }
        }

        /// <summary>Writes an entry to the history list of the workflow instance of this id.</summary>
        public static void CreateHistoryEvent(SPWeb web, Guid workflowId, int eventId, SPUser user, TimeSpan duration, string outcome, string description, string otherData)
        {
            SPWorkflow workflow = web.Site.WorkflowManager.Instances(w => w.InstanceId == workflowId).FirstOrDefault();
            if (workflow == null)
                throw new ArgumentException(string.Format("There is no workflow instance {0}.", workflowId));
            workflow.WriteHistory((SPWorkflowHistoryEventType)eventId, user.ID, duration, outcome, description, otherData);
        }

        internal void WriteHistory(SPWorkflowHistoryEventType eventType, int userId, TimeSpan duration, string outcome, string description, string otherData)
        {
            SPListItem entry = HistoryList.Items.Add();
            entry["WorkflowInstance"] = InstanceId.ToString("B");
            entry["Event"] = (int)eventType;
            entry["User"] = userId;
            entry["Duration"] = duration.TotalSeconds;
            entry["Outcome"] = outcome;
            entry["Description"] = description;
            entry["Data"] = otherData;
            entry.Update();
        }
    }

    public class SPWorkflowCollection : IEnumerable<SPWorkflow>
    {
        private readonly List<SPWorkflow> workflows;

        internal SPWorkflowCollection(List<SPWorkflow> workflows)
        {
            this.workflows = workflows;
        }

        public IEnumerator<SPWorkflow> GetEnumerator() { return workflows.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>Starts workflows: each creates an object of its template's workflow class, hands it the activation
    /// properties and runs it to its end on the caller's thread (Asynchronous runs as Synchronous). A fault that the
    /// workflow does not handle leaves it Faulting, with an error entry in its history list and the trace log.</summary>
    public class SPWorkflowManager
    {
        private readonly List<SPWorkflow> instances = new List<SPWorkflow>();

        internal SPWorkflowManager()
        {
        }

        /// <summary>Starts the association's workflow on the item; throws SPException while one of it runs on the item.</summary>
        public SPWorkflow StartWorkflow(SPListItem item, SPWorkflowAssociation association, string eventData, bool isAutoStart)
        {
            if (Running(item, association))
                throw new SPException(string.Format("The workflow {0} is already running on this item.", association.Name));
            return Start(item.ParentList.ParentWeb, item, association);
        }

        /// <summary>Starts the association's workflow on the item the context is, or a site workflow in the
        /// association's web when the context is null.</summary>
        public SPWorkflow StartWorkflow(object context, SPWorkflowAssociation association, string eventData, SPWorkflowRunOptions runOptions)
        {
            var item = context as SPListItem;
            return item != null ? StartWorkflow(item, association, eventData, false) : Start(association.ParentWeb, null, association);
        }

        public static void CancelWorkflow(SPWorkflow workflow)
        {
            workflow.InternalState = SPWorkflowState.Cancelled;
        }

        internal List<SPWorkflow> Instances(Func<SPWorkflow, bool> match)
        {
            lock (instances)
                return instances.Where(match).ToList();
        }

        /// <summary>Starts on an item just added or changed the workflows of the list's associations, and of its
        /// content types', that start on that, unless one of them runs on the item already.</summary>
        internal void AutoStart(SPListItem item, bool added)
        {
            SPList list = item.ParentList;
            foreach (SPWorkflowAssociation association in list.WorkflowAssociations.Concat(list.ContentTypes.SelectMany(c => c.WorkflowAssociations)).ToList())
                if ((added ? association.AutoStartCreate : association.AutoStartChange) && !Running(item, association))
                    Start(list.ParentWeb, item, association);
        }

        private bool Running(SPListItem item, SPWorkflowAssociation association)
        {
            return Instances(w => w.Item == item && w.ParentAssociation == association && !w.IsCompleted).Any();
        }

        private SPWorkflow Start(SPWeb web, SPListItem item, SPWorkflowAssociation association)
        {
            SPUser originator = web.CurrentUser;
            var workflow = new SPWorkflow(association, item, SPWorkflowAssociation.List(web, association.HistoryListId, association.HistoryListTitle));
            lock (instances)
                instances.Add(workflow);
            var runtime = new WorkflowRuntime();
            runtime.AddService(new SPWorkflowActivationProperties
            {
                Web = web,
                Site = web.Site,
                Item = item,
                AssociationData = association.AssociationData,
                WorkflowId = workflow.InstanceId,
                Originator = originator.LoginName,
                OriginatorUser = originator,
                Workflow = workflow,
                TaskList = SPWorkflowAssociation.List(web, association.TaskListId, association.TaskListTitle)
            });
            try
            {
                runtime.CreateWorkflow(association.BaseTemplate.WorkflowType).Start();
                if (workflow.InternalState == SPWorkflowState.Running)
                    workflow.InternalState = SPWorkflowState.Completed;
            }
            catch (Exception e)
            {
                Exception fault = e is TargetInvocationException ? e.InnerException : e;
                workflow.InternalState = SPWorkflowState.Faulting;
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Workflow Infrastructure", TraceSeverity.Unexpected, EventSeverity.Error),
                    TraceSeverity.Unexpected, string.Format("The workflow {0} failed: {1}", association.Name, fault));
                if (workflow.HistoryList != null)
                    workflow.WriteHistory(SPWorkflowHistoryEventType.WorkflowError, originator.ID, TimeSpan.Zero, "", fault.Message, fault.ToString());
            }
            return workflow;
        }
    }
}
