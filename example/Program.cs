// The host's part, as the Torritix agent would do it: it creates the stand-in agent and sibling plug-ins,
// loads the REST Manager, and maps each line of standard input to what the agent or a sibling plug-in would do.
// Arguments: [backend base URI [data folder]]. Without a URI (or with ""), the backend stand-in is started on a free loopback port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using RestSharp;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Client.Framework.Plugin.SecureStorage.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Policy;
using Torritix.Genoa.Agent.Plugin.RestManager;
using Torritix.StandIns;

// Printed for an unknown command, for a known command whose `when` guard fails, and after a caught
// parse, argument or I/O error.
const string Usage = "usage: register | policy <iteration> <file> | inventory on|off | async|sync <queue> <request-id> <METHOD> [/path] [?a=1&b=2] [@file] [json...] | suspend | info | quit";
// Maps the queue name typed as the second word of `async` and `sync` to the event ID that Request
// puts in EventId; a name missing here makes those commands fall through to the usage text.
var queues = new Dictionary<string, string>
{
    ["policy"] = "{B10FE30A-0EDF-4EBF-9C58-85A6D240C522}",
    ["inventory"] = "{7879D4EA-0518-4F0F-869E-04427401061D}",
    ["devices"] = "{D5E3111F-9844-4E86-AFF8-9195BECC9A57}",
    ["crashdump"] = "{5AE23EA3-2E92-4851-9BEE-17A98FE23174}",
    ["exceptions"] = "{78696942-5248-48C3-AA91-45351DEBAE2B}",
};

// A backend is created only when the first argument is missing or empty; otherwise backend stays
// null and args[0] is used as the base URI.
var backend = string.IsNullOrEmpty(args.FirstOrDefault()) ? new BackendStandIn() : null;
var agent = new StandInAgent(args.Length > 1 ? args[1] : "data");
var device = new StandInDeviceManager(agent, backend?.BaseUri ?? args[0]);
var inventory = new StandInInventoryManager();
agent.AddPlugin(new FileSecureDataStorage(Path.Combine(agent.AgentDataDirectory, "secure")));
agent.AddPlugin(device);
agent.AddPlugin(inventory);
var plugin = new RestManagerPlugin(agent);
agent.AddPlugin(plugin);
plugin.OnStartPlugin();
foreach (var queueId in queues.Values)
{
    // Registers for every queue's event ID, so the only output for an `async` request is the
    // "answer" line printed here.
    agent.RegisterForEvent(queueId, (_, e) => Print("answer", (AgentRestRequest)e.Data));
}

string line;
// Stops at end of input, where ReadLine returns null, or at a line that is "quit" once trimmed.
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    // Runs of spaces give no empty words, so a blank line yields an empty array and reaches `case
    // null`.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (words.FirstOrDefault())
        {
            case null:
                break;
            case "register":
                device.Register();
                break;
            // For `policy 3 p.json` the iteration is 3 and the text comes from p.json; the policy
            // is applied whether or not IsValid reports it valid.
            case "policy" when words.Length == 3:
                var policy = new PluginPolicy { PolicyVersion = "1.0", PolicyIteration = long.Parse(words[1]), Policy = File.ReadAllText(words[2]) };
                Console.WriteLine($"IsValid: {plugin.IsValid(policy)}");
                plugin.OnSetPolicies(policy, false);
                break;
            case "inventory" when words.Length == 2 && words[1] is "on" or "off":
                inventory.Enabled = words[1] == "on";
                break;
            case "async" when words.Length >= 4 && queues.ContainsKey(words[1]):
                plugin.QueueRequestAsync(Request(words));
                break;
            case "sync" when words.Length >= 4 && queues.ContainsKey(words[1]):
                var request = Request(words);
                Print($"sync returned {plugin.QueueRequestSync(request)}", request);
                break;
            case "suspend":
                // Raises a power-broadcast event carrying PBT_APMSUSPEND under a fixed event ID.
                agent.RaiseEvent("{0C8444C4-22DF-4C24-86DE-0198B828DEEF}", agent, new PowerBroadcastEventArgs(PowerBroadcastStatusChange.PBT_APMSUSPEND));
                break;
            case "info":
                Console.WriteLine(JsonConvert.SerializeObject(plugin.GetAgentPluginInfo()));
                break;
            default:
                Console.WriteLine(Usage);
                break;
        }
    }
    catch (Exception e) when (e is FormatException or ArgumentException or IOException)
    {
        Console.WriteLine($"{e.Message} {Usage}");
    }
}

// The plug-in is stopped before the backend's record is printed and the backend disposed.
plugin.OnStopPlugin();
if (backend != null)
{
    // Each request the local backend received is listed, with its authorization header.
    foreach (var received in backend.Received)
    {
        Console.WriteLine($"backend received: {received.Method} {received.PathAndQuery} authorization: {received.Headers["authorization"]} body: {received.Body}");
    }

    backend.Dispose();
}

// Words 1 to 3 give queue, request ID and method, matched case-insensitively. For `async devices
// r1 post /x ?a=1&b {"k": 2}` the path is "/x", the parameters are a=1 and b="", and the payload
// is `{"k": 2}`.
AgentRestRequest Request(string[] words)
{
    var request = new AgentRestRequest
    {
        EventId = queues[words[1]],
        RequestId = words[2],
        RestMethod = Enum.Parse<Method>(words[3], true),
        QueryParameters = new List<QueryParameter>(),
    };
    var json = new List<string>();
    foreach (var token in words.Skip(4))
    {
        if (token.StartsWith('/'))
        {
            // A later path token replaces an earlier one.
            request.DynamicApiPath = token;
        }
        else if (token.StartsWith('?'))
        {
            // Splitting at the first '=' only keeps later ones in the value: "?a=b=c" gives key a
            // and value "b=c".
            request.QueryParameters.AddRange(token[1..].Split('&').Select(pair => pair.Split('=', 2))
                .Select(pair => new QueryParameter { Key = pair[0], Value = pair.ElementAtOrDefault(1) ?? string.Empty }));
        }
        else if (token.StartsWith('@'))
        {
            request.Payload = File.ReadAllBytes(token[1..]);
        }
        else
        {
            json.Add(token);
        }
    }

    // Because this runs after the loop, JSON words replace an @file payload whatever their order
    // on the line.
    if (json.Count > 0)
    {
        request.Payload = string.Join(' ', json);
    }

    return request;
}

void Print(string what, AgentRestRequest request) =>
    Console.WriteLine($"{what}: event {request.EventId} request {request.RequestId} status {(int)request.StatusCode} content {request.Content}");
