// Stand-in for Microsoft.SharePoint.WorkflowActions.dll (SharePoint's Workflow Foundation 3 activities): the workflow's
// activation, a task created in the association's task list, and entries written to its history list. Each activity
// takes what the workflow was started with from the SPWorkflowActivationProperties the workflow manager hands the run.
using System;
using System.Collections.Specialized;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint.WorkflowActions
{
    /// <summary>Sets the bound WorkflowProperties and WorkflowId to what the workflow was started with, then runs its Invoked handlers.</summary>
    public sealed class OnWorkflowActivated : Activity
    {
        public static readonly DependencyProperty WorkflowPropertiesProperty =
            DependencyProperty.Register("WorkflowProperties", typeof(SPWorkflowActivationProperties), typeof(OnWorkflowActivated));

        public static readonly DependencyProperty WorkflowIdProperty = DependencyProperty.Register("WorkflowId", typeof(Guid), typeof(OnWorkflowActivated));

        public CorrelationToken CorrelationToken { get; set; }

        public string EventName { get; set; }

        public event EventHandler<ExternalDataEventArgs> Invoked;

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            var properties = executionContext.GetService<SPWorkflowActivationProperties>();
            SetValue(WorkflowPropertiesProperty, properties);
            SetValue(WorkflowIdProperty, properties.WorkflowId);
            if (Invoked != null)
                Invoked(this, new SPActivationEventArgs(properties));
            return ActivityExecutionStatus.Closed;
        }
    }

    /// <summary>Runs its MethodInvoking handlers, then adds a task from the bound TaskProperties to the task list of the
    /// workflow's association; ListItemId is then the task's item ID.</summary>
    public sealed class CreateTask : Activity
    {
        public static readonly DependencyProperty TaskIdProperty = DependencyProperty.Register("TaskId", typeof(Guid), typeof(CreateTask));

        public static readonly DependencyProperty TaskPropertiesProperty =
            DependencyProperty.Register("TaskProperties", typeof(SPWorkflowTaskProperties), typeof(CreateTask));

        public CorrelationToken CorrelationToken { get; set; }

        public int ListItemId { get; set; }

        /// <summary>The stand-in has no permission model: the task gets no permissions of its own.</summary>
        public HybridDictionary SpecialPermissions { get; set; }

        public event EventHandler MethodInvoking;

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            if (MethodInvoking != null)
                MethodInvoking(this, EventArgs.Empty);
            var task = (SPWorkflowTaskProperties)GetValue(TaskPropertiesProperty);
            SPListItem item = executionContext.GetService<SPWorkflowActivationProperties>().TaskList.Items.Add();
            item["Title"] = task.Title;
            item["Body"] = task.Description;
            item["AssignedTo"] = task.AssignedTo;
            item["PercentComplete"] = task.PercentComplete;
            item["DueDate"] = task.DueDate == DateTime.MinValue ? (object)null : task.DueDate;
            item["Status"] = "Not Started";
            item.Update();
            ListItemId = item.ID;
            return ActivityExecutionStatus.Closed;
        }
    }

    /// <summary>Runs its MethodInvoking handlers, then writes an entry to the workflow's history list; UserId -1 is the
    /// user who started the workflow.</summary>
    public sealed class LogToHistoryListActivity : Activity
    {
        public TimeSpan Duration { get; set; }

        public SPWorkflowHistoryEventType EventId { get; set; }

        public string HistoryDescription { get; set; }

        public string HistoryOutcome { get; set; }

        public string OtherData { get; set; }

        public int UserId { get; set; }

        public event EventHandler MethodInvoking;

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            if (MethodInvoking != null)
                MethodInvoking(this, EventArgs.Empty);
            var properties = executionContext.GetService<SPWorkflowActivationProperties>();
            properties.Workflow.WriteHistory(EventId, UserId == -1 ? properties.OriginatorUser.ID : UserId, Duration, HistoryOutcome, HistoryDescription, OtherData);
            return ActivityExecutionStatus.Closed;
        }
    }
}
