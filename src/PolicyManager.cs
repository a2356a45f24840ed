/*
 * Keeps a disk cache of policy XML, one file per policy id in a Policies folder under the
 * application data directory, each policy wrapped with its hash in a serialized PolicyDetails.
 * LoadPolicy returns the cached XML, CheckPolicyHash compares the stored hash with an expected
 * one, and UpdatePolicy writes a new wrapper. All three go through the same path builder, and the
 * first two share the same reader. Read and write failures are logged and become null, false or a
 * silent no-op instead of exceptions. The single instance is created lazily, and its first
 * creation also creates the folder.
 */
using GVCommon;
using log4net;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Bralalin
{                                           
    public sealed class PolicyManager
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// volatile together with the lock below gives double-checked creation, so concurrent first
        /// callers share one instance.
        /// </summary>
        private static volatile PolicyManager instance;
        private static object syncRoot = new Object();
        /// <summary>
        /// Recomputed on every access, so it follows the current configured application data
        /// directory.
        /// </summary>
        private static string PolicyLocation
        {
            get
            {
                return Path.Combine(GridVisionConfiguration.AppDataDirectory, "Policies");
            }
        }

        /// <summary>
        /// Serializes as a PolicyWrapper root with the hash as an attribute and the policy XML
        /// nested inside a Policy element.
        /// </summary>
        [XmlRoot("PolicyWrapper")]
        public class PolicyDetails
        {
            [XmlElement("Policy")]
            public XElement Policy { get; set; }
            [XmlAttribute("Hash")]
            public string Hash { get; set; }
        }

        private PolicyManager() { }

        public static PolicyManager Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new PolicyManager();
                        }                        
                        if (!Directory.Exists(PolicyLocation))
                        {
                            Directory.CreateDirectory(PolicyLocation);
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// For example, a policy id becomes {guid}.xml inside the Policies folder, with the GUID in
        /// its default lowercase, hyphenated form.
        /// </summary>
        private static string PathForPolicy(Guid policyId)
        {
            return Path.Combine(PolicyLocation, string.Format("{0}.xml", policyId));
        }


        public XElement LoadPolicy(Guid policyId)
        {
            try
            {
                var details = PolicyDetailsFromId(policyId);
                if (details != null)
                {
                    return details.Policy;
                }
                return null;
            }
            catch (Exception e)
            {
                logger.Error(string.Format("Unable to read policy with id {0}.", policyId.ToString()), e);
                return null;
            }
        }

        /// <summary>
        /// A missing file is logged at Info level and gives null. An unreadable or malformed file
        /// is logged as an error and also gives null.
        /// </summary>
        private static PolicyDetails PolicyDetailsFromId(Guid policyId)
        {
            string policyPath = PathForPolicy(policyId);
            if (!File.Exists(policyPath))
            {
                logger.InfoFormat("Failed to find policy {0}", policyId.ToString());
                return null;
            }

            try
            {
                string result = File.ReadAllText(policyPath);

                PolicyDetails details = null;
                // File.WriteAllText in UpdatePolicy stores the text as UTF-8 while the XML
                // declaration inside says utf-16. Re-encoding the text as UTF-16 here makes the
                // bytes match the declaration. DTDs are prohibited and no resolver is set, so a
                // document with a DOCTYPE fails to load and no external resources are fetched.
                using (MemoryStream mStream = new MemoryStream(Encoding.Unicode.GetBytes(result)))
                using (XmlReader reader = XmlReader.Create(mStream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(PolicyDetails));
                    details = (PolicyDetails)serializer.Deserialize(reader);
                }

                return details;
            }
            catch (Exception e)
            {
                logger.Error(string.Format("Unable to read policy from file {0}.", policyPath), e);
                return null;
            }
        }

        /// <summary>
        /// The comparison ignores case, so AB12 matches ab12. A missing or unreadable file gives
        /// false with existingHash left empty, and a null expectedHash throws inside the try and
        /// also gives false.
        /// </summary>
        public bool CheckPolicyHash(Guid policyId, string expectedHash, out string existingHash)
        {
            existingHash = string.Empty;
            try
            {
                var details = PolicyDetailsFromId(policyId);
                if (details == null)
                {
                    logger.InfoFormat("Policy {0} was returned null", policyId.ToString());
                    return false;
                }
                else
                {
                    existingHash = details.Hash;
                    return (expectedHash.Equals(existingHash, StringComparison.OrdinalIgnoreCase));
                }

            }
            catch (Exception e)
            {
                logger.Error("CheckPolicyHash exception.", e);
                return false;
            }
        }

        /// <summary>
        /// Any existing file for the id is overwritten. On failure the exception is only logged, so
        /// an older cached file, if any, remains.
        /// </summary>
        public void UpdatePolicy(Guid policyId, XElement newPolicy, string policyHash)
        {
            try
            {
                var policyDetails = new PolicyDetails();
                policyDetails.Policy = newPolicy;
                policyDetails.Hash = policyHash;

                string policyPath = PathForPolicy(policyId);
                logger.InfoFormat("Writing policy {0} to file {1}.", policyId.ToString(), policyPath);
                byte[] data = null;
                
                MemoryStream stream = new MemoryStream();
                using (XmlTextWriter wr = new XmlTextWriter(stream, Encoding.Unicode))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(PolicyDetails));
                    serializer.Serialize(wr, policyDetails);
                    // Disposing the writer closes the stream, but MemoryStream.ToArray still
                    // returns its contents afterwards.
                    stream = wr.BaseStream as MemoryStream;
                }

                if (stream != null)
                {
                    data = stream.ToArray();
                }
                string str = null;
                if (data != null)
                {
                    str = Encoding.Unicode.GetString(data);
                }
                File.WriteAllText(policyPath, str);
            }
            catch (Exception e)
            {
                logger.Error("Unable to save policy to file.", e);
            }
        }

        private static string SHA256FromXElement(XElement elementToHash)
        {
            try
            {
                var bytes = UTF8Encoding.UTF8.GetBytes(elementToHash.ToString(SaveOptions.None));

                System.Security.Cryptography.SHA256 sha = new System.Security.Cryptography.SHA256Managed();
                byte[] hash = sha.ComputeHash(bytes);

                return Convert.ToBase64String(hash);
            }
            catch (Exception e)
            {
                logger.Error(e);
                throw;
            }
        }
    }
}
