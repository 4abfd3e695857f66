/*
 * Parses operator text into ComparisonOperator by enum name, ignoring case; null or unknown text
 * throws InvalidExpressionException.
 */
using System;
using System.Data;
using System.Linq;

namespace Garvovex.ServiceUtils.QueryExpressions.ComparisonOperators;

internal static class ComparisonOperatorHelper {
    public static bool IsComparisonOperator(this string op) {
        // Only names are compared, so numeric text such as "0" is not accepted.
        return Enum.GetNames(typeof(ComparisonOperator)).Any(x => x.Equals(op, StringComparison.CurrentCultureIgnoreCase));
    }

    public static ComparisonOperator GetComparisonOperator(this string op) {
        if (!IsComparisonOperator(op)) {
            throw new InvalidExpressionException($"Invalid comparison operator: {op}");
        }

        // Parses the matched enum name, so "GT" becomes Gt.
        return (ComparisonOperator)Enum.Parse(typeof(ComparisonOperator),
            Enum.GetNames(typeof(ComparisonOperator)).First(x => x.Equals(op, StringComparison.CurrentCultureIgnoreCase)));
    }
}
