/*
 * JSON shape of a virtual proxy as returned, with id and modified date plus a subset of the
 * request fields; ProxyServiceSettings holds a list of these.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;


namespace GaltaRen.Sense.Model
{
    public class VirtualProxyResponse
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("modifiedDate")]
        public DateTime ModifiedDate { get; set; }

        [JsonProperty("prefix")]
        public string Prefix { get; set; }

        [JsonProperty("sessionCookieHeaderName")]
        public string SessionCookieHeaderName { get; set; }

        /// <summary>
        /// Read from defaultVirtualProxy; VirtualProxyRequest has no matching field to send it
        /// back.
        /// </summary>
        [JsonProperty("defaultVirtualProxy")]
        public bool DefaultVirtualProxy { get; set; }

        [JsonProperty("tags")]
        public List<TagItem> Tags { get; set; }
    }
}
