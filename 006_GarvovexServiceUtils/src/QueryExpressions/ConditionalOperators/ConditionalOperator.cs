/*
 * Logical joiners for combining query conditions: And or Or.
 */
namespace Garvovex.ServiceUtils.QueryExpressions.ConditionalOperators
{
    public enum ConditionalOperator
    {
        And, 
        Or
    }
}
