// Stand-in for System.Workflow.Activities.dll (Workflow Foundation 3): the sequential workflow, the code and if-else
// activities, external event arguments, and rule conditions read from the workflow's embedded .rules file.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Workflow.ComponentModel;
using System.Xml.Linq;

namespace System.Workflow.Activities
{
    /// <summary>A workflow that runs its activities in order.</summary>
    public class SequentialWorkflowActivity : CompositeActivity
    {
    }

    /// <summary>Runs the handlers of its ExecuteCode.</summary>
    public sealed class CodeActivity : Activity
    {
        public event EventHandler ExecuteCode;

        protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            if (ExecuteCode != null)
                ExecuteCode(this, EventArgs.Empty);
            return ActivityExecutionStatus.Closed;
        }
    }

    /// <summary>Runs the first of its branches whose condition holds; a branch with no condition always holds.</summary>
    public sealed class IfElseActivity : CompositeActivity
    {
        protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            IfElseBranchActivity branch = Activities.OfType<IfElseBranchActivity>()
                .FirstOrDefault(b => b.Condition == null || b.Condition.Evaluate(b, executionContext));
            if (branch != null)
                branch.Run(executionContext);
            return ActivityExecutionStatus.Closed;
        }
    }

    public sealed class IfElseBranchActivity : CompositeActivity
    {
        public ActivityCondition Condition { get; set; }
    }

    /// <summary>The arguments of an event that the host raises into a workflow.</summary>
    public class ExternalDataEventArgs : EventArgs
    {
        public ExternalDataEventArgs(Guid instanceId)
        {
            InstanceId = instanceId;
        }

        public Guid InstanceId { get; private set; }
    }
}

namespace System.Workflow.Activities.Rules
{
    /// <summary>Names a condition of the rules the workflow class embeds as the resource "Namespace.Class.rules" (the
    /// rule definitions' XAML). A condition's expression may read fields and properties of the workflow (this).</summary>
    public class RuleConditionReference : ActivityCondition
    {
        public string ConditionName { get; set; }

        public override bool Evaluate(Activity activity, IServiceProvider provider)
        {
            while (activity.Parent != null)
                activity = activity.Parent;
            Type type = activity.GetType();
            using (Stream rules = type.Assembly.GetManifestResourceStream(type, type.Name + ".rules"))
            {
                if (rules == null)
                    throw new InvalidOperationException(string.Format("{0} embeds no rules file {1}.rules.", type.Assembly.GetName().Name, type.FullName));
                XElement condition = XDocument.Load(rules).Descendants()
                    .FirstOrDefault(e => e.Name.LocalName == "RuleExpressionCondition" && (string)e.Attribute("Name") == ConditionName);
                if (condition == null)
                    throw new InvalidOperationException(string.Format("The rules of {0} have no condition {1}.", type.FullName, ConditionName));
                return (bool)Value(Part(condition, "Expression"), activity);
            }
        }

        /// <summary>The one expression inside the element's property element Owner.name.</summary>
        private static XElement Part(XElement element, string name)
        {
            return element.Elements().First(e => e.Name.LocalName == element.Name.LocalName + "." + name).Elements().First();
        }

        private static object Value(XElement expression, object workflow)
        {
            const BindingFlags members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            switch (expression.Name.LocalName)
            {
                case "CodeThisReferenceExpression":
                    return workflow;
                case "CodePropertyReferenceExpression":
                case "CodeFieldReferenceExpression":
                    object target = Value(Part(expression, "TargetObject"), workflow);
                    string name = (string)expression.Attribute("PropertyName") ?? (string)expression.Attribute("FieldName");
                    FieldInfo field = target.GetType().GetField(name, members);
                    return field != null ? field.GetValue(target) : target.GetType().GetProperty(name, members).GetValue(target);
                default:
                    throw new NotSupportedException(string.Format("The rule expression {0} is not supported.", expression.Name.LocalName));
            }
        }
    }
}
