/*
 * Turns a text filter such as name == 'x' and (age > 30 or city == 'y') into a LINQ expression
 * tree over an element type T, and turns an order-by property name into a member access. Parsing
 * runs in stages. Parenthesized groups are parsed recursively and replaced by placeholder tokens
 * "@n", whose expressions live in a shared dictionary. The flat remainder is split into tokens
 * that respect quotes, and comparisons are grouped between and/or, with AND pairs reduced before
 * OR pairs. ToLambda then wraps a result in a Func<T, result> by finding the parameter the tree
 * already uses.
 */
using System.Data;
using System.Linq.Expressions;
using Garvovex.ServiceUtils.QueryExpressions.ComparisonOperators;
using Garvovex.ServiceUtils.QueryExpressions.ConditionalOperators;
using System.Reflection;
using System.Text;

namespace Garvovex.ServiceUtils.QueryExpressions
{
    public class QueryExpressionParser : IQueryExpressionParser
    {
        public Expression FromFilter<T>(
            string filter)
        {
            return filter == null
                ? null
                : ParseExpression(
                    Expression.Parameter(typeof(T)),
                    new Dictionary<string, Expression>(),
                    filter);
        }

        /// <summary>
        /// Looks up a single property of T by name, ignoring case; when nothing matches, both the
        /// result and propertyType are null.
        /// </summary>
        public Expression FromOrderBy<T>(string orderBy, out Type propertyType)
        {
            // The out parameter must also be assigned on the null-orderBy path, so it is cleared
            // before the conditional.
            propertyType = null;

            return orderBy == null
                ? null
                : CreatePropertyExpression(Expression.Parameter(typeof(T)), orderBy, out propertyType);
        }

        /// <summary>
        /// Wraps a tree as a one-argument Func&lt;T, result&gt;. The result type is the tree's own
        /// type, so an order-by on an int property yields Func&lt;T, int&gt;.
        /// </summary>
        public LambdaExpression ToLambda<T>(Expression expression)
        {
            if (expression == null)
                return null;

            if (expression is LambdaExpression expr)
                return expr;

            // The body must reuse the parameter object already inside the tree, because a new
            // parameter of the same type would leave the body's references unbound. Func<,> takes
            // one argument, so the lambda only builds when exactly one parameter is found.
            var parameters = FindParameterExpressions(typeof(T), expression);
            var delegateType = typeof(Func<,>).MakeGenericType(typeof(T), expression.Type);
            return Expression.Lambda(delegateType, expression, parameters);
        }

        /// <summary>
        /// A lambda's body is searched instead of the lambda itself. Distinct collapses repeated
        /// references to one parameter object; for example, a and b reaches the same parameter
        /// twice. When the tree mentions no parameter, a fresh parameter of the requested type is
        /// supplied so the lambda can still be built.
        /// </summary>
        private static IEnumerable<ParameterExpression> FindParameterExpressions(
            Type parameterType,
            Expression expression)
        {
            if (expression is LambdaExpression lambda)
                expression = lambda.Body;

            var parameterExpressions = FindParameterExpressions(expression).Distinct().ToList();

            if (parameterExpressions.Any())
                return parameterExpressions;

            parameterExpressions.Add(Expression.Parameter(parameterType));
            return parameterExpressions;
        }

        /// <summary>
        /// Walks member, unary, binary, method-call, index and conditional nodes depth first, left
        /// to right. Other node kinds, including constants and lambdas, yield nothing. As a result,
        /// the element parameters of nested Any lambdas are not collected; only the outer
        /// parameter, reached through the Any call's source argument, is.
        /// </summary>
        private static IEnumerable<ParameterExpression> FindParameterExpressions(
          Expression expression)
        {
            if (expression == null)
            {
                yield break;
            }

            if (expression is ParameterExpression parameterExpression)
                yield return parameterExpression;

            else if (expression is MemberExpression)
            {
                var memberExpression = (MemberExpression)expression;
                foreach (var e in FindParameterExpressions(memberExpression.Expression))
                    yield return e;
            }
            else if (expression is UnaryExpression)
            {
                var unaryExpression = (UnaryExpression)expression;
                foreach (var e in FindParameterExpressions(unaryExpression.Operand))
                    yield return e;
            }
            else if (expression is BinaryExpression)
            {
                var binaryExpression = (BinaryExpression)expression;
                foreach (var e in FindParameterExpressions(binaryExpression.Left))
                    yield return e;
                foreach (var e in FindParameterExpressions(binaryExpression.Right))
                    yield return e;
            }
            else if (expression is MethodCallExpression)
            {
                var methodCallExpression = (MethodCallExpression)expression;
                foreach (var e in FindParameterExpressions(methodCallExpression.Object))
                    yield return e;
                foreach (var a in methodCallExpression.Arguments)
                    foreach (var e in FindParameterExpressions(a))
                        yield return e;
            }
            else if (expression is IndexExpression)
            {
                var indexExpression = (IndexExpression)expression;
                yield return (ParameterExpression)indexExpression.Object;
            }
            else if (expression is ConditionalExpression)
            {
                var conditionalExpression = (ConditionalExpression)expression;
                foreach (var e in FindParameterExpressions(conditionalExpression.Test))
                    yield return e;
                foreach (var e in FindParameterExpressions(conditionalExpression.IfTrue))
                    yield return e;
                foreach (var e in FindParameterExpressions(conditionalExpression.IfFalse))
                    yield return e;
            }
            yield break;
        }

        /// <summary>
        /// Counts the run of backslashes just before idx, and an odd count means the quote is
        /// escaped. For a\'b the quote at index 2 has one backslash before it, so it is embedded.
        /// For a\\'b the two backslashes cancel each other and the quote is real.
        /// </summary>
        private static bool IsEmbeddedQuote(string expression, int idx)
        {
            var i = idx - 1; var numBackslashes = 0;
            for (; i > 0 && expression[i] == '\\'; i--) numBackslashes++;
            return numBackslashes % 2 == 1;
        }

        /// <summary>
        /// Splits the flattened expression into tokens on spaces and keeps each single-quoted
        /// value, quotes included, as one token. For name == 'a b' and n &gt; 3 it yields name, ==,
        /// 'a b', and, n, &gt;, 3.
        /// </summary>
        private static IEnumerable<string> SplitConditionalExpression(string expr)
        {
            // trim to avoid spurious error messages
            expr = expr.Trim();

            // delimiter records whether the current token is a quoted value (a quote character) or
            // a bare word (a space).
            var delimiter = ' ';
            var current = new StringBuilder();

            for (var i = 0; i < expr.Length; i++)
            {
                switch (expr[i])
                {
                    case '\'':
                        current.Append(expr[i]);
                        // A quote only opens a value when it is the token's first character. A
                        // quote after other text, as in name='x', reaches the closing branch in
                        // bare-word mode and throws, so quoted values must stand apart from
                        // operators.
                        if (current.Length == 1)
                        {
                            // start
                            delimiter = '\'';
                        }
                        else
                        {
                            // must be adjacent to space
                            if (delimiter == ' ' || (i < expr.Length - 1) && (expr[i + 1] != ' '))
                            {
                                throw new InvalidExpressionException("Parse failed:" + expr);
                            }
                            yield return current.ToString();
                            current.Clear();
                            delimiter = ' ';
                        }

                        break;

                    case ' ':
                        // A space outside a value ends the token, and runs of spaces add nothing
                        // because the token is still empty; inside a value, spaces are kept.
                        if (current.Length != 0)
                        {
                            if (delimiter == ' ')
                            {
                                yield return current.ToString();
                                current.Clear();
                            }
                            else
                            {
                                current.Append(expr[i]);
                            }
                        }

                        break;

                    default:
                        // A backslash before another backslash or a quote emits that character
                        // literally and skips it, so an escaped quote never reaches the quote
                        // case. A backslash before any other character is dropped.
                        if (expr[i] == '\\')
                        {
                            if (expr[i + 1] == '\\' || expr[i + 1] == '\'')
                            {
                                current.Append(expr[i + 1]);
                                i++;
                            }
                        }
                        else
                        {
                            current.Append(expr[i]);
                        }

                        break;
                }
            }

            // A final token with no trailing space is emitted here, including a value whose
            // closing quote never came.
            if (current.Length > 0)
            {
                yield return current.ToString();
            }
        }

        /// <summary>
        /// Rebuilds the tokens into one space-separated string, used only in error messages.
        /// </summary>
        private static string ExpressionEntriesToString(IEnumerable<string> comparisonExpressionEntries)
        {
            return comparisonExpressionEntries.Aggregate(
                string.Empty,
                (x, y) => x + " " + y)
                .Trim();
        }

        /// <summary>
        /// Matches an enum value's name against a token, ignoring case, so and, AND and And all
        /// match And.
        /// </summary>
        private static bool IsOperator<T>(string op, T @operator) where T : struct => @operator.ToString().Equals(op, StringComparison.CurrentCultureIgnoreCase);

        private static Expression ParseExpression(
           ParameterExpression parameter,
           IDictionary<string, Expression> expressions,
           string expr)
        {
            // here is where we eliminate parenthesized expressions
            if (string.IsNullOrEmpty(expr))
            {
                throw new InvalidExpressionException("Empty expression");
            }

            // Kept for error messages, because expr is rewritten as groups are replaced.
            var originalExpr = expr;
            var loop = true;
            var inEmbeddedString = false;
            var parens = new Stack<int>();

            while (loop)
            {
                loop = false;

                // Quotes toggle string mode unless escaped, so parentheses inside a quoted value
                // are ignored.
                for (var idx = 0; idx < expr.Length; idx++)
                {
                    if (expr[idx] == '\'')
                    {
                        if (!IsEmbeddedQuote(expr, idx))
                        {
                            inEmbeddedString = !inEmbeddedString;
                        }
                    }
                    else if (expr[idx] == '(' && !inEmbeddedString)
                    {
                        parens.Push(idx);
                    }
                    else if (expr[idx] == ')' && !inEmbeddedString)
                    {
                        if (parens.Count == 0)
                        {
                            throw new InvalidExpressionException("Parentheses mismatch: " + originalExpr);
                        }

                        var idxOpenParen = parens.Pop();
                        // Closing an inner parenthesis only pops. The whole outermost group is
                        // handed to the recursive call, which deals with the inner ones.
                        if (parens.Count > 0) continue;

                        // recursively parse subexpression, save as a parameter
                        var sub = expr.Substring(idxOpenParen + 1, idx - idxOpenParen - 1);

                        // Example: for (a == 1 or b == 2) and c == 3, the recursive call stores
                        // the OR as "@0" and returns it. This level then stores the same
                        // expression as "@1" and rewrites expr to @1 and c == 3. Names come from
                        // the dictionary count, which only grows, so each name is unique across
                        // all levels.
                        var expression = ParseExpression(parameter, expressions, sub);
                        var varName = "@" + expressions.Count;
                        expressions.Add(varName, expression);

                        expr = (idxOpenParen > 0 ? expr.Substring(0, idxOpenParen) : string.Empty) + varName +
                            (idx < expr.Length - 1 ? expr.Substring(idx + 1) : string.Empty);

                        // The string has changed, so scanning restarts from the beginning. The
                        // stack is empty here because only the outermost close reaches this point,
                        // and string mode is off.
                        loop = true;
                        break;
                    }
                }
            }

            // Opens still on the stack after a full scan mean a missing close; an extra close was
            // already caught during the scan.
            if (parens.Count > 0)
            {
                throw new InvalidExpressionException("Parentheses uneven: " + originalExpr);
            }

            // split on spaces while respecting quotes
            var exprEntries = SplitConditionalExpression(expr).ToList();

            // Now parse the regular expression. Regular expressions are sequences of
            // comparison operations (e.g., before='beforeValue' and after='afterValue')
            // with the conditional operators as binary operators (e.g., or)
            return ParseConditionalExpression(parameter, expressions, exprEntries);
        }

        // Regular expr are Comparison1 op Comparison2 op Comparison3 ...
        // where op is And, Or, etc
        // Perform two passes: one for AND, then for OR
        private static Expression ParseConditionalExpression(
            ParameterExpression parameter,
            IDictionary<string, Expression> expressions,
            IList<string> expressionEntries)
        {

            // Splits the tokens into an alternating list: a token list for each comparison, then
            // an operator string, and so on. For x == 1 or y == 2 and z == 3 it becomes [x == 1],
            // or, [y == 2], and, [z == 3]. An empty list appears where two operators touch or
            // where one comes first.
            var comparisonEntries = new List<object>();
            var entries = new List<string>();
            // Parse out the comparison entries
            foreach (var expressionEntry in expressionEntries)
            {
                if (expressionEntry.IsConditionalOperator())
                {
                    comparisonEntries.Add(entries.ToList());
                    comparisonEntries.Add(expressionEntry);
                    entries.Clear();
                }
                else
                {
                    entries.Add(expressionEntry);
                }
            }

            if (entries.Count > 0)
                comparisonEntries.Add(entries.ToList());

            // A well-formed list has an odd count. A trailing operator, as in a == 1 and, leaves
            // an even count and throws.
            if (comparisonEntries.Count % 2 != 1)
                throw new InvalidExpressionException("Invalid conditional expression: " + ExpressionEntriesToString(expressionEntries));

            // Now all comparison expressions have been recursively parsed,
            // and we must only contend with parse AND and OR operators
            var conditionalOperators = new[] { ConditionalOperator.And, ConditionalOperator.Or };
            var opIndex = 0;
            while (true)
            {
                // AND's will be done first, so keep going until we find no more AND's, then do OR's
                var idx = comparisonEntries.FindLastIndex(x => x is string && IsOperator((string)x, conditionalOperators[opIndex]));
                // Each pass takes the rightmost remaining operator of the current kind. All ANDs
                // are therefore reduced before any OR, and a and b and c groups as a and (b and
                // c).
                if (idx == -1)
                {
                    // No more ops
                    if (++opIndex < conditionalOperators.Length) continue;
                    break;
                }

                // Operators sit at odd positions, and every reduction replaces three slots with
                // one, which keeps that layout.
                if (idx % 2 != 1)
                    throw new InvalidExpressionException("Invalid conditional subexpression: " + ExpressionEntriesToString(expressionEntries));

                // Either side may be a three-token comparison or a placeholder list from an
                // earlier reduction.
                var firstExpression = CreateComparisonExpression(parameter, expressions, (List<string>)comparisonEntries[idx - 1]);
                var secondExpression = CreateComparisonExpression(parameter, expressions, (List<string>)comparisonEntries[idx + 1]);
                var op = ((string)comparisonEntries[idx]).GetConditionalOperator();
                var binding = op.Apply(firstExpression, secondExpression);
                var expressionVar = "@" + expressions.Count;
                expressions.Add(expressionVar, binding);
                // The operator's slot becomes a one-token placeholder list and its neighbours are
                // removed, higher index first so that idx - 1 still points at the left operand.
                // Continuing the example, y == 2 and z == 3 becomes "@k", leaving [x == 1], or,
                // [@k]. The OR pass then yields x == 1 || (y == 2 && z == 3).
                comparisonEntries[idx] = new List<string> { expressionVar };
                comparisonEntries.RemoveAt(idx + 1);
                comparisonEntries.RemoveAt(idx - 1);
            }

            // After all reductions one entry remains: either the last placeholder, or the lone
            // comparison when no operator was present.
            return CreateComparisonExpression(parameter, expressions, (List<string>)comparisonEntries[0]);
        }

        /// <summary>
        /// Turns three tokens (left, op, right) into a comparison, or resolves a one-token
        /// placeholder. Each side is first tried as a property of the parameter. A side that is not
        /// a property becomes a constant typed after the other side's property, so in age &gt; 30
        /// the text 30 is made into a constant of the type of age. A left side whose dotted path
        /// runs through a collection becomes a nested Any call instead.
        /// </summary>
        private static Expression CreateComparisonExpression(
            ParameterExpression parameter,
            IDictionary<string, Expression> expressions,
            IList<string> comparisonExpressionEntries)
        {
            // Handle the case of (item1=='value1' and item2=='value2') or (item3 == 'value3') -> after evaluating the first parenthesized expression,
            // you'll have me, the 'and', my sibling, and my sibling's sibling as the right of an 'or'
            if (comparisonExpressionEntries.Count == 1 && comparisonExpressionEntries[0].StartsWith("@", StringComparison.CurrentCulture))
            {
                // An "@" token names an expression stored by a parenthesized group or by an
                // earlier reduction.
                return expressions[comparisonExpressionEntries[0]];
            }

            if (comparisonExpressionEntries.Count != 3)
            {
                throw new InvalidExpressionException("Comparison not three elements: " + ExpressionEntriesToString(comparisonExpressionEntries));
            }

            // sort out the comparison op
            if (!comparisonExpressionEntries[1].IsComparisonOperator())
            {
                throw new InvalidExpressionException("Unsupported comparison operator: " + ExpressionEntriesToString(comparisonExpressionEntries));
            }

            var leftExpression = CreatePropertyExpression(parameter, comparisonExpressionEntries[0], out var leftType);
            var rightExpression = CreatePropertyExpression(parameter, comparisonExpressionEntries[2], out var rightType);

            // Two property sides must have the same type; when one side is a constant, its type
            // comes from the property side.
            if (leftType != null && rightType != null && leftType != rightType)
            {
                throw new InvalidExpressionException($"Property type mismatch. Left:{leftType.FullName}. Right: {rightType.FullName}.");
            }

            // A dotted left side never matches a property here because the lookup takes a single
            // name, so leftExpression stays null and the path is tested for a collection.
            if (leftExpression == null && ShouldCreateAnyExpression(parameter.Type, comparisonExpressionEntries[0]))
            {
                // The right side is passed as a factory because the type to compare against is
                // only known at the innermost segment. A property on the right is used as it is,
                // and a literal is made into a constant of the compared value's type.
                return CreateAnyExpression(parameter, comparisonExpressionEntries, type => (rightExpression ?? comparisonExpressionEntries[2].CreateConstantExpression(type)));
            }

            if (leftExpression == null)
            {
                leftExpression = comparisonExpressionEntries[0].CreateConstantExpression(rightType);
            }

            var op = comparisonExpressionEntries[1].GetComparisonOperator();

            // When neither side is a property, both constants are built with a null type.
            if (rightExpression == null)
            {
                rightExpression = comparisonExpressionEntries[2].CreateConstantExpression(leftType);
            }

            return op.Apply(leftExpression, rightExpression);
        }

        /// <summary>
        /// Walks the dotted path from the parameter type and reports whether any segment before the
        /// first unknown name is a collection. For orders.sku, where orders is a List&lt;Order&gt;,
        /// the first segment already returns true. String is excluded because it enumerates
        /// characters. Segment names are matched case-sensitively here.
        /// </summary>
        private static bool ShouldCreateAnyExpression(Type sourceType, string propertyIdentifier)
        {
            var parts = propertyIdentifier.Split('.');

            foreach (var part in parts)
            {
                var propertyInfo = sourceType.IsInterface
                    ? GetInterfacesProperty(sourceType, part, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public)
                    : sourceType.GetProperty(part);

                if (propertyInfo == null) return false;

                var propertyType = propertyInfo.PropertyType;

                if (propertyType != typeof(string) && typeof(System.Collections.IEnumerable).IsAssignableFrom(propertyType))
                {
                    // is IEnumerable
                    return true;
                }

                sourceType = propertyType;
            }

            return false;
        }

        /// <summary>
        /// Reads the comparison operator and splits the left path into segments for the recursive
        /// builder.
        /// </summary>
        private static Expression CreateAnyExpression(
            Expression parameter,
            IList<string> comparisonExpressionEntries,
            Func<Type, Expression> right)
        {
            var op = comparisonExpressionEntries[1].GetComparisonOperator();

            return CreateAnyExpression(parameter, comparisonExpressionEntries[0].Split('.'), op, right);
        }

        /// <summary>
        /// Builds nested Any calls: "orders.items.sku == 'x'" becomes x.orders.Any(o =&gt;
        /// o.items.Any(i =&gt; i.sku == "x")). Plain segments become member access. The element
        /// type is an array's element type, otherwise the property type's first generic argument.
        /// </summary>
        private static Expression CreateAnyExpression(
            Expression source,
            string[] parts,
            ComparisonOperator op,
            Func<Type, Expression> right)
        {
            // Segments are matched case-sensitively, and an unknown name throws.
            var firstPart = parts.First();

            var propertyInfo = source.Type.IsInterface
                ? GetInterfacesProperty(source.Type, firstPart, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public)
                : source.Type.GetProperty(firstPart);

            if (propertyInfo == null)
                throw new InvalidExpressionException("Unknown property: " + firstPart);

            var propertyType = propertyInfo.PropertyType;

            if (propertyType != typeof(string) && typeof(System.Collections.IEnumerable).IsAssignableFrom(propertyType))
            {
                // is IEnumerable
                var elementType = propertyType.IsArray
                    ? propertyType.GetElementType()
                    : propertyType.GetGenericArguments().First();

                var parameter = Expression.Parameter(elementType);
                // Enumerable has two public Any overloads, with and without a predicate. The
                // two-parameter one is taken and closed over the element type, for example
                // Any<Order>.
                var method = typeof(Enumerable).GetMethods(BindingFlags.Static | BindingFlags.Public).Where(f => f.Name == "Any").Where(f => f.GetParameters().Length == 2).Single().MakeGenericMethod(elementType);

                // On the last segment each element itself is compared, so tags == 'x' over a
                // List<string> becomes tags.Any(t => t == "x"). Otherwise the rest of the path is
                // built against a fresh element parameter.
                Expression condition = (parts.Length == 1)
                    ? op.Apply(
                        parameter,
                        right(elementType))
                    : CreateAnyExpression(
                        parameter,
                        parts.Skip(1).ToArray(),
                        op,
                        right);

                   return Expression.Call(method,
                       Expression.Property(source, propertyInfo),
                       Expression.Lambda(condition, parameter));
                   
             }

            // A plain last segment compares the member value with the right side, built for that
            // property's type.
            if (parts.Length == 1)
            {
                return op.Apply(
                    GetMemberAccessExpression(source, propertyInfo),
                    right(propertyInfo.PropertyType));
            }

            // A plain middle segment becomes a member access, and the walk continues on its type.
            return CreateAnyExpression(Expression.Property(source, propertyInfo), parts.Skip(1).ToArray(), op, right);
        }

        /// <summary>
        /// Finds a property by a single name, ignoring case and including static properties; for an
        /// interface, the inherited interfaces are searched too. A name that matches nothing, such
        /// as a literal or a dotted path, gives a null expression and a null type.
        /// </summary>
        private static Expression CreatePropertyExpression(Expression parameter, string propertyName, out Type propertyType)
        {

            var propertyInfo = parameter.Type.IsInterface
                ? GetInterfacesProperty(parameter.Type, propertyName, BindingFlags.IgnoreCase | BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public)
                : parameter.Type.GetProperty(propertyName, BindingFlags.IgnoreCase | BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public);

            var expression = GetMemberAccessExpression(parameter, propertyInfo);
            propertyType = (expression as UnaryExpression)?.Operand.Type ?? expression?.Type;
            return expression;
        }

        /// <summary>
        /// Type.GetProperty on an interface does not see members declared on the interfaces it
        /// extends. The type itself is therefore searched first, then each interface it inherits,
        /// and the first match wins.
        /// </summary>
        private static PropertyInfo GetInterfacesProperty(Type implementingType, string propertyName, BindingFlags bindingAttr)
        {
            return new[] { implementingType }
                .Union(implementingType.GetInterfaces())
                .Select(type => type.GetProperty(propertyName, bindingAttr))
                .FirstOrDefault(property => property != null);
        }

        /// <summary>
        /// Passes a missing property through as null so callers can treat the token as a literal.
        /// </summary>
        private static Expression GetMemberAccessExpression(Expression parameter, PropertyInfo property)
        {
            return property == null ? null : Expression.MakeMemberAccess(parameter, property);
        }
    }
}
