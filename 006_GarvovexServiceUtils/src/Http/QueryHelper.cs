/*
 * Joins a resource path and query parameters into a relative URI string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Garvovex.ServiceUtils.Http
{
    public class QueryHelper
    {
        public static string CreateUri(string resource, Dictionary<string, string> parameters)
        {
            // Only the values are URL-encoded; keys are inserted as given. Null values become
            // empty, so {"q":"a b","x":null} gives "q=a+b&x=".
            var queryString = parameters == null
                ? null
                : string.Join("&", parameters.Keys.Select(k => $"{k}={WebUtility.UrlEncode(parameters[k] ?? string.Empty)}"));

            var url = RemoveExtraSlashes(resource);
            // A null or empty parameter set returns the cleaned path without a "?".
            return string.IsNullOrEmpty(queryString)
                ? url
                : $"{url}?{queryString}";
        }

        private static string RemoveExtraSlashes(string path)
        {
            // Runs of slashes are first collapsed, then any leading and trailing slash is trimmed.
            // Example: "/api//items/" becomes "api/items".
            return Regex.Replace(Regex.Replace(path, "\\/+", "/"), "^\\/+|\\/+$", string.Empty);
        }
    }
}
