// Stand-in for Windows Workflow Foundation (System.Activities and its XAML loader), which is not
// served for this platform. A workflow is the root element's child elements, run in order: each is
// an instance of the type its clr-namespace names, its attributes set as same-named properties.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace System.Activities
{
    public abstract class Activity
    {
        /// <summary>Runs the step with the workflow's inputs; cancelRequested tells whether the run was cancelled.</summary>
        protected internal abstract void Execute(IDictionary<string, object> inputs, Func<bool> cancelRequested);
    }

    public class DynamicActivityProperty
    {
        public string Name { get; set; }
        public Type Type { get; set; }
    }

    public class InArgument<T>
    {
    }

    public class DynamicActivity : Activity
    {
        public List<DynamicActivityProperty> Properties { get; } = new List<DynamicActivityProperty>();
        public List<Activity> Steps { get; } = new List<Activity>();

        protected internal override void Execute(IDictionary<string, object> inputs, Func<bool> cancelRequested)
        {
            foreach (Activity step in Steps)
            {
                if (cancelRequested())
                {
                    return;
                }
                step.Execute(inputs, cancelRequested);
            }
        }
    }

    public class InvokeCompletedEventArgs : AsyncCompletedEventArgs
    {
        public InvokeCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState)
        {
        }
    }

    /// <summary>Runs a workflow on the calling thread, then raises InvokeCompleted.</summary>
    public class WorkflowInvoker
    {
        private readonly Activity workflow;
        private volatile bool cancelled;

        public WorkflowInvoker(Activity workflow)
        {
            this.workflow = workflow;
        }

        public event EventHandler<InvokeCompletedEventArgs> InvokeCompleted;

        public void InvokeAsync(IDictionary<string, object> inputs, object userState)
        {
            Exception error = null;
            try
            {
                workflow.Execute(inputs, () => cancelled);
            }
            catch (Exception e)
            {
                error = e;
            }
            InvokeCompleted?.Invoke(this, new InvokeCompletedEventArgs(cancelled ? null : error, cancelled, userState));
        }

        public void CancelAsync(object userState)
        {
            cancelled = true;
        }
    }
}

namespace System.Activities.XamlIntegration
{
    public static class ActivityXamlServices
    {
        /// <summary>Reads a workflow whose steps are named as "clr-namespace:Namespace;assembly=Assembly".</summary>
        public static Activity Load(XmlReader reader)
        {
            DynamicActivity workflow = new DynamicActivity();
            foreach (XElement element in XElement.Load(reader).Elements())
            {
                string[] parts = element.Name.NamespaceName.Split(';');
                string typeName = parts[0].Replace("clr-namespace:", "") + "." + element.Name.LocalName;
                string assembly = parts.Length > 1 ? ", " + parts[1].Replace("assembly=", "") : "";
                Type type = Type.GetType(typeName + assembly, true);
                Activity step = (Activity)Activator.CreateInstance(type);
                foreach (XAttribute attribute in element.Attributes())
                {
                    if (!attribute.IsNamespaceDeclaration)
                    {
                        PropertyInfo property = type.GetProperty(attribute.Name.LocalName);
                        property.SetValue(step, Convert.ChangeType(attribute.Value, property.PropertyType));
                    }
                }
                workflow.Steps.Add(step);
            }
            return workflow;
        }
    }
}
