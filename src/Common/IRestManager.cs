using Torritix.Genoa.Agent.Plugin.Common.DataModels;

namespace Torritix.Genoa.Agent.Plugin.Common.Interfaces
{
    /// <summary>
    /// What other plug-ins call to send REST requests to the backend.
    /// </summary>
    public interface IRestManager
    {
        /// <summary>
        /// Queues the request; the answer comes back as an agent event under its event ID.
        /// </summary>
        void QueueRequestAsync(AgentRestRequest agentRestRequest);

        /// <summary>
        /// Sends the request now and fills in its answer.
        /// </summary>
        bool QueueRequestSync(AgentRestRequest agentRestRequest);
    }
}
