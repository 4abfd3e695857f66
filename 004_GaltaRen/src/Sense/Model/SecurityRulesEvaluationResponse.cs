/*
 * Deserialization target for the JSON array of security rules evaluation result items.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GaltaRen.Sense.Model
{
    public class SecurityRulesEvaluationResponse : List<SecurityRulesEvaluationResponseItem>
    {
    }

    /// <summary>
    /// Result item repeating schema path, resource type and Guid evaluation id, with its privileges
    /// list as SecurityActions values.
    /// </summary>
    public class SecurityRulesEvaluationResponseItem
    {
        [JsonProperty("schemaPath")]
        public string SchemaPath { get; set; }

        [JsonProperty("resourceType")]
        public string ResourceType { get; set; }

        [JsonProperty("evaluationId")]
        public Guid EvaluationId { get; set; }

        [JsonProperty("privileges")]
        public List<SecurityActions> Privileges { get; set; }
    }

}
