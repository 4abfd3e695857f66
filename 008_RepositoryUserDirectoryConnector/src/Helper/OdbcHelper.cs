/*
 * Decides whether every requested table name appears in schema rows supplied as wrapped tables,
 * matching either schema-qualified or bare names.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Repository.UserDirectoryConnectors.ODBC.Helper
{
    public static class OdbcHelper
    {
        /// <summary>
        /// Returns false for duplicate or blank names. Square brackets and double quotes are
        /// stripped first, so "[Sheet1$]" is compared as "Sheet1$". A row for table Users in schema
        /// dbo marks "dbo.Users" if that name was requested, or else "Users"; matching is exact and
        /// case-sensitive. The method returns true as soon as every name has been marked.
        /// </summary>
        public static bool TablesExists(List<string> tableNames, IList<IDataTableWrapper> dataTables)
        {
            if (tableNames.Distinct().Count() != tableNames.Count() || tableNames.Any(string.IsNullOrWhiteSpace)) return false;

            var tableNamesClean = new List<string>();
            tableNames.ForEach(x => tableNamesClean.Add(Regex.Replace(x, @"[[\]\""]", string.Empty)));
            var tablesState = tableNamesClean.ToDictionary(x => x, x => false);

            foreach (var dataTable in dataTables)
            {
                foreach (var row in dataTable.Rows)
                {
                    var tableName = SafeGetRowValue(row, "TABLE_NAME");
                    var tableSchema = SafeGetRowValue(row, "TABLE_SCHEM");

                    // Falls back to TABLE_OWNER when TABLE_SCHEM is missing, null or empty.
                    if (string.IsNullOrEmpty(tableSchema))
                        tableSchema = SafeGetRowValue(row, "TABLE_OWNER");

                    var fullTableName = tableSchema + "." + tableName;

                    if (tablesState.ContainsKey(fullTableName))
                        tablesState[fullTableName] = true;
                    else if (tablesState.ContainsKey(tableName))
                        tablesState[tableName] = true;
                    else
                        continue;

                    if (tablesState.Values.All(t => t))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gives an empty string when the lookup throws, for example for a column that the schema
        /// table lacks.
        /// </summary>
        private static string SafeGetRowValue(IDataRowWrapper row, string key)
        {
            var output = "";

            try
            {
                output = row[key];
            }
            catch
            {
                // Ignore
            }

            return output;
        }
    }
}
