/*
 * JSON shape of one service node, also embedded in ProxyServiceResponse, with an isCentral flag
 * and a nested service cluster reference.
 */
using System;

using Newtonsoft.Json;


namespace GaltaRen.Sense.Model
{
    public class ServiceNodeResponse
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("hostName")]
        public string HostName { get; set; }

        [JsonProperty("isCentral")]
        public bool IsCentral { get; set; }

        [JsonProperty("serviceCluster")]
        public ServiceClusterResponse ServiceCluster { get; set; }
    }
}
