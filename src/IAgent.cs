/*
 * Declares a COM-callable contract for a policy agent: callers initialize it, start a policy run
 * and receive the instance ID through a by-reference string, then use that ID to query running
 * state, status, policy ID and log location, or to stop the run. Each method returns an int result
 * code.
 */
using System;
using System.Runtime.InteropServices;

// Guids generated for this file -
// IID_IAgent: 9CC87636-DB71-4E94-886E-41AAA31E304E

namespace Bralalin
{
 
    
    /// <summary>
    /// The fixed interface GUID and the explicit DispIds are what late-bound and vtable callers
    /// bind to, so changing either breaks existing clients.
    /// </summary>
    [Guid("9CC87636-DB71-4E94-886E-41AAA31E304E"),
    ComVisible(true),
    InterfaceType(ComInterfaceType.InterfaceIsDual)]
    interface IAgent
    {
        //DISPID_Execute = 1
        [DispId(1)]
        int ExecutePolicy(string strPolicyID, string strParameters, string strUser, string strDomain, string strPwd, [In, Out] ref string pbstrPolicyInstanceID, string lastRun, Guid? policyScheduleId = null, int strInterval = 0, int logLevel = 0);


        //DISPID_IsPolicyInstanceRunning = 3
        [DispId(3)]
        int IsPolicyInstanceRunning(string strPolicyInstanceID, [In, Out] ref string strStartTime);


        //DISPID_GetPolicyInstanceStatus = 4,
        [DispId(4)]
        int GetPolicyInstanceStatus(string strPolicyInstanceID, out int plStatus);


        //DISPID_GetPolicyIdFromInstanceId = 5,
        [DispId(5)]
        int GetPolicyIdFromInstanceId(string strPolicyInstanceID, [In, Out] ref string pbstrPolicyID);

        //DISPID_GetPolicyInstanceLog    = 6,
        [DispId(6)]
        int GetPolicyInstanceLog(string strPolicyInstanceID, [In, Out] ref string strLogLocation);

        //DISPID_GetAgentVersion         = 7,
        [DispId(7)]
        int GetAgentVersion(ref string pbstrVersion);


        //DISPID_Initialize              = 8,
        [DispId(8)]
        int Initialize(string strConfigData, string strLogFilePath);


        //DISPID_Stop                   = 9,
        [DispId(9)]
        int Stop(string strPolicyInstanceID, bool bForce);


        /// <summary>
        /// Unlike Stop, this takes no instance ID or force flag.
        /// </summary>
        [DispId(10)]
        int Shutdown();
    }
}
