/*
 * Exposes a table as a sequence of string-indexed row wrappers.
 */
using System.Collections.Generic;

namespace Repository.UserDirectoryConnectors.ODBC.Helper
{
    public interface IDataTableWrapper
    {
        IEnumerable<IDataRowWrapper> Rows { get; }
    }
}
