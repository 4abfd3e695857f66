/*
 * Deserialization target for the JSON array of distribution evaluation response entries.
 */
using System.Collections.Generic;

namespace GaltaRen.Sense.Model.RuleBasedQvdRegistry.Response
{
    public class DistributionRulesEvaluationResponses : List<DistributionRulesEvaluationResponseItem>
    {
    }
}
