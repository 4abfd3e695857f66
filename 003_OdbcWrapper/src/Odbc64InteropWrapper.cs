/*
 * Declares P/Invoke entry points into the ODBC driver manager sized for a 64-bit process: handles
 * and pointer-width lengths are nint or long, matching SQLHANDLE and SQLLEN. Each character
 * function binds an explicit W export with ExactSpelling, so the runtime never probes for name
 * variants and all text is UTF-16. Several exports, SQLBindCol, SQLGetData and SQLSetEnvAttr, are
 * declared more than once under different managed signatures, letting callers choose how the
 * target buffer or value crosses the boundary. Callers follow the usual ODBC order: environment,
 * connection, statement, execute or catalog query, fetch and read, then free.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace OdbcWrapper
{
    internal class Odbc64InteropWrapper
    {
        /// <summary>
        /// On Windows the driver manager keeps this file name in both bitnesses; the process's own
        /// bitness decides which copy loads.
        /// </summary>
        private const string Target = "odbc32.dll";
        /// <summary>
        /// Public so that every declaration shares one convention; on x64 there is a single calling
        /// convention and this setting has no effect, while on x86 it must match the native
        /// exports.
        /// </summary>
        public const CallingConvention DefaultCallingConvention = CallingConvention.StdCall;
        
        /// <summary>
        /// Each name length is a count of UTF-16 characters, or the ODBC null-terminated marker.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLConnectW", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = DefaultCallingConvention)]
        public static extern short SQLConnectW(
            nint connectionHandle,                    // SQLHDBC
            [MarshalAs(UnmanagedType.LPWStr)] string serverName,                    // SQLWCHAR*
            short nameLength1,                 // SQLSMALLINT
            [MarshalAs(UnmanagedType.LPWStr)] string userName,                       // SQLWCHAR*
            short nameLength2,                 // SQLSMALLINT
            [MarshalAs(UnmanagedType.LPWStr)] string authentication,                   // SQLWCHAR*
            short nameLength3                   // SQLSMALLINT
        );

        /// <summary>
        /// cbConnStrOutMax counts characters and must not exceed the StringBuilder capacity; if
        /// pcbConnStrOut comes back larger than the buffer, the returned string was truncated.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLDriverConnectW", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = DefaultCallingConvention)]
        public static extern short SQLDriverConnectW(nint hdbc, nint hwnd, 
            [MarshalAs(UnmanagedType.LPWStr)] string szConnStrIn, short cbConnStrIn, 
             StringBuilder szConnStrOut, short cbConnStrOutMax, out short pcbConnStrOut, ushort fDriverCompletion);

        /// <summary>
        /// No wide variant exists for these allocation functions, so the entry point is the plain
        /// name.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLAllocConnect", CallingConvention = DefaultCallingConvention)]
        public static extern short SQLAllocConnect(nint environmentHandle, out nint connectionHandle);

        [DllImport(Target, EntryPoint = "SQLAllocEnv", CallingConvention = DefaultCallingConvention)]
        public static extern short SQLAllocEnv(out nint environmentHandle);

        /// <summary>
        /// Both buffers are UTF-16; the driver writes the attributes it still needs into
        /// outConnection, and the caller calls again with a filled-in string until the connect
        /// completes.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLBrowseConnectW", ExactSpelling = true, CharSet = (CharSet.Unicode), CallingConvention = DefaultCallingConvention)]
        public static extern short SQLBrowseConnectW(nint handleConnection, StringBuilder connectionString, short stringLength,
            StringBuilder outConnection, short bufferLength, out short stringLength2Ptr);

        /// <summary>
        /// For string info types ODBC measures outBufferMaxLength in bytes even in the wide
        /// function, so a StringBuilder of N characters supports a maximum of 2N.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLGetInfoW", ExactSpelling = true, CharSet = (CharSet.Unicode), CallingConvention = DefaultCallingConvention)]
        public static extern short SQLGetInfoW(nint handleConnection, 
            short infoType, StringBuilder outBuffer, short outBufferMaxLength, out short outBufferLength);

        [DllImport(Target, EntryPoint = "SQLAllocHandle", CallingConvention = DefaultCallingConvention)]
        public static extern short SQLAllocHandle(ushort handleType, nint inputHandle, out nint outputHandle);

        /// <summary>
        /// Record numbers start at 1; callers step recNumber upward until the call reports no data.
        /// sqlState needs six characters, five plus a terminator, and bufferLength counts
        /// characters of messageText.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLGetDiagRecW", ExactSpelling = true, CharSet = (CharSet.Unicode), CallingConvention = DefaultCallingConvention)]
        public static extern short SQLGetDiagRecW(short handleType, nint handle, short recNumber, StringBuilder sqlState,
            out int nativeError, StringBuilder messageText, short bufferLength, out short textLength);

        /// <summary>
        /// This overload carries a pointer-sized value, suited to pointer attributes or integer
        /// values placed in the pointer slot.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLSetEnvAttr", SetLastError = true, CallingConvention = DefaultCallingConvention)]
        public static extern short SQLSetEnvAttr(nint envHandle, int attribute, nint attrValue, int stringLength);

        /// <summary>
        /// Same native export as the overload above; this one takes the attribute as a 32-bit
        /// integer value.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLSetEnvAttr", SetLastError = true, CallingConvention = DefaultCallingConvention)]
        public static extern short SQLSetEnvAttr(nint envHandle, int attribute, int attrValue, int stringLength);

        /// <summary>
        /// Integer attributes go directly in attrValue, and stringLength tells the driver how to
        /// read it.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLSetStmtAttrW", ExactSpelling = true, SetLastError = true, CallingConvention = DefaultCallingConvention)]
        public static extern short SQLSetStmtAttrW(nint statementHandle, int attribute, nint attrValue, int stringLength);

        /// <summary>
        /// rowNumber is pointer-width on 64-bit, matching SQLSETPOSIROW; operation and lockType are
        /// 16-bit ODBC codes.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLSetPos", SetLastError = true, CallingConvention = DefaultCallingConvention)]
        public static extern short SQLSetPos(nint stmtHandle, ulong rowNumber, ushort operation, ushort lockType);

        /// <summary>
        /// The attribute arrives in the pointer-sized out value; stringLength is only filled for
        /// string attributes.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLGetStmtAttrW", ExactSpelling = true, SetLastError = true, CallingConvention = DefaultCallingConvention)]
        public static extern short SQLGetStmtAttrW(nint statementHandle, int attribute, out nint attrValue, int bufferLength, out int stringLength);

        /// <summary>
        /// ODBC keeps the addresses handed to SQLBindCol and writes into them on every later fetch,
        /// so the target and indicator memory must stay allocated and unmoved until the columns are
        /// unbound or the statement is freed. Every SQLBindCol overload below binds this same
        /// export and differs only in how the target is passed.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLBindCol", CallingConvention = DefaultCallingConvention)]
        public static extern short SQLBindCol(nint statementHandle, ushort columnNumber, short targetType, nint  targetValue,
            long bufferLength, out nint strLenOrInd);
        
        /// <summary>
        /// Raw pointers let a caller pass unmanaged or pinned memory directly; the call requires an
        /// unsafe context.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLBindCol", CallingConvention = DefaultCallingConvention)]
        public static extern unsafe short SQLBindColPtr(nint statementHandle, ushort columnNumber, short targetType, void* targetValue,
            long bufferLength, long* strLenOrInd);

        /// <summary>
        /// HandleRef keeps the wrapping object alive only for the duration of this call, not for
        /// the later fetches that write into the buffer.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLBindCol", CallingConvention = DefaultCallingConvention)]
        public static extern short SQLBindCol(nint statementHandle, ushort columnNumber, short targetType, HandleRef targetValue,
            long bufferLength, nint strLenOrInd);

        /// <summary>
        /// Takes addresses the caller allocated, for example with Marshal.AllocHGlobal, so the
        /// memory outlives the call.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLBindCol", CallingConvention = DefaultCallingConvention)]
        public static extern short SQLBindCol(nint statementHandle, ushort columnNumber, short targetType, [Out] nint targetValue,
            long bufferLength, [Out] nint strLenOrInd);

        [DllImport(Target, EntryPoint = "SQLBindCol", CallingConvention = DefaultCallingConvention)]
        public static extern short SQLBindCol(nint statementHandle, ushort columnNumber, short targetType,
            [In, Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 100)] string[] targetValue,
            long bufferLength, [In, Out] nint strLenOrInd);

        /// <summary>
        /// Depending on fieldIdentifier, the driver fills either the string buffer or
        /// numericAttribute, which is SQLLEN-sized on 64-bit.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLColAttributeW", ExactSpelling = true, CharSet = (CharSet.Unicode), CallingConvention = DefaultCallingConvention)]
        public static extern short SQLColAttributeW(nint statementHandle, ushort columnNumber, ushort fieldIdentifier,
            StringBuilder characterAttributePtr, short bufferLength, out short stringLength, out long numericAttribute);

        /// <summary>
        /// bufferLength counts characters of columnName; nameLength excludes the terminator.
        /// columnSize is an unsigned pointer-width SQLULEN.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLDescribeColW", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = DefaultCallingConvention)]
        public static extern short SQLDescribeColW(nint statementHandle, ushort columnNumber, 
                                                         StringBuilder columnName, short bufferLength, out short nameLength, out short dataType,
                                                         out ulong columnSizePtr, out short decimalDigitsPtr, out short nullablePtr);
       
        /// <summary>
        /// A null string marshals as a null pointer, meaning that argument is not restricted; each
        /// matching table becomes one result-set row read with the fetch functions.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLTablesW", ExactSpelling = true, CharSet = (CharSet.Unicode), CallingConvention = DefaultCallingConvention)]
        public static extern short SQLTablesW(nint statementHandle,
                                              [MarshalAs(UnmanagedType.LPWStr)] string catalogName, short nameLength1,
                                              [MarshalAs(UnmanagedType.LPWStr)] string schemaName, short nameLength2,
                                              [MarshalAs(UnmanagedType.LPWStr)] string tableName, short nameLength3,
                                              [MarshalAs(UnmanagedType.LPWStr)] string tableType, short nameLength4);

        /// <summary>
        /// Produces one result-set row per column that matches the catalog, schema, table and
        /// column filters.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLColumnsW", ExactSpelling = true, CharSet = (CharSet.Unicode), CallingConvention = DefaultCallingConvention)]
        public static extern short SQLColumnsW(nint statementHandle,
                                              [MarshalAs(UnmanagedType.LPWStr)] string catalogName, short nameLength1,
                                              [MarshalAs(UnmanagedType.LPWStr)] string schemaName, short nameLength2,
                                              [MarshalAs(UnmanagedType.LPWStr)] string tableName, short nameLength3,
                                              [MarshalAs(UnmanagedType.LPWStr)] string columnName, short nameLength4);

        /// <summary>
        /// dataType selects one SQL type, or all types; each supported type is returned as a
        /// result-set row.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLGetTypeInfoW", ExactSpelling = true, CharSet = (CharSet.Unicode), CallingConvention = DefaultCallingConvention)]
        public static extern short SQLGetTypeInfoW(nint statementHandle, short dataType);

        /// <summary>
        /// Advances to the next row; when no rows remain it returns the no-data code instead of
        /// success.
        /// </summary>
        [DllImport(Target, CallingConvention = DefaultCallingConvention)]
        public static extern short SQLFetch(nint statementHandle);

        /// <summary>
        /// FetchOffset is SQLLEN-sized and is used only by orientations that take a row offset.
        /// </summary>
        [DllImport(Target, CallingConvention = DefaultCallingConvention)]
        public static extern short SQLFetchScroll(nint statementHandle, ushort FetchOrientation, long FetchOffset);

        [DllImport(Target, CallingConvention = DefaultCallingConvention)]
        public static extern short SQLFreeStmt(nint statementHandle,ushort option);

        [DllImport(Target, CallingConvention = DefaultCallingConvention)]
        public static extern short SQLFreeEnv(nint environmentHandle);

        [DllImport(Target, CallingConvention = DefaultCallingConvention)]
        public static extern short SQLDisconnect(nint connectionHandle);
        
        /// <summary>
        /// Free statements before their connection and connections before their environment, since
        /// a parent cannot be freed while children remain.
        /// </summary>
        [DllImport(Target, CallingConvention = DefaultCallingConvention)]
        public static extern short SQLFreeHandle(ushort handleType, nint inputHandle);

        /// <summary>
        /// textLength counts UTF-16 characters, or is the null-terminated marker.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLExecDirectW", ExactSpelling = true, CharSet = (CharSet.Unicode), CallingConvention = DefaultCallingConvention)]
        public static extern short SQLExecDirectW(nint statementHandle,
            [MarshalAs(UnmanagedType.LPWStr)] string statementText,[MarshalAs(UnmanagedType.I4)]int textLength);

        /// <summary>
        /// Declared private, so it can be called only inside this class; other code reads
        /// diagnostics through SQLGetDiagRecW.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLErrorW", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = DefaultCallingConvention)]
        private static extern short SQLErrorW(nint environmentHandle, nint connectionHandle,
            nint statementHandle, StringBuilder sqlstate, out int nativeError,
            StringBuilder messageText, short bufferLength, out short textLength);

        /// <summary>
        /// The column count is an SQLSMALLINT, so a 16-bit out value matches the native width.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLNumResultCols", CharSet = CharSet.Unicode, CallingConvention = DefaultCallingConvention)]
        public static extern short SQLNumResultCols(nint statementHandle, out short columnCountPtr);

        /// <summary>
        /// With CharSet.Ansi the char array crosses as single-byte characters, so TargetType must
        /// request narrow character data; BufferLength is in bytes and includes the terminator.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLGetData", CharSet = CharSet.Ansi, CallingConvention = DefaultCallingConvention)]
        public static extern short SQLGetDataA(nint StatementHandle, ushort ColumnNumber, short TargetType,
             [Out] char[] buffer, long BufferLength, out long StrLen_or_Ind);

        /// <summary>
        /// With CharSet.Unicode the array carries UTF-16, so TargetType must request wide character
        /// data, and BufferLength is the byte count, twice the array length.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLGetData", CharSet = CharSet.Unicode, CallingConvention = DefaultCallingConvention)]
        public static extern short SQLGetDataW(nint StatementHandle, ushort ColumnNumber, short TargetType,
            [Out] char[] buffer, long BufferLength, out long StrLen_or_Ind);


        /// <summary>
        /// The fixed-size overloads here and below all bind one export; TargetType must name a C
        /// type whose width equals the out variable, or the driver writes more or fewer bytes than
        /// the variable holds. ODBC ignores BufferLength for fixed-length types.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLGetData", CharSet = CharSet.Ansi, CallingConvention = DefaultCallingConvention)]
        public static extern short SQLGetData(nint StatementHandle, ushort ColumnNumber, short TargetType,
            out byte TargetValue, long BufferLength, out long StrLen_or_Ind);

        [DllImport(Target, EntryPoint = "SQLGetData", CharSet = CharSet.Ansi, CallingConvention = DefaultCallingConvention)]
        public static extern short SQLGetData(nint StatementHandle, ushort ColumnNumber, short TargetType,
            out short TargetValue, long BufferLength, out long StrLen_or_Ind);

        [DllImport(Target, EntryPoint = "SQLGetData", CharSet = CharSet.Ansi, CallingConvention = DefaultCallingConvention)]
        public static extern short SQLGetData(nint StatementHandle, ushort ColumnNumber, short TargetType,
            out int TargetValue, long BufferLength, out long StrLen_or_Ind);

        [DllImport(Target, EntryPoint = "SQLGetData", CharSet = CharSet.Ansi, CallingConvention = DefaultCallingConvention)]
        public static extern short SQLGetData(nint StatementHandle, ushort ColumnNumber, short TargetType,
            out ushort TargetValue, long BufferLength, out long StrLen_or_Ind);

        [DllImport(Target, EntryPoint = "SQLGetData", CharSet = CharSet.Ansi, CallingConvention = DefaultCallingConvention)]
        public static extern short SQLGetData(nint StatementHandle, ushort ColumnNumber, short TargetType,
            out long TargetValue, long BufferLength, out long StrLen_or_Ind);

        [DllImport(Target, EntryPoint = "SQLGetData", CharSet = CharSet.Ansi, CallingConvention = DefaultCallingConvention)]
        public static extern short SQLGetData(nint StatementHandle, ushort ColumnNumber, short TargetType,
            out ulong TargetValue, long BufferLength, out long StrLen_or_Ind);

        [DllImport(Target, EntryPoint = "SQLGetData", CharSet = CharSet.Ansi, CallingConvention = DefaultCallingConvention)]
        public static extern short SQLGetData(nint StatementHandle, ushort ColumnNumber, short TargetType,
            out float TargetValue, long BufferLength, out long StrLen_or_Ind);

        [DllImport(Target, EntryPoint = "SQLGetData", CharSet = CharSet.Ansi, CallingConvention = DefaultCallingConvention)]
        public static extern short SQLGetData(nint StatementHandle, ushort ColumnNumber, short TargetType,
            out double TargetValue, long BufferLength, out long StrLen_or_Ind);

        /// <summary>
        /// RowStatusArray needs one element per row of the rowset, and RowCountPtr returns how many
        /// rows the call fetched.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLExtendedFetch", CharSet = CharSet.Ansi, CallingConvention = DefaultCallingConvention)]
        public static extern short SQLExtendedFetch(nint StatementHandle, ushort FetchOrientation, long FetchOffset, out nint RowCountPtr, [Out] ushort[] RowStatusArray);


        /// <summary>
        /// Filling only the primary-key table lists the keys that refer to it; filling only the
        /// foreign-key table lists the keys it holds. Each relation is returned as a result-set
        /// row.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLForeignKeysW", ExactSpelling = true, CharSet = (CharSet.Unicode), CallingConvention = DefaultCallingConvention)]
        public static extern short SQLForeignKeysW(nint statementHandle,
            [MarshalAs(UnmanagedType.LPWStr)] string pkCatalogName, int pkCatalogNameLength,
            [MarshalAs(UnmanagedType.LPWStr)] string pkSchemaName, int pkSchemaNameLength,
            [MarshalAs(UnmanagedType.LPWStr)] string pkTableName, int pkTableNameLength,
            [MarshalAs(UnmanagedType.LPWStr)] string fkCatalogName, int fkCatalogNameLength,
            [MarshalAs(UnmanagedType.LPWStr)] string fkSchemaName, int fkSchemaNameLength,
            [MarshalAs(UnmanagedType.LPWStr)] string fkTableName, int fkTableNameLength);

        /// <summary>
        /// The pointer-sized attribute is returned in the out argument; passing zero as the last
        /// argument gives the driver a null pointer for the length output.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLGetConnectAttrW", ExactSpelling = true, CharSet = (CharSet.Unicode), CallingConvention = DefaultCallingConvention)]
        public static extern short SQLGetConnectAttrW(nint hdbc, int SQL_ATTR_UNLOCK_FUNCTION, out nint unlockFuncPtr, int SQL_IS_POINTER, nint nullable);

        /// <summary>
        /// The string value crosses as UTF-16; stringLength describes that string to the driver.
        /// </summary>
        [DllImport(Target, EntryPoint = "SQLSetConnectAttrW", ExactSpelling = true, CharSet = (CharSet.Unicode), CallingConvention = DefaultCallingConvention)]
        public static extern short SQLSetConnectAttrW(nint hdbc, int attribute, [MarshalAs(UnmanagedType.LPWStr)] string attrValue, int stringLength);
    }
}
