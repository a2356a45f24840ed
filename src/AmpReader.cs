/*
 * Runs a policy whose Amp XML contains a XAML workflow, through one shared AmpReader instance. Run
 * resets the output buffers and flags, creates a PowerShell runspace over an AgentPSHost, loads
 * the workflow's Activity element as a DynamicActivity, declares five object-typed input
 * properties and starts it asynchronously. Script output and exceptions arrive through the
 * IScriptEvents callbacks and the static InteractiveProxy events, and are appended to sbResult and
 * sbError. When the workflow ends, or Run fails early, harvestResults stores the end time and any
 * error and exit code in ResultsStore, marks the policy Completed and raises OnReady. Stop flags
 * cancellation, cancels the invoker and closes the runspace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Microsoft.Win32;
using PolicyExecutor;
using Quartz;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Management;
using DataProvider.Core;
using PolicyExecutionEngine;
using System.Net.Security;
using Bralalin;
using System.DirectoryServices;
using CloudSAAS.Shared.Model;
using System.ServiceProcess;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Management.Automation.Host;
using System.Text;
using System.Management.Automation.Provider;
using System.Security;
using System.Security.AccessControl;
using System.Security.Policy;
using System.Linq;

using System.Timers;

using System.Activities;
using System.Activities.XamlIntegration;



namespace Bralalin
{
    /// <summary>
    /// Keeps per-run state in instance fields, so on the single instance only the current run's
    /// buffers and flags are meaningful; Run clears them when it starts.
    /// </summary>
    public class AmpReader : PolicyExecutionEngine.IScriptEvents
    {
        private const string MODULE = "AmpReader";
        private PipelineEngine m_pipelineExecutor;
        private StringBuilder sbResult;
        private StringBuilder sbError;

        private List<ICollection<PSObject>> m_listData;
        /// <summary>
        /// Sticky failure flag for the current run. Script exceptions other than warnings set it,
        /// as do a workflow fault, Run's catch and Stop. Only Run resets it, and harvestResults
        /// reads it to decide whether to record an error and exit code 1.
        /// </summary>
        private bool m_bError;
        private Policy m_pol;
        /// <summary>
        /// Created once in the constructor and reused for every run; Run refreshes its Policy,
        /// FileName and ResultsDirectory and passes it to the workflow as ResHandler.
        /// </summary>
        private ResultsHandlerImpl m_rh;


        /// <summary>
        /// Kept after Run starts the workflow so that Stop can cancel it with the same user state
        /// token.
        /// </summary>
        private WorkflowInvoker m_wi;
       
        /// <summary>
        /// Passed to the workflow as its Runspace argument; the completion handler, Stop or Run's
        /// failure path closes it and sets it to null.
        /// </summary>
        private Runspace m_interactiveRSpace;
        public delegate void ExecutionEngineReadyDelegate(AmpReader sender);
        /// <summary>
        /// Points at SynchReady, which forwards to OnReady; harvestResults signals listeners
        /// through it.
        /// </summary>
        private ExecutionEngineReadyDelegate synchReady;
        public event ExecutionEngineReadyDelegate OnReady;

        /// <summary>
        /// The instance is reused for every run, so this flag makes sure the InteractiveProxy
        /// handlers are attached only once for its lifetime.
        /// </summary>
        private bool m_bResultsReg;

        /// <summary>
        /// Set by Stop. Run checks it before creating the runspace and again in its catch, where a
        /// cancelled run does not record an "Unknown Error".
        /// </summary>
        private bool m_bCancelled;

        /// <summary>
        /// Passed to both InvokeAsync and CancelAsync; the two tokens must match for a cancel to
        /// reach the running invocation.
        /// </summary>
        private string m_userState = "User State";
        public bool SuppressScriptConsoleMessages { get; set; }
        /// <summary>
        /// Private, so instances come only from Instance.
        /// </summary>
        private AmpReader()
        {
            
            m_listData = new List<ICollection<PSObject>>();
            sbResult = new StringBuilder();
            sbError = new StringBuilder();
            LogLevel = "1"; //info
            synchReady = SynchReady;
            m_rh = new ResultsHandlerImpl();               
        }

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
       
        private static AmpReader instance = null;
        private static readonly object handlerLock = new object();

        public static AmpReader Instance
        {
            get
            {
                // Creates the instance lazily under handlerLock, so two concurrent first calls
                // cannot create two instances.
                lock (handlerLock)
                {
                    if (instance == null)
                    {
                        instance = new AmpReader();
                    }
                    return instance;
                }
            }
        }

        public string ScriptName { get; set; }

        public string AmpXml { get; set; }

        public Parameters PolicyParameters { get; set; }
        public string PolicyInstID { get; set; }

        public string ScriptDirectory { get; set; }

        public string LogDirectory { get; set; }

        public string ResultsDirectory { get; set; }

        public string LogLevel { get; set; }

        /// <summary>
        /// Reports the pipeline executor's state as text, or "Not Started" while m_pipelineExecutor
        /// is null.
        /// </summary>
        public string State
        {
            get
            {
                if (m_pipelineExecutor != null)
                {
                    return m_pipelineExecutor.State.ToString();
                }
                return "Not Started";
            }
        }

        /// <summary>
        /// The text colour is ignored; each data chunk becomes one line of sbResult.
        /// </summary>
        void interactiveProxy_OnResultsReady(string strTextColor, string strData)
        {
            sbResult.AppendLine(strData);
        }

        public void interactiveProxy_OnException(object o)
        {
            // Any object counts as an error except a string that starts with WARNING after
            // trimming. For example, "  WARNING: x" is only logged, while null or an Exception
            // sets m_bError. A warning still reaches sbError through displayException, but on its
            // own it does not make harvestResults record a failure.
            Logger.Info("interactiveProxy_OnException: " + o, MODULE);

            bool isErr = true;
            if (o != null)
            {
                if (o is String)
                {
                    string exception = (string)o;
                    exception = exception.Trim();
                    if (exception.StartsWith("WARNING"))
                    {
                        // this is just informational, not an actual error involing script execution. m_bError keeps an earlier error.
                        isErr = false;
                        Logger.Info("WARNING: A warning has occurred: " + exception, MODULE);
                    }
                }
            }

            m_bError = m_bError || isErr;

            displayException(o);
        }

        /*read output that is captured from within the pipeline*/

        public void OnDisplayMessage(string strTextColor, string strData)
        {            
            // Same handling as the proxy results handler: the colour is ignored and each message
            // becomes one line of sbResult.
            sbResult.AppendLine(strData);
        }

        public void OnException(object o)
        {            
            // Unlike interactiveProxy_OnException, this only formats the object into sbError and
            // leaves m_bError unchanged, so on its own it does not mark the run as failed.
            displayException(o);
        }

        private void displayException(object o)
        {
            // Turns the object into one line of sbError. The specific PolicyExecutor exception
            // types are tested before the general Exception case, so their fixed messages take the
            // place of the exception's own Message. Strings are appended as given; null and any
            // other type get a generic message.
            if (o == null)
            {
                sbError.AppendLine("An unknown exception has occurred ");
              
                return;
            }

            if (o is PolicyExecutor.PolicyExecutorExceptions.ImpersonationFailedException)
            {
                sbError.AppendLine("Username or password is in correct");
                return;
            }

            if (o is PolicyExecutor.PolicyExecutorExceptions.PolicyRequiresImpersonationException)
            {
                sbError.AppendLine("Impersonation is required for this policy");
                return;
            }
            if (o is PolicyExecutor.PolicyExecutorExceptions.UserCannotImpersonateException)
            {
                sbError.AppendLine("Unable to use atlernate credentials, try running as admin");
                return;
            }

            if (o is PolicyExecutor.PolicyExecutorExceptions.PowerShellVersionException)
            {                
                sbError.AppendLine("Powershell 2.0 is required to run this policy");
                return;
            }

            if (o is Exception)
            {                
                sbError.AppendLine("Exception: " + ((Exception)o).Message);               
                return;
            }

            if (o is String)
            {
                sbError.AppendLine((string)o);
                return;
            }

            //Unknow error
            sbError.AppendLine("An unknown exception has occurred");
        }

        /// <summary>
        /// Registers the results to be displayed back to the client interface
        /// </summary>
        private void registerForResults()
        {
            if (!m_bResultsReg)
            {
                // These events are static on InteractiveProxy, so handlers attached here stay
                // attached across runs; without the flag each run would add another copy and every
                // line would be appended more than once.
                InteractiveProxy.OnResultsReady += new InteractiveProxy.ResultsReadyDelegate(interactiveProxy_OnResultsReady);
                InteractiveProxy.OnException += new InteractiveProxy.ExceptionReadyDelegate(interactiveProxy_OnException);

                m_bResultsReg = true;
            }
        }

        /// <summary>
        /// Creates a runspace (optionally as user) and sets up a worker to do the actual script execution.
        /// </summary>
        public void Run(Policy pol)
        {
            // Prepares and starts one run, then returns as soon as the workflow is started;
            // m_wi_InvokeCompleted harvests the results later. Only a failure before that point,
            // or a cancellation seen before the runspace exists, is harvested here.
            log.Info("Run: " + pol.PolicyName + " Instance ID: " + pol.PolicyInstanceID);

            // The shared instance still holds the previous run's state, so the buffers and flags
            // are reset before anything else.
            sbResult.Clear();
            sbError.Clear();
            m_bError = false;
            m_bCancelled = false;

            try
            {

                // Status moves to Starting here, to Running once the runspace and handlers are
                // ready, and to Completed in setFinishedStatus.
                ResultsStore.UpdateStatus(pol.PolicyInstanceID, PolicyStatus.Starting);

                this.PolicyInstID = pol.PolicyInstanceID;
                this.PolicyParameters = pol.Params;
                this.AmpXml = pol.Amp;
                m_pol = pol;

                log.Info(@"Amp file version: " + AmpVersion.GetAmpFileVersion(AmpXml).ToString());

                // The same host object is used for the runspace and for the workflow's PSHost
                // argument.
                AgentPSHost psHost = new AgentPSHost(this);

                // Credentials are only logged here; an empty password logs an error but does not
                // stop the run.
                if (string.IsNullOrEmpty(pol.UserName))
                {
                    log.Info("Execute Policy without credentials");
                }
                else
                {
                    log.Info("Execute Policy as User: " + pol.UserName + "  Domain: " + pol.Domain);

                    if (string.IsNullOrEmpty(pol.Password))
                    {
                        log.Error("Password is null or empty");
                    }
                }

                // A Stop that arrives before the runspace exists ends the run here, and
                // harvestResults then records the cancellation message that Stop wrote.
                if (m_bCancelled)
                {
                    harvestResults(m_rh);
                    return;
                }
                else
                {
                    m_interactiveRSpace = RunspaceFactory.CreateRunspace(psHost);
                    if (m_interactiveRSpace == null)
                    {
                        throw new Exception("Interactive Runsapce creatation failed");
                    }
                }

                // m_rh.Policy is loaded here because its ResultsLocation is assigned further down.
                m_rh.Policy = ResultsStore.GetPolicy(PolicyInstID);
                registerForResults();

                log.InfoFormat("Executing Policy... PolicyName: {0}, PolicyID: {1}, InstanceID: {2}", pol.PolicyName, pol.PolicyID, PolicyInstID);
                ResultsStore.SetStartTime(PolicyInstID);
                ResultsStore.UpdateStatus(PolicyInstID, PolicyStatus.Running);

                // Only the root's child Activity element in the XAML activities namespace is
                // loaded. Invalid XML or a missing element throws, and the catch below handles it.
                XNamespace xNamespace = @"http://schemas.microsoft.com/netfx/2009/xaml/activities";

                XDocument ampDoc = XDocument.Parse(pol.Amp);

                var dynamicActivity = (DynamicActivity)ActivityXamlServices.Load(ampDoc.Root.Element(xNamespace + "Activity").CreateReader());

                /* add Properties so we can pass signature inputs as args to activity*/
                var hostProperty = new DynamicActivityProperty();
                // The keys added to inputs below (PSHost, ResHandler, ScriptEvents, Policy,
                // Runspace) must match these declared property names for the invoker to bind them
                // as arguments.
                hostProperty.Name = "PSHost";
                hostProperty.Type = typeof(InArgument<System.Object>);
                dynamicActivity.Properties.Add(hostProperty);


                DynamicActivityProperty resHandlerProperty = new DynamicActivityProperty();
                resHandlerProperty.Name = "ResHandler";
                resHandlerProperty.Type = typeof(System.Activities.InArgument<System.Object>);
                dynamicActivity.Properties.Add(resHandlerProperty);

                DynamicActivityProperty scriptEventsProperty = new DynamicActivityProperty();
                scriptEventsProperty.Name = "ScriptEvents";
                scriptEventsProperty.Type = typeof(System.Activities.InArgument<System.Object>);
                dynamicActivity.Properties.Add(scriptEventsProperty);

                DynamicActivityProperty policyProperty = new DynamicActivityProperty();
                policyProperty.Name = "Policy";
                policyProperty.Type = typeof(System.Activities.InArgument<System.Object>);
                dynamicActivity.Properties.Add(policyProperty);

                var inputs = new Dictionary<string, Object>();
                inputs.Add("PSHost", psHost);

                DynamicActivityProperty runspaceProperty = new DynamicActivityProperty();
                runspaceProperty.Name = "Runspace";
                runspaceProperty.Type = typeof(System.Activities.InArgument<System.Object>);
                dynamicActivity.Properties.Add(runspaceProperty);

                m_rh.FileName = pol.PolicyName;
                m_rh.ResultsDirectory = this.ResultsDirectory;
                m_rh.Policy.ResultsLocation = this.ResultsDirectory;

                inputs.Add("ResHandler", m_rh);
                inputs.Add("ScriptEvents", this);
                inputs.Add("Policy", m_pol);
                inputs.Add("Runspace", m_interactiveRSpace);
                m_wi = new WorkflowInvoker(dynamicActivity);
                // The completion handler is attached before the asynchronous start, so the
                // completion cannot be missed.
                m_wi.InvokeCompleted += m_wi_InvokeCompleted;
                m_wi.InvokeAsync(inputs, m_userState);
                
                // m_wi_InvokeCompleted closes the runspace and harvests the results
                return;
            }
            catch (Exception ex)
            {
                // A failure after Stop is treated as part of the cancellation. Only a run that was
                // not cancelled records "Unknown Error" in the policy, sbError, the results
                // handler and ResultsStore.
                if (!m_bCancelled)
                {
                    pol.Error = "Unknown Error: " + ex.Message;
                    sbError.Append(pol.Error);

                    m_bError = true;

                    m_rh.Policy = ResultsStore.GetPolicy(PolicyInstID);
                    m_rh.ResultString = pol.Error;

                    ResultsStore.SetError(pol.PolicyInstanceID, pol.Error);

                    log.Error(string.Format("Failed to Exceute in Run: {0}", ex));
                }
                harvestResults(m_rh);
            }
            // Reached only from the catch path, because the normal path and the early cancellation
            // both return before this point.
            if (m_interactiveRSpace != null)
            {
                m_interactiveRSpace.Close();
                m_interactiveRSpace = null;
            }
        }

        void m_wi_InvokeCompleted(object sender, InvokeCompletedEventArgs e)
        {
            // Runs when the workflow completes, is cancelled or faults. For a cancelled
            // schedule-driven policy, the data provider sets the status to Cancelled; this needs a
            // non-empty schedule id and an instance id that parses as a Guid. A fault sets
            // m_bError and adds its message to sbError. In every case the runspace is then closed
            // and the results harvested.
            if (e.Cancelled)
            {                
                // if this is a new style scheduled policy, update the status directly in the table. ResultBase is not used for new coordinated policies
                if (m_pol.PolicyScheduleId != Guid.Empty && !string.IsNullOrEmpty(m_pol.PolicyInstanceID))
                {
                    Guid policyInstanceId = Guid.Parse(m_pol.PolicyInstanceID);
                    PolicyExecutionEngine.DataProvider.DataProviderFactory.GetDataProvider().UpdatePolicyStatus(policyInstanceId, m_pol.PolicyScheduleId, PolicyScheduleInstance_ExecutionStatus.Cancelled, string.Empty);
                }
            }

            if (e.Error != null)
            {
                log.ErrorFormat("Workflow Finished with Error {0}", e.Error);
                
                m_bError = true;
                displayException(e.Error);
            }

            if (m_interactiveRSpace != null)
            {
                m_interactiveRSpace.Close();
                m_interactiveRSpace = null;
            }
            harvestResults(m_rh);
        }

        public void Stop()
        {
            log.Info("Stop enter");

            try
            {
                // The flags and the message are set before the invoker is cancelled, so the
                // completion handler's harvestResults already sees m_bError and "Execution was
                // cancelled". Any exception here is logged and not rethrown.
                m_bCancelled = true;

                m_bError = true;
                sbError.AppendLine("Execution was cancelled");
                log.Info("Execution was cancelled");

                if (m_wi != null)
                {
                    m_wi.CancelAsync(m_userState);                    
                }

                if (m_interactiveRSpace != null)
                {
                    m_interactiveRSpace.Close();
                    m_interactiveRSpace = null;
                }

                log.Info("Stop exit");
            }
            catch (Exception e)
            {
                log.Error("Exception in AmpReader Stop");
                log.Error(e);
            }

        }

        /// <summary>
        /// Decode the Base64 encoded string
        /// </summary>
        /// <param name="encodedData"></param>
        /// <returns></returns>
        public static string DecodeFrom64(string encodedData)
        {
            // Null or empty input gives an empty string. Other input must be valid Base64, or
            // Convert.FromBase64String throws FormatException. The bytes are read as UTF-8; for
            // example, "aGk=" gives "hi".
            if (!string.IsNullOrEmpty(encodedData))
            {
                var data = Convert.FromBase64String(encodedData);
                var decodedString = System.Text.Encoding.UTF8.GetString(data);
                return decodedString;
            }
            return string.Empty;
        }


       /// <summary>
       /// Encode to Base64
       /// </summary>
       /// <param name="decodedString"></param>
       /// <returns></returns>
        public static string EncodeTo64(string decodedString)
        {
            // The inverse of DecodeFrom64: the text's UTF-8 bytes are Base64-encoded, so "hi"
            // gives "aGk=". Null or empty input gives an empty string.
            if (!string.IsNullOrEmpty(decodedString))
            {
                var data = System.Text.Encoding.UTF8.GetBytes(decodedString);
                var encodedString = Convert.ToBase64String(data);

                return encodedString;
            }
            return string.Empty;
        }

        /*
         * Let the UI know we are done
         */
        private void setFinishedStatus()
        {
            // Called whether the run succeeded, failed or was cancelled; a failure is recorded
            // separately through the error and exit code.
            log.Debug("Done Policy Setting..." + ResultsStore.GetResults(PolicyInstID));
            ResultsStore.UpdateStatus(PolicyInstID, PolicyStatus.Completed);           
        }

        /// <summary>
        /// Let any listeners know we are done
        /// </summary>
        /// <param name="sender"></param>
        private void SynchReady(AmpReader sender)
        {
            // OnReady is copied into a local before the null test, so a handler removed in between
            // cannot lead to a call on null.
            ExecutionEngineReadyDelegate handler = OnReady;           

            if (handler != null)
            {                
                handler(sender);
            }
        }

        /// <summary>
        /// Return the version of the agent, as determined by the assembly version.
        /// </summary>
        /// <returns></returns>
        public static string GetAgentVersion()
        {
            var currAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            var assName = currAssembly.GetName();

            return assName.Version.ToString(4);
        }


        private void harvestResults(ResultsHandlerImpl resultsHandler)
        {
            // Finishes a run. It stores the end time; if m_bError is set, it also stores sbError
            // as the error with exit code 1 and appends it, indented, to sbResult. It then marks
            // the policy Completed and raises OnReady. The catch repeats those last two calls, so
            // listeners are still notified when the first attempt throws.
            Logger.Info("harvestResults Enter", MODULE);

            ResultsStore.SetEndTime(PolicyInstID);

            if (m_bError)
            {
                ResultsStore.SetError(PolicyInstID, sbError.ToString());
                ResultsStore.SetExitCode(PolicyInstID, 1);//script failed
                sbResult.AppendLine(
                    ResultsHandlerImpl.Indent(2) + sbError.ToString());
            }            

          
            try
            {
                setFinishedStatus();
                synchReady(this);
            }
            catch (Exception ex)
            {
                log.Error("Error writing output");
                log.Error(ex);

                setFinishedStatus();
                synchReady(this);
            }


        }


    }
}
