// Stand-in for the Genoa agent (the host program) and for the sibling plug-ins that the REST Manager finds
// through it: the device manager and the inventory manager. The real ones are not to be had.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;

namespace Torritix.StandIns
{
    /// <summary>Keeps the plug-ins it is given and the handlers of its events, and keeps its data in a folder.</summary>
    public class StandInAgent : IAgent, IAgentConfigExposer
    {
        private readonly List<object> plugins = new List<object>();
        private readonly ConcurrentDictionary<string, EventHandler<EventManagerArgs>> handlers = new();

        /// <param name="dataDirectory">The agent's data folder; the agent's unique GUID is kept there.</param>
        public StandInAgent(string dataDirectory)
        {
            AgentDataDirectory = Directory.CreateDirectory(dataDirectory).FullName;
            var guidFile = Path.Combine(AgentDataDirectory, "agent.guid");
            if (!File.Exists(guidFile))
            {
                File.WriteAllText(guidFile, Guid.NewGuid().ToString());
            }

            AgentConfig = new AgentConfig { AgentUniqueGuid = Guid.Parse(File.ReadAllText(guidFile)) };
        }

        public AgentConfig AgentConfig { get; }
        public AgentState State => AgentState.Running;
        public string AgentDataDirectory { get; }
        public string RegPathAppProduct => @"SOFTWARE\Torritix\Torritix Insights";

        public void AddPlugin(object plugin)
        {
            lock (plugins)
            {
                plugins.Add(plugin);
            }
        }

        public object FindPluginByType(Type type)
        {
            lock (plugins)
            {
                return plugins.FirstOrDefault(type.IsInstanceOfType);
            }
        }

        public ILog CreateLogger(string name, Type type) => new ConsoleLog(name);

        public void RegisterForEvent(string eventId, EventHandler<EventManagerArgs> handler) =>
            handlers.AddOrUpdate(eventId, handler, (_, registered) => registered + handler);

        public void RaiseEvent(string eventId, object sender, EventManagerArgs args)
        {
            if (handlers.TryGetValue(eventId, out var handler))
            {
                handler(sender, args);
            }
        }

        /// <summary>The real agent refreshes its view of the plug-ins here; the stand-in keeps none.</summary>
        public void NotifyPluginStateChanged()
        {
        }
    }

    /// <summary>The device manager: where the backend is, whether the device is registered, and its token.</summary>
    public class StandInDeviceManager : IDeviceManager
    {
        private const string DeviceRegisteredEventId = "{3FA57730-79B2-4BDB-9A3A-F986625C2EAB}";
        private readonly IAgent agent;
        private int jwtLifespanSeconds = 3600;

        public StandInDeviceManager(IAgent agent, string baseUri)
        {
            this.agent = agent;
            BaseUri = baseUri;
        }

        public string BaseUri { get; }
        public bool IsRegistered { get; private set; }

        public void Register()
        {
            IsRegistered = true;
            agent.RaiseEvent(DeviceRegisteredEventId, this, new EventManagerArgs(BaseUri));
        }

        public void SetJwtExpiry(int lifespanSeconds) => jwtLifespanSeconds = lifespanSeconds;

        /// <summary>Returns an unsigned token shaped like a JWT, or nothing while the device is not registered.</summary>
        public string GetDeviceClaimJwt(ref object payload)
        {
            if (!IsRegistered)
            {
                return string.Empty;
            }

            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return $"{Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}")}.{Base64Url($"{{\"iat\":{now},\"exp\":{now + jwtLifespanSeconds}}}")}.";
        }

        private static string Base64Url(string text) =>
            Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>The inventory manager: an enabled flag, and the notifications it is handed.</summary>
    public class StandInInventoryManager : IInventoryManager
    {
        public bool Enabled { get; set; } = true;
        public ConcurrentQueue<InventoryNotification> Notifications { get; } = new();

        public bool CheckEnabledStatus() => Enabled;

        public void OnInventoryNotification(string pluginGuid, InventoryNotification notification) =>
            Notifications.Enqueue(notification);
    }
}
