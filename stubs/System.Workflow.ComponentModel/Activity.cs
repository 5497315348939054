// Stand-in for System.Workflow.ComponentModel.dll (Workflow Foundation 3): activities and composites, dependency
// properties bound to members of the workflow, fault handlers, and the context a run hands each activity. A plain
// sequential runner: each activity runs to its end on the caller's thread.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace System.Workflow.ComponentModel
{
    public enum ActivityExecutionStatus { Initialized, Executing, Canceling, Closed, Compensating, Faulting }

    /// <summary>A property an activity declares; its value may be bound to a member of the workflow.</summary>
    public sealed class DependencyProperty
    {
        private DependencyProperty(Type propertyType)
        {
            PropertyType = propertyType;
        }

        public Type PropertyType { get; private set; }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType)
        {
            return new DependencyProperty(propertyType);
        }
    }

    public abstract class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();

        public void SetBinding(DependencyProperty dependencyProperty, ActivityBind bind)
        {
            values[dependencyProperty] = bind;
        }

        /// <summary>The value set, or the bound member's; the type's default when there is neither.</summary>
        public object GetValue(DependencyProperty dependencyProperty)
        {
            object value;
            if (!values.TryGetValue(dependencyProperty, out value))
                return dependencyProperty.PropertyType.IsValueType ? Activator.CreateInstance(dependencyProperty.PropertyType) : null;
            var bind = value as ActivityBind;
            return bind != null ? bind.GetRuntimeValue((Activity)this) : value;
        }

        /// <summary>Sets the value, or writes it to the bound member.</summary>
        public void SetValue(DependencyProperty dependencyProperty, object value)
        {
            object current;
            var bind = values.TryGetValue(dependencyProperty, out current) ? current as ActivityBind : null;
            if (bind != null)
                bind.SetRuntimeValue((Activity)this, value);
            else
                values[dependencyProperty] = value;
        }
    }

    /// <summary>Binds a property to the field or property Path of the activity called Name: the workflow or one of its activities.</summary>
    public sealed class ActivityBind
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public string Name { get; set; }

        public string Path { get; set; }

        internal object GetRuntimeValue(Activity activity)
        {
            Activity target = Target(activity);
            FieldInfo field = target.GetType().GetField(Path, Members);
            return field != null ? field.GetValue(target) : target.GetType().GetProperty(Path, Members).GetValue(target);
        }

        internal void SetRuntimeValue(Activity activity, object value)
        {
            Activity target = Target(activity);
            FieldInfo field = target.GetType().GetField(Path, Members);
            if (field != null)
                field.SetValue(target, value);
            else
                target.GetType().GetProperty(Path, Members).SetValue(target, value);
        }

        private Activity Target(Activity activity)
        {
            Activity target = activity.Root.WithDescendants().FirstOrDefault(a => a.Name == Name);
            if (target == null)
                throw new InvalidOperationException(string.Format("The bind of {0} names no activity {1}.", activity.Name, Name));
            return target;
        }
    }

    /// <summary>What a run hands each activity: the services the runtime was given.</summary>
    public sealed class ActivityExecutionContext : IServiceProvider
    {
        private readonly List<object> services;

        internal ActivityExecutionContext(IEnumerable<object> services)
        {
            this.services = services.ToList();
        }

        public T GetService<T>()
        {
            return (T)GetService(typeof(T));
        }

        public object GetService(Type serviceType)
        {
            return services.FirstOrDefault(serviceType.IsInstanceOfType);
        }
    }

    public abstract class ActivityCondition
    {
        public abstract bool Evaluate(Activity activity, IServiceProvider provider);
    }

    public class Activity : DependencyObject
    {
        public string Name { get; set; }

        public CompositeActivity Parent { get; internal set; }

        internal Activity Root
        {
            get { return Parent == null ? this : Parent.Root; }
        }

        /// <summary>Does the activity's work; an activity with none closes at once.</summary>
        protected internal virtual ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            return ActivityExecutionStatus.Closed;
        }

        protected internal virtual ActivityExecutionStatus HandleFault(ActivityExecutionContext executionContext, Exception exception)
        {
            return ActivityExecutionStatus.Closed;
        }

        protected internal virtual void OnClosed(IServiceProvider provider)
        {
        }

        internal virtual IEnumerable<Activity> WithDescendants()
        {
            yield return this;
        }

        /// <summary>Runs the activity to its end. On a fault its HandleFault runs, then the first of its fault
        /// handlers whose FaultType the fault is; a fault that none takes goes on to the parent. OnClosed runs last.</summary>
        internal void Run(ActivityExecutionContext context)
        {
            try
            {
                try
                {
                    Execute(context);
                }
                catch (Exception e)
                {
                    HandleFault(context, e);
                    var composite = this as CompositeActivity;
                    FaultHandlerActivity handler = composite == null ? null : composite.Activities.OfType<FaultHandlersActivity>()
                        .SelectMany(h => h.Activities.OfType<FaultHandlerActivity>()).FirstOrDefault(h => h.FaultType.IsInstanceOfType(e));
                    if (handler == null)
                        throw;
                    handler.Fault = e;
                    handler.Run(context);
                }
            }
            finally
            {
                OnClosed(context);
            }
        }
    }

    public sealed class ActivityCollection : Collection<Activity>
    {
        private readonly CompositeActivity owner;

        internal ActivityCollection(CompositeActivity owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, Activity item)
        {
            item.Parent = owner;
            base.InsertItem(index, item);
        }
    }

    /// <summary>An activity of child activities, run in order; its fault handlers run only on a fault.</summary>
    public class CompositeActivity : Activity
    {
        public CompositeActivity()
        {
            Activities = new ActivityCollection(this);
        }

        public ActivityCollection Activities { get; private set; }

        protected bool CanModifyActivities { get; set; }

        protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            foreach (Activity child in Activities.Where(a => !(a is FaultHandlersActivity)).ToList())
                child.Run(executionContext);
            return ActivityExecutionStatus.Closed;
        }

        internal override IEnumerable<Activity> WithDescendants()
        {
            return new[] { this }.Concat(Activities.SelectMany(a => a.WithDescendants()));
        }
    }

    /// <summary>The fault handlers of the composite it is a child of.</summary>
    public sealed class FaultHandlersActivity : CompositeActivity
    {
    }

    /// <summary>Runs its children when its composite faults with an exception of FaultType, which Fault then holds.</summary>
    public sealed class FaultHandlerActivity : CompositeActivity
    {
        public Type FaultType { get; set; }

        public Exception Fault { get; internal set; }
    }
}

namespace System.Workflow.Runtime
{
    /// <summary>Names the conversation an event or call of an activity belongs to; the runner keeps one per workflow.</summary>
    public sealed class CorrelationToken
    {
        public string Name { get; set; }

        public string OwnerActivityName { get; set; }
    }
}

// Namespaces of the real assembly that the callers import without using any of their types.
namespace System.Workflow.ComponentModel.Compiler
{
    internal static class NamespaceAnchor
    {
    }
}

namespace System.Workflow.ComponentModel.Serialization
{
    internal static class NamespaceAnchor
    {
    }
}

namespace System.Workflow.ComponentModel.Design
{
    internal static class NamespaceAnchor
    {
    }
}
