/*
 * Body of a distribution rules evaluation, combining subject, hosted resource and privilege lists,
 * each written under the camel-case key given in its attribute.
 */
using System.Collections.Generic;

using Newtonsoft.Json;


namespace GaltaRen.Sense.Model.RuleBasedQvdRegistry.Request
{
    public class DistributionRulesEvaluationRequest
    {
        [JsonProperty("subjects")]
        public List<DistributedSubject> Subjects { get; set; }

        [JsonProperty("hostedResources")]
        public List<DistributedHostedResource> HostedResources { get; set; }

        [JsonProperty("privileges")]
        public List<DistributedPrivileges> Privileges { get; set; }
    }
}
