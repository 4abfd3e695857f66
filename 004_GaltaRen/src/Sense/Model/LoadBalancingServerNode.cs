/*
 * JSON object that carries nothing but a node's GUID under the key id.
 */
using System;

using Newtonsoft.Json;

namespace GaltaRen.Sense.Model
{
    public class LoadBalancingServerNode
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }
    }
}
