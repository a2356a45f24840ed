/*
 * Throttles agent self-updates to one attempt per hour by keeping the last attempt time in a
 * registry value, then hands the work to a background task. That task starts an updater service
 * that is already installed and waits for it. When the service is missing, a forced reinstall is
 * asked for, or starting it throws, the task instead downloads the updater installer for the
 * process's architecture to a temp file. It then checks the file's Authenticode signature through
 * PowerShell, runs it silently with msiexec and starts the service it installed. Failures along
 * the way are logged, not thrown.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

using System.IO;
using System.Diagnostics;
using System.Management.Automation;

namespace Bralalin
{
    public class AgentUpdater
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The same service name is looked up before deciding to download and again after the
        /// installer has run.
        /// </summary>
        private const string UpdaterServiceName = "GVAgentUpdater";

        /// <summary>
        /// The time is stored as a string under a local-machine registry key. A missing or
        /// non-string value gives DateTime.MinValue, and so does any read error, such as an absent
        /// key leaving regKey null. In those cases the one-hour check always passes. Formatting and
        /// parsing both use the current culture, so the round trip relies on it not changing. A
        /// failed write is only logged.
        /// </summary>
        static DateTime LastAgentUpdateAttempt
        {
            get
            {
                try
                {
                    DateTime lastUpdate = DateTime.MinValue;
                    using (var regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\GridVision", true))
                    {
                        object v = regKey.GetValue("AgentLastUpdate");
                        if (v is string)
                        {
                            // A malformed stored string makes DateTime.Parse throw, which the
                            // catch turns into DateTime.MinValue.
                            lastUpdate = DateTime.Parse((string)v);
                        }
                    }

                    return lastUpdate;
                }
                catch (Exception )
                {
                    log.Warn("Unable to read lastUpdate registry key.");
                    return DateTime.MinValue;
                }
            }
            set
            {
                try
                {
                    using (var regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\GridVision", true))
                    {
                        regKey.SetValue("AgentLastUpdate", value.ToString());
                    }
                }
                catch (Exception e)
                {
                    log.Warn("Unable to set lastUpdate registry key.", e);
                }
            }
        }

        /// <summary>
        /// For example, with the last attempt 40 minutes ago, the elapsed 00:40:00 is under an hour
        /// and the call returns. At 70 minutes, the current time is recorded and the update starts.
        /// The time is written before the task runs, so even a failed update blocks the next
        /// attempt for an hour.
        /// </summary>
        public static void UpdateAgent(Version newVersion, string downloadURI, bool forceInstallerUpdate)
        {
            TimeSpan elapsedSinceLastUpdate = DateTime.Now - LastAgentUpdateAttempt;
            if (elapsedSinceLastUpdate < TimeSpan.FromHours(1))
            {
                log.InfoFormat("UpdateAgent cannot run. It has been {0} since the last update.", elapsedSinceLastUpdate.ToString());
                return;
            }
            LastAgentUpdateAttempt = DateTime.Now;

            log.InfoFormat("UpdateAgent has been called. Updating to version: {0}.", newVersion);

            // The update runs on a separate task, so the caller returns immediately and task
            // exceptions are not observed here.
            Task.Factory.StartNew(() => StartAgentUpdate(newVersion, downloadURI, forceInstallerUpdate));
        }


        /// <summary>
        /// This method makes the assumption that the downloaded installer will install a service named UpdaterServiceName.
        /// If this service exists, it will be started and work will be monitored until complete. Otherwise the msi will
        /// be downloaded and executed.
        /// </summary>
        /// <param name="expectedVersion"></param>
        /// <param name="downloadURI"></param>
        private static void StartAgentUpdate(Version expectedVersion, string downloadURI, bool forceInstallerUpdate)
        {
            // Service names are matched exactly and case-sensitively.
            ServiceController agentUpdaterService = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.Equals(UpdaterServiceName));
            
            // forceInstallerUpdate bypasses an installed service and always downloads a fresh
            // installer.
            if ( (agentUpdaterService == null) || (forceInstallerUpdate == true) )
            {
                log.InfoFormat("Agent Update Service not found, downloading");
                DownloadInstaller(expectedVersion, downloadURI);
               
            }
            else
            {
                try
                {
                    log.InfoFormat("Starting Agent Update Service");
                    if (agentUpdaterService.Status == ServiceControllerStatus.Stopped)
                    {
                        agentUpdaterService.Start();
                    }
                    // WaitForStatus throws if the service is not Running within five minutes. The
                    // catch below then falls back to downloading the installer.
                    agentUpdaterService.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(5));
                    log.InfoFormat("Agent Update Serveice Running");
                    Thread.Sleep(TimeSpan.FromMinutes(10));
                }
                catch (Exception e)
                {
                    log.WarnFormat("Could not start agent update service downloading", e);
                    DownloadInstaller(expectedVersion, downloadURI);
                }
            }
        }

        /// <summary>
        /// The server URI must not already carry a query string, because a leading ? is appended.
        /// For example, on a 64-bit process with beta disabled, X becomes
        /// X?architecture=x64&amp;allowBeta=0&amp;getAgentUpdater=true.
        /// </summary>
        private static void DownloadInstaller(Version expectedVersion, string downloadURI)
        {
            // GetTempFileName creates an empty file and returns its path; File.Create below
            // overwrites that file.
            string installerPath = Path.GetTempFileName();
            using (var webClient = new WebClient())
            {
                // IntPtr.Size reflects the bitness of this process, not of the OS, so a 32-bit
                // process on a 64-bit system asks for x86.
                if (IntPtr.Size == 4)
                {
                    downloadURI += "?architecture=x86";
                }
                else if (IntPtr.Size == 8)
                {
                    downloadURI += "?architecture=x64";
                }
                else
                {
                    downloadURI += "?architecture=unknown";
                }

                downloadURI += "&allowBeta=" + (AgentUpdater.AllowsBetaInstallers ? "1" : "0");

                downloadURI += "&getAgentUpdater=true";


                try
                {
                    log.InfoFormat("Starting download of latest agent updater. Request: {0}.", downloadURI);

                    //Save the file locally
                    using (Stream download = webClient.OpenRead(downloadURI))
                    using (var installerFile = File.Create(installerPath))
                    {
                        download.CopyTo(installerFile);
                    }

                    log.InfoFormat("Finished download of latest agent. Going to attempt to run installer at path: {0}.", installerPath);
                    // Installation runs on yet another task, and this method returns as soon as
                    // the download is saved.
                    Task.Factory.StartNew(() => RunInstaller(expectedVersion, installerPath));
                }
                catch (WebException e)
                {
                    // Response is null for failures that never produced an HTTP response, such as
                    // name resolution or connection errors. For an HTTP error status it holds the
                    // server's reply, whose body is logged.
                    var resp = (HttpWebResponse)e.Response;
                    if (resp != null)
                    {
                        Console.WriteLine("Status Code : {0}", resp.StatusCode);
                        Console.WriteLine("Status Description : {0}", resp.StatusDescription);
                    }
                    if (resp == null)
                    {
                        log.Error("Unable to download agent installer from server.", e);
                    }
                    else
                    {
                        try
                        {
                            using (Stream s = resp.GetResponseStream())
                            using (StreamReader sr = new StreamReader(s))
                            {
                                string err = sr.ReadToEnd();
                                log.ErrorFormat("Unable to download agent installer from server. Server error response:\r\n{0}.", err);
                            }
                        }
                        catch (WebException)
                        {
                            log.ErrorFormat("Unable to download agent installer from server. Status code: {0}. Status Description: {1}.", resp.StatusCode, resp.StatusDescription);
                        }
                    }
                }
                catch (Exception e)
                {
                    log.Error("Unable to download agent installer from server.", e);
                }
            }


        }

        /// <summary>
        /// For an installer at C:\Temp\tmp1.tmp, the arguments are /i "C:\Temp\tmp1.tmp" /q
        /// /norestart /L*v "C:\Temp\agentInstall.log". This is a quiet install without a reboot,
        /// with a verbose log kept next to the installer.
        /// </summary>
        private static void RunInstaller(Version expectedVersion, string installerPath)
        {
            log.InfoFormat("RunInstaller called. ExpectedVersion: {0}. InstallerPath: {1}.", expectedVersion.ToString(), installerPath);

            string arguments = string.Format(@"/i ""{0}"" /q /norestart /L*v ""{1}""", installerPath, Path.Combine(Path.GetDirectoryName(installerPath), "agentInstall.log"));

            log.InfoFormat("Starting the agent updater with path: {0} and arguments: '{1}'.", installerPath, arguments);

            try
            {
                // Only an installer whose Authenticode signature is valid is run.
                using (PowerShell shell = PowerShell.Create())
                {
                    // Only the first returned signature is checked. A missing or non-Valid
                    // signature throws before msiexec starts, and the catch below logs it.
                    Signature signature = shell.AddCommand("Get-AuthenticodeSignature").AddParameter("FilePath", installerPath).Invoke<Signature>().FirstOrDefault();
                    if (signature == null || signature.Status != SignatureStatus.Valid)
                    {
                        throw new Exception("The agent installer's signature is not valid: " + (signature == null ? "none" : signature.StatusMessage));
                    }
                }

                // msiexec is started by its full path in the system directory.
                ProcessStartInfo processInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, @"msiexec"), arguments);
                processInfo.CreateNoWindow = true;
                processInfo.WindowStyle = ProcessWindowStyle.Hidden;
                processInfo.UseShellExecute = false;
                processInfo.RedirectStandardOutput = false;
                using (Process process = Process.Start(processInfo))
                {
                    // Waiting for msiexec to exit ensures the service has been installed before it
                    // is looked up.
                    process.WaitForExit();
                }
                

                // Now that process has exited we can start the service.
                ServiceController agentUpdaterService = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.Equals(UpdaterServiceName));
                if (agentUpdaterService == null)
                {
                    throw new Exception("Agent Update Service still not found");
                }

                // The service is started only if it is stopped, and this method does not wait for
                // it to reach Running.
                if (agentUpdaterService.Status == ServiceControllerStatus.Stopped)
                {
                    log.InfoFormat("Starting Agent Update Service");
                    agentUpdaterService.Start();
                }

                
            }
            catch (Exception e)
            {
                log.Error("Error Installing agent updater", e);
            }
        }

        /// <summary>
        /// True only when the registry value is a DWORD equal to exactly 1. A string "1", any other
        /// number, a missing value or a read error all give false.
        /// </summary>
        public static bool AllowsBetaInstallers
        {
            get
            {
                try
                {
                    bool allowBeta = false;
                    using (var regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\GridVision", true))
                    {
                        object v = regKey.GetValue("AllowBetaDownloads");
                        if (v is Int32 && 1 == (Int32)v)
                        {
                            allowBeta = true;
                        }
                    }

                    return allowBeta;
                }
                catch (Exception)
                {
                    log.Warn("Unable to read beta registry key.");
                    return false;
                }
            }
        }
    }
}
