using System;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Policy;

namespace Torritix.Genoa.Agent.Plugin.RestManager.RestProviderQueues
{
    /// <summary>
    /// The crash dump analysis queue.
    /// </summary>
    public class CrashDumpAnalysisQueue : RestProviderQueue
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CrashDumpAnalysisQueue"/> class.
        /// </summary>
        /// <param name="agent">Instance to an Agent.</param>
        /// <param name="logCtx">CrashDumpAnalysisQueue lambda log object.</param>
        /// <exception cref="ArgumentNullException">Thrown if logCtx is null.</exception>
        /// <exception cref="ArgumentException">Thrown if logCtx returns null.</exception>
        public CrashDumpAnalysisQueue(IAgent agent, Func<ILog> logCtx) : base(agent, logCtx, "{5AE23EA3-2E92-4851-9BEE-17A98FE23174}", "CrashDumpAnalysisQueue", "crashdump_analysis.cache", @"SOFTWARE\Torritix\Torritix Insights\CrashDumpAnalysis", "APIPath")
        {
            // These checks run after the base constructor, which has already been handed logCtx;
            // they reject it only once that call has returned.
            if (logCtx is null)
            {
                throw new ArgumentNullException(nameof(logCtx), "The lambda was null.");
            }

            // Invokes the lambda once to validate its result; a later call returning null is not
            // caught here.
            if (logCtx() is null)
            {
                throw new ArgumentException("The lambda returns null. It must return a valid Log object.", nameof(logCtx));
            }

            // Assigned last, only after both checks have passed.
            this.Policy = new CrashDumpAnalysisQueuePolicy();
        }
    }
}
