// Stand-in for System.Workflow.Runtime.dll (Workflow Foundation 3): the runtime that creates a workflow and runs it to
// its end on the caller's thread, handing its activities the services added to the runtime.
using System;
using System.Collections.Generic;
using System.Workflow.ComponentModel;

namespace System.Workflow.Runtime
{
    public class WorkflowRuntime
    {
        private readonly List<object> services = new List<object>();

        public void AddService(object service)
        {
            services.Add(service);
        }

        public WorkflowInstance CreateWorkflow(Type workflowType)
        {
            return new WorkflowInstance((Activity)Activator.CreateInstance(workflowType), services);
        }
    }

    public sealed class WorkflowInstance
    {
        private readonly Activity workflow;
        private readonly List<object> services;

        internal WorkflowInstance(Activity workflow, List<object> services)
        {
            this.workflow = workflow;
            this.services = services;
        }

        /// <summary>Runs the workflow to its end; a fault that none of its fault handlers takes is thrown on.</summary>
        public void Start()
        {
            workflow.Run(new ActivityExecutionContext(services));
        }
    }
}
