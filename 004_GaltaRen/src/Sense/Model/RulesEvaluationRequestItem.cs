/*
 * Resource entry of a security rules evaluation request. Unlike DistributedSubject, its
 * evaluationId is a Guid and is written in Guid string form, while authorization property values
 * are dynamic.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace GaltaRen.Sense.Model
{
    public class RulesEvaluationRequestItem
    {
        [JsonProperty("schemaPath")]
        public string SchemaPath { get; set; }

        [JsonProperty("resourceType")]
        public string ResourceType { get; set; }

        [JsonProperty("evaluationId")]
        public Guid EvaluationId { get; set; }

        [JsonProperty("authorizationProperties")]
        public Dictionary<string, dynamic> AuthorizationProperties { get; set; }
    }
}
