using System;
using Newtonsoft.Json;
using Torritix.Client.Framework.Common;

namespace Torritix.Genoa.Agent.Plugin.Common.Policy.RestManager
{
    /// <summary>
    /// The REST Manager's policy. A queue section names only what it changes from the queue's defaults.
    /// </summary>
    public class RestManagerPolicy
    {
        /// <summary>
        /// Gets or sets whether the data queues are enabled.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets the device claim token's lifespan, in seconds.
        /// </summary>
        public int JwtLifespan { get; set; }

        public ConnectedDevicesQueuePolicy ConnectedDevicesQueuePolicy { get; set; }

        public CrashDumpAnalysisQueuePolicy CrashDumpAnalysisQueuePolicy { get; set; }

        public InventoryQueuePolicy InventoryQueuePolicy { get; set; }

        public ExceptionReportingQueuePolicy ExceptionReportingQueuePolicy { get; set; }
    }

    /// <summary>
    /// Reads the REST Manager's policy out of the policy that the agent hands the plug-in.
    /// </summary>
    public sealed class RestManagerPolicyManagement
    {
        private static RestManagerPolicyManagement instance;
        private readonly ILog log;

        private RestManagerPolicyManagement(ILog log)
        {
            this.log = log;
        }

        /// <summary>
        /// Returns the one shared instance.
        /// </summary>
        public static RestManagerPolicyManagement GetInstance(ILog log) => instance ??= new RestManagerPolicyManagement(log);

        /// <summary>
        /// Parses the policy's JSON text.
        /// </summary>
        /// <returns>The policy, or null when the text does not parse.</returns>
        public RestManagerPolicy ValidateAndMigrate(PluginPolicy pluginPolicy)
        {
            try
            {
                return JsonConvert.DeserializeObject<RestManagerPolicy>(pluginPolicy.Policy);
            }
            catch (Exception ex)
            {
                log?.Error($"{nameof(ValidateAndMigrate)}: Policy does not parse: {ex.Message}");
                return null;
            }
        }
    }
}
