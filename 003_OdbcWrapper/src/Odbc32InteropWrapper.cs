/*
 * Declares P/Invoke entry points into the ODBC driver manager for a 32-bit process, with every
 * environment, connection and statement handle carried as IntPtr. Callers follow the ODBC handle
 * chain: allocate an environment, set its attributes, allocate a connection, connect, allocate a
 * statement, run a query or catalog call, then fetch, bind or read columns, and free the handles
 * in reverse order. String arguments are marshalled as ANSI or UTF-16 per declaration, so the text
 * and length arguments a caller passes must match the character set of the import they use.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace OdbcWrapper
{
    internal class Odbc32InteropWrapper
    {
        private const string Target = "odbc32.dll";

        /// <summary>
        /// With CharSet.Unicode and no ExactSpelling, the runtime looks for the W-suffixed export
        /// before the plain name, so these UTF-16 strings reach the wide-character entry point;
        /// each length is a character count or the ODBC null-terminated marker.
        /// </summary>
        [DllImport(Target, CharSet = CharSet.Unicode)]
        public static extern short SQLConnect(IntPtr connectionHandle,
            [MarshalAs(UnmanagedType.LPWStr)] string serverName, short nameLength1,
            [MarshalAs(UnmanagedType.LPWStr)] string userName, short nameLength2,
            [MarshalAs(UnmanagedType.LPWStr)] string authentication,
            short nameLength3);

        /// <summary>
        /// szConnStrOut must have a capacity of at least cbConnStrOutMax; pcbConnStrOut reports the
        /// full completed length, which can exceed the buffer, so compare the two to detect
        /// truncation.
        /// </summary>
        [DllImport(Target, CharSet = CharSet.Ansi)]
        public static extern short SQLDriverConnect(IntPtr hdbc, IntPtr hwnd, 
            [MarshalAs(UnmanagedType.LPStr)] string szConnStrIn, short cbConnStrIn, 
            StringBuilder szConnStrOut, short cbConnStrOutMax, out short pcbConnStrOut, ushort fDriverCompletion);

        [DllImport(Target)]
        public static extern short SQLAllocConnect(IntPtr environmentHandle, out IntPtr connectionHandle);

        [DllImport(Target)]
        public static extern short SQLAllocEnv(out IntPtr environmentHandle);

        /// <summary>
        /// Both strings are marshalled as ANSI; the driver fills outConnection with the attributes
        /// still needed, and callers repeat the call until the connection succeeds.
        /// </summary>
        [DllImport(Target, CharSet = (CharSet.Ansi))]
        public static extern short SQLBrowseConnect(IntPtr handleConnection, StringBuilder connectionString, short stringLength,
            StringBuilder outConnection, short bufferLength, out short stringLength2Ptr);

        [DllImport(Target, CharSet = (CharSet.Ansi))]
        public static extern short SQLGetInfo(IntPtr handleConnection, short infoType, StringBuilder outBuffer,
            short outBufferMaxLength, out short outBufferLength);

        /// <summary>
        /// The parent handle is an int, which has the same 4-byte width as a pointer in a 32-bit
        /// process.
        /// </summary>
        [DllImport(Target, CharSet=(CharSet.Unicode))]
        public static extern short SQLAllocHandle(ushort handleType, int inputHandle,out IntPtr outputHandle);

        /// <summary>
        /// Integer attributes travel in the attrValue pointer slot as a plain value; SetLastError
        /// lets callers read the Win32 error afterwards through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport(Target, SetLastError = true)]
        public static extern short SQLSetEnvAttr(IntPtr envHandle, int attribute, IntPtr attrValue, int stringLength);

        /// <summary>
        /// StdCall here matches the default of every other import in this class; a
        /// mismatched convention unbalances the stack on x86.
        /// </summary>
        [DllImport(Target, CallingConvention = CallingConvention.StdCall)]
        public static extern short SQLBindCol(IntPtr statementHandle, ushort columnNumber, ushort targetType,IntPtr targetValue, int bufferLength, out IntPtr strLenOrInd);

        /// <summary>
        /// A null string marshals as a null pointer, which ODBC takes to mean "no restriction" for
        /// that argument; matching tables come back as a result set read with SQLFetch.
        /// </summary>
        [DllImport(Target, CharSet = CharSet.Ansi)]
        public static extern short SQLTables(IntPtr statementHandle, 
                                             [MarshalAs(UnmanagedType.LPStr)] string catalogName, short nameLength1,
                                             [MarshalAs(UnmanagedType.LPStr)] string schemaName, short nameLength2,
                                             [MarshalAs(UnmanagedType.LPStr)] string tableName, short nameLength3,
                                             [MarshalAs(UnmanagedType.LPStr)]string tableType, short nameLength4);
        [DllImport(Target)]
        public static extern short SQLFetch(IntPtr statementHandle);

        /// <summary>
        /// The option selects close cursor, drop, unbind columns or reset parameters, so one import
        /// covers every statement cleanup step.
        /// </summary>
        [DllImport(Target, CharSet = CharSet.Ansi)]
        public static extern short SQLFreeStmt(IntPtr statementHandle,ushort option);

        [DllImport(Target, CharSet = CharSet.Ansi)]
        public static extern short SQLFreeEnv(IntPtr environmentHandle);

        [DllImport(Target, CharSet = CharSet.Ansi)]
        public static extern short SQLDisconnect(IntPtr connectionHandle);

        [DllImport(Target, CharSet = CharSet.Unicode)]
        public static extern short SQLFreeHandle(ushort handleType, IntPtr inputHandle);

        [DllImport(Target, CharSet = CharSet.Unicode)]
        public static extern short SQLExecDirect(IntPtr statementHandle, 
            [MarshalAs(UnmanagedType.LPWStr)] string statementText,[MarshalAs(UnmanagedType.I4)]int textLength);

        /// <summary>
        /// Pass the most specific handle that failed, with the others zero; sqlstate needs room for
        /// five characters plus a terminator.
        /// </summary>
        [DllImport(Target, CharSet = CharSet.Ansi)]
        public static extern short SQLError(IntPtr environmentHandle, IntPtr connectionHandle,
            IntPtr statementHandle, StringBuilder sqlstate, out int nativeError,
            StringBuilder messageText, short bufferLength, out short textLength);

        [DllImport(Target, CharSet = CharSet.Unicode)]
        public static extern short SQLNumResultCols(IntPtr statementHandle, out int columnCountPtr);

        /// <summary>
        /// BufferLength is in bytes and includes the terminator; StrLen_or_Ind returns the total
        /// length or the null-data indicator, and text longer than the buffer is returned in pieces
        /// over repeated calls.
        /// </summary>
        [DllImport(Target, CharSet = CharSet.Ansi)]
        public static extern short SQLGetData(IntPtr StatementHandle, ushort ColumnNumber, ushort TargetType,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder TargetValue, Int32 BufferLength, out Int32 StrLen_or_Ind);

        /// <summary>
        /// RowStatusArray takes one status for each row of the rowset.
        /// </summary>
        [DllImport(Target, CharSet = CharSet.Ansi)]
        public static extern short SQLExtendedFetch(IntPtr StatementHandle, ushort FetchOrientation, int FetchOffset, out IntPtr RowCountPtr, [Out] ushort[] RowStatusArray);
    }
}
