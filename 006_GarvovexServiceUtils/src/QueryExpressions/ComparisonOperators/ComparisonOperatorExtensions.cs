/*
 * Translates a ComparisonOperator into a LINQ expression node comparing two expressions. Eq, Ne
 * and the three string-matching operators go through builders that compare strings ordinally,
 * ignoring case. For Eq and Ne, a string array on the left becomes a membership test. Gt, Ge, Lt
 * and Le map straight to Expression's binary factories, so their operand types must define the
 * matching operator.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Garvovex.ServiceUtils.QueryExpressions.ComparisonOperators;

internal static class ComparisonOperatorExtensions {
    /// <summary>
    /// Matches the signature of Expression.GreaterThan and its siblings, so they can be stored as
    /// method groups.
    /// </summary>
    private delegate BinaryExpression BinaryExpressionDelegate(Expression left, Expression right);

    /// <summary>
    /// A wider return type, for builders that produce method calls or Not nodes rather than binary
    /// nodes.
    /// </summary>
    private delegate Expression ExpressionDelegate(Expression left, Expression right);

    private static readonly IDictionary<ComparisonOperator, ExpressionDelegate> CaseComparisonExpressions =
        new Dictionary<ComparisonOperator, ExpressionDelegate> {
            { ComparisonOperator.Eq, CreateEqualsExpression },
            { ComparisonOperator.Ne, CreateNotEqualsExpression },
            { ComparisonOperator.Sw, CreateStartsWithExpression },
            { ComparisonOperator.Ew, CreateEndsWithExpression },
            { ComparisonOperator.So, CreateContainsExpression }
        };

    private static readonly IDictionary<ComparisonOperator, BinaryExpressionDelegate> ComparisonExpressions =
        new Dictionary<ComparisonOperator, BinaryExpressionDelegate> {
            { ComparisonOperator.Gt, Expression.GreaterThan },
            { ComparisonOperator.Ge, Expression.GreaterThanOrEqual },
            { ComparisonOperator.Lt, Expression.LessThan },
            { ComparisonOperator.Le, Expression.LessThanOrEqual }
        };

    /// <summary>
    /// Selects Enumerable.Contains&lt;string&gt;(source, value); the two-parameter filter skips the
    /// overload that takes an IEqualityComparer.
    /// </summary>
    private static readonly MethodInfo EnumerableContainsMethod = typeof(Enumerable)
                                                                  .GetMethods()
                                                                  .First(mi => mi.Name == "Contains" && mi.GetParameters().Length == 2)
                                                                  .MakeGenericMethod(typeof(string));

    /// <summary>
    /// Each lookup names the overload with a StringComparison parameter so that OrdinalIgnoreCase
    /// can be passed in.
    /// </summary>
    private static readonly MethodInfo EqualsMethod =
        typeof(string).GetMethod("Equals", [typeof(string), typeof(StringComparison)])!;

    private static readonly MethodInfo StartsWithMethod =
        typeof(string).GetMethod("StartsWith", [typeof(string), typeof(StringComparison)])!;

    private static readonly MethodInfo EndsWithMethod =
        typeof(string).GetMethod("EndsWith", [typeof(string), typeof(StringComparison)])!;

    private static readonly MethodInfo ContainsMethod =
        typeof(string).GetMethod("Contains", [typeof(string), typeof(StringComparison)])!;

    public static Expression Apply(this ComparisonOperator op, Expression leftExpression, Expression rightExpression) {
        // The five named arms keep their operators out of the binary map; an operator found in
        // neither map throws KeyNotFoundException in the default arm.
        return op switch {
            ComparisonOperator.Eq => CaseComparisonExpressions[op].Invoke(leftExpression, rightExpression),
            ComparisonOperator.Ne => CaseComparisonExpressions[op].Invoke(leftExpression, rightExpression),
            ComparisonOperator.Sw => CaseComparisonExpressions[op].Invoke(leftExpression, rightExpression),
            ComparisonOperator.Ew => CaseComparisonExpressions[op].Invoke(leftExpression, rightExpression),
            ComparisonOperator.So => CaseComparisonExpressions[op].Invoke(leftExpression, rightExpression),
            _                     => ComparisonExpressions[op].Invoke(leftExpression, rightExpression)
        };
    }


    private static Expression CreateEqualsExpression(Expression left, Expression right) {
        // For example, Name Eq "abc" becomes Name.Equals("abc", OrdinalIgnoreCase), which matches
        // "ABC".
        if (left.Type == typeof(string) && right.Type == typeof(string)) {
            return CreateStringComparisonExpression(left, right, EqualsMethod);
        }

        // A string[] compared with one string means membership, using Enumerable.Contains with
        // default string equality, so it is case-sensitive, unlike the scalar case.
        if (left.Type == typeof(string[]) && right.Type == typeof(string)) {
            return Expression.Call(EnumerableContainsMethod, left, right);
        }

        // Any other pairing uses ==; Expression.Equal throws InvalidOperationException when the
        // two types define no equality operator.
        return Expression.Equal(left, right);
    }

    /// <summary>
    /// Only string against string is case-insensitive. A string array on the left means "array does
    /// not contain the value". Every other pairing falls back to NotEqual.
    /// </summary>
    private static Expression CreateNotEqualsExpression(Expression left, Expression right) {
        if (left.Type == typeof(string) && right.Type == typeof(string)) {
            return CreateStringComparisonExpression(left, right, EqualsMethod, true);
        }

        if (left.Type == typeof(string[]) && right.Type == typeof(string)) {
            // The same case-sensitive membership test as Eq, negated.
            return Expression.Not(Expression.Call(EnumerableContainsMethod, left, right));
        }

        return Expression.NotEqual(left, right);
    }

    /// <summary>
    /// Sw, Ew and So accept only string operands; anything else, including string arrays, is
    /// rejected by the shared builder.
    /// </summary>
    private static Expression CreateStartsWithExpression(Expression left, Expression right) {
        return CreateStringComparisonExpression(left, right, StartsWithMethod);
    }

    private static Expression CreateEndsWithExpression(Expression left, Expression right) {
        return CreateStringComparisonExpression(left, right, EndsWithMethod);
    }

    private static Expression CreateContainsExpression(Expression left, Expression right) {
        return CreateStringComparisonExpression(left, right, ContainsMethod);
    }

    private static Expression CreateStringComparisonExpression(Expression left, Expression right,
        MethodInfo stringComparisonMethod, bool negate = false) {
        // Checked here so that callers get an ArgumentException naming the side that is not a
        // string.
        if (left.Type != typeof(string)) {
            throw new ArgumentException("The value must be a string", nameof(left));
        }

        if (right.Type != typeof(string)) {
            throw new ArgumentException("The value must be a string", nameof(right));
        }

        ConstantExpression arg = Expression.Constant(StringComparison.OrdinalIgnoreCase);
        // The method is invoked on left, so left is the value searched: Sw means left starts with
        // right.
        MethodCallExpression comparisonCall = Expression.Call(left, stringComparisonMethod, right, arg);

        return negate ? Expression.Not(comparisonCall) : comparisonCall;
    }
}
