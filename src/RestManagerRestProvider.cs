/*
 * Sends agent REST requests for one event id through the framework's RestServiceProvider. The
 * constructor turns certificate pinning on unless a registry value disables it, and builds a proxy
 * updater bound to the same RestClient. ExecuteRequest lazily finds and caches the device manager
 * plugin, from which it takes the base URI and a device-claim JWT. It then builds a RestSharp
 * request with headers, query parameters and a JSON or file body. The response status and content
 * are written back into the caller's request object. A false result means nothing was sent or the
 * call threw, while any HTTP status, including errors, returns true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Helper.Logging;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Plugin.Communication;
using Torritix.Client.Framework.Plugin.Communication.Rest;
using Torritix.Client.Framework.Security.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;
using RestSharp;
using RestSharp.Serialization.Json;
using AgentRestRequest = Torritix.Genoa.Agent.Plugin.Common.DataModels.AgentRestRequest;
using ILog = Torritix.Client.Framework.Common.ILog;
using ParameterType = RestSharp.ParameterType;

namespace Torritix.Genoa.Agent.Plugin.RestManager
{
    /// <summary>
    /// REST API providor.
    /// </summary>
    internal class RestManagerRestProvider : RestServiceProvider, IRestManagerRestProvider
    {
        /// <summary>
        /// Identifies the owning queue in log entries.
        /// </summary>
        private readonly string eventId;
        /// <summary>
        /// Filled on first use by SetBaseUri or GetDeviceClaimJwt and then reused.
        /// </summary>
        private IDeviceManager deviceManager;
        private readonly IRestSAProxyUpdater restSAProxyUpdater;

        /// <summary>
        /// Initializes a new instance of the RestManagerRestProvider class.
        /// </summary>
        /// <param name="eventId">Event ID the provider indicates work complete.</param>
        /// <param name="agent">The agent this provider was spawned from.</param>
        /// <param name="log">Logger for debugging information.</param>
        public RestManagerRestProvider(string eventId, IAgent agent, ILog log) : base(agent, log)
        {
            this.eventId = eventId;

            var registry = RegistryWrapper.LocalMachine;
            try
            {
                // The default of 0 means a missing value keeps pinning on; only a nonzero value
                // disables it.
                var disablePinning = registry.GetRegKeyInt(agent.RegPathAppProduct, "DisableCertificatePinning", 0);

                if (disablePinning == 0)
                {
                    Logger?.Info($"{nameof(RestManagerRestProvider)} - {eventId} - Certificate Pinning is enabled");
                    RemoteCertificateVerifier = CertificatePinningHashes.CreateCertificateVerifier();
                    // Pinning verifier log entries are forwarded to this provider's logger through
                    // LogNotifierOnSubscribeToLogs.
                    LogNotifier.SubscribeToLogs += LogNotifierOnSubscribeToLogs;
                }
                else
                {
                    Logger?.Info($"{nameof(RestManagerRestProvider)} - {eventId} - Certificate Pinning is disabled");
                }
            }
            catch
            {
                Logger?.Info($"{nameof(RestManagerRestProvider)} - {eventId} - Certificate Pinning is enabled");
                RemoteCertificateVerifier = CertificatePinningHashes.CreateCertificateVerifier();
                LogNotifier.SubscribeToLogs += LogNotifierOnSubscribeToLogs;
            }

            // Shares the base class RestClient so proxy changes affect the client used by Execute.
            restSAProxyUpdater = new RestSAProxyUpdater(agent, () => Logger, RestClient);
        }

        /// <summary>
        /// Execute a rest request.
        /// </summary>
        /// <param name="agentRestRequest">The agent restapi request.</param>
        /// <param name="apiPath">API path for serivce.</param>
        /// <returns></returns>
        public bool ExecuteRequest(AgentRestRequest agentRestRequest, string apiPath)
        {
            if (agentRestRequest == null)
            {
                Logger?.Error($"{nameof(ExecuteRequest)} - {nameof(agentRestRequest)} is null.");
                return false;
            }

            // If the device manager cannot be found, BaseUri keeps whatever value it already had.
            SetBaseUri();

            if (string.IsNullOrEmpty(BaseUri.ToString()))
            {
                Logger?.Error($"{nameof(ExecuteRequest)} - {nameof(BaseUri)} is null/empty.");
                return false;
            }

            // An empty token returns false before anything is sent, so the request can be queued
            // again.
            var deviceClaimJwt = GetDeviceClaimJwt(agentRestRequest.Payload);

            if (string.IsNullOrWhiteSpace(deviceClaimJwt))
            {
                Logger?.Info(
                    $"{nameof(ExecuteRequest)} {eventId} {agentRestRequest.RequestId} - AuthorizationToken is empty adding request back to queue");
                return false;
            }

            if (!string.IsNullOrWhiteSpace(agentRestRequest.DynamicApiPath))
            {
                // The dynamic part is appended verbatim, e.g. "/devices" plus "/42" becomes
                // "/devices/42", so the separator must come from one of the two strings.
                apiPath = apiPath + agentRestRequest.DynamicApiPath;
            }

            Logger?.Info($"{BaseUri}{apiPath}: Connecting");
            var restRequest = new RestRequest(apiPath, agentRestRequest.RestMethod);
            restRequest.AddHeader("authorization", deviceClaimJwt);
            // Asks the server to close the connection after each request.
            restRequest.AddHeader("connection", "close");
            if (agentRestRequest.QueryParameters != null)
            {
                foreach (var queryParameter in agentRestRequest.QueryParameters)
                {
                    restRequest.AddQueryParameter(queryParameter.Key, queryParameter.Value);
                }
            }
            
            // A non-blank string is sent as a JSON body, and a non-empty byte array as a multipart
            // file named from the current UTC short time; any other payload type, blank string or
            // empty array sends no body.
            if (agentRestRequest.Payload != null)
            {
                if (agentRestRequest.Payload is string && !string.IsNullOrWhiteSpace(agentRestRequest.Payload as string))
                {
                    restRequest.AddHeader("accept", "application/vnd.ddsp.decl.v1+json");
                    restRequest.AddParameter("application/json", agentRestRequest.Payload as string,
                        ParameterType.RequestBody);
                }
                else if (agentRestRequest.Payload is byte[] && (agentRestRequest.Payload as byte[]).Length > 0)
                {
                    restRequest.AddHeader("accept", "application/vnd.ddsp.decl.v1+json");
                    restRequest.AddFileBytes("filename", agentRestRequest.Payload as byte[],
                        $"ExceptionReporting-{DateTime.UtcNow.ToShortTimeString()}.gz", "multipart/form-data");
                }
            }

            try
            {
                // The proxy is reconfigured before every call so proxy setting changes take effect
                // without recreating the provider.
                restSAProxyUpdater.ReConfigureSAProxy();
                var response = Execute(restRequest);

                // Results are written into the caller's object, which is how queues and event
                // listeners read the response.
                agentRestRequest.StatusCode = response.StatusCode;
                agentRestRequest.Content = response.Content;

                Logger?.Info(
                    $"{nameof(ExecuteRequest)} {eventId} {agentRestRequest.RequestId} - {BaseUri}{apiPath}: Returned with response {response.StatusCode}");

                // RestSharp reports status 0 when no HTTP response was received, so only then are
                // the transport exception details traced.
                if (response.StatusCode == 0)
                {
                    // Check for each now null. Log it out if it's no null
                    if (!string.IsNullOrEmpty(response.ErrorException?.Message))
                    {
                        Logger?.Trace($"{nameof(ExecuteRequest)} Error Message: {response.ErrorException?.Message}.");
                    }
                    
                    if (!string.IsNullOrEmpty(response.ErrorException?.StackTrace))
                    {
                        Logger?.Trace($"{nameof(ExecuteRequest)} Stack Trace: {response.ErrorException?.StackTrace}.");
                    }
                    
                    if (response.ErrorException?.InnerException?.Message != null)
                    {
                        Logger?.Trace(
                            $"{nameof(ExecuteRequest)} Inner Exception Message: {response.ErrorException?.InnerException?.Message}.");
                    }

                    if (response.ErrorException?.InnerException?.StackTrace != null)
                    {
                        Logger?.Trace(
                            $"{nameof(ExecuteRequest)} Inner Exception Stack Trace: {response.ErrorException?.InnerException?.StackTrace}.");
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions from the proxy update or Execute return false instead of propagating.
                Logger?.Error($"{nameof(ExecuteRequest)}: {eventId} {agentRestRequest.RequestId}: Exception {e.Message}");
                Logger?.Trace($"{nameof(ExecuteRequest)}: Stack Trace: {e.StackTrace}");
                return false;
            }

            // Reached for any HTTP status, success or failure, so callers must inspect StatusCode.
            return true;
        }

        private void LogNotifierOnSubscribeToLogs(object sender, LogEventArgs e)
        {
            // Only entries raised by this provider's own certificate verifier are written; other
            // senders are ignored.
            if (sender != RemoteCertificateVerifier)
            {
                return;
            }

            Logger?.Write(e.EntryType, e.Log);
        }

        private void SetBaseUri()
        {
            if (deviceManager == null)
            {
                Logger?.Trace($"{nameof(SetBaseUri)} {eventId} - deviceManager was null attempting to find");
                deviceManager = (Agent?.FindPluginByType(typeof(IDeviceManager)) as IDeviceManager);
            }

            if (deviceManager == null)
            {
                Logger?.Error($"{nameof(SetBaseUri)} {eventId} - deviceManager is null, unable to set base uri");
                return;
            }

            // An invalid URI string makes the Uri constructor throw, and since ExecuteRequest
            // calls this before its try block, the exception reaches ExecuteRequest's caller.
            BaseUri = new Uri(deviceManager.BaseUri);
        }

        /// <summary>
        /// Returns an empty string when the device manager is missing or throws, which
        /// ExecuteRequest treats as a retry signal.
        /// </summary>
        private string GetDeviceClaimJwt(object restPayload)
        {
            if (deviceManager == null)
            {
                Logger?.Trace($"{nameof(GetDeviceClaimJwt)} {eventId} - deviceManager was null attempting to find");
                deviceManager = (Agent?.FindPluginByType(typeof(IDeviceManager)) as IDeviceManager);
            }
            try
            {
                if(deviceManager != null)
                    return deviceManager.GetDeviceClaimJwt(ref restPayload);
                Logger?.Error($"{nameof(GetDeviceClaimJwt)} {eventId} - deviceManager is null");
            }
            catch (Exception ex)
            {
                Logger?.Error($"{nameof(GetDeviceClaimJwt)} {eventId}: Exception: {ex.Message}");
                Logger?.Trace($"{nameof(GetDeviceClaimJwt)}: Stack Trace: {ex.StackTrace}");
            }
            return string.Empty;
        }
    }
}
