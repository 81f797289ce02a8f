// Stand-in for the Torritix client framework's communication and security assemblies: a REST service provider
// on RestSharp, and a certificate verifier. The real verifier checks pinned hashes; this one takes the platform's check.
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using RestSharp;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Helper.Logging;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Security.Interfaces;

namespace Torritix.Client.Framework.Security.Interfaces
{
    public interface ICertificateVerifier
    {
        bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors);
    }
}

namespace Torritix.Client.Framework.Plugin.Communication.Rest
{
    public static class CertificatePinningHashes
    {
        public static ICertificateVerifier CreateCertificateVerifier() => new PlatformCertificateVerifier();

        /// <summary>Accepts a server certificate in which the platform finds no error; reports a rejection through LogNotifier.</summary>
        private sealed class PlatformCertificateVerifier : ICertificateVerifier
        {
            public bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                if (sslPolicyErrors == SslPolicyErrors.None)
                {
                    return true;
                }

                LogNotifier.Notify(this, new LogEventArgs(LogLevel.Error, $"Certificate of '{certificate?.Subject}' rejected: {sslPolicyErrors}"));
                return false;
            }
        }
    }
}

namespace Torritix.Client.Framework.Plugin.Communication
{
    /// <summary>Sends REST requests to BaseUri.</summary>
    public class RestServiceProvider
    {
        private ICertificateVerifier remoteCertificateVerifier;

        public RestServiceProvider(IAgent agent, ILog logger)
        {
            Agent = agent;
            Logger = logger;
        }

        protected IAgent Agent { get; }
        protected ILog Logger { get; }
        protected RestClient RestClient { get; } = new RestClient();

        protected Uri BaseUri
        {
            get => RestClient.BaseUrl;
            set => RestClient.BaseUrl = value;
        }

        /// <summary>Gets or sets the verifier whose check becomes the client's certificate validation.</summary>
        protected ICertificateVerifier RemoteCertificateVerifier
        {
            get => remoteCertificateVerifier;
            set
            {
                remoteCertificateVerifier = value;
                RestClient.RemoteCertificateValidationCallback = value == null ? null : value.ValidateServerCertificate;
            }
        }

        protected IRestResponse Execute(IRestRequest request) => RestClient.Execute(request);
    }
}
