/*
 * Runs the agent process: log4net setup, AgentImpl initialization with a Base64 configuration and
 * the data folder, the Quartz scheduler, then a heartbeat loop. The heartbeat's events do the
 * work: a schedule update refreshes changed policies from the data provider and passes every
 * schedule to PolicyScheduler, and a new-agent event hands the offered version to AgentUpdater.
 * The agent shuts down before the scheduler.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using CloudSAAS.Shared.Model;
using GVCommon;
using log4net;
using log4net.Config;
using PolicyExecutionEngine.DataProvider;
using Quartz.Impl;

namespace Bralalin
{
    /// <summary>
    /// The agent's start: initializes the agent, starts the scheduler and beats the heartbeat until
    /// Ctrl+C, then shuts down.
    /// </summary>
    public static class Program
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly TimeSpan HEARTBEAT_INTERVAL = TimeSpan.FromSeconds(30);

        public static int Main(string[] args)
        {
            // Without this configuration log4net writes nothing; BasicConfigurator sends its
            // output to the console.
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));

            AgentImpl agent = new AgentImpl();
            int result = agent.Initialize(AmpReader.EncodeTo64("5|100|||"), GridVisionConfiguration.AppDataDirectory);
            if (result != 0)
            {
                log.ErrorFormat("The agent did not initialize: {0}", result);
                // The Initialize code becomes the process exit code, and the scheduler is never
                // started.
                return result;
            }

            StartScheduler();
            HeartbeatManager heartbeat = CreateHeartbeat();
            using (ManualResetEventSlim stop = new ManualResetEventSlim())
            {
                // Cancel keeps the process alive after Ctrl+C so the shutdown steps below still
                // run, and Set wakes the wait at once.
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                do
                {
                    // The first beat is immediate and later ones come 30 seconds apart. Wait
                    // returns true as soon as stop is set, which ends the loop.
                    heartbeat.Beat();
                } while (!stop.Wait(HEARTBEAT_INTERVAL));
            }

            agent.Shutdown();
            JobManager.JobScheduler.Shutdown().Wait();
            return 0;
        }

        public static void StartScheduler()
        {
            // This must run before any booking, because JobManager's methods use this scheduler.
            JobManager.JobScheduler = new StdSchedulerFactory().GetScheduler().Result;
            JobManager.JobScheduler.Start().Wait();
        }

        /// <summary>
        /// A heartbeat whose server events book the schedules and update the agent.
        /// </summary>
        public static HeartbeatManager CreateHeartbeat()
        {
            HeartbeatManager heartbeat = new HeartbeatManager(string.Empty, string.Empty);
            heartbeat.EventManager.SchedulePoliciesEvent += schedules => onSchedulePolicies(heartbeat, schedules);
            heartbeat.EventManager.NewAgentAvailableEvent += (latest, force) => AgentUpdater.UpdateAgent(latest.Version, latest.DownloadURI, force);
            return heartbeat;
        }

        /// <summary>
        /// Refreshes the cached policy of each schedule whose policy hash changed, books the
        /// schedules and keeps the new schedule hash.
        /// </summary>
        private static void onSchedulePolicies(HeartbeatManager heartbeat, PolicyScheduleCollection schedules)
        {
            List<Schedule> scheduleList = new List<Schedule>();
            foreach (PolicySchedule ps in schedules)
            {
                string cachedHash;
                if (!PolicyManager.Instance.CheckPolicyHash(ps.PolicyId, ps.PolicyHash, out cachedHash))
                {
                    string ampXml = null;
                    int ret = DataProviderFactory.GetDataProvider().GetPolicy(ps.PolicyId.ToString(), ref ampXml);
                    if (ret == 0)
                    {
                        // XElement.Parse throws on malformed AMP, which ends the handler before
                        // any schedule is booked or the hash is kept.
                        PolicyManager.Instance.UpdatePolicy(ps.PolicyId, XElement.Parse(ampXml), ps.PolicyHash);
                    }
                    else
                    {
                        // The schedule is still added below even when its policy could not be
                        // fetched.
                        log.ErrorFormat("Policy {0} of schedule {1} could not be fetched: {2}", ps.PolicyId, ps.ScheduleName, ret);
                    }
                }
                scheduleList.Add(new Schedule(ps));
            }

            PolicyScheduler.SetScheduled(scheduleList);
            PolicyScheduler.ProcessSchedules();
            // The hash is stored last, so a throw above leaves the old hash in place.
            heartbeat.SchedulePolicyHash = schedules.SchedulePolicyHash;
        }
    }
}
