using System;

namespace Torritix.Genoa.Agent.Plugin.RestManager.Utilities
{
    /// <summary>
    /// Reads, updates and saves the REST Manager's plugin cache.
    /// </summary>
    public interface IRestManagerDataUtility
    {
        /// <summary>
        /// Returns whatever read computes from the cached RestManagerData.
        /// </summary>
        T ReadPluginData<T>(Func<RestManagerData, T> read);

        void UpdatePluginData(Action<RestManagerData> update);

        void SecureSavePluginCache();
    }
}
