// Stand-in for the Torritix client framework's interfaces assembly: what the agent is to its plug-ins,
// what a host calls on a plug-in, and the agent's power-broadcast event.
using System;
using Torritix.Client.Framework.Common;
using Torritix.Genoa.Agent.Interfaces.DataModels;

namespace Torritix.Client.Framework.Interfaces
{
    public enum AgentState
    {
        Running
    }

    /// <summary>The agent, as its plug-ins see it.</summary>
    public interface IAgent
    {
        AgentState State { get; }
        string AgentDataDirectory { get; }
        string RegPathAppProduct { get; }
        ILog CreateLogger(string name, Type type);
        void RegisterForEvent(string eventId, EventHandler<EventManagerArgs> handler);
        void RaiseEvent(string eventId, object sender, EventManagerArgs args);
        object FindPluginByType(Type type);
        void NotifyPluginStateChanged();
    }

    /// <summary>What the host calls to start and stop a plug-in.</summary>
    public interface IFrameworkPlugin
    {
        void OnStartPlugin();
        void OnStopPlugin();
    }

    /// <summary>What the host calls to learn about a plug-in.</summary>
    public interface IAgentPlugin
    {
        AgentPluginInfo GetAgentPluginInfo();
    }

    public interface IAgentConfigExposer
    {
        AgentConfig AgentConfig { get; }
    }

    public class AgentConfig
    {
        public Guid AgentUniqueGuid { get; set; }
    }
}

namespace Torritix.Client.Framework.Interfaces.AgentEvents
{
    public enum PowerBroadcastStatusChange
    {
        PBT_APMSUSPEND = 4
    }

    /// <summary>The arguments of the agent's power-broadcast event.</summary>
    public class PowerBroadcastEventArgs : EventManagerArgs
    {
        public PowerBroadcastEventArgs(PowerBroadcastStatusChange status) : base(status)
        {
            Status = status;
        }

        public PowerBroadcastStatusChange Status { get; }
    }
}
