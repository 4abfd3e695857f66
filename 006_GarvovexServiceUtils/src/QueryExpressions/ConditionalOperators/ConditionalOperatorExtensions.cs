/*
 * Turns a conditional operator into the expression-tree node that joins two boolean expressions,
 * by looking it up in a fixed table of factory methods: And maps to short-circuiting AndAlso and
 * Or maps to OrElse.
 */
using System.Linq.Expressions;

namespace Garvovex.ServiceUtils.QueryExpressions.ConditionalOperators
{
    internal static class ConditionalOperatorExtensions
    {
        // Define this as a delegate so the code is easy to read
        private delegate BinaryExpression BinaryExpressionDelegate(
            Expression left,
            Expression right);

        private static readonly IDictionary<ConditionalOperator, BinaryExpressionDelegate> ConditionalExpressions =
            new Dictionary<ConditionalOperator, BinaryExpressionDelegate>
            {
                { ConditionalOperator.And , Expression.AndAlso },
                { ConditionalOperator.Or , Expression.OrElse }
            };

        internal static BinaryExpression Apply(
            this ConditionalOperator op,
            Expression leftExpression,
            Expression rightExpression)
        {
            // An operator value that is not in the table makes the indexer throw
            // KeyNotFoundException.
            return ConditionalExpressions[op](leftExpression, rightExpression);
        }
    }
}
