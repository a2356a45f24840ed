/*
 * Exposes the agent's numeric-status API. Initialize prepares the shared policy handler and AMP
 * reader, the configuration and the data provider. ExecutePolicy gets a policy's XML from the
 * local cache or from the data provider, builds a Policy, registers it in ResultsStore under a
 * freshly generated instance id and queues it on the handler. The query methods then read that
 * instance's status, start time, policy id and log back out of ResultsStore. Most public calls
 * return 0 on success and a nonzero code on failure, catching exceptions instead of letting them
 * escape. Initialize has to run before ExecutePolicy, Stop or Shutdown, because they use the
 * fields it assigns.
 */
using CloudSAAS.Shared.Model;
using DataProvider.Core;
using GVCommon;
using log4net;
using PolicyExecutionEngine;
using PolicyExecutionEngine.DataProvider;
using PolicyExecutor;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace Bralalin
{
    public class AgentImpl : IAgent
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string MODULE = "AgentImpl";

        /// <summary>
        /// Passed with the configuration string to the configuration initializer in Initialize.
        /// </summary>
        private const int AGENT_REQUIRED_CONFIG_SIZE = 3;
        private AmpReader m_AmpReader;
        private PolicyHandler m_PolicyHandler;
        private bool m_bInitialized;
        private IAgentDataProvider m_dataProvider;
        /// <summary>
        /// Holds whatever instance id the caller passed into ExecutePolicy, captured before that
        /// argument is overwritten with the newly generated id.
        /// </summary>
        public string m_policyInstanceId;
        public List<PolicySchedule> ExecutablePolicies { get; set; }

        /// <summary>
        /// Returns 0 on success, 31014 when the PowerShell check fails, 31001 when the
        /// configuration initializer throws, and 31002 for any other exception. The log path given
        /// here also becomes the reader's script, log and results directory.
        /// </summary>
        public int Initialize(string strConfigData, string strLogFilePath)
        {
            try
            {
                PolicyExecutor.FileUtils.LogPath = strLogFilePath;

                // Any exception from decoding the configuration for this log line reaches the
                // outer catch and yields 31002.
                log.Info("Init: " + AmpReader.DecodeFrom64(strConfigData));

                // Verify that the required Powershell components are installed
                if (!this.verifyPS2())
                {
                    log.Info("PS 2.0 Not Installed...initialize failed");
                    log.Error(" *** ERROR: Powershell 2.0 is not installed on this machine");
                    return 31014;
                }

                // The singletons are fetched only when the fields are still null, so calling
                // Initialize again keeps the same handler and reader.
                if (null == m_PolicyHandler)
                {
                    m_PolicyHandler = PolicyHandler.Instance;
                }

                if (null == m_AmpReader)
                {
                    m_AmpReader = AmpReader.Instance;
                }
                // This inner try gives configuration failures their own code, 31001, instead of
                // the generic 31002 from the outer handler.
                try
                {
                    GridVisionConfiguration.Initialize(strConfigData, AGENT_REQUIRED_CONFIG_SIZE);

                    GridVisionConfiguration.ClientType = ClientType.Bralalin;

                }
                catch (Exception e)
                {
                    log.Error(" *** ERROR: Dataprovider Initialization failed.");
                    log.Error(string.Format("DP initialize returned {0} ", e.Message), e);
                    return 31001;
                }

                m_bInitialized = true;
                log.Info("Dataprovider Intitialized");

                m_AmpReader.ScriptDirectory = strLogFilePath;
                m_AmpReader.LogDirectory = strLogFilePath;
                m_AmpReader.ResultsDirectory = strLogFilePath;

                // The provider is fetched last; ExecutePolicy asks it for a policy whenever no
                // cached copy exists.
                m_dataProvider = DataProviderFactory.GetDataProvider();
                return 0;
            }
            catch (Exception e)
            {
                log.Error(e);
                return 31002;
            }
        }

        /// <summary>
        /// For each audit rule set header from the data provider, asks the rule set manager whether
        /// the local hash matches. When it does not, the method downloads the full rule set, copies
        /// it field by field into the agent's own rule set and rule types, and passes it to the
        /// manager together with the server's hash. Nothing is caught here, so an exception on one
        /// rule set stops the rest.
        /// </summary>
        public void TestWindowsAuditRuleSetCaching()
        {
            var dp = DataProviderFactory.GetDataProvider();
            var ruleSetHeaders = dp.ListWindowsAuditRuleSets();


            foreach (var header in ruleSetHeaders)
            {
                string localHash = string.Empty;
                if (!PolicyExecutor.WindowsAuditRuleSetManager.Instance.CheckWindowsAuditRuleSetHash(header.Id, header.Hash, out localHash))
                {
                    Console.WriteLine(string.Format("Downloading ruleset: {0}", header.Name));
                    var ruleSet = dp.GetWindowsAuditRuleSet(header.Id);

                    // Rules starts as null and is assigned the converted list only after every
                    // rule has been copied.
                    PolicyExecutor.WindowsAuditRuleSet agentRuleSet = new PolicyExecutor.WindowsAuditRuleSet()
                    {
                        Name = ruleSet.Name,
                        Description = ruleSet.Description,
                        WindowsAuditRuleSetId = ruleSet.Id,
                        Hash = ruleSet.Hash,
                        Rules = null,
                    };


                    List<PolicyExecutor.WindowsAuditRule> rules = new List<PolicyExecutor.WindowsAuditRule>();
                    foreach (var rule in ruleSet.Rules)
                    {
                        rules.Add(new PolicyExecutor.WindowsAuditRule()
                        {
                            Description = rule.Description,
                            ExcludeEvents = rule.ExcludeEvents,
                            IncludeEvents = rule.IncludeEvents,
                            LogFile = rule.LogFile,
                            Source = rule.Source,
                            Level = rule.Level,
                        });
                    }
                    agentRuleSet.Rules = rules;



                    PolicyExecutor.WindowsAuditRuleSetManager.Instance.UpdateWindowsAuditRuleSet(agentRuleSet, ruleSet.Hash);
                }
            }
        }

        /// <summary>
        /// Returns 0 once the policy is queued, with pbstrPolicyInstanceID replaced by a new GUID
        /// string that the caller uses for later status, log and stop queries. On failure it
        /// returns the data provider's nonzero code, 31003 for an empty id, 31011 for an
        /// unsupported amp document, 31012 for a parameter mismatch, 31013 for a null policy, or
        /// 31006 for any other exception. In the 31012 and 31006 cases the instance id argument
        /// receives the exception message instead.
        /// </summary>
        public int ExecutePolicy(string strPolicyID, string strParameters, string strUser, string strDomain, string strPwd, ref string pbstrPolicyInstanceID, string lastRun, Guid? policyScheduleId = null, int nInterval = 0, int logLevel=0)
        {
            log.Info("ExecutePolicy ID: " + strPolicyID + " Parms: " + strParameters + " SchedueId: " + policyScheduleId);

            if (string.IsNullOrEmpty(strUser))
            {
                log.Info("Executing without credentials");
            }
            else
            {
                log.Info(string.Format("Credentials received for {0} domain: {1}", strUser, strDomain));
            }

            try
            {
                string ampXml;
                int nRetVal;

                this.m_policyInstanceId = pbstrPolicyInstanceID;

                if (strPolicyID == null || strPolicyID.Length == 0)
                {
                    log.Error(" *** ERROR: PolicyID is null or empty.");
                    return 31003;
                }

                log.Info("PolicyID: " + strPolicyID);
                // A ref argument must be definitely assigned, so ampXml gets an initial value
                // here. The cached branch replaces it, and the data provider receives it by ref.
                ampXml = "nca";

                // Guid.Parse throws on an id that is not a GUID, and the outer catch turns that
                // into 31006.
                XElement cachedPolicy = PolicyManager.Instance.LoadPolicy(Guid.Parse(strPolicyID));
                if (null == cachedPolicy)
                {
                    log.WarnFormat("Cached policy does not exist for policy id: {0}. Need to request from the server.", strPolicyID);
                    nRetVal = m_dataProvider.GetPolicy(strPolicyID, ref ampXml);

                    if (nRetVal != 0)
                    {
                        log.Error(" *** ERROR: Dataprovider GET failed.");
                        log.Error("DP Get returned: " + nRetVal);
                        return nRetVal;
                    }
                }
                else
                {
                    log.Debug("Using cached policy.");
                    ampXml = cachedPolicy.ToString();
                }

                log.Debug("ExecutePolicy ampXml: " + ampXml);

                // The version check runs on the XML from either source, cached or fetched.
                if (!AmpVersion.Supported(ampXml))
                {
                    log.Error(" *** ERROR: This amp file is not supported by this agent");
                    return 31011;
                }

                // Create a unique id to return to the client for querying a policy
                var instance = Guid.NewGuid().ToString();
                log.Info("PolicyInstID: " + instance);
                pbstrPolicyInstanceID = instance;

                PolicyExecutor.Policy policy = null;

                try
                {
                    // A StartParametersInvalidException from the constructor means the parameters
                    // do not fit the amp document, and the method returns 31012.
                    policy = new Policy(strPolicyID, strParameters, ampXml, instance, policyScheduleId);
                }
                catch (PolicyExecutor.PolicyExecutorExceptions.StartParametersInvalidException e)
                {
                    pbstrPolicyInstanceID= e.Message;

                    log.Error(" *** ERROR: The supplied parameters don't match this amp file" + ' ' + e.Message);
                    try
                    {
                        // The error is recorded under the policy id, because no instance has been
                        // stored yet. A failure to record it is ignored so that 31012 is still
                        // returned.
                        ResultsStore.SetError(strPolicyID, " *** ERROR: The supplied parameters don't match this amp file" + ' ' + e.Message);
                    }
                    catch (Exception)
                    {
                    }
                    return 31012;
                }

                if (policy == null)
                {
                    log.Error(" *** ERROR: The policy creation failed");
                    return 31013;
                }
                
                if (!string.IsNullOrEmpty(strUser))
                {
                    log.Info("Credentials provided for User: " + strUser + " Domain: " + strDomain);
                    policy.UserName = strUser;
                    policy.Domain = strDomain;
                    policy.Password = strPwd;
                }

                // Scheduled runs are stored twice: under the schedule GUID and, below, under the
                // new instance GUID, both pointing at the same Policy object.
                if (policyScheduleId != null)
                {
                    policy.ScheduleInterval = nInterval;
                    ResultsStore.Add(policyScheduleId.ToString(), policy);
                }

                // The instance is registered and marked Started before it is enqueued, so a status
                // query made right after this call returns finds Started instead of a lookup
                // failure.
                ResultsStore.Add(instance, policy);
                ResultsStore.SetLogLevel(instance, logLevel);
                ResultsStore.UpdateStatus(instance, PolicyStatus.Started);
                policy.LastRun = lastRun;
                m_PolicyHandler.EnqueuePolicy(policy);
                return 0;
            }
            catch (Exception e)
            {
                pbstrPolicyInstanceID = e.Message;
                log.Error(e);
                try
                {
                    ResultsStore.SetError(strPolicyID, " *** ERROR: Dataprovider not initialized." + ' ' + e.Message);
                }
                catch (Exception)
                {
                }
                return 31006;
            }
        }

        /// <summary>
        /// Returns 0 when the instance is Completed and otherwise its PolicyStatus as an int.
        /// Either way, the start time is written in UTC as yyyy-MM-dd HH:mm:ss; for example, 14:00
        /// local at UTC+2 gives 12:00:00 in the time part. An unknown instance gives 31007 and any
        /// other exception gives 1.
        /// </summary>
        public int IsPolicyInstanceRunning(string strPolicyInstanceID, ref string strStartTime)
        {
            int nRetVal;

            log.Info("IsPolicyInstanceRunning: " + strPolicyInstanceID);

            try
            {
                if (ResultsStore.GetStatus(strPolicyInstanceID) == PolicyStatus.Completed)
                {
                    strStartTime = ResultsStore.GetStartTime(strPolicyInstanceID).ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss");
                    nRetVal = 0;
                }
                else
                {
                    strStartTime = ResultsStore.GetStartTime(strPolicyInstanceID).ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss");
                    nRetVal = (int)ResultsStore.GetStatus(strPolicyInstanceID);
                }

            }
            catch (PolicyNotFoundException)
            {
                log.Error(" *** ERROR: The policy instance was not found." + ' ' + strPolicyInstanceID);
                nRetVal = 31007;
            }
            catch (Exception e)
            {
                log.Error(e);
                nRetVal = 1;
            }

            return nRetVal;
        }

        /// <summary>
        /// plStatus is preset to 0 because an out parameter must be assigned on every path,
        /// including the catch blocks. On success it carries the PolicyStatus value as an int.
        /// </summary>
        public int GetPolicyInstanceStatus(string strPolicyInstanceID, out int plStatus)
        {
            log.Info("GetPolicyInstanceStatus: " + strPolicyInstanceID);
            plStatus = 0;

            try
            {
                PolicyStatus status = ResultsStore.GetStatus(strPolicyInstanceID);
                plStatus = (int)status;
                return 0;

            }
            catch (PolicyNotFoundException e)
            {
                log.Error(e.Message);
                return 31007;
            }
            catch (Exception e)
            {
                log.Error(e);
                return 1;
            }


        }

        /// <summary>
        /// Looks up the policy id recorded with the instance. On 31007 or 1, pbstrPolicyID is left
        /// as the caller passed it.
        /// </summary>
        public int GetPolicyIdFromInstanceId(string strPolicyInstanceID, ref string pbstrPolicyID)
        {
            int ret = 0;
            string policyId = "";

            log.Info("GetPolicyIdFromInstanceId: " + strPolicyInstanceID);

            try
            {
                policyId = ResultsStore.GetPolicyID(strPolicyInstanceID);
                pbstrPolicyID = policyId;
                return 0;
            }
            catch (PolicyNotFoundException e)
            {
                log.Error(e.Message);
                ret = 31007;
            }
            catch (Exception e)
            {
                log.Error(e);
                ret = 1;
            }

            return ret;
        }

        /// <summary>
        /// Copies the instance's accumulated results text into strLog. On 31007 or 1, strLog is
        /// left unchanged.
        /// </summary>
        public int GetPolicyInstanceLog(string strPolicyInstanceID, ref string strLog)
        {
            int ret = 0;
            log.Info("GetPolicyInstanceLog: " + strPolicyInstanceID);

            try
            {
                strLog = ResultsStore.GetResults(strPolicyInstanceID);
                return 0;
            }
            catch (PolicyNotFoundException e)
            {
                log.Error(e.Message);
                ret = 31007;
            }
            catch (Exception e)
            {
                log.Error(e);

                ret = 1;
            }

            return ret;

        }

        /// <summary>
        /// Reports the executing assembly's version with all four components, for example 1.2.0.0.
        /// </summary>
        public int GetAgentVersion(ref string pbstrVersion)
        {
            log.Info("GetAgentVersion");

            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var name = assembly.GetName();
            pbstrVersion = name.Version.ToString(4);

            return 0;
        }

        /// <summary>
        /// With bForce the reader is stopped without looking up the instance. Otherwise the reader
        /// is stopped only when the instance is Completed, and any other status is returned as its
        /// int value with nothing stopped. The reader's Stop call takes no instance id. Returns
        /// 31007 for an unknown instance and 1 for other exceptions.
        /// </summary>
        public int Stop(string strPolicyInstanceID, bool bForce)
        {
            log.Info("Stop : " + strPolicyInstanceID);
            int ret = 1;

            try
            {

                if (bForce)
                {
                    log.Info("Force Stop");
                    m_AmpReader.Stop();
                }
                else
                {
                    PolicyStatus status = ResultsStore.GetStatus(strPolicyInstanceID);
                    if (status == PolicyStatus.Completed)
                    {
                        m_AmpReader.Stop();
                    }
                    else
                    {
                        return (int)status;
                    }
                }

                return 0;
            }
            catch (PolicyNotFoundException e)
            {
                log.Error(e.Message);
                return 31007;
            }
            catch (Exception e)
            {
                log.Error(e);
                return ret;
            }
        }

        /// <summary>
        /// Clears the handler's queue, then force-stops the reader. The forced path never looks the
        /// id up, so the placeholder string is not used, and Stop's return value is discarded.
        /// </summary>
        public int Shutdown()
        {
            log.Info("Shutdown");
            try
            {
                this.m_PolicyHandler.Clear();
                this.Stop("unused", true);
                return 0;
            }
            catch (Exception e)
            {
                log.Error(e);
                return 1;
            }
        }

        

        // Returns true if all of the required Powershell scripts are installed, false otherwise
        private bool verifyPS2()
        {
            if (false == RegistryHelper.VerifyPowershell2Installed())
            {
                return false;
            }

            return true;
        }
    }
}
