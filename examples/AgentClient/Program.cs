/*
 * Runs one policy through AgentImpl and prints its log: initialize, start the policy, poll its
 * status every 200 ms until Completed, then print the log and agent version and shut down. A
 * nonzero code from Initialize or ExecutePolicy is printed and becomes the exit code.
 */
using System;
using System.IO;
using System.Threading;
using Bralalin;
using PolicyExecutionEngine;

// The client's part: runs one policy through the agent and prints its log.
// Usage: AgentClient <policy id> [parameters XML]
if (args.Length < 1)
{
    Console.Error.WriteLine("Usage: AgentClient <policy id> [parameters XML]");
    return 2;
}

AgentImpl agent = new AgentImpl();
int ret = agent.Initialize(AmpReader.EncodeTo64("5|100|||"), Path.GetTempPath());
if (ret != 0)
{
    Console.Error.WriteLine("Initialize returned " + ret);
    return ret;
}

string instanceId = "";
ret = agent.ExecutePolicy(args[0], args.Length > 1 ? args[1] : null, null, null, null, ref instanceId, null);
if (ret != 0)
{
    Console.Error.WriteLine("ExecutePolicy returned " + ret);
    return ret;
}

int status;
// A failing status call also ends the wait.
while (agent.GetPolicyInstanceStatus(instanceId, out status) == 0 && status != (int)PolicyStatus.Completed)
{
    Thread.Sleep(200);
}

string log = null;
string version = null;
agent.GetPolicyInstanceLog(instanceId, ref log);
agent.GetAgentVersion(ref version);
Console.WriteLine(log);
Console.WriteLine("Agent version: " + version);
agent.Shutdown();
return 0;
