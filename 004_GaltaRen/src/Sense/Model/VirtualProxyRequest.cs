/*
 * Request body describing a virtual proxy, with session cookie and timeout settings,
 * authentication and JWT settings, load balancing nodes and tags, each bound to a camel-case JSON
 * key.
 */
using System.Collections.Generic;

using Newtonsoft.Json;


namespace GaltaRen.Sense.Model
{
    public class VirtualProxyRequest
    {
        [JsonProperty("schemaPath")]
        public string SchemaPath { get; set; }

        [JsonProperty("prefix")]
        public string Prefix { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("sessionCookieHeaderName")]
        public string SessionCookieHeaderName { get; set; }

        [JsonProperty("sessionInactivityTimeout")]
        public int SessionInactivityTimeout { get; set; }

        /// <summary>
        /// Sent as a bare integer, so the caller must supply the numeric code the server expects
        /// for the method.
        /// </summary>
        [JsonProperty("authenticationMethod")]
        public int AuthenticationMethod { get; set; }

        [JsonProperty("jwtAttributeUserId")]
        public string JwtAttributeUserId { get; set; }

        [JsonProperty("jwtAttributeUserDirectory")]
        public string JwtAttributeUserDirectory { get; set; }

        [JsonProperty("jwtPublicKeyCertificate")]
        public string JwtPublicKeyCertificate { get; set; }

        /// <summary>
        /// Each node is serialized as an object holding only its id, via LoadBalancingServerNode.
        /// </summary>
        [JsonProperty("loadBalancingServerNodes")]
        public List<LoadBalancingServerNode> LoadBalancingServerNodes { get; set; }

        [JsonProperty("tags")]
        public List<TagItem> Tags { get; set; }
    }
}
