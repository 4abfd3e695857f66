/*
 * JSON shape of a proxy service record: its id and modification date, a nested settings object
 * holding virtual proxies, and a server node configuration reusing ServiceNodeResponse.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;


namespace GaltaRen.Sense.Model
{
    public class ProxyServiceResponse
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("modifiedDate")]
        public DateTime ModifiedDate { get; set; }

        [JsonProperty("settings")]
        public ProxyServiceSettings Settings { get; set; }

        [JsonProperty("serverNodeConfiguration")]
        public ServiceNodeResponse ServerNodeConfiguration { get; set; }

        /// <summary>
        /// Nested type, referenced from outside as ProxyServiceResponse.ProxyServiceSettings, with
        /// its own id and date alongside the virtual proxy list.
        /// </summary>
        public class ProxyServiceSettings
        {
            [JsonProperty("id")]
            public Guid Id { get; set; }

            [JsonProperty("modifiedDate")]
            public DateTime ModifiedDate { get; set; }

            [JsonProperty("virtualProxies")]
            public IList<VirtualProxyResponse> VirtualProxies { get; set; }
        }
    }
}
