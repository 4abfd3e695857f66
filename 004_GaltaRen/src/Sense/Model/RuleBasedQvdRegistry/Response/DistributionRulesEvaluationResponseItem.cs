/*
 * One evaluation's response entry; the JSON key evaluationId binds to the property named Id, and
 * result holds per-type groups.
 */
using System.Collections.Generic;

using Newtonsoft.Json;


namespace GaltaRen.Sense.Model.RuleBasedQvdRegistry.Response
{
    public class DistributionRulesEvaluationResponseItem
    {
        [JsonProperty("evaluationId")]
        public string Id { get; set; }

        [JsonProperty("result")]
        public List<DistributionResult> Result { get; set; }
    }
}
