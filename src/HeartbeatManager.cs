/*
 * Sends one heartbeat per call to Beat, using the data provider obtained at construction. Each
 * beat sends the stored schedule and custom-object hashes. When the returned schedule hash
 * differs, the current schedules are fetched and raised through EventManager. Each beat then
 * compares the device details with the cached copy, re-registers the device when they differ or no
 * cache exists, and raises a new-agent event when the result names a version. While the provider
 * is not Active, a beat goes ahead only after 12 hours without an attempt.
 */
using System;
using System.Linq;
using DataProvider.Core;
using CloudSAAS.Shared.Model;
using System.ServiceProcess;
using System.Reflection;
using log4net;
using PolicyExecutionEngine;

namespace Bralalin
{
    public class HeartbeatManager
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The Event Manager to handle all events raised from the data provider.
        /// Define a new event handler through this manager.
        /// </summary>
        public DataProviderEventManager EventManager { get; set; }

        /// <summary>
        /// Time of the previous Beat, starting at construction; used only for the interval in the
        /// log line.
        /// </summary>
        private DateTime lastHeartbeat = DateTime.Now;
        /// <summary>
        /// Last time a beat went ahead while the provider was not Active; it starts at
        /// construction, so the first such attempt waits 12 hours.
        /// </summary>
        private DateTime inactiveLastConnect = DateTime.Now;
        private IAgentDataProvider m_dataProvider;
        /// <summary>
        /// Static, so all instances share these hashes and each constructor overwrites them; a null
        /// schedule hash is stored as empty.
        /// </summary>
        private static string schedulePolicyHash = String.Empty;
        private static string customObjectHash = String.Empty;

        public HeartbeatManager(string currentSchedulePolicyHash, string currentCustomObjectHash)
        {
            schedulePolicyHash = currentSchedulePolicyHash;
            customObjectHash = currentCustomObjectHash;
            if(currentSchedulePolicyHash == null){
            	schedulePolicyHash = String.Empty;
            }

            EventManager = new DataProviderEventManager();

            m_dataProvider = PolicyExecutionEngine.DataProvider.DataProviderFactory.GetDataProvider();

            // The provider raises its events through this manager, so handlers registered on
            // EventManager receive them.
            m_dataProvider.EventManager = EventManager;

        }

        public void Beat()
        {
            TimeSpan sinceLastHeartbeat = DateTime.Now - lastHeartbeat;

            lastHeartbeat = DateTime.Now;
            string strBeat = string.Format("Heartbeat. Time since last heartbeat: {0}.", sinceLastHeartbeat.ToString());
            log.Info(strBeat);

            /** If there is no network connection, no point going any further. 
             * Every 12 hours, assume there is no connection and see if there is. If there isn't, wait another 12 hours.
             */
            if (m_dataProvider.ProviderStatus != DataProviderStatus.Active)
            {
                log.Info("Data Provider is Inactive waiting to attempt reconect");
                // For example, if inactiveLastConnect was 13 hours ago, the clock is reset and the
                // beat goes on to Heartbeat; at 11 hours the beat returns at once.
                TimeSpan sinceLastConnectSpan = DateTime.Now - inactiveLastConnect;
                if (sinceLastConnectSpan > TimeSpan.FromHours(12))
                {
                    log.Info("Reconnecting");
                    inactiveLastConnect = DateTime.Now;
                }
                else
                {
                    return;
                }
            }



            // The heartbeat also reports whether beta installers are allowed.
            HeartbeatInformation heartbeatInfo = DataProvider.Core.SystemDetailsHelper.GetHeartbeatInformation(AgentUpdater.AllowsBetaInstallers);
            HeartbeatResult2 result = m_dataProvider.Heartbeat(schedulePolicyHash, customObjectHash, heartbeatInfo);

            // A null result skips the schedule step here and the agent-version step below; the
            // hash comparison ignores case.
            if (result != null && !result.SchedulePolicyHash.Equals(schedulePolicyHash,StringComparison.OrdinalIgnoreCase))
            {
                log.Info("SchedulePolicyHash has changed. Going to get latest schedules.");               

                PolicyScheduleCollection schedules = m_dataProvider.GetScheduledPolicies();

                // A failing schedule handler is logged, so the device check and the version check
                // still run.
                try{
                	EventManager.CallSchedulePoliciesEvent(schedules);
                }catch(Exception ex){
                	log.Error("Heartbeat - Failed to process scheduled policies.", ex);
                }

                
            }

            DeviceInformation cacheDeviceInfo = PolicyExecutionEngine.ResultsCache.Cache.RetrieveDeviceInformationFromCache();
            var newDeviceInfo = SystemDetailsHelper.GetDeviceInformation();
             
            // If there is no cache, this is a cold start so re-register
            // OR a meaningfull part of the deviceInfo has changed.
            // Currently only sending a subset of device info - HostName,Domain, Memory, OSVer, ServicePack, OSManf, OSManfVer, BootTime
            if (cacheDeviceInfo == null || this.DeviceInfoChanged(cacheDeviceInfo, newDeviceInfo))
            {
                log.Info("Resending DeviceInfo");
                if(cacheDeviceInfo == null){
                    log.Info("DeviceInfo cache is null");
                }else{
                    log.InfoFormat("DeviceInfo changed \r\ncache:{0} \r\ncurrent:{1}",DeviceInfoString(cacheDeviceInfo),DeviceInfoString(newDeviceInfo));    
                }
                
                
                // The new details are cached after re-registering, so the next beat compares
                // against them.
                m_dataProvider.RegisterDevice(newDeviceInfo,false,true);
                PolicyExecutionEngine.ResultsCache.Cache.CacheDeviceInformation(newDeviceInfo);
            }

            // Check if there is a new agent version available and, if so, update to it.
            // Also check if we should force an update. Beta agents, for example.
            if (result != null && null != result.LatestAgentVersion)
            {
                
            	// As with schedules, a failing handler is logged rather than ending the beat.
            	try{
                    EventManager.CallNewAgentAvailableEvent(result.LatestAgentVersion, result.ForceInstallerUpdate);
            	}catch(Exception ex){
            		log.Error("Heartbeat - Failed to process new agent available.", ex);
            	}
              
            }
            
            
        }
        
        private bool DeviceInfoChanged(DeviceInformation cacheDeviceInfo, DeviceInformation deviceInfo){
            // Returns true when domain, name, total memory, OS name, manufacturer, OS details or
            // startup time differ. Strings compare exactly, case included, and a null string field
            // in the new details throws NullReferenceException.
            if( !deviceInfo.Domain.Equals(cacheDeviceInfo.Domain) ||
                !deviceInfo.Name.Equals(cacheDeviceInfo.Name) ||
                deviceInfo.TotalMemory != cacheDeviceInfo.TotalMemory ||
                !deviceInfo.OperatingSystem.OSName.Equals(cacheDeviceInfo.OperatingSystem.OSName) ||
                !deviceInfo.OperatingSystem.Manufacturer.Equals(cacheDeviceInfo.OperatingSystem.Manufacturer) ||
                !deviceInfo.OperatingSystem.Details.Equals(cacheDeviceInfo.OperatingSystem.Details) ||
                !deviceInfo.SystemStartupTime.Equals(cacheDeviceInfo.SystemStartupTime)
            ){
                return true;
            }
            return false;
        }
        
        private string DeviceInfoString(DeviceInformation deviceInfo){
            // Formats six of the compared fields, joined by " - ", for the change log line.
            return string.Format("{0} - {1} - {2} - {3} - {4} - {5}", 
                 deviceInfo.Domain, 
                 deviceInfo.Name,
                 deviceInfo.TotalMemory,
                 deviceInfo.OperatingSystem.OSName,
                 deviceInfo.OperatingSystem.Manufacturer,
                 deviceInfo.OperatingSystem.Details
            );
        }
        
        /// <summary>
        /// Lets code in the same assembly read or replace the shared schedule hash that later beats
        /// send.
        /// </summary>
        internal string SchedulePolicyHash {
            get { return schedulePolicyHash; }
            set { schedulePolicyHash = value; }
        }


    }

}
