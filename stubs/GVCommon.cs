// Stand-in for the agent's common configuration library (GVCommon): the agent's configuration
// string, its client type, its data folder and the PowerShell check.
using System;
using System.IO;
using System.Management.Automation;

namespace GVCommon
{
    public enum ClientType
    {
        Bralalin,
        Unix
    }

    public static class GridVisionConfiguration
    {
        public static ClientType ClientType { get; set; }

        /// <summary>Folder of the agent's own data: AGENT_DATA_DIR, else one under the user's application data.</summary>
        public static string AppDataDirectory
        {
            get
            {
                return Environment.GetEnvironmentVariable("AGENT_DATA_DIR")
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "agent");
            }
        }

        /// <summary>Decodes the Base64 configuration and checks that it has at least the required '|' fields.</summary>
        public static void Initialize(string configData, int requiredFields)
        {
            string[] fields = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(configData)).Split('|');
            if (fields.Length < requiredFields)
            {
                throw new ArgumentException(string.Format("The configuration has {0} fields, {1} are required.", fields.Length, requiredFields));
            }
        }
    }

    public static class RegistryHelper
    {
        /// <summary>True when the PowerShell engine at hand is version 2.0 or later.</summary>
        public static bool VerifyPowershell2Installed()
        {
            return PSVersionInfo.PSVersion >= new Version(2, 0);
        }
    }
}
