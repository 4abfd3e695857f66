/*
 * Builds LINQ expression predicates over persistent models: All gives a starting predicate on Id,
 * and And chains further predicates onto it.
 */
using System;
using System.Linq;
using System.Linq.Expressions;


namespace GaltaRen.Model
{
    public static class ExpressionBuilder
    {
        public static Expression<Func<T, bool>> All<T>() where T : IPersistentModel
        {
            var entity = Expression.Parameter(typeof(T), "entity");
            // Builds entity => (Guid?)((IPersistentModel)entity).Id != null, reading Id through
            // the interface getter.
            var idNotNull = Expression.NotEqual(Expression.Convert(Expression.Property(Expression.Convert(entity, typeof(IPersistentModel)), typeof(IPersistentModel).GetMethod("get_Id")), typeof(Guid?)), Expression.Constant(default(Guid?), typeof(Guid?)));

            return Expression.Lambda<Func<T, bool>>(idNotNull, new[] { entity });
        }

        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> expr1,
                                                       Expression<Func<T, bool>> expr2) where T : IPersistentModel
        {
            // expr2 is invoked on expr1's parameter, so both test the same entity; AndAlso skips
            // expr2 when expr1 is false.
            InvocationExpression invokedExpr = Expression.Invoke(expr2, expr1.Parameters);
            return Expression.Lambda<Func<T, bool>>
                  (Expression.AndAlso(expr1.Body, invokedExpr), expr1.Parameters);
        }
    }
}
