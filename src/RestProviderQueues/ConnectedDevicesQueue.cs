/*
 * Sets up the base provider queue for connected devices with its event id, cache file and registry
 * key, rejects a missing or null-returning log factory, and starts with a default policy that
 * HandlePolicies later replaces.
 */
using System;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Policy;

namespace Torritix.Genoa.Agent.Plugin.RestManager.RestProviderQueues
{
    /// <summary>
    /// The connected devices queue.
    /// </summary>
    public class ConnectedDevicesQueue : RestProviderQueue
    {
        public ConnectedDevicesQueue(IAgent agent, Func<ILog> logCtx) : base(agent, logCtx, "{D5E3111F-9844-4E86-AFF8-9195BECC9A57}", "ConnectedDevicesQueue", "connected_devices.cache", @"SOFTWARE\Torritix\Torritix Insights\ConnectedDevices", "APIPath")
        {
            if (logCtx is null)
            {
                throw new ArgumentNullException(nameof(logCtx), "The lambda was null.");
            }

            // The factory is called once here, after the base constructor has already received it.
            if (logCtx() is null)
            {
                throw new ArgumentException("The lambda returns null. It must return a valid Log object.", nameof(logCtx));
            }

            // Replaced by a policy built from RestManagerPolicy whenever a policy is applied.
            this.Policy = new ConnectedDevicesQueuePolicy();
        }
    }
}
