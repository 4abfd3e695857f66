/*
 * Recognises and converts conditional-operator text by matching it against the names of the
 * ConditionalOperator enum, ignoring case under the current culture; the parser checks tokens with
 * IsConditionalOperator and converts them with GetConditionalOperator.
 */
using System.Data;
using System;
using System.Linq;
using Garvovex.ServiceUtils.QueryExpressions.ComparisonOperators;

namespace Garvovex.ServiceUtils.QueryExpressions.ConditionalOperators
{
    internal static class ConditionalOperatorHelper
    {
        public static ConditionalOperator GetConditionalOperator(this string op)
        {
            if (!op.IsConditionalOperator())
                throw new InvalidExpressionException("Invalid conditional operator: " + op);

            // Parsing the matched enum name instead of the input means text such as AND or or
            // still yields the canonical member.
            return (ConditionalOperator)Enum.Parse(typeof(ConditionalOperator),
                Enum.GetNames(typeof(ConditionalOperator))
                    .First(x => x.Equals(op, StringComparison.CurrentCultureIgnoreCase)));
        }

        public static bool IsConditionalOperator(this string op)
        {
            return Enum.GetNames(typeof(ConditionalOperator))
                .Any(x => x.Equals(op, StringComparison.CurrentCultureIgnoreCase));
        }
    }
}
