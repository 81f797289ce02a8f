using Torritix.Genoa.Agent.Plugin.Common.Utilities;

namespace Torritix.Genoa.Agent.Plugin.RestManager.Utilities
{
    /// <summary>
    /// The RestManagerData class holds the configuration data for the
    /// Rest Manager plugin.
    /// </summary>
    public sealed class RestManagerData : IPolicyReceiverPluginData
    {
        /// <summary>
        /// Gets or sets the policy iteration.
        /// </summary>
        public long PolicyIteration { get; set; }
    }
}
