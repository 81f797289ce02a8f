/*
 * Each test starts a RestManagerPlugin inside a StandInAgent together with file-backed secure
 * storage, a StandInDeviceManager pointed at an in-process backend, and an inventory plugin, all
 * rooted in a fresh temp folder. Answers the plugin raises on the three queue event ids are
 * collected in a blocking collection that tests wait on. Tests drive the plugin through
 * QueueRequestAsync, QueueRequestSync, OnSetPolicies and agent events, then check what the backend
 * received and which answers came back. Start and Stop can be called again mid-test to restart the
 * plugin over the same folder, backend, inventory plugin and answer collection.
 */
using System;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using RestSharp;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Helper.Logging;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Client.Framework.Plugin.SecureStorage.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Policy;
using Torritix.Genoa.Agent.Plugin.RestManager.RestProviderQueues;
using Torritix.Genoa.Agent.Plugin.RestManager.Utilities;
using Torritix.StandIns;
using Xunit;

namespace Torritix.Genoa.Agent.Plugin.RestManager.Tests
{
    /// <summary>
    /// Runs the plug-in as the agent joins it: the stand-in agent, its sibling plug-ins, and the backend stand-in.
    /// </summary>
    public sealed class RestManagerPluginTests : IDisposable
    {
        private const string PolicyQueueId = "{B10FE30A-0EDF-4EBF-9C58-85A6D240C522}";
        private const string InventoryQueueId = "{7879D4EA-0518-4F0F-869E-04427401061D}";
        private const string DevicesQueueId = "{D5E3111F-9844-4E86-AFF8-9195BECC9A57}";
        /// <summary>
        /// JwtLifespan 600 is checked as exp minus iat in the policy test. A QueueSize of 2 on the
        /// connected-devices queue makes the third of three queued requests push out the first.
        /// </summary>
        private const string EnablingPolicy = "{\"Enabled\":true,\"JwtLifespan\":600,\"ConnectedDevicesQueuePolicy\":{\"QueueSize\":2}}";
        /// <summary>
        /// Bounds every wait for an answer, a backend request or a policy notification, so a broken
        /// plugin fails the test instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// A unique folder per test instance keeps caches and secure data from one test out of the
        /// next; Dispose deletes it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "restmanager-" + Guid.NewGuid());
        private readonly BackendStandIn backend = new BackendStandIn();
        /// <summary>
        /// Filled by the handlers registered in Start and kept across restarts, so answers sent
        /// after a restart still land here.
        /// </summary>
        private readonly BlockingCollection<AgentRestRequest> answers = new BlockingCollection<AgentRestRequest>();
        /// <summary>
        /// Kept across restarts, so its notifications pile up in order; the start/stop test relies
        /// on seeing Active then Stopped.
        /// </summary>
        private readonly StandInInventoryManager inventory = new StandInInventoryManager();
        /// <summary>
        /// These three are replaced on every Start.
        /// </summary>
        private StandInAgent agent;
        private StandInDeviceManager device;
        private RestManagerPlugin plugin;

        public RestManagerPluginTests() => Start();

        public void Dispose()
        {
            // Stop nulls the field, so a plugin that a test already stopped is not stopped twice.
            // Stopping comes before the folder delete so the plugin's files can be removed.
            plugin?.OnStopPlugin();
            backend.Dispose();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void StartAndStop_ReportTheStateAndTellTheInventoryPlugin()
        {
            Assert.Equal("Active", plugin.GetAgentPluginInfo().PluginState);
            Assert.Equal("Active", InventoryStates().Single());

            // Stop clears the field, so a reference is kept to query the stopped plugin's state.
            var stopped = plugin;
            Stop();

            Assert.Equal("Stopped", stopped.GetAgentPluginInfo().PluginState);
            Assert.Equal(new[] { "Active", "Stopped" }, InventoryStates());
        }

        [Fact]
        public void QueueRequestAsync_SendsToTheApiPathWithTokenQueryAndBody_AndRaisesTheAnswer()
        {
            // Registering first lets the request go out as soon as it is queued.
            device.Register();
            var request = Request(PolicyQueueId, "r1", "{\"a\":1}");
            request.DynamicApiPath = "/items";
            request.QueryParameters = new List<QueryParameter> { new QueryParameter { Key = "a", Value = "1" } };
            plugin.QueueRequestAsync(request);

            var answer = NextAnswer();
            var received = Assert.Single(backend.Received);
            // The policy queue's base path /api/policy/v2 gets DynamicApiPath and then the query
            // string appended; the body is sent as given.
            Assert.Equal("POST /api/policy/v2/items?a=1 {\"a\":1}", $"{received.Method} {received.PathAndQuery} {received.Body}");
            Assert.False(string.IsNullOrEmpty(received.Headers["authorization"]));
            Assert.Equal("r1", answer.RequestId);
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            // The backend echoes method, path and body length; the body {"a":1} is 7 characters.
            Assert.Equal("{\"received\":\"POST /api/policy/v2/items?a=1\",\"length\":7}", answer.Content);
        }

        [Fact]
        public void QueueRequestSync_FillsInTheAnswer_OnlyOnceTheDeviceIsRegistered()
        {
            var request = Request(PolicyQueueId, "r1", "{}");
            // With no registered device, the sync call returns false.
            Assert.False(plugin.QueueRequestSync(request));

            device.Register();
            Assert.True(plugin.QueueRequestSync(request));
            Assert.Equal(HttpStatusCode.OK, request.StatusCode);
            // The length is 2 because the body is "{}".
            Assert.Equal("{\"received\":\"POST /api/policy/v2\",\"length\":2}", request.Content);

            // A repeated sync call must not add another log subscription, so the subscriber count
            // is compared before and after.
            var logSubscribers = LogSubscribers();
            Assert.True(plugin.QueueRequestSync(request));
            Assert.Equal(logSubscribers, LogSubscribers());
        }

        [Fact]
        public void Policy_IsValidated_EnablesTheQueues_SetsTheTokenLifespan_IsKept_AndAnOlderOneIsSkipped()
        {
            // A policy that does not parse as JSON is rejected.
            Assert.False(plugin.IsValid(new PluginPolicy { Policy = "not json" }));
            Assert.True(plugin.IsValid(new PluginPolicy { Policy = EnablingPolicy }));

            device.Register();
            ApplyPolicy(5, EnablingPolicy);
            plugin.QueueRequestAsync(Request(DevicesQueueId, "d1", "{}"));

            Assert.Equal("d1", NextAnswer().RequestId);
            // The JWT payload is its second dot-separated segment, base64url-encoded; exp minus
            // iat must equal the policy's JwtLifespan of 600.
            var claims = JObject.Parse(System.Text.Encoding.UTF8.GetString(Base64Url.DecodeFromChars(Assert.Single(backend.Received).Headers["authorization"].Split('.')[1])));
            Assert.Equal(600, (long)claims["exp"] - (long)claims["iat"]);
            // The applied iteration is persisted in plugin data, where a new
            // RestManagerDataUtility over the same agent can read it.
            Assert.Equal(5, new RestManagerDataUtility(agent, null).ReadPluginData(cache => cache.PolicyIteration));

            // Iteration 3 is older than the applied 5, so no second policy notification may reach
            // the inventory plugin within a second.
            plugin.OnSetPolicies(new PluginPolicy { PolicyIteration = 3, Policy = EnablingPolicy }, false);
            Assert.False(SpinWait.SpinUntil(() => PolicyNotifications() > 1, TimeSpan.FromSeconds(1)));
        }

        [Fact]
        public void PolicyWithMaxUploadIntervalBelowTheMinimum_IsDroppedAndTheRequestIsStillSent()
        {
            device.Register();
            // The test expects this policy to be dropped, yet the devices queue must still send
            // d1.
            ApplyPolicy(1, "{\"Enabled\":true,\"ConnectedDevicesQueuePolicy\":{\"MinUploadIntervalSeconds\":30}}");
            plugin.QueueRequestAsync(Request(DevicesQueueId, "d1", "{}"));

            Assert.Equal("d1", NextAnswer().RequestId);
        }

        [Fact]
        public void InventoryQueue_StaysDisabledAndDropsWhatItHolds_WhileTheInventoryPluginIsDisabled()
        {
            // i1 is queued while the inventory plugin is disabled; applying policy 1 then must
            // keep the inventory queue disabled and drop i1. Only after it is enabled and policy 2
            // is applied is i2 sent, so i2 is the first answer and i1 never arrives.
            inventory.Enabled = false;
            device.Register();
            plugin.QueueRequestAsync(Request(InventoryQueueId, "i1", "{}"));
            ApplyPolicy(1, EnablingPolicy);

            inventory.Enabled = true;
            ApplyPolicy(2, EnablingPolicy);
            plugin.QueueRequestAsync(Request(InventoryQueueId, "i2", "{}"));

            Assert.Equal("i2", NextAnswer().RequestId);
        }

        [Fact]
        public void QueuedBytePayload_SurvivesARestart_AndAQueueWhoseThreadNeverStarted_AndIsSentAsAFileOnceTheDeviceRegisters()
        {
            // A byte payload queued before any device registers stays queued and is saved when the
            // plugin stops.
            plugin.QueueRequestAsync(Request(PolicyQueueId, "r1", System.Text.Encoding.UTF8.GetBytes("crash-report")));
            Stop();
            // A policy queue that is created and shut down without its thread ever starting must
            // leave the saved request in place.
            new PolicyQueue(agent, () => new ConsoleLog("REST")).Shutdown();

            Start();
            device.Register();

            // After restart and registration, the saved bytes go out as a multipart file part
            // whose filename starts with ExceptionReporting-.
            Assert.Equal(HttpStatusCode.OK, NextAnswer().StatusCode);
            var body = Assert.Single(backend.Received).Body;
            Assert.Contains("name=\"filename\"; filename=\"ExceptionReporting-", body);
            Assert.Contains("\r\n\r\ncrash-report\r\n", body);
        }

        [Fact]
        public void SuspendEvent_SavesWhatTheQueuesHold_UntilItIsSent()
        {
            plugin.QueueRequestAsync(Request(PolicyQueueId, "r1", "{}"));

            // A suspend status raised on this event id makes the queues write what they hold to
            // their cache file under the folder. The search spans subfolders because the cache
            // location is set by the agent.
            agent.RaiseEvent("{0C8444C4-22DF-4C24-86DE-0198B828DEEF}", agent, new PowerBroadcastEventArgs(PowerBroadcastStatusChange.PBT_APMSUSPEND));

            var saved = Directory.GetFiles(folder, "PolicyMgrPostPolicyRequest.cache", SearchOption.AllDirectories);
            Assert.Contains("\"RequestId\":\"r1\"", File.ReadAllText(Assert.Single(saved)));

            device.Register();
            NextAnswer();
            Stop();
            // Once the request has been sent and the plugin stopped, its cache file must be gone.
            Assert.False(File.Exists(saved[0]), "what was sent would be sent again after a restart");
        }

        [Fact]
        public void FailedAnswer_IsSentAgainAfterTheRetryTimeout_ButRequestEntityTooLargeIsDropped()
        {
            device.Register();
            // With status 500 the first send happens, but no more than two sends may occur within
            // two seconds, so retries wait for a timeout. Once the status is 200 the retry
            // succeeds, and the first answer raised is OK.
            backend.Status = 500;
            plugin.QueueRequestAsync(Request(PolicyQueueId, "r1", "{}"));
            Assert.True(SpinWait.SpinUntil(() => backend.Received.Count > 0, Timeout));
            Assert.False(SpinWait.SpinUntil(() => backend.Received.Count > 2, TimeSpan.FromSeconds(2)), "sent again at once");
            backend.Status = 200;
            Assert.Equal(HttpStatusCode.OK, NextAnswer().StatusCode);

            // A 413 answer is not retried: after r2 fails, r3 is the next answer, not r2.
            backend.Status = 413;
            var sent = backend.Received.Count;
            plugin.QueueRequestAsync(Request(PolicyQueueId, "r2", "{}"));
            Assert.True(SpinWait.SpinUntil(() => backend.Received.Count > sent, Timeout));
            backend.Status = 200;
            plugin.QueueRequestAsync(Request(PolicyQueueId, "r3", "{}"));

            Assert.Equal("r3", NextAnswer().RequestId);
        }

        [Fact]
        public void FullQueue_DropsTheOldestRequest()
        {
            // The policy goes in first so the queue size of 2 applies; nothing is sent until the
            // device registers, by which time d1 has been dropped and d2 is the oldest left.
            ApplyPolicy(1, EnablingPolicy);
            foreach (var requestId in new[] { "d1", "d2", "d3" })
            {
                plugin.QueueRequestAsync(Request(DevicesQueueId, requestId, "{}"));
            }

            device.Register();

            Assert.Equal("d2", NextAnswer().RequestId);
        }

        [Fact]
        public void PayloadThatXmlSerializerCantHandle_ComesStraightBackWithStatusZero()
        {
            device.Register();
            // A Dictionary<string, string> cannot be XML-serialized, so the answer comes back with
            // status 0 and empty content, and nothing reaches the backend.
            plugin.QueueRequestAsync(Request(PolicyQueueId, "r1", new Dictionary<string, string>()));

            var answer = NextAnswer();
            Assert.Equal((HttpStatusCode)0, answer.StatusCode);
            Assert.Empty(answer.Content);
            Assert.Empty(backend.Received);
        }

        [Fact]
        public void RegistryApiPath_OverridesThePolicyApi()
        {
            // The registry value replaces the policy API path, with a leading slash and /v2 added.
            // The finally block sets it to null again so later tests use the default path.
            const string key = @"SOFTWARE\Torritix\Torritix Insights\PolicyMgr";
            RegistryWrapper.LocalMachine.SetValue(key, "PolicyMgrPostPolicyRequestAPIPath", "api/custom");
            try
            {
                device.Register();
                plugin.QueueRequestAsync(Request(PolicyQueueId, "r1", "{}"));

                NextAnswer();
                Assert.Equal("/api/custom/v2", Assert.Single(backend.Received).PathAndQuery);
            }
            finally
            {
                RegistryWrapper.LocalMachine.SetValue(key, "PolicyMgrPostPolicyRequestAPIPath", null);
            }
        }

        /// <summary>
        /// Every request is a POST; the payload may be a string, bytes or any other object.
        /// </summary>
        private static AgentRestRequest Request(string eventId, string requestId, object payload) =>
            new AgentRestRequest { EventId = eventId, RequestId = requestId, RestMethod = Method.POST, Payload = payload };

        /// <summary>
        /// Answer handlers are registered before the plugin starts so no answer raised during
        /// startup is missed. Secure storage, the device manager and the inventory plugin are added
        /// before the plugin is created.
        /// </summary>
        private void Start()
        {
            agent = new StandInAgent(folder);
            device = new StandInDeviceManager(agent, backend.BaseUri);
            agent.AddPlugin(new FileSecureDataStorage(Path.Combine(folder, "secure")));
            agent.AddPlugin(device);
            agent.AddPlugin(inventory);
            foreach (var queueId in new[] { PolicyQueueId, InventoryQueueId, DevicesQueueId })
            {
                agent.RegisterForEvent(queueId, (_, e) => answers.Add((AgentRestRequest)e.Data));
            }

            plugin = new RestManagerPlugin(agent);
            agent.AddPlugin(plugin);
            plugin.OnStartPlugin();
        }

        private void Stop()
        {
            // Clearing the field stops Dispose from stopping this plugin a second time.
            plugin.OnStopPlugin();
            plugin = null;
        }

        private void ApplyPolicy(long iteration, string json)
        {
            // The plugin tells the inventory plugin once a policy is applied, so a rise in that
            // count above the starting value marks the policy as applied.
            var applied = PolicyNotifications();
            plugin.OnSetPolicies(new PluginPolicy { PolicyIteration = iteration, Policy = json }, false);
            Assert.True(SpinWait.SpinUntil(() => PolicyNotifications() > applied, Timeout), "the policy was not applied");
        }

        private int PolicyNotifications() => inventory.Notifications.Count(n => n.type == InventoryNotificationType.Policy);

        private string[] InventoryStates() => inventory.Notifications
            .Where(n => n.type == InventoryNotificationType.Inventory)
            .Select(n => ((AgentPluginInfo)n.NotificationPayload).PluginState).ToArray();

        /// <summary>
        /// Counts the delegates in LogNotifier's non-public static SubscribeToLogs field, read by
        /// reflection.
        /// </summary>
        private static int LogSubscribers() =>
            ((Delegate)typeof(LogNotifier).GetField(nameof(LogNotifier.SubscribeToLogs), BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).GetInvocationList().Length;

        private AgentRestRequest NextAnswer()
        {
            // TryTake waits up to Timeout and fails the test with a message instead of blocking
            // forever.
            Assert.True(answers.TryTake(out var answer, Timeout), "no answer came back");
            return answer;
        }
    }
}
