using System;
using System.Collections.Concurrent;
using System.IO;
using RestSharp;
using Torritix.Client.Framework.Plugin.SecureStorage.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.RestManager;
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
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

        private readonly string folder = Path.Combine(Path.GetTempPath(), "restmanager-" + Guid.NewGuid());
        private readonly BackendStandIn backend = new BackendStandIn();
        private readonly BlockingCollection<AgentRestRequest> answers = new BlockingCollection<AgentRestRequest>();
        private readonly StandInInventoryManager inventory = new StandInInventoryManager();
        private StandInAgent agent;
        private StandInDeviceManager device;
        private RestManagerPlugin plugin;

        public RestManagerPluginTests() => Start();

        public void Dispose()
        {
            plugin?.OnStopPlugin();
            backend.Dispose();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void Started_SendsQueuedRequestAndAnswersWithEvent_ThenStops()
        {
            Assert.Equal("Active", plugin.GetAgentPluginInfo().PluginState);

            device.Register();
            plugin.QueueRequestAsync(new AgentRestRequest { EventId = PolicyQueueId, RequestId = "r1", RestMethod = Method.POST, Payload = "{\"a\":1}" });

            var answer = NextAnswer();
            Assert.True(backend.Received.TryDequeue(out var received));
            Assert.Equal("POST /api/policy/v2", $"{received.Method} {received.PathAndQuery}");
            Assert.False(string.IsNullOrEmpty(received.Headers["authorization"]));
            Assert.Equal("r1", answer.RequestId);
            Assert.Equal(System.Net.HttpStatusCode.OK, answer.StatusCode);
            Assert.Equal("{\"received\":\"POST /api/policy/v2\",\"length\":7}", answer.Content);

            var stopped = plugin;
            Stop();
            Assert.Equal("Stopped", stopped.GetAgentPluginInfo().PluginState);
        }

        private void Start()
        {
            agent = new StandInAgent(folder);
            device = new StandInDeviceManager(agent, backend.BaseUri);
            agent.AddPlugin(new FileSecureDataStorage(Path.Combine(folder, "secure")));
            agent.AddPlugin(device);
            agent.AddPlugin(inventory);
            agent.RegisterForEvent(PolicyQueueId, (_, e) => answers.Add((AgentRestRequest)e.Data));
            plugin = new RestManagerPlugin(agent);
            agent.AddPlugin(plugin);
            plugin.OnStartPlugin();
        }

        private void Stop()
        {
            plugin.OnStopPlugin();
            plugin = null;
        }

        private AgentRestRequest NextAnswer()
        {
            Assert.True(answers.TryTake(out var answer, Timeout), "no answer came back");
            return answer;
        }
    }
}
