// Stand-in for the Torritix backend: a small HTTP server on 127.0.0.1 that records each request it receives and
// answers with a status that its caller may set and a short JSON body computed from the request.
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Torritix.StandIns
{
    public record ReceivedRequest(string Method, string PathAndQuery, NameValueCollection Headers, string Body);

    public sealed class BackendStandIn : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        /// <summary>Starts listening on a free loopback port.</summary>
        public BackendStandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUri = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            listener.Prefixes.Add(BaseUri);
            listener.Start();
            Task.Run(ServeAsync);
        }

        public string BaseUri { get; }
        public int Status { get; set; } = 200;
        public ConcurrentQueue<ReceivedRequest> Received { get; } = new();

        public void Dispose() => listener.Close();

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }

                var status = Status;
                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                var request = new ReceivedRequest(context.Request.HttpMethod, context.Request.Url.PathAndQuery, context.Request.Headers, await reader.ReadToEndAsync());
                Received.Enqueue(request);
                var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { received = request.Method + " " + request.PathAndQuery, length = request.Body.Length }));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }
    }
}
