/*
 * Subject entry of a distribution rules request. Its evaluation id is a string, and its
 * authorization property values are dynamic, so Newtonsoft serializes whatever each value holds at
 * runtime.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace GaltaRen.Sense.Model.RuleBasedQvdRegistry.Request
{
    public class DistributedSubject
    {
        [JsonProperty("resourceType")]
        public string ResourceType { get; set; }

        [JsonProperty("evaluationId")]
        public string EvaluationId { get; set; }

        [JsonProperty("authorizationProperties")]
        public Dictionary<string, dynamic> AuthorizationProperties { get; set; }
    }
}
