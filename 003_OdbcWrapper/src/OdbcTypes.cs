/*
 * Mirrors ODBC constants and C structures for native interop: return codes, SQL and C data type
 * codes, statement attributes, row status values and the statement handle type. It also defines
 * sequential date, time, timestamp and GUID structs whose layout matches the driver's buffers
 * field for field. Two plain enums, for metadata kinds and a 64/86 resource mode, carry no native
 * values.
 */
using System.Runtime.InteropServices;

namespace OdbcWrapper
{
    // Values as in the ODBC headers (sql.h, sqlext.h, sqlucode.h).
    public enum SqlReturnCode : short
    {
        SqlInvalidHandle = -2,
        SqlError = -1,
        SqlSuccess = 0,
        SqlSuccessWithInfo = 1,
        SqlStillExecuting = 2,
        /// <summary>
        /// A fetch past the last row returns SqlNoData (100), the same value as
        /// UtilsConstants.OdbcFetchResults.SqlNoData.
        /// </summary>
        SqlNeedData = 99,
        SqlNoData = 100
    }

    public enum SqlDataTypes : short
    {
        /// <summary>
        /// A SQL Server-specific type code, outside the standard ODBC range.
        /// </summary>
        SQL_SS_XML = -152,
        SQL_GUID = -11,
        SQL_WLONGVARCHAR = -10,
        SQL_WVARCHAR = -9,
        SQL_WCHAR = -8,
        SQL_BIT = -7,
        SQL_TINYINT = -6,
        SQL_BIGINT = -5,
        SQL_LONGVARBINARY = -4,
        SQL_VARBINARY = -3,
        SQL_BINARY = -2,
        SQL_LONGVARCHAR = -1,
        SQL_UNKNOWN_TYPE = 0,
        SQL_CHAR = 1,
        SQL_NUMERIC = 2,
        SQL_DECIMAL = 3,
        SQL_INTEGER = 4,
        SQL_SMALLINT = 5,
        SQL_FLOAT = 6,
        SQL_REAL = 7,
        SQL_DOUBLE = 8,
        SQL_DATE = 9,
        SQL_TIME = 10,
        SQL_TIMESTAMP = 11,
        SQL_VARCHAR = 12,
        /// <summary>
        /// These are the ODBC 3 codes for date, time and timestamp; 9, 10 and 11 above are their
        /// ODBC 2 counterparts, and both sets are listed so that either can be matched.
        /// </summary>
        SQL_TYPE_DATE = 91,
        SQL_TYPE_TIME = 92,
        SQL_TYPE_TIMESTAMP = 93
    }

    public enum SqlCDataTypes : short
    {
        /// <summary>
        /// The signed C types are the base type plus SQL_SIGNED_OFFSET (-20): SQL_C_SLONG is 4 +
        /// (-20) = -16, SQL_C_SSHORT is 5 + (-20) = -15, and SQL_C_SBIGINT is SQL_BIGINT -5 + (-20)
        /// = -25.
        /// </summary>
        SQL_C_SBIGINT = -25,
        SQL_C_SLONG = -16,
        SQL_C_SSHORT = -15,
        SQL_C_GUID = -11,
        SQL_C_WCHAR = -8,
        SQL_C_BIT = -7,
        SQL_C_CHAR = 1,
        SQL_C_DOUBLE = 8,
        SQL_C_TYPE_DATE = 91,
        SQL_C_TYPE_TIME = 92,
        SQL_C_TYPE_TIMESTAMP = 93
    }

    public enum StatementAttribute
    {
        SQL_ATTR_QUERY_TIMEOUT = 0,
        /// <summary>
        /// A value of 0 here means column-wise binding; row-wise binding sets it to the size of one
        /// row structure.
        /// </summary>
        SQL_ATTR_ROW_BINDING_TYPE = 5,
        /// <summary>
        /// The driver writes one RowStatus entry per row in the block and stores the number of rows
        /// fetched through ROWS_FETCHED_PTR.
        /// </summary>
        SQL_ATTR_ROW_STATUS_PTR = 25,
        SQL_ATTR_ROWS_FETCHED_PTR = 26,
        SQL_ATTR_ROW_ARRAY_SIZE = 27
    }

    /// <summary>
    /// Short, so each status entry is 2 bytes wide, as the driver writes it.
    /// </summary>
    public enum RowStatus : short
    {
        SQL_ROW_SUCCESS = 0,
        SQL_ROW_DELETED = 1,
        SQL_ROW_UPDATED = 2,
        SQL_ROW_NOROW = 3,
        SQL_ROW_ADDED = 4,
        SQL_ROW_ERROR = 5,
        SQL_ROW_SUCCESS_WITH_INFO = 6
    }

    public enum OdbcMetadataType
    {
        DatabaseList,
        SchemaList,
        TablesAndViewsList,
        ColumnList,
        DataTypes
    }

    public enum ResourceMode
    {
        Mode64,
        Mode86
    }

    public static class SqlHandleType
    {
        /// <summary>
        /// The same value as UtilsConstants.OdbcFlags.SqlHandleStmt.
        /// </summary>
        public const ushort SQL_HANDLE_STMT = 3;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SqlDate
    {
        public short year;
        public ushort month;
        public ushort day;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SqlTime
    {
        public ushort hour;
        public ushort minute;
        public ushort second;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SqlTimeStamp
    {
        public short year;
        public ushort month;
        public ushort day;
        public ushort hour;
        public ushort minute;
        public ushort second;
        /// <summary>
        /// ODBC stores the fraction in billionths of a second; six 2-byte fields plus this 4-byte
        /// int give a 16-byte struct.
        /// </summary>
        public int fraction;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SqlGuid
    {
        public uint Data1;
        public ushort Data2;
        public ushort Data3;
        /// <summary>
        /// A fixed buffer keeps the 8 bytes inline, so the struct is 4 + 2 + 2 + 8 = 16 bytes,
        /// which requires unsafe.
        /// </summary>
        public fixed byte Data4[8];
    }

    /// <summary>
    /// One column's bound data array and its length/indicator array (8-byte SQLLEN per row).
    /// </summary>
    public unsafe struct ColumnBuffer
    {
        public int BytesSize;
        public long* StatusPtr;
        public void* BufferPtr;
    }
}
