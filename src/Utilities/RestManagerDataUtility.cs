using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;

namespace Torritix.Genoa.Agent.Plugin.RestManager.Utilities
{
    /// <summary>
    /// RestManagerDataUtility
    /// </summary>
    public sealed class RestManagerDataUtility : BasePluginDataUtility<RestManagerData>, IRestManagerDataUtility
    {        
        /// <summary>
        /// Returns the plugin's cache identifier name.  This name is used to populate
        /// the plugin's cache stored on disk.
        /// </summary>
        protected override string PluginCacheIdentifier
        {
            // Keep this text fixed: it identifies the cache, so a changed value would select a
            // different cache from the one already on disk.
            get { return "REST Manager"; }
        }

        /// <summary>
        /// RestManagerDataUtility constructor.
        /// </summary>
        /// <param name="p_agent"></param>
        /// <param name="p_log"></param>
        public RestManagerDataUtility(IAgent p_agent, ILog p_log) : base(p_agent, p_log)
        {
           
        }
    }
}
