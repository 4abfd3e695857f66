/*
 * Request item naming one resource type together with the string ids of the hosted resources of
 * that type.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace GaltaRen.Sense.Model.RuleBasedQvdRegistry.Request
{
    public class DistributedHostedResource
    {
        [JsonProperty("resourceType")]
        public string ResourceType { get; set; }

        [JsonProperty("ids")]
        public List<string> Ids { get; set; }
    }
}
