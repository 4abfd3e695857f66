/*
 * Declares the contract for reading ODBC catalog metadata (database names, owners, tables and
 * views, columns, data types, table relations) and for the connection unlock steps. It also
 * declares the shared types that these calls and the native bulk reader use: a creation mode, two
 * unlock delegates, an exception that carries an ODBC return code, and the per-query reader
 * settings. Each metadata call takes its connection string as an argument. The connector passes
 * its connection type both as connectionType and as driverName.
 */
using System.Collections.Generic;
using System.Data.Odbc;
using Garvovex.Connectors.SDK.Common.DataContracts;

namespace OdbcWrapper
{
    /// <summary>
    /// Metadata access through the native ODBC driver manager; instances come from OdbcWrapper.Create.
    /// </summary>
    public interface IOdbcWrapper
    {
        IList<string> GetDatabaseNames(string connectionString, string connectionType, string driverName);

        IList<string> GetDatabaseOwners(string connectionString, string connectionType, string driverName);

        IList<string> GetTablesAndViews(string connectionString, string connectionType, string catalog, string owner, string driverName);

        IList<FieldInfo> GetColumns(string connectionString, string connectionType, string catalog, string owner, string table, string driverName);

        IList<KeyValuePair<string, string>> GetDataTypes(string connectionString, string connectionType);

        /// <summary>
        /// Unlike the other catalog calls, this one takes no connectionType argument, only the
        /// driver name.
        /// </summary>
        List<TableRelationsInfo> GetTableRelations(string connectionString, string catalog, string owner, string table, string driverName);

        void UnlockSimbaDriver(string connectionString);

        /// <summary>
        /// Works on a connection that is already open; OdbcConnectorSourceConnection.Open calls it
        /// right after Open and disposes the connection if it throws.
        /// </summary>
        void UnlockConnection(OdbcConnection connection, string connectionString, string driverName);

        void AddApplicationToSnowlakeConnection(OdbcConnection connection, string applicationName);
    }

    public enum OdbcWrapperCreateMode
    {
        Automatic,
        Odbc32,
        Odbc64
    }

    public delegate void UnlockDriverDelegate(System.IntPtr stmtHandle, string connectionString);

    /// <summary>
    /// StdCall with Unicode strings, so native code can invoke it and hand over the key as a UTF-16
    /// string; the outcome is reported as an ODBC return code.
    /// </summary>
    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public delegate SqlReturnCode UnlockFunctionCallbackDelegate(string unlockKey);

    public class NativeOdbcException : System.Exception
    {
        /// <summary>
        /// Keeps the native return code, so a caller can tell SqlError from SqlInvalidHandle and
        /// the other codes.
        /// </summary>
        public NativeOdbcException(string message, SqlReturnCode returnCode) : base(message)
        {
            ReturnCode = returnCode;
        }

        public SqlReturnCode ReturnCode { get; }
    }

    /// <summary>
    /// Settings of one NativeOdbcReader query (fetch size, binding mode, timeout in seconds, buffer limits).
    /// </summary>
    public class BulkReaderConfig
    {
        public int FetchSize { get; set; }
        /// <summary>
        /// ColumnMode starts as true while the int settings start at 0; the reader factory turns
        /// ColumnMode off only when the metadata holds a ColumnMode property that parses as false.
        /// </summary>
        public bool ColumnMode { get; set; } = true;
        public int Timeout { get; set; }
        public int MaxStringLength { get; set; }
        public int MaxFieldBufferSize { get; set; }
        public int MaxTotalBufferSize { get; set; }
    }
}
