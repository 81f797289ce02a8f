/*
 * Declares the two contracts the REST manager works through. One sends a single request to an API
 * path and reports success. The other is a per-endpoint queue with enable switching, a worker
 * thread, cache persistence, queued or immediate submission, and shutdown.
 */
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Policy;
using System.Threading;
using RestSharp;

namespace Torritix.Genoa.Agent.Plugin.RestManager
{
    public interface IRestManagerRestProvider
    {
        bool ExecuteRequest(AgentRestRequest agentRestRequest, string apiPath);
    }

    public interface IRestProviderQueue
    {
        void SetEnabledState(bool enabled);
        void StartThread();
        bool SaveData();
        bool QueueRequestAsync(AgentRestRequest agentRestRequest, bool signal = true, bool retry = false);
        bool QueueRequestSync(AgentRestRequest agentRestRequest);
        void Shutdown();
        IRestProviderQueuePolicy Policy { get; set; }
        IRestManagerRestProvider RestManagerRestProvider { set; }
        Thread Thread { get; }
        int RetryTimeout { get; set; }
        string QueueName { get; }
        string QueueId { get; }
    }
}
