using System;
using System.Linq.Expressions;

namespace Garvovex.ServiceUtils.QueryExpressions
{
    /// <summary>
    /// Parses request query strings into expression trees over T. The out propertyType from
    /// FromOrderBy gives the key type needed for a typed ordering call.
    /// </summary>
    public interface IQueryExpressionParser
    {
        /// <summary>
        /// Generates linq expression from the query filterExpression
        /// </summary>
        /// <typeparam name="T">the type of the result</typeparam>
        /// <param name="filter">string representaion of the filter</param>
        /// <returns>linq expresion</returns>
        Expression FromFilter<T>(string filter);

        /// <summary>
        /// Generates expression tree from the orderBy string parsed from the REST resquest
        /// </summary>
        /// <typeparam name="T">properties on the class that is being ordered</typeparam>
        /// <param name="orderBy">string that represents the orderBy statement e.g. columnName asc, columnName desc</param>
        /// <param name="propertyType">the type of the property being ordered</param>
        /// <returns>expression tree representing the order by statement</returns>
        Expression FromOrderBy<T>(string orderBy, out Type propertyType);

        /// <summary>
        /// Wraps an expression from FromFilter or FromOrderBy in a lambda; T should match the type
        /// used when parsing.
        /// </summary>
        LambdaExpression ToLambda<T>(Expression expression);
    }
}
