/*
 * Adapts a DataTable and its rows to the wrapper interfaces, so OdbcHelper can read schema rows
 * through a string indexer.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace Repository.UserDirectoryConnectors.ODBC.Helper
{
    internal class DataTableWrapper : IDataTableWrapper
    {
        private readonly DataTable _dataTable;

        public DataTableWrapper(DataTable dataTable)
        {
            _dataTable = dataTable;
        }

        /// <summary>
        /// Lazy, so each enumeration walks the rows again and creates new wrappers.
        /// </summary>
        public IEnumerable<IDataRowWrapper> Rows => ToIEnumerable(_dataTable.Rows.GetEnumerator());

        private static IEnumerable<IDataRowWrapper> ToIEnumerable(IEnumerator enumerator)
        {
            while (enumerator.MoveNext())
                yield return new DataRowWrapper((DataRow)enumerator.Current);
        }
    }

    internal class DataRowWrapper : IDataRowWrapper
    {
        private readonly DataRow _dataRow;

        public DataRowWrapper(DataRow dataRow)
        {
            _dataRow = dataRow;
        }

        /// <summary>
        /// The as cast gives null for DBNull or any value that is not a string; a missing column
        /// still throws from DataRow.
        /// </summary>
        public string this[string key] => _dataRow[key] as string;
    }
}
