/*
 * A Quartz job that runs one scheduled policy. Each firing creates and initializes a new AgentImpl
 * with a fixed encoded configuration and log directory, without checking the result of Initialize.
 * It then reads the policy id, schedule id, parameters, credentials, interval, last run time and
 * log level from the job's data map and calls ExecutePolicy, which only queues the policy. Any
 * exception, such as a schedule id that is not a GUID or an interval that is not numeric, is
 * logged, and the job still returns a completed task.
 */
using CloudSAAS.Shared.Model;
using DataProvider.Core;
using log4net;
using PolicyExecutor.PolicyExecutorExceptions;
using Quartz;
using Quartz.Util;
using System;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

using PSMD = PolicyExecutor;
using Debug = System.Diagnostics.Debug;

using GVCommon;
using PolicyExecutor;
using PolicyExecutionEngine;

namespace Bralalin
{
    public class PolicyJob : IJob
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Replaced with a fresh instance on every Execute call.
        /// </summary>
        AgentImpl policyExecuter = null;

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                string encodedConfig = AmpReader.EncodeTo64("5|100|||");

                policyExecuter = new AgentImpl();
                policyExecuter.Initialize(encodedConfig, "c:\\autologs");
                var jobkey = context.JobDetail.Key;
                log.InfoFormat("PolicyJob: {0} harvesting details at {1} ",  jobkey, DateTime.Now.ToString("r"));
                var dataMap = context.JobDetail.JobDataMap;

                string policyID = dataMap.GetString("policyId");
                string schedID = dataMap.GetString("scheduleId");

                string parms = dataMap.GetString("parameters");
                string user = dataMap.GetString("username");
                string pass = dataMap.GetString("password");
                string domain = dataMap.GetString("domain");
                string interval = dataMap.GetString("INTERVAL");
                string lastrun = dataMap.GetString("lastrun");
                int logLevel = dataMap.GetInt("logLevel");

                // Quartz leaves PreviousFireTimeUtc null on a trigger's first firing.
                if (context.PreviousFireTimeUtc != null)
                {
                    log.InfoFormat("PolicyJob: {0} previousFireTimeUTC {1}", jobkey, context.PreviousFireTimeUtc.Value.ToString("r"));
                }

                log.InfoFormat("PolicyJob: {0} executing policy {1} at {2}", jobkey, policyID, DateTime.Now.ToString("r"));

                string tempId = "";
                // ExecutePolicy's return code and the instance id it writes into tempId are both
                // ignored.
                policyExecuter.ExecutePolicy(policyID, parms, user, domain, pass, ref tempId, lastrun, new Guid(schedID), int.Parse(interval), logLevel);

            }

            catch (Exception e)
            {
                log.Error("Execute Error executing job", e);
            }
            return Task.CompletedTask;
        }

        private void getMachineStatistics(IJobExecutionContext context)
        {
            var jobkey = context.JobDetail.Key;
            log.InfoFormat("SimpleJob says: {0} executing at {1}", jobkey, DateTime.Now.ToString("r"));
        }

        public void Interrupt()
        {
            return;
        }
    }
}
