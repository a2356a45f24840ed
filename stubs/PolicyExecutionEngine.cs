// Stand-in for the agent's policy execution engine library (PolicyExecutionEngine): the store of
// policy runs and their results, the AMP format version, the script event hooks and the device
// information cache.
using System;
using System.Collections.Generic;
using System.Management.Automation.Runspaces;
using System.Xml.Linq;
using CloudSAAS.Shared.Model;
using PolicyExecutor;

namespace PolicyExecutionEngine
{
    public enum PolicyStatus
    {
        Started = 1,
        Starting = 2,
        Running = 3,
        Completed = 4
    }

    public class PolicyNotFoundException : Exception
    {
        public PolicyNotFoundException(string id) : base("The policy instance was not found: " + id)
        {
        }
    }

    /// <summary>
    /// The runs, keyed by instance id or schedule id; each key holds the run's Policy, so that the
    /// keys of one run share its state.
    /// </summary>
    public static class ResultsStore
    {
        private static readonly Dictionary<string, Policy> policies = new Dictionary<string, Policy>();

        public static void Add(string id, Policy policy)
        {
            lock (policies)
            {
                policies[id] = policy;
            }
        }

        public static Policy GetPolicy(string id)
        {
            lock (policies)
            {
                Policy policy;
                if (!policies.TryGetValue(id, out policy))
                {
                    throw new PolicyNotFoundException(id);
                }
                return policy;
            }
        }

        public static void UpdateStatus(string id, PolicyStatus status) { GetPolicy(id).Status = status; }
        public static PolicyStatus GetStatus(string id) { return GetPolicy(id).Status; }
        public static void SetLogLevel(string id, int logLevel) { GetPolicy(id).LogLevel = logLevel; }
        public static void SetError(string id, string error) { GetPolicy(id).Error = error; }
        public static void SetExitCode(string id, int exitCode) { GetPolicy(id).ExitCode = exitCode; }
        public static void SetStartTime(string id) { GetPolicy(id).StartTime = DateTime.Now; }
        public static DateTime GetStartTime(string id) { return GetPolicy(id).StartTime; }
        public static void SetEndTime(string id) { GetPolicy(id).EndTime = DateTime.Now; }
        public static string GetPolicyID(string id) { return GetPolicy(id).PolicyID; }
        public static void SetResults(string id, string results) { GetPolicy(id).Results = results; }
        public static string GetResults(string id) { return GetPolicy(id).Results; }
    }

    public static class AmpVersion
    {
        /// <summary>The AMP format that this engine reads.</summary>
        public const int SupportedMajorVersion = 5;

        public static Version GetAmpFileVersion(string ampXml)
        {
            return Version.Parse((string)XElement.Parse(ampXml).Attribute("Version"));
        }

        public static bool Supported(string ampXml)
        {
            try
            {
                return GetAmpFileVersion(ampXml).Major == SupportedMajorVersion;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>What a run's host hands on of what its scripts write.</summary>
    public interface IScriptEvents
    {
        void OnDisplayMessage(string strTextColor, string strData);
        void OnException(object o);
    }

    /// <summary>What the workflow step calls for each element and at the end of a run.</summary>
    public interface IResultsHandler
    {
        void OutputObjectResults(ScriptElement se);
        void Write();
    }

    /// <summary>Carries the scripts' output and errors to whoever listens.</summary>
    public static class InteractiveProxy
    {
        public delegate void ResultsReadyDelegate(string strTextColor, string strData);
        public delegate void ExceptionReadyDelegate(object o);

        public static event ResultsReadyDelegate OnResultsReady;
        public static event ExceptionReadyDelegate OnException;

        public static void RaiseResultsReady(string strTextColor, string strData)
        {
            OnResultsReady?.Invoke(strTextColor, strData);
        }

        public static void RaiseException(object o)
        {
            OnException?.Invoke(o);
        }
    }

    public class PipelineEngine
    {
        public PipelineState State { get; set; }
    }
}

namespace PolicyExecutionEngine.ResultsCache
{
    /// <summary>The device information last sent to the server; empty at a cold start.</summary>
    public static class Cache
    {
        private static DeviceInformation deviceInformation;

        public static DeviceInformation RetrieveDeviceInformationFromCache()
        {
            return deviceInformation;
        }

        public static void CacheDeviceInformation(DeviceInformation information)
        {
            deviceInformation = information;
        }
    }
}
