/*
 * Defines three concrete queues on top of RestProviderQueue. Each passes the base class its queue
 * id, name, cache key, registry key path and registry value name, then installs its own policy
 * object. The inventory queue also makes its enabled state depend on the inventory plugin's own
 * check, and empties its queue and cache when that check says it is disabled. The policy queue
 * appends an API version segment to the path the base class resolves.
 */
using System;
using System.Collections.Generic;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Policy;
using Torritix.Genoa.Agent.Plugin.RestManager;
using Torritix.Genoa.Agent.Plugin.RestManager.RestProviderQueues;


namespace Torritix.Genoa.Agent.Plugin.RestManager.RestProviderQueues;

public class ExceptionReportingQueue : RestProviderQueue
{
    public ExceptionReportingQueue(IAgent agent, Func<ILog> logCtx) : base(agent, logCtx, "{78696942-5248-48C3-AA91-45351DEBAE2B}", "ExceptionReportingQueue", "ExceptionReporting.cache", "SOFTWARE\\Torritix\\Torritix Insights\\ExceptionReporting", "APIPath")
    {
        // The base constructor has already run the same two checks by this point, so these calls
        // only invoke the lambda again.
        if (logCtx == null) throw new ArgumentNullException(nameof(logCtx), "The lambda was null.");
        if (logCtx() == null)
            throw new ArgumentException(nameof(logCtx), "The lambda returns null. It must return a valid Log object.");
        Policy = new ExceptionReportingQueuePolicy();
    }
}

public class InventoryQueue : RestProviderQueue
{
    /// <summary>
    /// Holds the inventory plugin's enabled check, bound in the constructor. It stays null when no
    /// IInventoryManager plugin is found.
    /// </summary>
    private PluginEnabledConstraint isPluginEnabled;

    public InventoryQueue(IAgent agent, Func<ILog> logCtx) : base(agent, logCtx, "{7879D4EA-0518-4F0F-869E-04427401061D}", "InventoryQueue", "inventoryData.cache", "SOFTWARE\\Torritix\\Torritix Insights\\Inventory", "APIPath")
    {
        // The as-cast yields null when the found plugin is absent or has another type. In that
        // case the delegate field is left unset.
        var inventory = Agent.FindPluginByType(typeof(IInventoryManager)) as IInventoryManager;
        if (inventory != null) isPluginEnabled = inventory.CheckEnabledStatus;
        Policy = new InventoryQueuePolicy();
    }

    /// <summary>
    /// Sealed, so subclasses of InventoryQueue cannot change this gating. The base SetEnabledState
    /// stores the returned value as the queue's enabled flag.
    /// </summary>
    protected sealed override bool ConditionallySetEnabledState(bool baseEnabled)
    {
        // This local shadows the delegate field, which is why the field is reached through this.
        // below.
        var isPluginEnabled = false;
        try
        {
            Log?.Trace($"{QueueName}: Checking plugin enabled status...");
            // First check if the Global IsEnabled flag is set in the policy file
            // If the base Global IsEnabled flag is false, don't even check the inventory plugin
            // Otherwise, get the plugin's IsEnabled policy setting and use that
            isPluginEnabled = baseEnabled && this.isPluginEnabled();
            if (isPluginEnabled)
            {
                Log?.Trace($"{QueueName}: Plugin is enabled.");
            }
            else
            {
                // While disabled, pending requests and the on-disk cache file are both discarded,
                // so nothing queued before this point is sent later.
                Queue.Clear();
                DeleteCache();
                Log?.Trace($"{QueueName}: Disabled. Dropping cache and queue...");
            }
        }
        catch (Exception ex)
        {
            // Any exception lands here, including calling the delegate while it is null, which
            // only happens when baseEnabled is true. The method then returns false without
            // clearing the queue or the cache.
            Log?.Error($"{nameof(ConditionallySetEnabledState)} {QueueName}: Exception {ex.Message}");
            Log?.Trace($"{nameof(ConditionallySetEnabledState)} {QueueName}: Stack Trace: {ex.StackTrace}");
        }
        return isPluginEnabled;
    }
}

public class PolicyQueue : RestProviderQueue
{
    /// <summary>
    /// Only the major part is used. "2.0" yields 2, so the path gains "/v2".
    /// </summary>
    private const string APIVersion = "2.0";
    
    public PolicyQueue(IAgent agent, Func<ILog> logCtx) : base(agent, logCtx, "{B10FE30A-0EDF-4EBF-9C58-85A6D240C522}", "PolicyQueue", "PolicyMgrPostPolicyRequest.cache", "SOFTWARE\\Torritix\\Torritix Insights\\PolicyMgr", "PolicyMgrPostPolicyRequestAPIPath")
    {
        if (logCtx == null) throw new ArgumentNullException(nameof(logCtx), "The lambda was null.");
        if (logCtx() == null)
            throw new ArgumentException(nameof(logCtx), "The lambda returns null. It must return a valid Log object.");
        Policy = new PolicyQueuePolicy();
    }

    /// <summary>
    /// Called by the base class on every resolved path. For example, a registry value "x/policy"
    /// becomes "x/policy/v2".
    /// </summary>
    protected override string OverrideApiPath (string apiPath)
    {
        Version apiVersion = Version.Parse(APIVersion);
        return $"{apiPath}/v{apiVersion.Major}";
    }
}
