/*
 * A SharePoint sequential workflow with one OnWorkflowActivated activity. That activity binds the
 * workflow id and activation properties into the public fields. Its Invoked handler then passes
 * those properties to BCSWorkflowHelper.InvokeWorkflow.
 */
using System;
using System.ComponentModel.Design;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using System.ComponentModel.Design.Serialization;
using ESRI.ArcGIS.Mapping.SharePoint.WebParts;

namespace ESRI.ArcGIS.Mapping.SharePoint.BCSWorkflow
{
    public sealed class BCSWorkflow: SequentialWorkflowActivity
    {
        private OnWorkflowActivated onWorkflowActivated1;

        public BCSWorkflow()
        {
            InitializeComponent();
        }

        public Guid workflowId = default(System.Guid);
        public SPWorkflowActivationProperties workflowProperties = new SPWorkflowActivationProperties();

        /// <summary>
        /// Runs when the workflow is activated, after the bindings set in InitializeComponent have
        /// filled workflowProperties.
        /// </summary>
        private void onWorkflowActivated1_Invoked(object sender, ExternalDataEventArgs e)
        {
            BCSWorkflowHelper.InvokeWorkflow(workflowProperties);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.CanModifyActivities = true;
            var workflowIdBind = new ActivityBind();
            var workflowToken = new CorrelationToken();
            var workflowPropertiesBind = new ActivityBind();
            onWorkflowActivated1 = new OnWorkflowActivated();

            workflowIdBind.Name = "BCSWorkflow";
            workflowIdBind.Path = "workflowId";
            workflowToken.Name = "workflowToken";
            workflowToken.OwnerActivityName = "BCSWorkflow";
            onWorkflowActivated1.CorrelationToken = workflowToken;
            onWorkflowActivated1.EventName = "OnWorkflowActivated";
            onWorkflowActivated1.Name = "onWorkflowActivated1";
            workflowPropertiesBind.Name = "BCSWorkflow";
            workflowPropertiesBind.Path = "workflowProperties";
            onWorkflowActivated1.Invoked += new EventHandler<ExternalDataEventArgs>(onWorkflowActivated1_Invoked);
            onWorkflowActivated1.SetBinding(OnWorkflowActivated.WorkflowIdProperty, workflowIdBind);
            onWorkflowActivated1.SetBinding(OnWorkflowActivated.WorkflowPropertiesProperty, workflowPropertiesBind);

            this.Activities.Add(onWorkflowActivated1);
            this.Name = "BCSWorkflow";
            this.CanModifyActivities = false;
        }
    }
}
