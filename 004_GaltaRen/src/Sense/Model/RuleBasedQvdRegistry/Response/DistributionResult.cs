/*
 * Result group of an evaluation response: one resource type with the resources of that type and
 * their privileges.
 */
using System.Collections.Generic;

using Newtonsoft.Json;


namespace GaltaRen.Sense.Model.RuleBasedQvdRegistry.Response
{
    public class DistributionResult
    {
        [JsonProperty("resourceType")]
        public string ResourceType { get; set; }

        [JsonProperty("resources")]
        public List<DistributedResource> Resources { get; set; }
    }
}
