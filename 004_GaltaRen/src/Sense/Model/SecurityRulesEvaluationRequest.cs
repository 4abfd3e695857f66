/*
 * Body of a security rules evaluation request: a schema path, the resource items to evaluate and
 * the privileges to check as SecurityActions values.
 */
using System.Collections.Generic;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace GaltaRen.Sense.Model
{
    public class SecurityRulesEvaluationRequest
    {
        [JsonProperty("schemaPath")]
        public string SchemaPath { get; set; }

        [JsonProperty("resources")]
        public List<RulesEvaluationRequestItem> Resources { get; set; }

        [JsonProperty("privileges")]
        public List<SecurityActions> Privileges { get; set; }
    }
}
