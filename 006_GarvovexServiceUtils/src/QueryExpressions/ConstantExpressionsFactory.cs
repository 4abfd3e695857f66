/*
 * Turns a raw query literal into a LINQ ConstantExpression. CreateConstantExpression takes one of
 * three paths. With a known property type it removes the single quotes that char, string, string[]
 * and DateTime need, then converts to that type. With no type, a quoted literal becomes a string.
 * An unquoted literal gets the first non-textual type whose parser accepts it. Both
 * TryConvertValue overloads draw on the shared TypeConverters table, and the order of its keys
 * decides which type an unquoted literal gets. Bad input surfaces as InvalidExpressionException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;

namespace Garvovex.ServiceUtils.QueryExpressions
{
    internal static class ConstantExpressionsFactory
    {
        /// <summary>
        /// TryParse-style converter: returns false and sets result to null when the text does not
        /// parse.
        /// </summary>
        private delegate bool ConvertFromString(string value, out object result);

        /// <summary>
        /// Keyed by Type.FullName. Integer types parse with NumberStyles.Integer, floating types
        /// with NumberStyles.Any, all under the invariant culture. DateTime values are adjusted to
        /// UTC. String and Object accept any text unchanged. For example, "10" under System.Int16
        /// yields a boxed short 10.
        /// </summary>
        private static readonly IDictionary<string, ConvertFromString> TypeConverters = new Dictionary<string, ConvertFromString>
        {
            { "System.Int16", (string value, out object o) => { short r; var b=short.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out r); o=b?r:null; return b; } },
            { "System.Int32", (string value, out object o) => { int r; var b=int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out r); o=b?r:null; return b; } },
            { "System.Int64", (string value, out object o) => { long r; var b=long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out r); o=b?r:null; return b; } },
            { "System.UInt16", (string value, out object o) => { ushort r; var b=ushort.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out r); o=b?r:null; return b; } },
            { "System.UInt32", (string value, out object o) => { uint r; var b=uint.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out r); o=b?r:null; return b; } },
            { "System.UInt64", (string value, out object o) => { ulong r; var b=ulong.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out r); o=b?r:null; return b; } },
            { "System.SByte", (string value, out object o) => { sbyte r; var b=sbyte.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out r); o=b?r:null; return b; } },
            { "System.Byte", (string value, out object o) => { byte r; var b=byte.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out r); o=b?r:null; return b; } },
            { "System.Char", (string value, out object o) => { char r; var b=char.TryParse(value, out r); o=b?r:null; return b; } },
            { "System.Single", (string value, out object o) => { float r; var b=float.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out r); o=b?r:null; return b; } },
            { "System.Double", (string value, out object o) => { double r; var b=double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out r); o=b?r:null; return b; } },
            { "System.Decimal", (string value, out object o) => { decimal r; var b=decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out r); o=b?r:null; return b; } },
            { "System.Boolean", (string value, out object o) => { bool b, r;  b=bool.TryParse(value, out r); o=b?r:null; return b; } },
            { "System.DateTime", (string value, out object o) => { DateTime r; var b=DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out r); o=b?r:null; return b; } },
            { "System.Guid", (string value, out object o) => { Guid r; var b=Guid.TryParse(value, out r); o=b?r:null; return b; } },
            { "System.String", (string value, out object o) => { o=value; return true; } },
            { "System.Object", (string value, out object o) => { o=value; return true; } },
        };

        /// <summary>
        /// Untyped null constant, returned when the literal null is given for a nullable target.
        /// </summary>
        private static readonly ConstantExpression NullConstant = Expression.Constant(null);

        #region "Constant expressions factory"

        /// <summary>
        /// value is the raw token, still quoted if quoted; propertyType may be null when the
        /// compared member's type is unknown.
        /// </summary>
        public static Expression CreateConstantExpression(this string value, Type propertyType)
        {
            //Convert Constant
            object constant;

            if (propertyType != null)
            {
                // Only the unquoted word null counts here: for a string property, null gives a
                // null constant while 'null' gives the text "null". For a non-nullable int, "null"
                // falls through to conversion and fails with InvalidExpressionException.
                if (IsNullable(propertyType) && value == "null")
                {
                    return NullConstant;
                }

                if (propertyType == typeof(char) || propertyType == typeof(string) || propertyType == typeof(string[]) || propertyType == typeof(DateTime))
                {
                    // Quotes are required for these types, e.g. "'abc'" becomes "abc". A lone "'"
                    // is rejected by the length check. For string[], the result is a single
                    // string, because the converter lookup strips "[]".
                    if (value.Length < 2 || value[0] != '\'' || value[value.Length - 1] != '\'')
                    {
                        throw new InvalidExpressionException("Constant missing quote for type '" + propertyType.Name + "' in: " + value);
                    }

                    value = value.Substring(1, value.Length - 2);
                }

                // For a type that is neither an enum nor in the table, TryConvertValue throws a
                // plain Exception rather than returning false.
                if(!TryConvertValue(value, propertyType, out constant))
                {
                    throw new InvalidExpressionException("Constant type conversion failed for type '" + propertyType.Name + "' in : " + value);
                }
            }
            else if (value.Length > 1 && value[0] == '\'' && value[value.Length - 1] == '\'')
            {
                // With no property type, a quoted literal is always kept as a string with its
                // quotes removed.
                if (!TryConvertValue(value.Substring(1, value.Length - 2), typeof(string), out constant))
                {
                    throw new InvalidExpressionException("Constant string conversion failed: " + value);
                }
            }
            else
            {
                // Since constant is unquoted, we should try ConvertFromString(s) where TypeConverters only contains
                // Parseables that aren't Textual in nature, ie.. (bool, DateTime, Guid).
                // This eliminates the possibility of unboxing strings representing numerics as numeric values
                // which are sorted alphabetically.
                if(!TryConvertValue(value, out constant, true))
                {
                    // Reached when the token matches none of the numeric, boolean, DateTime or
                    // Guid formats, e.g. abc.
                    throw new InvalidExpressionException("Constant string conversion failed: " + value); 
                }
            }

            // A Nullable<T> property gets a constant of its own type, so the two can be compared.
            if (propertyType != null && Nullable.GetUnderlyingType(propertyType) != null)
            {
                return Expression.Constant(constant, propertyType);
            }

            // The constant takes the runtime type of the parsed value, so an untyped "10" yields a
            // short constant.
            return Expression.Constant(constant);
        }

        private static bool IsNullable(Type type)
        {
            // True for reference types and Nullable<T>, e.g. string and int? give true, int gives
            // false.
            return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
        }

        private static bool TryConvertValue(string value, Type conversionType, out object result)
        {
            // Unwraps Nullable<T> so that int? uses the System.Int32 converter.
            conversionType = Nullable.GetUnderlyingType(conversionType) ?? conversionType;

            if (conversionType.IsEnum)
            {
                try
                {
                    // Matching ignores case. Enum.Parse also accepts numeric text, so "5" parses
                    // even when no member has that value.
                    result = Enum.Parse(conversionType, value, true);
                    return true;
                }
                catch( Exception e ) 
                {
                    result = null; 
                    return false;
                }
            } 
            else if (TryGetTypeConverter(conversionType, out var converter))
            {
                return converter(value, out result);
            }

            throw new Exception("Conversion to " + conversionType.FullName + " not supported");
        }

        /// <summary>
        /// Since we don't have a constant of type to lest us build, parse the string value to the first type in the converter table that accepts it.
        /// For example: The integer 10 would be parsed as Int16, the first type that represents it.
        /// Then, produce an expression constant out of parsed value.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="convertedValue"></param>
        /// <param name="excludeTextualTypes">true / false to exclude string and char from conversion. I.e. for unquoted rvalues in sql.</param>
        /// <returns></returns>
        private static bool TryConvertValue(string value, out object convertedValue, bool excludeTextualTypes = true)
        {
            convertedValue = null;

            // Keys are mapped back to Types. Object is always dropped; char and string are dropped
            // when excludeTextualTypes is true, so an unquoted literal never becomes text.
            IEnumerable<Type> types = TypeConverters.Keys
                .Select(Type.GetType)    // include named assembly types that we can infer
                .Where(x => (x != typeof(object)) && (excludeTextualTypes ? x != typeof(char) && x != typeof(string) : true));    // exclude object, char and string if necessary.


            foreach (var conversionType in types)
            {
                // The first type that parses wins. "10" becomes Int16, "70000" overflows Int16 and
                // becomes Int32, "1.5" fails every integer type and becomes Single, and "true"
                // becomes Boolean.
                if (TryConvertValue(value, conversionType, out convertedValue))
                    return true;
            }

            return false;
        }

        private static bool TryGetTypeConverter(Type type, out ConvertFromString converter)
        {
            if (type == null || type.FullName == null)
            {
                converter = null;
                return false;
            }

            // Removing "[]" lets an array type use its element type's converter, e.g.
            // System.String[] resolves to System.String.
            var typeName = type.FullName.Replace("[]", string.Empty);

            return TypeConverters.TryGetValue(typeName, out converter);
        }
        #endregion

    }
}
