/*
 * Builds LINQ predicate trees for entities that have an Id. One predicate holds for every entity,
 * and an And combinator joins two predicates under the first one's parameter.
 */
using System;
using System.Linq.Expressions;

namespace GaltaRen.Model
{
    public static class ExpressionBuilder
    {
        public static Expression<Func<T, bool>> All<T>() where T:IPersistentModel
        {
            var param = Expression.Parameter(typeof(T), "entity");
            // The Id is widened to Guid? and compared with null. A Guid is never null, so this
            // predicate is true for every entity.
            var exp = Expression.NotEqual(
                Expression.Convert(Expression.Property(Expression.Convert(param, typeof(IPersistentModel)),
                    typeof(IPersistentModel).GetMethod("get_Id")), typeof(Guid?)),
                Expression.Constant(default(Guid?), typeof(Guid?)));
            return Expression.Lambda<Func<T, bool>>(exp, param);
        }

        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> expr1,
            Expression<Func<T, bool>> expr2) where T:IPersistentModel
        {
            // expr2 is invoked with expr1's parameters rather than rewritten, so the combined body
            // contains an Invoke node.
            var invokedExpression = Expression.Invoke(expr2, expr1.Parameters);
            return Expression.Lambda<Func<T, bool>>
                (Expression.AndAlso(expr1.Body, invokedExpression), expr1.Parameters);
        }
    }
}
