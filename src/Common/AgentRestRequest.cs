using System.Collections.Generic;
using System.Net;
using System.Xml.Serialization;
using Newtonsoft.Json;
using RestSharp;

namespace Torritix.Genoa.Agent.Plugin.Common.DataModels
{
    /// <summary>
    /// A REST request that a plug-in hands to the REST Manager, and the answer that the REST Manager fills in.
    /// </summary>
    public class AgentRestRequest
    {
        /// <summary>
        /// Gets or sets the event ID: it picks the queue, and the answer is raised under it.
        /// </summary>
        public string EventId { get; set; }

        /// <summary>
        /// Gets or sets the caller's ID of this request.
        /// </summary>
        public string RequestId { get; set; }

        /// <summary>
        /// Gets or sets the HTTP method.
        /// </summary>
        public Method RestMethod { get; set; }

        /// <summary>
        /// Gets or sets the path appended to the queue's API path.
        /// </summary>
        public string DynamicApiPath { get; set; }

        /// <summary>
        /// Gets or sets the query parameters.
        /// </summary>
        public List<QueryParameter> QueryParameters { get; set; }

        /// <summary>
        /// Gets or sets the payload: a JSON string, or a byte[] that is sent as a file.
        /// Its type is written to the queue cache, so that a byte[] comes back as one.
        /// </summary>
        [JsonProperty(TypeNameHandling = TypeNameHandling.Auto)]
        public object Payload { get; set; }

        /// <summary>
        /// Gets or sets the answer's status: 0 until there is an answer, which XmlSerializer can't write.
        /// </summary>
        [XmlIgnore]
        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// Gets or sets the answer's content.
        /// </summary>
        public string Content { get; set; }
    }

    /// <summary>
    /// A query parameter of an <see cref="AgentRestRequest"/>.
    /// </summary>
    public class QueryParameter
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }
}
