/*
 * Produces the record of one policy run in two forms. The first is an XML summary of the policy's
 * metadata, which Write and WriteFile store in ResultsStore under the policy instance ID. The
 * second is a plain-text report built up in one shared StringBuilder and read back through
 * ResultString. The text helpers walk the policy's script elements recursively and print each leaf
 * element's input and output arguments. OutputObjectResults also feeds each "Result" output into
 * the policy's exit code and ResultsStore, where the first non-zero code is the one that sticks.
 * getFileName derives a timestamped .txt path that does not yet exist in ResultsDirectory.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections;
using PolicyExecutionEngine;
using System.Management.Automation;
using System.Management;
using System.Reflection;
using System.IO;
using System.Xml;
using GVCommon;
using System.Runtime.InteropServices;

namespace Bralalin
{
    public class ResultsHandlerImpl : IResultsHandler
    {
        private const string MODULE = "ResultsHandlerImpl";
        /// <summary>
        /// Shared text buffer for every report method. None of them reset it, so repeated calls
        /// accumulate text until Clear or the ResultString setter empties it.
        /// </summary>
        private StringBuilder sb;

        /// <summary>
        /// Windows Shlwapi call that writes a byte count as a size string into the caller's buffer,
        /// whose capacity is passed as bufferSize.
        /// </summary>
        [DllImport("Shlwapi.dll", CharSet = CharSet.Auto)]
        public static extern long StrFormatByteSize(long fileSize, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder buffer, int bufferSize);

        public ResultsHandlerImpl()
        {
            sb = new StringBuilder();
        }

        #region IResultsHandler Members

        public PolicyExecutor.Policy Policy
        {
            get;
            set;
        }

        public string ResultsDirectory
        {
            get;
            set;
        }

        public List<ICollection<PSObject>> Results
        {
            get;
            set;
        }

        public string FileName
        {
            get;
            set;
        }

        public string ResultString
        {
            get
            {
                // Returns a snapshot of the report so far; later appends do not change a string
                // already returned.
                return sb.ToString();
            }
            set
            {
                // Replaces the whole report with the given text rather than appending to it.
                sb.Clear();
                sb.Append(value);
            }
        }

        public void Clear()
        {
            sb.Clear();
        }

        public void Write()
        {           
            // Policy must be set before this call, because writeTaskOutputFile reads its fields
            // directly. The text report in sb is not part of the stored XML.
            string strTaskFilename = writeTaskOutputFile();
            ResultsStore.SetResults(Policy.PolicyInstanceID, strTaskFilename);
        }

        public void WriteFile()
        {
            try
            {
            }
            finally
            {
                // Stores the same XML record under the same key as Write, with the work placed in
                // the finally block.
                string strTaskFilename = writeTaskOutputFile();
                ResultsStore.SetResults(Policy.PolicyInstanceID, strTaskFilename);
            }
        }

        private void writeToFile()
        {
        }

        /// <summary>
        /// Builds the XML summary entirely in memory and returns it as a string. Because the writer
        /// wraps a StringWriter, the XML declaration reports utf-16 encoding.
        /// </summary>
        private string writeTaskOutputFile()
        {
            string taskOutput;

            using (StringWriter strWriter = new StringWriter())
            {
                using (XmlTextWriter writer = new XmlTextWriter(strWriter))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("TaskOutput");

                    // Only a line break after the opening tag, for readability; the child elements
                    // that follow carry no whitespace between them.
                    writer.WriteWhitespace("\n");

                    writer.WriteElementString("Version", AmpReader.GetAgentVersion());
                    writer.WriteElementString("PolicyName", this.Policy.PolicyName);
                    writer.WriteElementString("PolicyID", this.Policy.PolicyID);
                     writer.WriteElementString("PolicyVersion",this.Policy.PolicyVersion.ToString(4));
                    writer.WriteElementString("TaskID", this.Policy.PolicyInstanceID);
                    writer.WriteElementString("ExitCode", this.Policy.ExitCode.ToString());
                    // Both times are converted to UTC with a 24-hour format, the same format
                    // header uses.
                    writer.WriteElementString("StartTime", this.Policy.StartTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"));
                    writer.WriteElementString("EndTime", this.Policy.EndTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"));
                    writer.WriteElementString("ErrorOutput", this.Policy.Error);

                    // The record carries FileName, a reference to where the results are, not the
                    // report text itself.
                    writer.WriteElementString("ResultsOutput", this.FileName);

                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                    // Read while both writers are still open; WriteEndDocument has already closed
                    // every element that was started.
                    taskOutput = strWriter.ToString();
                }
            }
            return taskOutput;
        }

        /// <summary>
        /// Flattens raw PowerShell output into the buffer, skipping null collections and null
        /// objects. Each object is printed according to its underlying type.
        /// </summary>
        private void resultsToString()
        {
            if (Results == null)
            {
                return;
            }
            else
            {
                foreach (var results in Results)
                {
                    if (results != null)
                    {
                        foreach (var result in results)
                        {
                            if (result != null)
                            {
                                if (result.BaseObject is Hashtable)
                                {
                                    Hashtable hash = result.BaseObject as Hashtable;
                                    // Keys are cast to string here, so a Hashtable with any other
                                    // key type throws InvalidCastException. Entries come out in
                                    // the Hashtable's own order. For example, {Name="svc",
                                    // Port=null} gives "Name svc" and "Port " with a trailing
                                    // space.
                                    foreach (string key in hash.Keys)
                                    {
                                        if (hash[key] != null)
                                        {
                                            sb.AppendLine(key + ' ' + hash[key]);
                                        }
                                        else
                                        {
                                            sb.AppendLine(key + ' ');
                                        }
                                    }
                                }
                                else if (result.BaseObject is ManagementBaseObject)
                                {
                                    ManagementBaseObject mgbase = result.BaseObject as ManagementBaseObject;

                                    // A blank line separates each WMI object; only properties with
                                    // a non-null value are listed, as "Name :  Value".
                                    sb.AppendLine("");
                                    foreach (PropertyData p in mgbase.Properties)
                                    {
                                        if (p.Value != null)
                                            sb.AppendLine(p.Name + " :  " + p.Value.ToString());
                                    }
                                }
                                else if (result.BaseObject is Array)
                                {
                                    Array arr = result.BaseObject as Array;

                                    // Each item on its own line, an empty line for a null item.
                                    foreach (object key in arr)
                                    {
                                        if (key != null)
                                        {
                                            sb.AppendLine(key.ToString());
                                        }
                                        else
                                        {
                                            sb.AppendLine("");
                                        }
                                    }
                                }
                                else
                                {
                                    // Any other type falls back to the PSObject's own text form.
                                    sb.AppendLine(result.ToString());
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing without a Policy. At the top level ForeachObject, IfElseObject and IfObj are
        /// walked. Every other element is printed directly.
        /// </summary>
        private void formatOutput()
        {
            if (Policy == null)
            {
                return;
            }
            // The title line has no indent and each top-level element name gets 3 spaces and a
            // colon. A top-level leaf element then prints its name again at indent 2 inside
            // outputElementResults, so "Copy" yields "   Copy:" followed by "  Copy".
            sb.AppendLine(Indent(0) + "Results for " + Policy.PolicyName);
            foreach (PolicyExecutor.ScriptElement se in Policy.Elements)
            {                
                sb.AppendLine(Indent(3) + se.DisplayName + ":");
                if (se is PolicyExecutor.ForeachObject)
                {
                    outputForEachResults(se);
                    continue;
                }
                else if (se is PolicyExecutor.IfElseObject)
                {
                    outputIfElseResults(se);
                    continue;
                }
                else if (se is PolicyExecutor.IfObj)
                {
                    outputIfResults(se);
                    continue;
                }
                else
                {
                    outputElementResults(se);
                    continue;
                }
            }
        }

        /// <summary>
        /// The caller must pass a ForeachObject; otherwise the as-cast yields null and the loop
        /// throws. Nested containers print no heading of their own, only the leaf elements inside
        /// them do. The type checks run in this order, so an element matching more than one type
        /// takes the first branch.
        /// </summary>
        public void outputForEachResults(PolicyExecutor.ScriptElement se)
        {
            PolicyExecutor.ForeachObject foreachObj = se as PolicyExecutor.ForeachObject;
            foreach (PolicyExecutor.ScriptElement element in foreachObj.ForEachObjects)
            {
                if (element is PolicyExecutor.ForeachObject)
                {
                    outputForEachResults(element);
                    continue;
                }
                else if (element is PolicyExecutor.IfElseObject)
                {
                    outputIfElseResults(element);
                    continue;
                }
                else if (element is PolicyExecutor.IfObj)
                {
                    outputIfResults(element);
                    continue;
                }
                else
                {
                    outputElementResults(element);
                    continue;
                }
            }
        }
        /// <summary>
        /// Same dispatch as outputForEachResults, applied to IfObjects; the argument must be an
        /// IfObj.
        /// </summary>
        public void outputIfResults(PolicyExecutor.ScriptElement se)
        {
            PolicyExecutor.IfObj ifObj = se as PolicyExecutor.IfObj;
            foreach (PolicyExecutor.ScriptElement element in ifObj.IfObjects)
            {
                if (element is PolicyExecutor.ForeachObject)
                {
                    outputForEachResults(element);
                    continue;
                }
                else if (element is PolicyExecutor.IfElseObject)
                {
                    outputIfElseResults(element);
                    continue;
                }
                else if (element is PolicyExecutor.IfObj)
                {
                    outputIfResults(element);
                    continue;
                }
                else
                {
                    outputElementResults(element);
                    continue;
                }
            }
        }


        /// <summary>
        /// Both branches are printed whatever the condition was, with the Else elements first and
        /// then the If elements.
        /// </summary>
        public void outputIfElseResults(PolicyExecutor.ScriptElement se)
        {
            PolicyExecutor.IfElseObject ifElseObj = se as PolicyExecutor.IfElseObject;
            foreach (PolicyExecutor.ScriptElement element in ifElseObj.ElseObjects)
            {
                if (element is PolicyExecutor.ForeachObject)
                {
                    outputForEachResults(element);                    
                    continue;
                }
                else if (element is PolicyExecutor.IfElseObject)
                {
                    outputIfElseResults(element);
                    continue;
                }
                else if (element is PolicyExecutor.IfObj)
                {
                    outputIfResults(element);
                    continue;
                }
                else
                {
                    outputElementResults(element);
                    continue;
                }
            }

            foreach (PolicyExecutor.ScriptElement element in ifElseObj.IfObjects)
            {
                if (element is PolicyExecutor.ForeachObject)
                {
                    outputForEachResults(element);                    
                    continue;
                }
                else if (element is PolicyExecutor.IfElseObject)
                {
                    outputIfElseResults(element);
                    continue;
                }
                else if (element is PolicyExecutor.IfObj)
                {
                    outputIfResults(element);
                    continue;
                }
                else
                {
                    outputElementResults(element);
                    continue;
                }
            }


        }

        /// <summary>
        /// Prints one leaf element without touching the exit code, unlike OutputObjectResults.
        /// </summary>
        public void outputElementResults(PolicyExecutor.ScriptElement se)
        {
            if (se == null)
            {
                return;
            }
            sb.AppendLine(Indent(2) + se.DisplayName);
            sb.AppendLine(Indent(5) + "Input parameters:");
            foreach (PolicyExecutor.ScriptArgument arg in se.Arguments)
            {
                // Direction is matched case-insensitively, so "in" and "IN" count too. Inputs
                // whose Value is null are left out entirely.
                if (string.Compare("In", arg.Direction, true) == 0)
                {
                    if (null != arg.Value)
                    {
                        string strArgValue = arg.Value.ToString();

                        // DateTime.MinValue prints as empty and a value at exactly midnight prints
                        // as the short date only. Any other time keeps its full text.
                        if (arg.Value is DateTime)
                        {
                            if ((DateTime)arg.Value == DateTime.MinValue)
                            {
                                strArgValue = string.Empty;
                            }
                            else
                            {
                                DateTime time = (DateTime)arg.Value;
                                if (time.TimeOfDay.TotalMilliseconds == 0)
                                {
                                    strArgValue = time.ToShortDateString();
                                }
                            }
                        }
                        // When ShowValue is false the value is replaced by a fixed run of
                        // asterisks.
                        sb.AppendLine(Indent(7) + arg.Name + ": " + ((arg.ShowValue) ? strArgValue : "**********************"));
                    }
                }
            }
            sb.AppendLine(Indent(5) + "Output parameters:");
            foreach (PolicyExecutor.ScriptArgument arg in se.Arguments)
            {
                if (string.Compare("Out", arg.Direction, true) == 0)
                {
                    Logger.Info(se.TypeName, MODULE);
                    Logger.Info(arg.Name, MODULE);
                        // The formatter is fetched for every output argument but used only in the
                        // final else branch.
                        PolicyExecutor.IResultsFormatter formatter = arg.GetFormatter();

                        // Outputs named "OutPut_64" (a case-sensitive match), outputs with an
                        // empty name and outputs with a null Value are skipped, heading included.
                        if (string.Compare("OutPut_64", arg.Name) != 0 && null != arg.Value
                            &&
                            string.Compare(arg.Name, "") != 0
                            )
                        {
                           sb.AppendLine(Indent(7) + arg.Name + ":");

                            if (arg.Name == "Result" && arg.Result != null)
                            {
                                // The test for an empty section uses Value, but the status text
                                // comes from arg.Result. getResultValue returns 0 for "0", for 0
                                // and for an unparsable value it returns 1.
                                sb.AppendLine(Indent(9) + (getResultValue(arg.Result) == 0 ? "Completed without errors" : "Failed"));
                            }
                            else
                           {
                                sb.AppendLine(formatter.ToText(9));
                            }
                        }
                }
            }
        }

        /// <summary>
        /// A code is recorded only while ExitCode is still 0, so the first non-zero code wins. For
        /// the sequence 0, 3, 0, the first stores "Success", the second stores 3 with "Failed", and
        /// the third is ignored.
        /// </summary>
        private void setPolicyResult(int iResultCode)
        {
            if (Policy == null)
            {
                Logger.Error("Policy is null, result maybe incorrect", MODULE);
                return;
            }
            if (Policy.ExitCode == 0)
            {
                Policy.ExitCode = iResultCode;
                // Any non-zero code is stored with the text "Failed".
                ResultsStore.SetError(Policy.PolicyInstanceID, iResultCode != 0 ? "Failed" : "Success");
                ResultsStore.SetExitCode(Policy.PolicyInstanceID, iResultCode);
            }
        }

        /// <summary>
        /// Like outputElementResults, but values are taken from arg.Result before arg.Value, and
        /// each "Result" output updates the policy's exit code.
        /// </summary>
        public void OutputObjectResults(PolicyExecutor.ScriptElement se)
        {
            if (se == null)
            {
                return;
            }
            sb.AppendLine(Indent(2) + se.DisplayName);
            sb.AppendLine(Indent(5) + "Input parameters:");
            foreach (PolicyExecutor.ScriptArgument arg in se.Arguments)
            {
                if (string.Compare("In", arg.Direction, true) == 0)
                {
                    // The "LastRun" input is hidden on every client type except Unix.
                    if (GVCommon.GridVisionConfiguration.ClientType == GVCommon.ClientType.Unix ||
                        (string.Compare(arg.Name, "LastRun") != 0))
                    {

                        if (arg.Result != null)
                        {
                            // With a linked property name set, nothing is printed unless Result is
                            // a PSObject wrapping a DictionaryEntry or a WMI object. A name other
                            // than "Name" or "Value" on a DictionaryEntry also prints nothing.
                            if (!string.IsNullOrEmpty(arg.LinkedPropertyName))
                            {

                                if (arg.Result is PSObject)
                                {
                                    // For a DictionaryEntry, "Name" maps to Key and "Value" to
                                    // Value, read by reflection and printed as text.
                                    if (((PSObject)arg.Result).BaseObject is System.Collections.DictionaryEntry)
                                    {
                                        if (string.Compare("Name", arg.LinkedPropertyName) == 0)
                                        {
                                            System.Reflection.PropertyInfo pi = ((PSObject)arg.Result).BaseObject.GetType().GetProperty("Key");
                                            // Convert.ToString turns a null Key into an empty
                                            // string rather than throwing.
                                            String propVal = Convert.ToString(pi.GetValue(((PSObject)arg.Result).BaseObject, null));
                                            sb.AppendLine(Indent(7) + arg.Name + ": " + propVal);
                                        }
                                        if (string.Compare("Value", arg.LinkedPropertyName) == 0)
                                        {
                                            System.Reflection.PropertyInfo pi = ((PSObject)arg.Result).BaseObject.GetType().GetProperty("Value");
                                            String propVal = Convert.ToString(pi.GetValue(((PSObject)arg.Result).BaseObject, null));
                                            sb.AppendLine(Indent(7) + arg.Name + ": " + propVal);
                                        }
                                    }
                                    else if (((PSObject)arg.Result).BaseObject is ManagementBaseObject)
                                    {
                                        // "Path" prints the whole WMI object's text form. Any
                                        // other name is looked up as a WMI property; a null Value
                                        // prints as empty.
                                        if (string.Compare("Path", arg.LinkedPropertyName) == 0)
                                        {
                                            sb.AppendLine(Indent(7) + arg.Name + ": " + ((ManagementBaseObject)((PSObject)arg.Result).BaseObject).ToString());
                                        }
                                        else
                                        {
                                            PropertyData pdata = ((ManagementBaseObject)((PSObject)arg.Result).BaseObject).Properties[arg.LinkedPropertyName];
                                            sb.AppendLine(Indent(7) + arg.Name + ": " + pdata.Value);
                                        }
                                    }
                                }
                            }
                            else
                            {                                
                                    // Result is concatenated through its own text form; a false
                                    // ShowValue masks it.
                                    sb.AppendLine(Indent(7) + arg.Name + ": " + ((arg.ShowValue) ? arg.Result : "**********************" ));
                               
                            }

                        }
                        else if (arg.Value != null && !string.IsNullOrEmpty(arg.Value.ToString()))
                        {                            
                                sb.AppendLine(Indent(7) + arg.Name + ": " + ((arg.ShowValue) ? arg.Value : "**********************"));
                          
                        }
                        else if (arg.Value == null)
                        {
                            sb.AppendLine(Indent(7) + arg.Name + ": ");
                        }
                    }
                }
            }
            sb.AppendLine(Indent(5) + "Output parameters:");
            foreach (PolicyExecutor.ScriptArgument arg in se.Arguments)
            {
                if (string.Compare("Out", arg.Direction, true) == 0)
                {
                    Logger.Info(se.TypeName, MODULE);
                    Logger.Info(arg.Name, MODULE);
                    PolicyExecutor.IResultsFormatter formatter = arg.GetFormatter();

                    if (string.Compare(arg.Name, "Result", false) == 0 && arg.Result != null)
                    {
                        setPolicyResult(getResultValue(arg.Result));
                    }

                    if (string.Compare("OutPut_64", arg.Name) != 0)
                    {
                        // The name line is printed even when Result is null, which leaves a
                        // heading with nothing under it.
                        sb.AppendLine(Indent(7) + arg.Name + ":");
                            if (arg.Result != null)
                            {
                                if (arg.Name == "Result")
                                {
                                    sb.AppendLine(Indent(9) + (getResultValue(arg.Result) == 0 ? "Completed without errors" : "Failed"));
                                }
                                else
                                {
                                    sb.AppendLine(formatter.ToText(9));
                                }
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Converts a result to an int, unwrapping a PSObject's int or string first. A PSObject
        /// wrapping any other type is logged and passed on to Convert.ToInt32 unchanged. Examples:
        /// "0" gives 0, 7 gives 7, a double 2.5 gives 2 (Convert rounds to even), and null gives 0.
        /// </summary>
        private int getResultValue(object res)
        {
            int iResult = 0;
            try
            {
                if (res is PSObject && (((PSObject)res).BaseObject is int))
                {
                    res = (int)((PSObject)res).BaseObject;
                }
                else if ((res is PSObject) && (((PSObject)res).BaseObject is String))
                {
                    res = (string)((PSObject)res).BaseObject;
                }
                else if (res is PSObject)
                {
                    Logger.Error(string.Format("Failed to convert result, PSObject base is :  {0}", ((PSObject)res).BaseObject.GetType().ToString()), MODULE);
                }

                iResult = Convert.ToInt32(res);
                
            }
            catch (Exception e)
            {
                // Any conversion failure becomes 1, for example "abc" (FormatException) or
                // "2147483648" (OverflowException), so callers read it as "Failed".
                iResult = 1;
                Logger.Error(string.Format("Failed to convert result:  {0}, setting result to 1, {1}", res,e.Message), MODULE);
            }
            return iResult;
        }

        public static string Indent(int count)
        {
            // Returns count spaces, so Indent(0) is empty. A negative count makes PadLeft throw
            // ArgumentOutOfRangeException.
            return "".PadLeft(count);
        }

        /// <summary>
        /// Writes a banner of the policy's identity and UTC run times; Policy must not be null.
        /// </summary>
        private void header()
        {
            sb.AppendLine("=====================================================================");
            sb.AppendLine(Indent(5) + "Policy Name : " + this.Policy.PolicyName);
            sb.AppendLine(Indent(5) + "Policy ID : " + this.Policy.PolicyID);
            sb.AppendLine(Indent(5) + "Policy Instance ID : " + this.Policy.PolicyInstanceID);            
            sb.AppendLine(Indent(5) + "Start Time: " + this.Policy.StartTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine(Indent(5) + "End Time: " + this.Policy.EndTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("=====================================================================");
        }

        /// <summary>
        /// The argument excludes the extension. The method returns true when the matching .txt file
        /// does not exist yet.
        /// </summary>
        private bool checkFileName(string strFileName)
        {
            if (File.Exists(strFileName + ".txt"))
            {
                return false;
            }
            return true;
        }

        private string getFileName()
        {
            // Uses local time in MMddyyhhmmss form. hh is a 12-hour clock with no AM/PM marker, so
            // runs twelve hours apart on the same day get the same stamp and rely on the counter
            // below.
            string strFileName = ResultsDirectory + @"\" + FileName + '_' + DateTime.Now.ToString("MMddyyhhmmss");
            
            string strBaseName = strFileName;
            int iFileCounter = 1;
            // Each retry appends the counter to the untouched base name, so suffixes never stack:
            // "scan_<stamp>_1", then "_2". No file is created here, so the name is only known to
            // be free at the moment of the check.
            while (!checkFileName(strFileName))
            {
                // "_1", "_2", ... until the name is free.
                strFileName = strBaseName + "_" + iFileCounter.ToString();
                iFileCounter++;
            }
            return strFileName + ".txt";
        }

        #endregion
    }


}
