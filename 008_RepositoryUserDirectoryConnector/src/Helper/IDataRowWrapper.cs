/*
 * Read-only string access to a row's values by column name.
 */
namespace Repository.UserDirectoryConnectors.ODBC.Helper
{
    public interface IDataRowWrapper
    {
        string this[string key] { get; }
    }
}
