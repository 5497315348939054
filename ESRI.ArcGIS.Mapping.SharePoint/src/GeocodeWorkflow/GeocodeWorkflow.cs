/*
 * Runs on a SharePoint list item to fill its location column, either by a place-name lookup or by
 * geocoding address fields. The activation handler decides which path applies and stores the item,
 * the geocoded column value, the address and CreateTask in fields. A later CreateTask activity
 * reads those fields to build a review task. OnClosed then writes the new task's id back into the
 * item's location column. Any exception reaches one fault handler, which cancels running instances
 * of this workflow on the item and logs to history.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using Microsoft.SharePoint;
using ESRI.ArcGIS.Mapping.SharePoint.Core;
using ESRI.ArcGIS.Mapping.SharePoint.WebParts;
using ESRI.ArcGIS.Mapping.Core;

namespace ESRI.ArcGIS.Mapping.SharePoint.GeocodeWorkflow
{
    public sealed class GeocodeWorkflow: SequentialWorkflowActivity
    {
        private const string NONE = "-None-";

        private SPListItem itemBeingGeocoded;
        private GeocodeWorkflowAssociationData workflowAssociationData;
        private LocationOnMapColumnValue columnValue;
        private string address;
        /// <summary>
        /// Set by HandleFault so OnClosed does not write a task id after a failed run.
        /// </summary>
        private bool errorOccurred = false;

        private CodeActivity CancelWorkflow;
        private LogToHistoryListActivity LogErrorToHistory;
        private FaultHandlerActivity faultHandlerActivity;
        private FaultHandlersActivity faultHandlersActivity2;
        private FaultHandlersActivity faultHandlersActivity1;
        private IfElseBranchActivity ifElseBranchActivity1;
        private IfElseActivity ifElseActivity1;
        private OnWorkflowActivated onWorkflowActivatedAction;
        private Microsoft.SharePoint.WorkflowActions.CreateTask CreateTaskAction;

        public GeocodeWorkflow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Compared with each item workflow's ParentAssociation.BaseId in
        /// CancelWorkflow_ExecuteCode to find instances of this workflow.
        /// </summary>
        public Guid workflowId = new System.Guid("a6ef3fb1-0d21-414b-8a46-b01d484d8e10");
        public SPWorkflowActivationProperties workflowProperties = new SPWorkflowActivationProperties();
        /// <summary>
        /// A new task id for each workflow instance, bound to the CreateTask activity's TaskId.
        /// </summary>
        public Guid CreateTaskAction_TaskId = System.Guid.NewGuid();
        public SPWorkflowTaskProperties CreateTaskAction_TaskProperties = new SPWorkflowTaskProperties();
        public bool CreateTask { get; set; }

        /// <summary>
        /// Fills the bound task properties just before the task is created. The assignee falls back
        /// from the association user's login name, to that user's name, to the workflow originator.
        /// Title and description are format strings whose {0} is the geocoded address. The title is
        /// formatted before the empty-address fallback, so only the description receives the
        /// UnknownAddress text.
        /// </summary>
        private void CreateTaskAction_MethodInvoking(object sender, EventArgs e)
        {
            if (workflowAssociationData.User != null)
                CreateTaskAction_TaskProperties.AssignedTo = workflowAssociationData.User.LoginName ?? workflowAssociationData.User.Name;
            if (string.IsNullOrEmpty(CreateTaskAction_TaskProperties.AssignedTo))
                CreateTaskAction_TaskProperties.AssignedTo = workflowProperties.Originator;
            if (string.IsNullOrEmpty(workflowAssociationData.Title))
                CreateTaskAction_TaskProperties.Title = ESRI.ArcGIS.Mapping.SharePoint.Core.Resources.Strings.ReviewAddressMatchCandidates;
            else
                CreateTaskAction_TaskProperties.Title = string.Format(workflowAssociationData.Title, address);
            // A new task starts at 0 percent complete.
            CreateTaskAction_TaskProperties.PercentComplete = 0;
            CreateTaskAction_TaskProperties.DueDate = workflowAssociationData.DueDate;

            if (string.IsNullOrEmpty(address))
                address = ESRI.ArcGIS.Mapping.SharePoint.Core.Resources.Strings.UnknownAddress;
            if (string.IsNullOrEmpty(workflowAssociationData.Description))
                CreateTaskAction_TaskProperties.Description = ESRI.ArcGIS.Mapping.SharePoint.Core.Resources.Strings.ReviewMatchCandidatesFor + address;
            else
                CreateTaskAction_TaskProperties.Description = string.Format(workflowAssociationData.Description, address);
        }

        protected override ActivityExecutionStatus HandleFault(ActivityExecutionContext executionContext, Exception exception)
        {
            errorOccurred = true;
            return base.HandleFault(executionContext, exception);
        }

        protected override void OnClosed(IServiceProvider provider)
        {
            try
            {
                // After a fault nothing is written back; the fault handler has already run.
                if (!errorOccurred)
                {
                    // ListItemId starts at -1 in InitializeComponent, so a value above -1 means
                    // the task activity created a task.
                    if (CreateTask && itemBeingGeocoded != null && columnValue != null && CreateTaskAction != null && CreateTaskAction.ListItemId > -1)
                    {
                        // Assign the workflow's task list item ID with the address
                        var locationField = itemBeingGeocoded.ParentList.GetFirstFieldOfTypeName("ESRI.ArcGIS.Mapping.SharePoint.Location");
                        if (locationField != null)
                        {
                            columnValue.AssociatedTaskListItemId = CreateTaskAction.ListItemId;
                            // The stored JSON now carries the task id, so the item points to its
                            // review task.
                            itemBeingGeocoded[locationField.Id] = JsonSerializer.Serialize<LocationOnMapColumnValue>(columnValue);
                            itemBeingGeocoded.Update();
                        }
                    }
                }
            }
            catch
            {
            }
            finally { base.OnClosed(provider); }
        }

        /// <summary>
        /// Decides what this run does and sets CreateTask. Arguments that are not
        /// SPActivationEventArgs end the run with no task. Missing properties, empty association
        /// data or no item also return early, leaving CreateTask unchanged.
        /// </summary>
        private void onWorkflowActivatedAction_Invoked(object sender, ExternalDataEventArgs e)
        {
            try
            {
                var activationEventArgs = e as SPActivationEventArgs;
                if (activationEventArgs != null)
                {
                    if (activationEventArgs.properties == null)
                    {
                        return;
                    }
                    else
                    {
                        // should never get here since we have association data saved for all versions
                        if (string.IsNullOrEmpty(activationEventArgs.properties.AssociationData))
                        {
                            return;
                        }
                    }
                }
                else
                {
                    CreateTask = false;
                    return;
                }

                itemBeingGeocoded = activationEventArgs.properties.Item;

                if (itemBeingGeocoded == null)
                {
                    return;
                }

                // Geocoding is forced only when both ShapeX and ShapeY fields exist and either
                // value is null or empty text. Lists without those fields never force it.
                bool shouldGeocode = false;
                // Check if ShapeX and ShapeY are null
                if (itemBeingGeocoded.Fields.ContainsField("ShapeX") && itemBeingGeocoded.Fields.ContainsField("ShapeY"))
                {
                    if (itemBeingGeocoded["ShapeX"] == null || itemBeingGeocoded["ShapeY"] == null)
                    {
                        shouldGeocode = true;
                    }
                    else
                    {
                        shouldGeocode = string.IsNullOrEmpty(itemBeingGeocoded["ShapeX"].ToString()) || string.IsNullOrEmpty(itemBeingGeocoded["ShapeY"].ToString());
                    }
                }

                if (itemBeingGeocoded != null && itemBeingGeocoded.ParentList != null && itemBeingGeocoded.ParentList.ParentWeb != null)
                    System.Threading.Thread.CurrentThread.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(itemBeingGeocoded.ParentList.ParentWeb.Locale.Name);

                // We are intentionally using an empty HttpRequest.  This is a bit of a hack to avoid an exception when calling 
                // HttpContext.Current.Response.Redirect().  An empty HttpRequest avoids this being called, and also then fails gracefully.
                SPWeb web;
                // Only without an SPContext or HttpContext on SharePoint Foundation is a temporary
                // HttpContext for the web's URL built. Its Items entry stores the web under
                // "HttpHandlerSPWeb".
                if(SPContext.Current == null && SharepointUtils.IsSharePointFoundation() && System.Web.HttpContext.Current == null)
                {
                    web = activationEventArgs.properties.Web;
                    if (web != null)
                    {
                        var tempHttpRequest = new System.Web.HttpRequest(string.Empty, web.Url, string.Empty);
                        System.Web.HttpContext.Current = new System.Web.HttpContext(tempHttpRequest, new System.Web.HttpResponse(new System.IO.StringWriter()));
                        System.Web.HttpContext.Current.Items["HttpHandlerSPWeb"] = web;
                    }
                }

                var locationField = itemBeingGeocoded.ParentList.GetFirstFieldOfTypeName("ESRI.ArcGIS.Mapping.SharePoint.Location")
                    as LocationOnMapCustomField;
                // With place-name lookup configured and coordinates already present, the
                // place-name path replaces geocoding and no task is created.
                if (locationField != null && locationField.LocationFieldConfiguration != null && locationField.LocationFieldConfiguration.PlaceNameLookupInfo != null && !shouldGeocode)
                {
                    InvokePlaceNameLookup(itemBeingGeocoded, locationField, activationEventArgs.properties.Site);
                    CreateTask = false;
                }
                else
                {
                    // The association data holds the task settings: whether to create a task, the
                    // user, title, description and due date.
                    var data = JsonSerializer.Deserialize<GeocodeWorkflowAssociationData>(activationEventArgs.properties.AssociationData);

                    if (data == null)
                    {
                        return;
                    }

                    CreateTask = data.CreateTaskToReviewAddressMatchCandidates;
                    workflowAssociationData = data;

                    // Setup a LocationFieldConfiguration.  We'll either be using the selected field or trying to find all fields that can be geocoded, 
                    // which then we'll geocode multiple fields on the single list item.
                    LocationFieldConfiguration locationFieldConfiguration = null;
                    var geocoder = new SharePointListItemGeocoder();

                    if (locationField != null)
                    {
                        // The address built from the item now is compared below with the address
                        // used at the last geocode.
                        string newLocation = geocoder.GetAddressForItem(itemBeingGeocoded, locationField.LocationFieldConfiguration);
                        locationFieldConfiguration = locationField.LocationFieldConfiguration;
                        string existingLocationValue = itemBeingGeocoded[locationField.Id] as string;
                        if (!string.IsNullOrEmpty(existingLocationValue))
                        {
                            var existingLocation = JsonSerializer.Deserialize<LocationOnMapColumnValue>(existingLocationValue);
                            if (existingLocation != null)
                            {
                                // check if user selected a address
                                if (existingLocation.HasSelectionBeenMade)
                                {
                                    existingLocation.HasSelectionBeenMade = false;
                                    itemBeingGeocoded[locationField.Id] = JsonSerializer.Serialize<LocationOnMapColumnValue>(existingLocation);
                                    itemBeingGeocoded.Update();
                                    CreateTask = false;
                                    return;
                                }
                                else
                                {
                                    // The comparison uses the invariant culture and ignores case,
                                    // so "1 Main St" and "1 MAIN ST" count as the same address. An
                                    // unchanged address skips geocoding unless the coordinates are
                                    // missing.
                                    var newAddress = string.Compare(existingLocation.LastGeocodedAddress, newLocation, System.StringComparison.InvariantCultureIgnoreCase) != 0;
                                    if (!newAddress && !shouldGeocode)
                                    {
                                        CreateTask = false;
                                        return;
                                    }
                                }
                            }
                        }
                    }

                    int candidateCount;
                    // A null configuration is passed when the list has no location field. The call
                    // returns the new column value and also the candidate count and the address
                    // used.
                    columnValue = geocoder.GeocodeListItem(itemBeingGeocoded, locationFieldConfiguration, out candidateCount, out address);
                    // A task is kept only for ambiguous results: with 3 candidates CreateTask
                    // stays as configured; with 0 or 1 it becomes false.
                    CreateTask &= candidateCount > 1;
                }
            }
            catch (Exception ex)
            {
                // No task is created on failure; rethrowing sends the exception to the workflow's
                // fault handler.
                CreateTask = false;
                throw ex;
            }
        }

        /// <summary>
        /// Runs the lookup only when the column has no stored value or the item's current location
        /// data differs from the last looked-up address. The result goes into the columnValue
        /// field, not the local variable of the same name.
        /// </summary>
        private void InvokePlaceNameLookup(SPListItem listItem, LocationOnMapCustomField locationField, SPSite site)
        {
            var placeNameLookup = new ListItemPlaceNameLookup(listItem, locationField, site);
            var columnValue = JsonSerializer.Deserialize<LocationOnMapColumnValue>(listItem[locationField.Id] as string);
            if (columnValue == null || placeNameLookup.CurrentLocationData != columnValue.LastGeocodedAddress)
                placeNameLookup.LookupAndUpdateListItem(out this.columnValue);
        }

        /// <summary>
        /// Writes the fault's message after the standard failure text when the fault handler holds
        /// a fault; otherwise it writes the generic geocoding-failed message.
        /// </summary>
        private void LogErrorToHistory_MethodInvoking(object sender, EventArgs e)
        {
            var activity = sender as LogToHistoryListActivity;
            if (activity != null)
            {
                if (faultHandlerActivity != null && faultHandlerActivity.Fault != null)
                {
                    activity.HistoryDescription = string.Format("{0} {1}", ESRI.ArcGIS.Mapping.SharePoint.Core.Resources.Strings.MsgGeocodeWorkFlowYourWorkFlowFailed, faultHandlerActivity.Fault.Message);
                }
                else
                {
                    activity.HistoryDescription = string.Format(ESRI.ArcGIS.Mapping.SharePoint.Core.Resources.Strings.MsgGeocodeWorkFlowGeocodingFailed);
                }
            }
        }

        /// <summary>
        /// Cancels every running, uncompleted instance of this workflow on the item, the current
        /// one included when it is still running.
        /// </summary>
        private void CancelWorkflow_ExecuteCode(object sender, EventArgs e)
        {
            try
            {
                // Cancel other workflows that are currently running on the item
                if (itemBeingGeocoded != null && itemBeingGeocoded.Workflows != null)
                {
                    foreach (SPWorkflow workflow in itemBeingGeocoded.Workflows)
                    {
                        // InternalState is a flag set, so Running is tested with a bitwise AND.
                        if (workflow.ParentAssociation.BaseId == workflowId && !workflow.IsCompleted && (workflow.InternalState & SPWorkflowState.Running) != 0)
                        {
                            SPWorkflowManager.CancelWorkflow(workflow);
                        }
                    }
                }
            }
            catch { }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.CanModifyActivities = true;
            var taskToken = new CorrelationToken();
            var taskIdBind = new ActivityBind();
            var taskPropertiesBind = new ActivityBind();
            var createTaskCondition = new RuleConditionReference();
            var workflowToken = new CorrelationToken();
            var workflowPropertiesBind = new ActivityBind();
            LogErrorToHistory = new LogToHistoryListActivity();
            CancelWorkflow = new CodeActivity();
            CreateTaskAction = new Microsoft.SharePoint.WorkflowActions.CreateTask();
            faultHandlerActivity = new FaultHandlerActivity();
            faultHandlersActivity1 = new FaultHandlersActivity();
            ifElseBranchActivity1 = new IfElseBranchActivity();
            faultHandlersActivity2 = new FaultHandlersActivity();
            ifElseActivity1 = new IfElseActivity();
            onWorkflowActivatedAction = new OnWorkflowActivated();

            LogErrorToHistory.Duration = TimeSpan.MinValue;
            LogErrorToHistory.EventId = SPWorkflowHistoryEventType.WorkflowError;
            LogErrorToHistory.HistoryDescription = "";
            LogErrorToHistory.HistoryOutcome = "";
            LogErrorToHistory.Name = "LogErrorToHistory";
            LogErrorToHistory.OtherData = "";
            LogErrorToHistory.UserId = -1;
            LogErrorToHistory.MethodInvoking += new EventHandler(LogErrorToHistory_MethodInvoking);

            CancelWorkflow.Name = "CancelWorkflow";
            CancelWorkflow.ExecuteCode += new EventHandler(CancelWorkflow_ExecuteCode);

            taskToken.Name = "taskToken";
            taskToken.OwnerActivityName = "GeocodeWorkflow";
            CreateTaskAction.CorrelationToken = taskToken;
            CreateTaskAction.ListItemId = -1;
            CreateTaskAction.Name = "CreateTaskAction";
            CreateTaskAction.SpecialPermissions = null;
            taskIdBind.Name = "GeocodeWorkflow";
            taskIdBind.Path = "CreateTaskAction_TaskId";
            taskPropertiesBind.Name = "GeocodeWorkflow";
            taskPropertiesBind.Path = "CreateTaskAction_TaskProperties";
            CreateTaskAction.MethodInvoking += new EventHandler(CreateTaskAction_MethodInvoking);
            CreateTaskAction.SetBinding(Microsoft.SharePoint.WorkflowActions.CreateTask.TaskIdProperty, taskIdBind);
            CreateTaskAction.SetBinding(Microsoft.SharePoint.WorkflowActions.CreateTask.TaskPropertiesProperty, taskPropertiesBind);

            faultHandlerActivity.Activities.Add(CancelWorkflow);
            faultHandlerActivity.Activities.Add(LogErrorToHistory);
            faultHandlerActivity.FaultType = typeof(Exception);
            faultHandlerActivity.Name = "faultHandlerActivity";

            faultHandlersActivity1.Name = "faultHandlersActivity1";

            ifElseBranchActivity1.Activities.Add(CreateTaskAction);
            createTaskCondition.ConditionName = "Condition1";
            ifElseBranchActivity1.Condition = createTaskCondition;
            ifElseBranchActivity1.Name = "ifElseBranchActivity1";

            faultHandlersActivity2.Activities.Add(faultHandlerActivity);
            faultHandlersActivity2.Name = "faultHandlersActivity2";

            ifElseActivity1.Activities.Add(ifElseBranchActivity1);
            ifElseActivity1.Activities.Add(faultHandlersActivity1);
            ifElseActivity1.Name = "ifElseActivity1";

            workflowToken.Name = "workflowToken";
            workflowToken.OwnerActivityName = "GeocodeWorkflow";
            onWorkflowActivatedAction.CorrelationToken = workflowToken;
            onWorkflowActivatedAction.EventName = "OnWorkflowActivated";
            onWorkflowActivatedAction.Name = "onWorkflowActivatedAction";
            workflowPropertiesBind.Name = "GeocodeWorkflow";
            workflowPropertiesBind.Path = "workflowProperties";
            onWorkflowActivatedAction.Invoked += new EventHandler<ExternalDataEventArgs>(onWorkflowActivatedAction_Invoked);
            onWorkflowActivatedAction.SetBinding(OnWorkflowActivated.WorkflowPropertiesProperty, workflowPropertiesBind);

            this.Activities.Add(onWorkflowActivatedAction);
            this.Activities.Add(ifElseActivity1);
            this.Activities.Add(faultHandlersActivity2);
            this.Name = "GeocodeWorkflow";
            this.CanModifyActivities = false;
        }
    }
}
