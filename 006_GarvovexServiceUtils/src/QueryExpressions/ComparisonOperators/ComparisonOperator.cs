namespace Garvovex.ServiceUtils.QueryExpressions.ComparisonOperators
{
    /// <summary>
    /// Member order sets the underlying values (Eq is 0), so add new members only at the end to
    /// keep stored numbers.
    /// </summary>
    public enum ComparisonOperator
    {
        Eq, //equal ==
        Ne, //not equal !=
        Gt, //greater >
        Ge, //greater or equal >=
        Lt, //less <
        Le, //less equal <=
        Sw, //StartWith
        Ew, //EndWith
        So //Search
    }
}
