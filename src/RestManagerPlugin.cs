/*
 * Hosts the REST manager: on start it builds an ordered list of provider queues (policy,
 * inventory, connected devices, crash dump analysis, exception reporting) and starts their
 * threads. Each incoming request must first XML-serialize, and is then handed to the first queue
 * that accepts it. Policies arrive through OnSetPolicies and are applied on a background task.
 * That task pushes per-queue policies and enabled flags, sends the JWT lifespan to the device
 * manager plugin, and persists the policy iteration in the plugin cache. State changes are
 * reported to the agent and, on start and stop, to the inventory notifier, and on system suspend
 * every queue saves its data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Helper;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Client.Framework.Plugin.Communication;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Policy;
using Torritix.Genoa.Agent.Plugin.Common.Policy.RestManager;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;
using Torritix.Genoa.Agent.Plugin.RestManager.RestProviderQueues;
using Torritix.Genoa.Agent.Plugin.RestManager.Utilities;
using AgentRestRequest = Torritix.Genoa.Agent.Plugin.Common.DataModels.AgentRestRequest;
using IRestManager = Torritix.Genoa.Agent.Plugin.Common.Interfaces.IRestManager;

namespace Torritix.Genoa.Agent.Plugin.RestManager
{
    /// <summary>
    /// Represents the REST Manager plugin.
    /// </summary>
    [Plugin("{6D5932FF-4BB6-47E7-B486-D233E7991ABC}", "REST Manager",
        Version = "1.0")]
    [PluginRequires(Id = "{04CCC81C-8B54-4133-9312-C8B2E02CB3C2}", Version = "1.0")]
    [PluginRequires(Id = "{D766AAC8-8BFD-4696-9CBD-5FB5B8354C88}", Version = "1.0")]
    public sealed class RestManagerPlugin : IAgentPlugin, IFrameworkPlugin,
        IRestManager,
        IReceivesPolicy
    {

        /// <summary>
        /// Defines the possible states of the REST Manager Plugin.
        /// </summary>
        public enum ManagerState
        {
            /// <summary>
            /// The manager is stopped.
            /// </summary>
            Stopped,

            /// <summary>
            /// The manager is starting.
            /// </summary>
            Starting,

            /// <summary>
            /// The manager is starting but blocked waiting for a policy.
            /// </summary>
            NoPolicy,

            /// <summary>
            /// The manager is active and will accept REST requests.
            /// </summary>
            Active
        }

        /// <summary>
        /// Stays null when the executing assembly reports no location, in which case
        /// GetAgentPluginInfo reports a null PluginVersion.
        /// </summary>
        private readonly string pluginFileVersion;

        /// <summary>
        /// Written only through SetManagerState and read under syncObject in GetAgentPluginInfo.
        /// </summary>
        private ManagerState managerState = ManagerState.Stopped;
        /// <summary>
        /// Guards the plugin info snapshot and the cache update plus save in HandlePolicies.
        /// </summary>
        private readonly object syncObject = new object();
        private readonly IAgent _agent;
        private readonly ISchemaValidator _schemaValidator;
        private readonly ILog _log;
        private IRestManagerDataUtility _restManagerDataUtility;
        /// <summary>
        /// False until a policy has been applied in this process, so after a restart a policy whose
        /// iteration is not newer than the cached one is still applied once.
        /// </summary>
        private bool appliedPolicy;
        /// <summary>
        /// Order matters: request routing and policy application walk this list from the front, so
        /// the policy queue added first gets the first chance at every request.
        /// </summary>
        private readonly List<IRestProviderQueue> restProviderQueueList;
        /// <summary>
        /// Null until OnStartPlugin runs; callers use ?. so notifications raised before then are
        /// dropped.
        /// </summary>
        private InventoryNotifier _notifier;

        /// <summary>
        /// Initializes a new instance of the <see cref="RestManagerPlugin"/> class.
        /// This constructor will be called by the plugin loader just after the constructor for PluginBase and just before OnStartPlugin.
        /// </summary>
        /// <param name="agent">Provides access to the runtime environment for the agent.</param>
        /// <exception cref="System.Exception">On error.</exception>
        public RestManagerPlugin(IAgent agent)
        {
            _agent = agent;
            _schemaValidator = new SchemaValidator();
            // The logger may be null, which is why every log call in this class uses ?.
            _log = agent?.CreateLogger("REST", _agent.GetType());
            restProviderQueueList = new List<IRestProviderQueue>();

            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // Without a location no file version can be read, and pluginFileVersion is left
                // null.
                if (assembly.Location != null)
                {
                    pluginFileVersion = FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
                }

                // A failure here or in the version lookup is logged and rethrown, so the plugin is
                // not constructed.
                _restManagerDataUtility = new RestManagerDataUtility(_agent, _log);
            }
            catch (Exception e)
            {
                _log?.Error($"{nameof(RestManagerPlugin)}: Exception: {e.Message}");
                _log?.Trace($"{nameof(RestManagerPlugin)}: Stack Trace: {e.StackTrace}");
                throw;
            }

            // Registered last, so a constructor that throws never subscribes; before OnStartPlugin
            // fills the queue list, a suspend event saves nothing.
            _agent.RegisterForEvent("{0C8444C4-22DF-4C24-86DE-0198B828DEEF}", OnPowerBroadcastEvent);
        }

        /// <summary>
        /// Event handle the power broadcast event so we can save our policy cache if that event tells us to.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnPowerBroadcastEvent(object sender, EventManagerArgs e)
        {
            // Convert the standard event manager args into power broadcast args, fail silently.
            if (e is not PowerBroadcastEventArgs args)
            {
                // Any other argument type is logged and ignored rather than thrown, since this
                // runs inside the agent's event dispatch.
                _log?.Error($"{nameof(OnPowerBroadcastEvent)}: args is not valid.");
                return;
            }

            _log?.Debug($"{nameof(OnPowerBroadcastEvent)}: Status = {args.Status}");

            // Only the suspend notification triggers a save; every other status is just logged.
            if (args.Status == PowerBroadcastStatusChange.PBT_APMSUSPEND)
            {
                try
                {
                    _log?.Trace($"{nameof(OnPowerBroadcastEvent)}: Plugin is entering into suspension. Loop through our queues and save data.");
                    // The try encloses the whole loop, so one queue whose SaveData throws stops
                    // the remaining queues from saving.
                    foreach (var queue in restProviderQueueList)
                    {
                        queue.SaveData();
                    }
                }
                catch (Exception ex)
                {
                    _log?.Error($"{nameof(OnPowerBroadcastEvent)}: Failed saving plugin cache during suspension. Exception: {ex.Message}");
                    _log?.Trace($"{nameof(OnPowerBroadcastEvent)}: Stack Trace: {ex.StackTrace}");
                }
            }
        }

        /// <summary>
        /// This method is called when the plugin is starting.
        /// </summary>
        public void OnStartPlugin()
        {
            _log?.Info("REST Manager Plugin starting.");

            // Reported as Starting while the queues are built so the agent sees an intermediate
            // state.
            SetManagerState(ManagerState.Starting);

            _notifier = new InventoryNotifier(_agent, GetAgentPluginInfo(), PluginLookup.RestManager.Guid, () => _log);

            var policyQueue = new PolicyQueue(_agent, () => _log);
            // Only the policy queue is explicitly enabled here; the other queues next get their
            // enabled state from HandlePolicies when a policy is applied.
            policyQueue.SetEnabledState(true);
            restProviderQueueList.Add(policyQueue);
            restProviderQueueList.Add(new InventoryQueue(_agent, () => _log));
            restProviderQueueList.Add(new ConnectedDevicesQueue(_agent, () => _log));
            restProviderQueueList.Add(new CrashDumpAnalysisQueue(_agent, () => _log));
            restProviderQueueList.Add(new ExceptionReportingQueue(_agent, () => _log));

            // Threads start only after every queue is in the list, so routing never sees a
            // half-built set.
            foreach ( var queue in restProviderQueueList)
            {
                queue.StartThread();
            }

            // Set to Active before NotifyInventory so the inventory payload built from
            // GetAgentPluginInfo reports the active state.
            SetManagerState(ManagerState.Active);

            NotifyInventory();

            _log?.Info("REST Manager Plugin started.");
        }

        /// <summary>
        /// This method is called when the plugin is stopping.
        /// </summary>
        public void OnStopPlugin()
        {
            _log?.Trace($"{nameof(OnStopPlugin)}: Stopping plugin.");
            // Queues are shut down before the state becomes Stopped, so the agent is not told the
            // plugin stopped while worker threads still run.
            foreach (var queue in restProviderQueueList)
            {
                queue.Shutdown();
            }

            SetManagerState(ManagerState.Stopped);

            // Inventory is only sent while the agent itself is still running.
            if (_agent.State == AgentState.Running)
            {
                NotifyInventory();
            }

            _log?.Info("REST Manager Plugin stopped.");
        }

        /// <summary>
        /// Returns information about this plugin. Method may be called at any time by the agent.
        /// </summary>
        /// <returns>instance of AgentPluginInfo.</returns>
        public AgentPluginInfo GetAgentPluginInfo()
        {
            var agentPluginInfo = new AgentPluginInfo();
            // Taken so the snapshot reads managerState consistently with the lock used in
            // HandlePolicies.
            lock (syncObject)
            {
                agentPluginInfo.PluginName = "REST Manager";
                agentPluginInfo.PluginGuid = PluginLookup.RestManager.Guid;
                agentPluginInfo.PluginVersion = pluginFileVersion;
                agentPluginInfo.PluginDescription = Resources.PluginDescriptionRestManager;
                agentPluginInfo.PluginApiVersion = PluginLookup.RestManager.ApiVersion;
                // NoPolicy has no case in GetManagerStateString and therefore maps to the
                // unknown-state string.
                agentPluginInfo.PluginState = GetManagerStateString(managerState);
                agentPluginInfo.PluginEnabled = true;
                agentPluginInfo.PoliciesEnforced = true;
            }

            return agentPluginInfo;
        }

        /// <summary>
        /// Send a request to the rest api asynchronously. This method returns immediately.
        /// </summary>
        /// <param name="agentRestRequest">The REST request.</param>
        public void QueueRequestAsync(AgentRestRequest agentRestRequest)
        {
            ValidationUtils.ThrowIfArgumentNull(agentRestRequest, nameof(agentRestRequest));

            // An unserializable request gets empty content and status 0, and its completion event
            // is still raised so whoever waits on EventId is released without a result.
            if (!ValidateSerialization(agentRestRequest))
            {
                agentRestRequest.Content = string.Empty;
                agentRestRequest.StatusCode = 0;
                _agent.RaiseEvent(agentRestRequest.EventId, this, new EventManagerArgs(agentRestRequest));
                return;
            }

            // Any stops at the first queue that returns true, so each request goes to at most one
            // queue; if none accepts it, nothing is logged and no event is raised.
            if (restProviderQueueList.Any(restProviderQueue =>
                    restProviderQueue.QueueRequestAsync(agentRestRequest, true, false)))
            {
                _log?.Info($"{nameof(QueueRequestAsync)} - Queued for {agentRestRequest.EventId}");
            }
        }

        /// <summary>
        /// Send a request to the rest api in the current thread. This method will stall until the work is done.
        /// </summary>
        /// <param name="agentRestRequest">The REST request.</param>
        public bool QueueRequestSync(AgentRestRequest agentRestRequest)
        {
            ValidationUtils.ThrowIfArgumentNull(agentRestRequest, nameof(agentRestRequest));

            if (!ValidateSerialization(agentRestRequest))
            {
                agentRestRequest.Content = string.Empty;
                agentRestRequest.StatusCode = 0;
                return false;
            }

            // Same first-match routing as the async path; the request is handled by at most one
            // queue.
            foreach (var queue in restProviderQueueList)
            {
                if (queue.QueueRequestSync(agentRestRequest))
                {
                    _log?.Info($"{nameof(QueueRequestSync)} - processed event for {agentRestRequest.EventId}");
                    // True means a queue handled the request; the response fields are whatever
                    // that queue wrote into the request object.
                    return true;
                }
            }

            // Also reached when no queue claims the request.
            return false;
        }

        /// <summary>
        /// Validate the serialization of the incoming agentRestRequest. Protects the agent.
        /// </summary>
        /// <param name="agentRestRequest"></param>
        /// <returns>bool, true if we can serialize it.</returns>
        private bool ValidateSerialization(AgentRestRequest agentRestRequest)
        {
            // Returns true only if serialization completes without throwing; the serialized text
            // itself is discarded.
            var returnValue = false;

            try
            {
                ValidationUtils.ThrowIfArgumentNull(agentRestRequest, nameof(agentRestRequest));
                XmlHelper.SerializeObject(agentRestRequest);

                returnValue = true;
            }
            catch (Exception ex)
            {
                _log?.Error($"{nameof(ValidateSerialization)}: Exception: {ex.Message}");
                _log?.Trace($"{nameof(ValidateSerialization)}: Stack Trace: {ex.StackTrace}");
            }

            return returnValue;
        }

        /// <summary>
        /// Sets the manager state.
        /// </summary>
        /// <param name="state">The new ManagerState.</param>
        private void SetManagerState(ManagerState state)
        {
            // Repeating the current state is a no-op, so the agent is not notified twice for the
            // same state.
            if (managerState == state)
            {
                return;
            }

            switch (state)
            {
                case ManagerState.Active:
                    _log?.Info(Resources.logMsgManagerStateActive);
                    break;

                case ManagerState.Starting:
                    _log?.Info(Resources.logMsgManagerStateStarting);
                    break;

                case ManagerState.Stopped:
                    _log?.Info(Resources.logMsgManagerStateStopped);
                    break;

                case ManagerState.NoPolicy:
                    _log?.Info(Resources.logMsgManagerStateNoPolicy);
                    break;
            }

            // Assigned before notifying so anything reading plugin info in response to the
            // notification sees the new state.
            managerState = state;

            _agent.NotifyPluginStateChanged();
        }

        /// <summary>
        /// Gets the localized ManagerState string.
        /// </summary>
        /// <param name="state">The ManagerState.</param>
        /// <returns>A string representing the manager state.</returns>
        private static string GetManagerStateString(ManagerState state)
        {
            switch (state)
            {
                case ManagerState.Active:
                    return Resources.ManagerStateActive;
                case ManagerState.Stopped:
                    return Resources.ManagerStateStopped;
                case ManagerState.Starting:
                    return Resources.ManagerStateStarting;
                // Covers NoPolicy and any state added later.
                default:
                    return Resources.ManagerStateUnknown;
            }
        }

        /// <summary>
        /// Sets the policies the plugin must conform to.
        /// void for boxed value type passed as argument will cause problems
        /// </summary>
        /// <param name="newPolicies">policies this plugin must follow, type PluginPolicy</param>
        /// <param name="forceApply"></param>
        public void OnSetPolicies(object newPolicies, bool forceApply)
        {
            // A null policy is logged and ignored without touching the current policy.
            if (newPolicies == null)
            {
                _log?.Info($"{nameof(OnSetPolicies)} - Received Null");
                return;
            }

            // Returns immediately; the policy is applied on a thread-pool task, and HandlePolicies
            // catches its own exceptions.
            Task.Run(() =>
            {
                HandlePolicies(newPolicies, forceApply);
            });
        }

        /// <inheritdoc />
        public bool IsValid(PluginPolicy rawPolicy)
        {
            // A policy counts as valid when validation and migration yield a non-null
            // RestManagerPolicy.
            return RestManagerPolicyManagement.GetInstance(_log).ValidateAndMigrate(rawPolicy) != null;
        }

        /// <summary>
        /// Unencrypts and deserializes policies, then sets the policies to the desired values
        /// </summary>
        /// <param name="policies">policies this plugin must follow</param>
        /// <param name="forceApply"></param>
        private void HandlePolicies(object policies, bool forceApply)
        {
            RestManagerPolicy restManagerPolicy = null;
            _log?.Debug("HandlePolicies - Start");

            try
            {
                // Objects that are not PluginPolicy are ignored apart from the start and end debug
                // entries.
                if (policies is PluginPolicy pluginPolicy)
                {
                    _log?.Info(
                        $"HandlePolicies - PolicyVersion: {pluginPolicy.PolicyVersion}, PolicyIteration: {pluginPolicy.PolicyIteration}");
                    _log?.Trace($"HandlePolicies - Policy: {pluginPolicy.Policy}");

                    // The iteration last persisted by a successful apply, read from the plugin
                    // cache.
                    var currentIteration =
                        _restManagerDataUtility.ReadPluginData<long>(cache => cache.PolicyIteration);

                    // Example: cached iteration 5, received 5, appliedPolicy true, forceApply
                    // false gives a skip; the same input right after a restart, with appliedPolicy
                    // false, is applied again.
                    if (currentIteration >= pluginPolicy.PolicyIteration && appliedPolicy && !forceApply)
                    {
                        _log?.Info(
                            $"HandlePolicies - Skipping policy change current PolicyIteration {currentIteration} received PolicyIteration {pluginPolicy.PolicyIteration}");
                    }
                    else if (String.IsNullOrWhiteSpace(pluginPolicy.Policy))
                    {
                        _log?.Error("HandlePolicies - Policy is empty");
                    }
                    else
                    {
                        _log?.Info($"HandlePolicies - Processing policy: {pluginPolicy.Policy}");
                        // A policy that fails validation or migration returns early, leaving the
                        // previously applied queue policies and cached iteration in place.
                        restManagerPolicy =
                            RestManagerPolicyManagement.GetInstance(_log).ValidateAndMigrate(pluginPolicy);

                        // If the policy is no good, ignore it for now as we will still use the previous copy
                        if (restManagerPolicy == null)
                        {
                            _log?.Error("HandlePolicies - Failed to validate/migrate policy, dropping policy.");
                            return;
                        }

                        // The device manager is optional here; without it the JWT lifespan is not
                        // updated but the queue policies still are.
                        var deviceManager =
                            _agent?.FindPluginByType(typeof(IDeviceManager)) as IDeviceManager;

                        if (deviceManager != null)
                        {
                            deviceManager.SetJwtExpiry(restManagerPolicy.JwtLifespan);
                        }
                        else
                        {
                            _log?.Warning(
                                $"{nameof(HandlePolicies)} - Could not locate DeviceManager to update JWT lifespan from policy");
                        }

                        foreach (var queue in restProviderQueueList)
                        {
                            // The policy queue matches no case, so its policy object is unchanged,
                            // yet the SetEnabledState call after the switch still applies to it.
                            switch (queue)
                            {
                                case ConnectedDevicesQueue:
                                    queue.Policy = new ConnectedDevicesQueuePolicy(
                                        restManagerPolicy.ConnectedDevicesQueuePolicy);
                                    break;
                                case CrashDumpAnalysisQueue:
                                    queue.Policy = new CrashDumpAnalysisQueuePolicy(
                                        restManagerPolicy.CrashDumpAnalysisQueuePolicy);
                                    break;
                                case InventoryQueue:
                                    queue.Policy =
                                        new InventoryQueuePolicy(restManagerPolicy.InventoryQueuePolicy);
                                    break;
                                case ExceptionReportingQueue:
                                    queue.Policy = new ExceptionReportingQueuePolicy(
                                        restManagerPolicy.ExceptionReportingQueuePolicy);
                                    break;
                            }

                            queue.SetEnabledState(restManagerPolicy.Enabled);
                        }

                        // The iteration is saved only after every queue has been updated, so an
                        // exception before this point leaves the old iteration and the policy is
                        // retried on the next delivery.
                        lock (syncObject)
                        {
                            _restManagerDataUtility.UpdatePluginData(cache =>
                            {
                                cache.PolicyIteration = pluginPolicy.PolicyIteration;
                            });

                            _restManagerDataUtility.SecureSavePluginCache();
                        }

                        // Set only after the cache was saved, so the skip check in later calls
                        // relies on a persisted iteration.
                        appliedPolicy = true;
                        // The payload is the original policy object as received, not the migrated
                        // RestManagerPolicy.
                        var inventoryNotification = new InventoryNotification
                        {
                            type = InventoryNotificationType.Policy,
                            NotificationPayload = policies
                        };

                        _notifier?.NotifyInventoryPlugin(inventoryNotification);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception is logged and swallowed because this runs on a detached task with
                // no caller to receive it.
                _log?.Error("HandlePolicies: Error handling policies: " + e.Message);
                _log?.Trace("HandlePolicies: Stack Trace: " + e.StackTrace);
            }

            _log?.Debug("HandlePolicies - End");
        }

        /// <summary>
        /// Sends the plugin inventory to the SA
        /// </summary>
        private void NotifyInventory()
        {
            // The payload is a fresh GetAgentPluginInfo snapshot, so it reflects the state set
            // just before the call.
            var inventoryNotification = new InventoryNotification
            {
                type = InventoryNotificationType.Inventory,
                NotificationPayload = GetAgentPluginInfo()
            };

            _notifier?.NotifyInventoryPlugin(inventoryNotification);
        }
    }
}
