/*
 * Runs a per-endpoint queue of REST requests on one background worker thread. Producers add
 * requests with QueueRequestAsync under a lock on the queue, capped at the policy size, and signal
 * the worker. The worker waits on an array of auto-reset events, Shutdown being index 0. Each pass
 * it checks device registration and the enabled flag, optionally sleeps a random staggered delay,
 * then sends at most one request. Failed sends may be re-queued or dropped, and successful ones
 * are announced as an agent event. The queue is saved as JSON in a secure store keyed by the agent
 * GUID: it is reloaded in the constructor, deleted from the store once loaded, and rewritten by
 * SaveData or Shutdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Plugin.SecureStorage.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Policy;
using Newtonsoft.Json;
using Org.BouncyCastle.Security;

namespace Torritix.Genoa.Agent.Plugin.RestManager.RestProviderQueues
{
    public abstract class RestProviderQueue : IRestProviderQueue
    {
        /// <summary>
        /// The values are indexes into queueEvents and waitList. WaitHandle.WaitAny reports the
        /// lowest signalled index, so Shutdown at 0 wins over any other event signalled at the same
        /// time. QueueEventCount only sizes the arrays and is not an event.
        /// </summary>
        private enum QueueEvents
        {
            Shutdown = 0,
            ProcessData,
            DeviceRegistered,
            Enabled,
            QueueEventCount
        }

        /// <summary>
        /// Only SetEnabledState writes this, from the result of ConditionallySetEnabledState. The
        /// worker reads it on every pass.
        /// </summary>
        private bool _isEnabled;
        protected readonly IAgent Agent;
        /// <summary>
        /// Left null when the agent has no data directory. DeleteCache deletes this path.
        /// </summary>
        private readonly string filePathSecureDataStore;
        private SecureStoreContext _secureStoreContext;
        private SecurityContext _securityContext;
        private ISecureDataStorageAsync _secureDataStorage;
        /// <summary>
        /// The key under which the serialized queue lives in the secure store. It is the
        /// localCacheStoreName given to the constructor.
        /// </summary>
        private readonly string _datakey;
        private readonly string _storeName;
        private readonly Func<ILog> logCtx;

        protected ILog Log => logCtx();

        /// <summary>
        /// Also used as the lock object for every access from producers, the worker and
        /// SaveDataAsync. LoadDataAsync replaces the instance when it finds stored data.
        /// </summary>
        protected Queue<AgentRestRequest> Queue;
        private readonly WaitHandle[] waitList;
        /// <summary>
        /// Both arrays hold the same AutoResetEvent objects. queueEvents is used to Set them, and
        /// waitList is the WaitHandle[] that WaitAny needs.
        /// </summary>
        private readonly AutoResetEvent[] queueEvents;
        private readonly string regKeyPath;
        private readonly string regKeyValueApiPath;
        private IDeviceManager _deviceManager;
        private IRestManagerRestProvider _restManagerRestProvider;
        private readonly SecureRandom random;
        private const int TO_MILLISECONDS = 1000;
        /// <summary>
        /// Lets the invalid min/max interval error be logged once per policy assignment, not on
        /// every worker pass.
        /// </summary>
        private bool _policyChangedSinceErrorLog;
        public Thread Thread { get; }
        /// <summary>
        /// Milliseconds the worker waits between passes when no event is signalled. Re-queued
        /// failures are retried after at most this long.
        /// </summary>
        public int RetryTimeout { get; set; } = 10000;
        public string QueueName { get; }
        public string QueueId { get; }

        private IRestProviderQueuePolicy _policy;

        public IRestProviderQueuePolicy Policy
        {
            get => _policy;
            // Assigning any policy, even the same one, re-arms the interval error log.
            set 
            {
                _policy = value;
                _policyChangedSinceErrorLog = true;
            }
        }


        /// <summary>
        /// One flag shared by the not-enabled warning, the not-registered warning and the exception
        /// log. Nothing in this class clears it, so once any of them is logged none of them is
        /// logged again for this instance.
        /// </summary>
        private bool _isWarningLogged { get; set; }

        /// <summary>
        /// Created lazily on first read with this queue's id, the agent and the log current at that
        /// moment. The setter swaps in another provider.
        /// </summary>
        public IRestManagerRestProvider RestManagerRestProvider { get => _restManagerRestProvider ??= 
                                                                        new RestManagerRestProvider(QueueId, Agent, Log); set => _restManagerRestProvider = value; }
        /// <summary>
        /// Signals the worker to stop, waits for it to exit, and only then persists whatever is
        /// still queued. Saving after the join means the worker cannot dequeue while the snapshot
        /// is taken.
        /// </summary>
        public void Shutdown()
        {
            queueEvents[(int) QueueEvents.Shutdown].Set();
            if (Thread.IsAlive)
            {
                Thread.Join();
            }
            SaveData();
        }

        /// <summary>
        /// Finds the secure storage plugin and opens the store named after the queue under the
        /// agent's unique GUID, creating it when absent. When creation returns null,
        /// _secureStoreContext stays null, and the load, save and delete methods then treat the
        /// store as unavailable.
        /// </summary>
        private async Task LoadDataStoreAsync()
        {
            _secureDataStorage = (ISecureDataStorageAsync)Agent.FindPluginByType(typeof(ISecureDataStorageAsync));
            _securityContext = new SecurityContext(SecurityContextType.Uac, EncryptionType.NoEncryption, HardwareSecurityType.DeviceProtectionKey, null);

            var agentUniqueGuid = ((IAgentConfigExposer)Agent).AgentConfig.AgentUniqueGuid;

            if (await _secureDataStorage.StoreExistsAsync(QueueName, agentUniqueGuid))
            {
                // open it
                _secureStoreContext = await _secureDataStorage.OpenStoreAsync(QueueName, agentUniqueGuid, _securityContext);
            }
            else
            {
                _secureStoreContext =
                    await _secureDataStorage.CreateStoreAsync(QueueName, agentUniqueGuid, _securityContext);
                if (_secureStoreContext != null)
                {
                    Log?.Info($"{nameof(LoadDataStoreAsync)} {QueueName}: Secure store '{QueueName}' created successfully.");
                }
                else
                {
                    Log?.Error($"{nameof(LoadDataStoreAsync)}: Failed to create data store '{QueueName}.'");
                }
            }
        }

        /// <summary>
        /// Runs the async loader on a thread-pool thread and blocks for its result. A caller on a
        /// thread with a synchronization context therefore does not wait on a continuation that
        /// must resume on that same thread.
        /// </summary>
        public bool LoadData() => Task.Run(async () => await LoadDataAsync()).ConfigureAwait(false).GetAwaiter().GetResult();

        /// <summary>
        /// Synchronous wrapper over SaveDataAsync, blocking in the same way as LoadData.
        /// </summary>
        public bool SaveData() => Task.Run(async () => await SaveDataAsync()).ConfigureAwait(false).GetAwaiter().GetResult();

        private async Task<bool> SaveDataAsync()
        {
            SecureDataInfo secureDataInfo = null;
            try
            {
                Log?.Info($"{nameof(SaveDataAsync)} {QueueName}: Saving data to secure store.");
                // Opens the store on demand, because the worker and the constructor may never have
                // done so yet.
                if (_secureDataStorage == null || _secureStoreContext == null)
                {
                    Log?.Info($"{nameof(SaveDataAsync)} {QueueName}: Secure store has not been loaded. Loading secure store.");
                    await LoadDataStoreAsync();
                }

                if (_secureDataStorage != null && _secureStoreContext != null)
                {
                    // Only the JSON snapshot is built under the lock. The store write happens
                    // after the lock is released, so producers are not blocked by storage I/O.
                    lock (Queue)
                    {
                        if (Queue.Any())
                        {
                            foreach (var queueentry in Queue)
                            {
                                Log?.Trace($"{nameof(SaveDataAsync)} {QueueName}: Saving event ID {queueentry.EventId} request ID {queueentry.RequestId} to cache");
                            }

                            string json = JsonConvert.SerializeObject(Queue.ToList());
                            secureDataInfo = new SecureDataInfo(_datakey, Encoding.UTF8.GetBytes(json));
                        }
                        else
                        {
                            Log?.Info($"{nameof(SaveDataAsync)} {QueueName}: No queue data found.");
                        }
                    }
                    // An empty queue removes any previously saved data instead of writing an empty
                    // list, and the delete result becomes the return value.
                    if (secureDataInfo == null)
                    {
                        return await DeleteDataAsync();
                    }
                    if (secureDataInfo?.Bytes != null)
                    {
                        // The whole queue is written as one UTF-8 JSON array under _datakey,
                        // replacing the earlier entry.
                        await _secureDataStorage.SetDataAsync(_secureStoreContext, secureDataInfo);
                        secureDataInfo?.Dispose();
                        Log?.Trace($"{nameof(SaveDataAsync)} {QueueName}: Data saved to key '{_datakey}' in secure store '{_storeName}'");
                        Log?.Info($"{nameof(SaveDataAsync)} {QueueName}: Successfully saved data to secure store.");
                        return true;
                    }                    
                }
                Log?.Warning($"{nameof(SaveDataAsync)} {QueueName}: Failed to save data to secure store '{_storeName}'");
            }
            catch (ObjectDisposedException)
            {
                Log?.Warning($"{nameof(SaveDataAsync)} {QueueName} Failed to save data to secure store '{_storeName}'. SQLiteConnection was disposed.");
            }
            catch (Exception ex)
            {
                Log?.Error($"{nameof(SaveDataAsync)} {QueueName} Failed to save data to secure store '{_storeName}'. Exception: {ex.Message}");
                Log?.Trace($"{nameof(SaveDataAsync)} {QueueName} Stack Trace: {ex.StackTrace}");
            }
            finally
            {
                // Disposes the payload on every exit path, including after an exception.
                secureDataInfo?.Dispose();
            }
            return false;
        }

        private async Task<bool> LoadDataAsync()
        {
           
            try
            {
                Log?.Info($"{nameof(LoadDataAsync)} {QueueName}: Loading data from secure store.");
                
                if (_secureDataStorage == null || _secureStoreContext == null)
                {
                    Log?.Info($"{nameof(LoadDataAsync)} {QueueName}: Secure store has not been loaded. Loading secure store.");
                    await LoadDataStoreAsync();
                }

                if (_secureDataStorage == null || _secureStoreContext == null)
                {
                    Log?.Info($"{nameof(LoadDataAsync)} {QueueName}: Secure store '{_storeName}' does not exist.");
                    return false;
                }

                // False here means no saved data exists, and the in-memory queue is left
                // unchanged.
                if (await _secureDataStorage.DataExistsAsync(_secureStoreContext, _datakey))
                {
                    var secureStoreDataInfo = await _secureDataStorage.GetDataAsync(_secureStoreContext, _datakey);
                    string dataAsString = Encoding.UTF8.GetString(secureStoreDataInfo.Bytes.Data);

                    var secureStore = JsonConvert.DeserializeObject<List<AgentRestRequest>>(dataAsString);

                    if (secureStore != null)
                    {
                        Log?.Info($"{nameof(LoadDataAsync)} {QueueName}: Successfully loaded data from secure store.");
                        // Saved data is consumed once. It is removed from the store right after a
                        // successful read, so it must be written again by SaveData to survive the
                        // next restart.
                        if (!await DeleteDataAsync())
                        {
                            Log?.Error($"{nameof(LoadDataAsync)} {QueueName}: Failed to securely delete legacy persistent store.");                 
                        }
                    }
                    // Replaces the queue object with the saved requests in their saved order.
                    Queue = new Queue<AgentRestRequest>(secureStore);

                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Log?.Error($"{nameof(SaveDataAsync)} {QueueName}: Failed to load secure store. Exception: {ex.Message}");
                Log?.Trace($"{nameof(SaveDataAsync)} {QueueName}: Stack Trace: {ex.StackTrace}");
                return false;
            }
        }
        
        /// <summary>
        /// Returns true both when the entry was deleted and when there was nothing to delete. It
        /// returns false only when the store cannot be opened or a call throws.
        /// </summary>
        protected async Task<bool> DeleteDataAsync()
        {
            try
            {
                if (_secureDataStorage == null || _secureStoreContext == null)
                {
                    Log?.Info($"{nameof(DeleteDataAsync)} {QueueName}: Secure store has not been loaded. Loading secure store.");
                    await LoadDataStoreAsync();
                }

                if (_secureDataStorage == null || _secureStoreContext == null)
                {
                    Log?.Info($"{nameof(DeleteDataAsync)} {QueueName}: Secure store '{_storeName}' does not exist.");
                    return false;
                }

                if (await _secureDataStorage.DataExistsAsync(_secureStoreContext, _datakey))
                {
                    await _secureDataStorage.DeleteDataAsync(_secureStoreContext, _datakey);
                }
                Log?.Info($"{nameof(DeleteDataAsync)} {QueueName}: Successfully deleted data from secure store.");
            }
            catch (Exception ex)
            {
                Log?.Error($"{nameof(DeleteDataAsync)} {QueueName}: Exception: {ex.Message}");
                Log?.Trace($"{nameof(DeleteDataAsync)} {QueueName}: Stack Trace: {ex.StackTrace}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the API path from the registry key and value given to the constructor, passing
        /// along the policy's Api value. Subclasses then get to adjust the result. It runs again
        /// for every request, so registry changes apply without a restart.
        /// </summary>
        private string GetApiPath()
        {
            return OverrideApiPath (RegistryHelper.GetRegKeyString(regKeyPath, regKeyValueApiPath, Policy.Api) );
        } 

        protected virtual string OverrideApiPath (string apiPath)
        {
            return apiPath; 
        }

        /// <summary>
        /// The device manager is looked up lazily and cached once found. While it cannot be found,
        /// every call retries the lookup and reports not registered.
        /// </summary>
        private bool IsRegistered()
        {
            if (_deviceManager == null)
            {
                Log?.Trace($"{nameof(IsRegistered)} {QueueName}: DeviceManager was null attempting to find.");
                _deviceManager = Agent?.FindPluginByType(typeof(IDeviceManager)) as IDeviceManager;
            }
            if (_deviceManager != null)
            {
                return _deviceManager.IsRegistered;
            }

            Log?.Error($"{nameof(IsRegistered)} {QueueName}: DeviceManager is null.");
            return false;
        }

        /// <summary>
        /// Validates the log lambda, stores the identifiers, prepares the worker thread and the
        /// event arrays, and loads any saved queue. The thread is created but not started;
        /// StartThread must be called for requests to be processed.
        /// </summary>
        protected RestProviderQueue(IAgent agent, Func<ILog> logCtx, string queueId, string queueName, string localCacheStoreName, string regKeyPath, string regKeyValueApiPath)
        {
            if (logCtx == null) throw new ArgumentNullException(nameof(logCtx), "The lambda was null.");
            if (logCtx() == null)
                throw new ArgumentException(nameof(logCtx), "The lambda returns null. It must return a valid Log object.");
            this.logCtx = logCtx;
            this.regKeyPath = regKeyPath;
            this.regKeyValueApiPath = regKeyValueApiPath;
            Agent = agent;
            QueueId = queueId;
            QueueName = queueName;
            _storeName = queueName;
            // Without a data directory the cache file path stays null.
            if (!string.IsNullOrEmpty(agent.AgentDataDirectory))
            {
                this.filePathSecureDataStore = Path.Combine(agent.AgentDataDirectory, localCacheStoreName);
            }
            _datakey = localCacheStoreName;

            Thread = new Thread(QueueManagementThread);
            Queue = new Queue<AgentRestRequest>();
            random = new SecureRandom();
            // Device registration wakes the worker through the DeviceRegistered event. It does not
            // have to wait out RetryTimeout after the device registers.
            Agent.RegisterForEvent("{3FA57730-79B2-4BDB-9A3A-F986625C2EAB}", DeviceRegistrationHandler);

            // Each event starts unsignalled. One event object is created per enum slot and shared
            // by both arrays.
            queueEvents = new AutoResetEvent[(int)QueueEvents.QueueEventCount];
            waitList = new WaitHandle[(int)QueueEvents.QueueEventCount];
            for (var i = 0; i < (int)QueueEvents.QueueEventCount; i++)
            {
                var autoEvent = new AutoResetEvent(false);
                queueEvents[i] = autoEvent;
                waitList[i] = autoEvent;
            }

            // Runs last, after Queue exists, so any saved requests replace the empty queue before
            // the worker can start.
            LoadData();

        }

        /// <summary>
        /// Removes only the local cache file. Data in the secure store is not touched.
        /// </summary>
        protected void DeleteCache()
        {
            File.Delete(filePathSecureDataStore);
        }


        private void DeviceRegistrationHandler(object sender, EventManagerArgs e)
        {
            Log?.Trace($"{nameof(DeviceRegistrationHandler)} {QueueName}: Device has been registered.");
            queueEvents[(int)QueueEvents.DeviceRegistered].Set();
        }

        /// <summary>
        /// Locking on the Thread object together with the IsAlive check makes repeated calls while
        /// running do nothing.
        /// </summary>
        public void StartThread()
        {
            lock (Thread)
            {
                if (Thread.IsAlive)
                {
                    return;
                }

                Log?.Trace($"{nameof(StartThread)} {QueueName}: Starting.");
                Thread.Start();
            }
        }

        /// <summary>
        /// Stops the worker without saving the queue, unlike Shutdown.
        /// </summary>
        public void StopThread()
        {
            lock (Thread)
            {
                if (!Thread.IsAlive)
                {
                    return;
                }
                Log?.Trace($"{nameof(StopThread)} {QueueName}: Shutting down thread.");
                queueEvents[(int)QueueEvents.Shutdown].Set();
                Thread.Join();
            }
        }

        /// <summary>
        /// Does not send anything. It only enqueues under the lock and optionally wakes the worker.
        /// Requests whose EventId differs from this queue's id are rejected, so each queue only
        /// carries its own events.
        /// </summary>
        public bool QueueRequestAsync(AgentRestRequest agentRestRequest, bool signal = true, bool retry = false)
        {
            if (!agentRestRequest.EventId.Equals(QueueId))
            {
                Log?.Debug($"{nameof(QueueRequestAsync)} {QueueName}: Failed to queue request ID event ID {agentRestRequest.EventId} {agentRestRequest.RequestId} - request event ID doesn't match the queue ID \"{QueueId}\"");
                return false;
            }

            lock (Queue)
            {
                // At capacity, a new request evicts the oldest one. For example, with QueueSize 3
                // and three queued items the oldest is dropped and the count stays 3. A retry is
                // dropped instead, so a failing request cannot push out newer work.
                if (Queue.Count >= Policy.QueueSize)
                {
                    if (retry)
                    {
                        Log?.Trace($"{nameof(QueueRequestAsync)} {QueueName}: Queue size limit reached, skipping retry and dropping {agentRestRequest.EventId} {agentRestRequest.RequestId}");
                        return false;
                    }
                    var request = Queue.Dequeue();
                    Log?.Trace($"{nameof(QueueRequestAsync)} {QueueName}: Queue size limit reached, dropping {request.EventId} {request.RequestId}");
                }
                Log?.Trace($"{nameof(QueueRequestAsync)} {QueueName}: Scheduling event ID {agentRestRequest.EventId} request ID {agentRestRequest.RequestId}");
                Queue.Enqueue(agentRestRequest);
                // Repeated Sets before the worker wakes merge into one wake-up, because the event
                // is auto-reset.
                if (signal)
                {
                    queueEvents[(int)QueueEvents.ProcessData].Set();
                }
            }
            return true;
        }
        /// <summary>
        /// Bypasses the queue and the worker. It sends on the caller's thread and returns the
        /// provider's result. It returns false for a foreign event id, an unregistered device or
        /// any exception, and in none of these cases is the request stored for later.
        /// </summary>
        public bool QueueRequestSync(AgentRestRequest agentRestRequest)
        {
            try
            {
                if (!agentRestRequest.EventId.Equals(QueueId))
                {
                    return false;
                }

                if (!IsRegistered())
                {
                    return false;
                }

                Log?.Trace($"{nameof(QueueRequestSync)} {QueueName}: Executing event ID {agentRestRequest.EventId} request ID {agentRestRequest.RequestId}");
                return RestManagerRestProvider.ExecuteRequest(agentRestRequest, GetApiPath());
            }
            catch (Exception ex)
            {
                Log?.Error($"{nameof(QueueRequestSync)} {QueueName}: Exception: {ex.Message}");
                Log?.Trace($"{nameof(QueueRequestSync)} {QueueName}: Stack Trace: {ex.StackTrace}");
                return false;
            }
        }
        /// <summary>
        /// Each pass handles at most one request. Afterwards, WaitAny blocks until an event fires
        /// or RetryTimeout passes, and the loop ends only when the signalled index is Shutdown. A
        /// timeout returns WaitHandle.WaitTimeout and starts another pass. A continue inside the
        /// body also goes to this wait.
        /// </summary>
        private void QueueManagementThread()
        {
            do
            {
                try
                {
                    if (IsRegistered())
                    {
                        if (_isEnabled)
                        {
                            // A MinUploadIntervalSeconds of 0 or less disables staggering, and the
                            // request is sent immediately.
                            if (Policy.MinUploadIntervalSeconds > 0)
                            {
                                // When max is below min, the error is logged once and the next
                                // check skips the delay, so the request goes out with no stagger.
                                if (Policy.MaxUploadIntervalSeconds < Policy.MinUploadIntervalSeconds && _policyChangedSinceErrorLog)
                                {
                                    Log?.Error($"{nameof(QueueManagementThread)} {QueueName}: Minimum upload interval is greater than maximum upload interval, dropping policy.");
                                    _policyChangedSinceErrorLog = false;
                                }
                                if (Policy.MaxUploadIntervalSeconds >= Policy.MinUploadIntervalSeconds)
                                {
                                    // Stagger posting the data
                                    int waitTime = random.Next(Policy.MinUploadIntervalSeconds, Policy.MaxUploadIntervalSeconds);
                                    var uploadTime = DateTime.Now + new TimeSpan(0, 0, waitTime);
                                    Log?.Info($"{nameof(QueueManagementThread)} {QueueName}: Waiting {waitTime} seconds before upload at {uploadTime}");
                                    // Waiting on the Shutdown event instead of sleeping lets a
                                    // shutdown end the delay at once. For example, a waitTime of
                                    // 120 waits up to 120000 ms.
                                    if (queueEvents[(int)QueueEvents.Shutdown].WaitOne(waitTime * TO_MILLISECONDS))
                                    {
                                        Log.Info($"{nameof(QueueManagementThread)} {QueueName}: Exiting queue thread due to shutdown event");
                                        break;
                                    }
                                    Log?.Info($"{nameof(QueueManagementThread)} {QueueName}: Finished waiting so perform the upload");
                                }
                            }

                            // Dequeued under the lock but sent outside it, so producers can keep
                            // enqueueing during the HTTP call.
                            AgentRestRequest request = null;
                            lock(Queue)
                            {
                                if (Queue.Any())
                                {
                                    request = Queue.Dequeue();
                                }
                            }

                            if (request != null)
                            {
                                Log?.Trace($"{nameof(QueueManagementThread)} {QueueName}: Executing event ID {request.EventId} request ID {request.RequestId}");
                                var success = RestManagerRestProvider.ExecuteRequest(request, GetApiPath());

                                // With retry disabled, failures fall through and are announced
                                // like successes.
                                if (Policy.EnableRetry)
                                {
                                    if (!success || request.StatusCode != HttpStatusCode.OK)
                                    {
                                        // An oversized request would fail the same way again, so
                                        // it is dropped rather than re-queued.
                                        if (request.StatusCode == HttpStatusCode.RequestEntityTooLarge)
                                        {
                                            Log?.Error($"{nameof(QueueManagementThread)} {QueueName}: RequestEntityTooLarge! Unable to send failed event ID {request.EventId} request ID {request.RequestId} to Server, dropping from queue");
                                        }
                                        else if (!QueueRequestAsync(request, false, true))
                                        {
                                            Log?.Warning($"{nameof(QueueManagementThread)} {QueueName}: Unable to add failed event ID {request.EventId} request ID {request.RequestId} back to the queue");
                                        }
                                        else
                                        {
                                            Log?.Trace($"{nameof(QueueManagementThread)} {QueueName}: Successfully added failed event ID {request.EventId} request ID {request.RequestId} back to the queue");
                                        }
                                        // Skips the event for a failed request. The re-queue did
                                        // not signal, so the retry waits for the next event or for
                                        // RetryTimeout.
                                        continue;
                                    }
                                }
                                // Announces the completed request under its own event id, with the
                                // request, including its status, as the event argument.
                                Agent.RaiseEvent(request.EventId, this, new EventManagerArgs(request));
                            }
                        }
                        else if (!_isWarningLogged)
                        {
                            Log?.Warning($"{nameof(QueueManagementThread)} {QueueName}: Unable to process queue, Enabled = {_isEnabled}");
                            _isWarningLogged = true;
                        }
                    }
                    else if (!_isWarningLogged)
                    {
                        Log?.Warning($"{nameof(QueueManagementThread)} {QueueName}: Unable to process queue, device is not registered");
                        _isWarningLogged = true;
                    }

                }
                catch (Exception ex)
                {
                    // Exceptions are logged at most once, using the shared flag. The loop then
                    // keeps running.
                    if (!_isWarningLogged)
                    {
                        Log?.Error($"{nameof(QueueManagementThread)} {QueueName}: Exception {ex.Message}");
                        Log?.Trace($"{nameof(QueueManagementThread)} {QueueName}: Stack Trace: {ex.StackTrace}");
                        _isWarningLogged = true;
                    }
                }
            } while (WaitHandle.WaitAny(waitList, RetryTimeout) != (int)QueueEvents.Shutdown);
        }
        /// <summary>
        /// Stores the subclass-filtered state and signals Enabled so the worker re-checks promptly
        /// rather than after RetryTimeout.
        /// </summary>
        public void SetEnabledState(bool enabled)
        {
            _isEnabled = ConditionallySetEnabledState(enabled);
            Log?.Info($"{nameof(SetEnabledState)} {QueueName}: IsEnabled set to {_isEnabled}");
            queueEvents[(int)QueueEvents.Enabled].Set();
        }
        /// <summary>
        /// Default hook that accepts the requested state unchanged. Subclasses override it to add
        /// their own conditions or side effects.
        /// </summary>
        protected virtual bool ConditionallySetEnabledState(bool enabled)
        {
            return enabled;
        }
    }
}
