using System;
using System.Net;
using RestSharp;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Genoa.Agent.Plugin.RestManager
{
    public interface IRestSAProxyUpdater
    {
        void ReConfigureSAProxy();
    }

    /// <summary>
    /// Points a REST client at the system proxy as it stands, before each request.
    /// </summary>
    public class RestSAProxyUpdater : IRestSAProxyUpdater
    {
        private readonly Func<ILog> logCtx;
        private readonly RestClient restClient;

        public RestSAProxyUpdater(IAgent agent, Func<ILog> logCtx, RestClient restClient)
        {
            this.logCtx = logCtx;
            this.restClient = restClient;
        }

        /// <summary>
        /// Sets the client's proxy to the system proxy for its base URI, or to none.
        /// </summary>
        public void ReConfigureSAProxy()
        {
            var target = restClient.BaseUrl;
            // A client with no base URI gets no proxy, and GetProxy is never asked about a null
            // target.
            var proxy = target == null ? null : WebRequest.GetSystemWebProxy().GetProxy(target);
            // GetProxy returns the target itself when the target bypasses the proxy, so that case
            // goes direct, like a null answer.
            restClient.Proxy = proxy == null || proxy == target ? null : new WebProxy(proxy);
            // When logCtx gives no logger, nothing is logged.
            logCtx()?.Trace($"{nameof(ReConfigureSAProxy)}: {target} proxy: {(restClient.Proxy == null ? "none" : proxy)}");
        }
    }
}
