// Stand-in for the agent's policy executor library (PolicyExecutor): the policy read from its AMP,
// its elements and arguments, the errors of a run, and the workflow step that runs a policy's
// elements in a PowerShell runspace.
using System;
using System.Activities;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Xml;
using System.Xml.Linq;
using PolicyExecutionEngine;
using PolicyExecutor.PolicyExecutorExceptions;

namespace PolicyExecutor.PolicyExecutorExceptions
{
    public class StartParametersInvalidException : Exception
    {
        public StartParametersInvalidException(string message) : base(message)
        {
        }
    }

    public class ImpersonationFailedException : Exception { }
    public class PolicyRequiresImpersonationException : Exception { }
    public class UserCannotImpersonateException : Exception { }
    public class PowerShellVersionException : Exception { }
}

namespace PolicyExecutor
{
    public static class FileUtils
    {
        public static string LogPath { get; set; }
    }

    /// <summary>
    /// The start parameters of a run, by name, read from
    /// &lt;xml&gt;&lt;Parameters&gt;&lt;Parameter ParameterName="a" Value="b"/&gt;&lt;/Parameters&gt;&lt;/xml&gt;.
    /// </summary>
    public class Parameters : Dictionary<string, string>
    {
        public Parameters(string startParameters, IEnumerable<string> declaredNames)
        {
            if (string.IsNullOrEmpty(startParameters))
            {
                return;
            }
            XElement xml;
            try
            {
                xml = XElement.Parse(startParameters);
            }
            catch (XmlException e)
            {
                throw new StartParametersInvalidException(e.Message);
            }
            foreach (XElement parameter in xml.Descendants("Parameter"))
            {
                string name = (string)parameter.Attribute("ParameterName");
                if (!declaredNames.Contains(name))
                {
                    throw new StartParametersInvalidException("The policy declares no parameter " + name);
                }
                this[name] = (string)parameter.Attribute("Value");
            }
        }
    }

    /// <summary>One run of a policy, read from its AMP and its start parameters.</summary>
    public class Policy
    {
        public Policy(string policyId, string startParameters, string ampXml, string policyInstanceId, Guid? policyScheduleId)
        {
            PolicyID = policyId;
            PolicyInstanceID = policyInstanceId;
            PolicyScheduleId = policyScheduleId ?? Guid.Empty;
            Amp = ampXml;
            XElement amp = XElement.Parse(ampXml);
            PolicyName = (string)amp.Attribute("Name");
            PolicyVersion = Version.Parse((string)amp.Attribute("PolicyVersion"));
            Params = new Parameters(startParameters, amp.Elements("Parameter").Select(p => (string)p.Attribute("Name")));
            Elements = amp.Elements("Element").Select(e => new ScriptElement
            {
                DisplayName = (string)e.Attribute("DisplayName"),
                TypeName = (string)e.Attribute("TypeName"),
                Script = (string)e.Attribute("Script"),
                Arguments = e.Elements("Argument").Select(readArgument).ToList()
            }).ToList();
        }

        private ScriptArgument readArgument(XElement argument)
        {
            string name = (string)argument.Attribute("Name");
            string direction = (string)argument.Attribute("Direction");
            string parameter = null;
            bool fromParameter = string.Equals(direction, "In", StringComparison.OrdinalIgnoreCase) && Params.TryGetValue(name, out parameter);
            return new ScriptArgument
            {
                Name = name,
                Direction = direction,
                Value = fromParameter ? parameter : (string)argument.Attribute("Value"),
                ShowValue = (bool?)argument.Attribute("ShowValue") ?? true,
                LinkedPropertyName = (string)argument.Attribute("LinkedPropertyName")
            };
        }

        public string PolicyID { get; set; }
        public string PolicyName { get; set; }
        public Version PolicyVersion { get; set; }
        public string PolicyInstanceID { get; set; }
        public Guid PolicyScheduleId { get; set; }
        public string Amp { get; set; }
        public Parameters Params { get; set; }
        public List<ScriptElement> Elements { get; set; }
        public string UserName { get; set; }
        public string Domain { get; set; }
        public string Password { get; set; }
        public int ScheduleInterval { get; set; }
        public string LastRun { get; set; }
        public string ResultsLocation { get; set; }
        public PolicyStatus Status { get; set; }
        public int LogLevel { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string Error { get; set; }
        public int ExitCode { get; set; }
        public string Results { get; set; }
    }

    public class ScriptElement
    {
        public string DisplayName { get; set; }
        public string TypeName { get; set; }
        public string Script { get; set; }
        public List<ScriptArgument> Arguments { get; set; } = new List<ScriptArgument>();
    }

    public class ForeachObject : ScriptElement
    {
        public List<ScriptElement> ForEachObjects { get; set; } = new List<ScriptElement>();
    }

    public class IfObj : ScriptElement
    {
        public List<ScriptElement> IfObjects { get; set; } = new List<ScriptElement>();
    }

    public class IfElseObject : IfObj
    {
        public List<ScriptElement> ElseObjects { get; set; } = new List<ScriptElement>();
    }

    public interface IResultsFormatter
    {
        string ToText(int indent);
    }

    public class ScriptArgument
    {
        public string Name { get; set; }
        /// <summary>"In" or "Out".</summary>
        public string Direction { get; set; }
        public object Value { get; set; }
        public object Result { get; set; }
        public bool ShowValue { get; set; } = true;
        public string LinkedPropertyName { get; set; }

        public IResultsFormatter GetFormatter()
        {
            return new TextFormatter(Result);
        }

        /// <summary>Each value of a result on its own line, after the indent.</summary>
        private class TextFormatter : IResultsFormatter
        {
            private readonly object result;

            public TextFormatter(object result)
            {
                this.result = result;
            }

            public string ToText(int indent)
            {
                IEnumerable values = LanguagePrimitives.GetEnumerable(result) ?? new[] { result };
                return string.Join(Environment.NewLine, values.Cast<object>().Select(value => new string(' ', indent) + value));
            }
        }
    }

    /// <summary>
    /// The workflow step that runs a policy: for each element, its In arguments become variables,
    /// its script runs, and its Out arguments are read back from the variables of their names.
    /// </summary>
    public class RunElements : Activity
    {
        protected internal override void Execute(IDictionary<string, object> inputs, Func<bool> cancelRequested)
        {
            Policy policy = (Policy)inputs["Policy"];
            Runspace runspace = (Runspace)inputs["Runspace"];
            IResultsHandler results = (IResultsHandler)inputs["ResHandler"];
            runspace.Open();
            foreach (ScriptElement element in policy.Elements)
            {
                if (cancelRequested())
                {
                    return;
                }
                foreach (ScriptArgument argument in element.Arguments.Where(a => string.Equals(a.Direction, "In", StringComparison.OrdinalIgnoreCase)))
                {
                    runspace.SessionStateProxy.SetVariable(argument.Name, argument.Value);
                }
                using (PowerShell shell = PowerShell.Create())
                {
                    shell.Runspace = runspace;
                    shell.AddScript(element.Script);
                    try
                    {
                        foreach (PSObject output in shell.Invoke())
                        {
                            InteractiveProxy.RaiseResultsReady(string.Empty, output?.ToString());
                        }
                    }
                    catch (RuntimeException e) when (!cancelRequested())
                    {
                        InteractiveProxy.RaiseException(e);
                    }
                    foreach (ErrorRecord error in shell.Streams.Error)
                    {
                        InteractiveProxy.RaiseException(error.ToString());
                    }
                }
                foreach (ScriptArgument argument in element.Arguments.Where(a => string.Equals(a.Direction, "Out", StringComparison.OrdinalIgnoreCase)))
                {
                    argument.Result = runspace.SessionStateProxy.GetVariable(argument.Name);
                }
                results.OutputObjectResults(element);
            }
            results.Write();
        }
    }
}
