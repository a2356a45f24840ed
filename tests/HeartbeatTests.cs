/*
 * Exercises HeartbeatManager.Beat against the folder-based test server. Schedules are read from
 * schedules.xml, a device registration shows up as device.xml, an agent update offer is read from
 * agentversion.txt, and AGENT_SERVER_DIR names the server folder. Each test writes or removes
 * those files, beats, and checks the events raised, the scheduler's jobs or the files left behind.
 * The finally blocks restore the shared state (the schedules file, the scheduled list, the
 * environment variable) because every test uses the same server folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using CloudSAAS.Shared.Model;
using DataProvider.Core;
using PolicyExecutionEngine.DataProvider;
using PolicyExecutionEngine.ResultsCache;
using Quartz;
using Xunit;

namespace Bralalin.Tests
{
    public class HeartbeatTests
    {
        private static readonly string SCHEDULES = Path.Combine(TestSetup.ServerDir, "schedules.xml");

        /// <summary>
        /// SchedulePolicyHash is marked XmlIgnore, so only the schedules themselves reach the file.
        /// </summary>
        private static void writeSchedules(params PolicySchedule[] schedules)
        {
            PolicyScheduleCollection collection = new PolicyScheduleCollection();
            collection.AddRange(schedules);
            using (Stream stream = File.Create(SCHEDULES))
            {
                new XmlSerializer(typeof(PolicyScheduleCollection)).Serialize(stream, collection);
            }
        }

        [Fact]
        public void TheStartBooksChangedSchedulesOnceAndCachesTheirPolicy()
        {
            // The scheduler must be running before the beat so that changed schedules can be
            // booked as jobs.
            Program.StartScheduler();
            Guid policyId = TestSetup.ServerPolicy(TestSetup.Amp("$Result = 0"));
            PolicySchedule hourly = new PolicySchedule
            {
                PolicyScheduleId = Guid.NewGuid(),
                PolicyId = policyId,
                ScheduleRecurrenceType = PolicyScheduleRecurrenceType.RECURRENCE_EVERYXHOURS,
                HourlyRecurrence = new PolicyScheduleRecurrenceHourly { EveryXHours = 1 },
                StartDateLocal = DateTime.Today.AddDays(2)
            };
            writeSchedules(hourly);
            try
            {
                HeartbeatManager heartbeat = Program.CreateHeartbeat();
                int raised = 0;
                heartbeat.EventManager.SchedulePoliciesEvent += schedules => raised++;

                heartbeat.Beat();
                heartbeat.Beat();

                // The second beat sees the same schedules and must not raise the event again.
                Assert.Equal(1, raised);
                // Jobs are looked up by Schedule.BuildJobKey in the group "policy".
                Assert.True(JobManager.JobScheduler.CheckExists(new JobKey(new Schedule(hourly).BuildJobKey(), "policy")).Result);
                Assert.Equal("Test policy", (string)PolicyManager.Instance.LoadPolicy(policyId).Attribute("Name"));
                string cachedHash;
                string serverHash = DataProviderFactory.GetDataProvider().GetScheduledPolicies().Single().PolicyHash;
                // The locally cached policy's hash must match the PolicyHash that the server gives
                // the schedule.
                Assert.True(PolicyManager.Instance.CheckPolicyHash(policyId, serverHash, out cachedHash));
            }
            finally
            {
                File.Delete(SCHEDULES);
                // An empty scheduled list, once processed, removes the job booked above so later
                // tests start without it.
                PolicyScheduler.SetScheduled(new List<Schedule>());
                PolicyScheduler.ProcessSchedules();
            }
        }

        [Fact]
        public void TheDeviceIsRegisteredAtAColdStartAndWhenItsDetailsChange()
        {
            string device = Path.Combine(TestSetup.ServerDir, "device.xml");
            HeartbeatManager heartbeat = new HeartbeatManager(string.Empty, string.Empty);
            // Clearing the cached device details makes the next beat behave as a cold start.
            Cache.CacheDeviceInformation(null);

            heartbeat.Beat();
            Assert.True(File.Exists(device));

            // With the details unchanged, a beat must not register again, which the deleted file
            // shows.
            File.Delete(device);
            heartbeat.Beat();
            Assert.False(File.Exists(device));

            DeviceInformation renamed = SystemDetailsHelper.GetDeviceInformation();
            renamed.Name = "renamed";
            // Caching a copy under another name makes the current details differ from the cached
            // ones, so the next beat registers again.
            Cache.CacheDeviceInformation(renamed);
            heartbeat.Beat();
            Assert.True(File.Exists(device));
        }

        [Fact]
        public void OnlyANewerAgentVersionIsOffered()
        {
            string offer = Path.Combine(TestSetup.ServerDir, "agentversion.txt");
            Version current = Version.Parse(SystemDetailsHelper.GetHeartbeatInformation(false).AgentVersion);
            HeartbeatManager heartbeat = new HeartbeatManager(string.Empty, string.Empty);
            List<AgentVersionInformation> offered = new List<AgentVersionInformation>();
            heartbeat.EventManager.NewAgentAvailableEvent += (latest, force) => offered.Add(latest);
            try
            {
                // An offer of the agent's own version raises no NewAgentAvailableEvent.
                File.WriteAllLines(offer, new[] { current.ToString(), "http://localhost/agent" });
                heartbeat.Beat();
                Assert.Empty(offered);

                Version newer = new Version(current.Major + 1, 0, 0, 0);
                File.WriteAllLines(offer, new[] { newer.ToString(), "http://localhost/agent" });
                heartbeat.Beat();
                Assert.Equal(newer, offered.Single().Version);
                Assert.Equal("http://localhost/agent", offered.Single().DownloadURI);
            }
            finally
            {
                File.Delete(offer);
            }
        }

        [Fact]
        public void WithTheServerFolderMissingABeatFetchesNothing()
        {
            // With the server folder absent, the provider must report Inactive and no schedules
            // event may be raised.
            Environment.SetEnvironmentVariable("AGENT_SERVER_DIR", Path.Combine(TestSetup.ServerDir, "missing"));
            try
            {
                HeartbeatManager heartbeat = new HeartbeatManager(string.Empty, string.Empty);
                int raised = 0;
                heartbeat.EventManager.SchedulePoliciesEvent += schedules => raised++;

                heartbeat.Beat();

                Assert.Equal(DataProviderStatus.Inactive, DataProviderFactory.GetDataProvider().ProviderStatus);
                Assert.Equal(0, raised);
            }
            finally
            {
                // Restored so that later tests reach the real test server folder again.
                Environment.SetEnvironmentVariable("AGENT_SERVER_DIR", TestSetup.ServerDir);
            }
        }
    }
}
