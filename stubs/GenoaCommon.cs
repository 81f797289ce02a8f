// Stand-in for the Genoa agent's interfaces and its common plug-in library: the contracts that the agent's
// plug-ins share, and the helpers that the REST Manager calls.
using System;
using System.IO;
using Newtonsoft.Json;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Policy;

namespace Torritix.Genoa.Agent.Interfaces.DataModels
{
    /// <summary>What a plug-in tells about itself.</summary>
    public class AgentPluginInfo
    {
        public string PluginName { get; set; }
        public string PluginGuid { get; set; }
        public string PluginVersion { get; set; }
        public string PluginDescription { get; set; }
        public string PluginApiVersion { get; set; }
        public string PluginState { get; set; }
        public bool PluginEnabled { get; set; }
        public bool PoliciesEnforced { get; set; }
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common
{
    public class PluginIdentity
    {
        public PluginIdentity(string guid, string apiVersion)
        {
            Guid = guid;
            ApiVersion = apiVersion;
        }

        public string Guid { get; }
        public string ApiVersion { get; }
    }

    public static class PluginLookup
    {
        public static readonly PluginIdentity RestManager = new PluginIdentity("{6D5932FF-4BB6-47E7-B486-D233E7991ABC}", "1.0");
    }

    /// <summary>Hands a plug-in's notifications to the inventory plug-in, which it finds through the agent.</summary>
    public class InventoryNotifier
    {
        private readonly IAgent agent;
        private readonly string pluginGuid;
        private readonly Func<ILog> logCtx;

        public InventoryNotifier(IAgent agent, AgentPluginInfo pluginInfo, string pluginGuid, Func<ILog> logCtx)
        {
            this.agent = agent;
            this.pluginGuid = pluginGuid;
            this.logCtx = logCtx;
        }

        public void NotifyInventoryPlugin(InventoryNotification notification)
        {
            if (agent.FindPluginByType(typeof(IInventoryManager)) is IInventoryManager inventory)
            {
                inventory.OnInventoryNotification(pluginGuid, notification);
            }
            else
            {
                logCtx()?.Warning($"{nameof(NotifyInventoryPlugin)}: no inventory plug-in to notify for {pluginGuid}");
            }
        }
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.DataModels
{
    public enum InventoryNotificationType
    {
        Policy,
        Inventory
    }

    public class InventoryNotification
    {
        public InventoryNotificationType type { get; set; }
        public object NotificationPayload { get; set; }
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.Interfaces
{
    /// <summary>A plug-in that the agent hands policies.</summary>
    public interface IReceivesPolicy
    {
        void OnSetPolicies(object newPolicies, bool forceApply);
        bool IsValid(PluginPolicy rawPolicy);
    }

    /// <summary>The device manager plug-in: where the backend is, and the device's registration and token.</summary>
    public interface IDeviceManager
    {
        string BaseUri { get; }
        bool IsRegistered { get; }
        string GetDeviceClaimJwt(ref object payload);
        void SetJwtExpiry(int lifespanSeconds);
    }

    /// <summary>The inventory plug-in.</summary>
    public interface IInventoryManager
    {
        bool CheckEnabledStatus();
        void OnInventoryNotification(string pluginGuid, InventoryNotification notification);
    }

    public interface ISchemaValidator
    {
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.Policy
{
    public delegate bool PluginEnabledConstraint();

    /// <summary>A policy as the agent hands it: its JSON text, version and iteration.</summary>
    public class PluginPolicy
    {
        public string PolicyVersion { get; set; }
        public long PolicyIteration { get; set; }
        public string Policy { get; set; }
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.Utilities
{
    public interface IPolicyReceiverPluginData
    {
        long PolicyIteration { get; set; }
    }

    public class SchemaValidator : ISchemaValidator
    {
    }

    public static class ValidationUtils
    {
        public static void ThrowIfArgumentNull(object argument, string name)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }

    /// <summary>Keeps a plug-in's data as a JSON file named after PluginCacheIdentifier in the agent's data directory.</summary>
    public abstract class BasePluginDataUtility<T> where T : new()
    {
        private readonly object syncObject = new object();
        private readonly string cachePath;
        private readonly T data;

        protected BasePluginDataUtility(IAgent agent, ILog log)
        {
            cachePath = Path.Combine(agent.AgentDataDirectory, PluginCacheIdentifier + ".cache");
            data = File.Exists(cachePath) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(cachePath)) : new T();
        }

        protected abstract string PluginCacheIdentifier { get; }

        public TResult ReadPluginData<TResult>(Func<T, TResult> read)
        {
            lock (syncObject)
            {
                return read(data);
            }
        }

        public void UpdatePluginData(Action<T> update)
        {
            lock (syncObject)
            {
                update(data);
            }
        }

        public void SecureSavePluginCache()
        {
            lock (syncObject)
            {
                File.WriteAllText(cachePath, JsonConvert.SerializeObject(data));
            }
        }
    }
}
