/*
 * Streams the result of one SQL query through native ODBC calls, fetching rows in batches into
 * unmanaged buffers that the driver fills, and turns each row into an object array. The reader
 * borrows the native connection handle of an already open OdbcConnection. ExecuteQuery allocates a
 * statement, runs the query and describes its columns. The first Read sizes and binds the buffers,
 * either one array per column or one packed record per row, and later Reads step through the batch
 * until another SQLFetch is needed. Release frees the statement and every buffer, and logs timings
 * and counts.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using GarvovexView.Qvx.QvxLibrary;
using Garvovex.Connectors.SDK.Common.Logging;

namespace OdbcWrapper
{
    public class NativeOdbcReader
    {
        /// <summary>
        /// Native connection handle taken from the OdbcConnection; statement handles are allocated
        /// on it, so the managed connection must stay open while this reader is in use.
        /// </summary>
        private IntPtr _dbcHandle = IntPtr.Zero;
        private IntPtr _stmtHandle = IntPtr.Zero;
        private OdbcConnection _odbcConnection = null;
        /// <summary>
        /// Row count asked for per batch, taken from Config; CalculateFetchSize may lower it to fit
        /// the buffer budget.
        /// </summary>
        private int _suggestedFetchSize = 1;
        /// <summary>
        /// Rows per batch actually bound; -1 means PrepareBuffer has not run yet, and that sentinel
        /// is what makes buffer setup happen once.
        /// </summary>
        private int _fetchSize = -1;
        private EngineCallContext _callContext = null;

        /// <summary>
        /// One 2-byte row status per row in a batch, registered with the driver as
        /// SQL_ATTR_ROW_STATUS_PTR.
        /// </summary>
        private IntPtr _rowStatusPtr;
        private IntPtr _numRowsPtr;
        /// <summary>
        /// Rows in the current batch, as reported by the driver; GetDataRow refuses any index at or
        /// above it.
        /// </summary>
        private int _numFetchedRows;
        /// <summary>
        /// Chooses column-wise binding (one buffer per column) when true, and row-wise binding (one
        /// packed record per row) when false.
        /// </summary>
        private bool _columnMode = true;
        private short _numColumns = 0;
        /// <summary>
        /// Zero-based index of the row within the current batch that GetDataRow returns.
        /// </summary>
        private int _currentRow = 0;
        private int _currentFetch = 0;
        /// <summary>
        /// Set when the driver reports no more data or when the query returned no columns; from
        /// then on Read returns false without calling the driver.
        /// </summary>
        private bool _readComplete = false;
        private int _fetchWarnings = 0;

        /// <summary>
        /// Type names keyed by SQL type, so the column-attribute call runs once per distinct type
        /// rather than once per column.
        /// </summary>
        private Dictionary<SqlDataTypes, string> _typeCache = new Dictionary<SqlDataTypes, string>();
        private Stopwatch _swQuery = new Stopwatch(), _swFetch = new Stopwatch(), _swPrepare = new Stopwatch(), _swTotal = new Stopwatch();

        private OdbcColumnInfo[] _columnInfos;
        private ColumnBuffer[] _columnBuffers = null;
        /// <summary>
        /// Single block of _fetchSize packed row records, used only in row-wise mode.
        /// </summary>
        private IntPtr _rowBufferPtr;

        public OdbcColumnInfo[] ColumnInfos
        {
            get { return _columnInfos; }
        }

        /// <summary>
        /// Covers only the SQLExecDirectW call, not the describe or fetch steps.
        /// </summary>
        public TimeSpan QueryTime
        {
            get
            {
                return _swQuery.Elapsed;
            }
        }

        /// <summary>
        /// Sum of the time spent inside every SQLFetch call, including the last one that finds no
        /// data.
        /// </summary>
        public TimeSpan TotalFetchTime
        {
            get
            {
                return _swFetch.Elapsed;
            }
        }

        public TimeSpan TotalBuildTime
        {
            get
            {
                return TimeSpan.Zero; // Not used, Total Time logged.
            }
        }

        public BulkReaderConfig Config { get; set; }

        /// <summary>
        /// Stays -1 until the first Read has prepared the buffers.
        /// </summary>
        public int FetchSize
        {
            get { return _fetchSize; }
        }

        public int RowBufferSize { get; }
        private int _rowBufferSizeWithOffset;

        private int _rowBufferSize;

        /// <summary>
        /// Counts every SQLFetch call, including the final one that returns no data.
        /// </summary>
        public int NumFetches {
            get { return _currentFetch; }
        }

        /// <summary>
        /// Running total of the per-batch counts the driver reports.
        /// </summary>
        public long TotalRowsFetched { get; private set; } = 0;

        /// <summary>
        /// Per-column C type, byte width and record offset, filled by CalculateRowSizeMapping and
        /// used by both binding modes and both row readers.
        /// </summary>
        private SqlCDataTypes[] _targetCDataType;
        private int[] _targetByteSize, _columnOffset;

        /// <summary>
        /// Rejects a null or closed connection, because the native handle is only usable while the
        /// connection is open.
        /// </summary>
        public NativeOdbcReader(OdbcConnection odbcConnection, EngineCallContext callContext)
        {
            if (odbcConnection == null || odbcConnection.State != System.Data.ConnectionState.Open)
            {
                throw new ArgumentException("Connection not opened");
            }

            _odbcConnection = odbcConnection;
            // The native handle is read through Utils from the connection's ConnectionHandle
            // member and then from that object's handle field; each step throws if nothing comes
            // back.
            var connHandle = Utils.GetInternalProperty<object>(odbcConnection, "ConnectionHandle");
            if (connHandle == null)
            {
                throw new ArgumentException("Could not retrieve connection handle");
            }

            _dbcHandle = Utils.GetInternalField<IntPtr>(connHandle, "handle");
            if (_dbcHandle == IntPtr.Zero)
            {
                throw new ArgumentException("Could not retrieve DBC handle");
            }

            _callContext = callContext;
        }

        /// <summary>
        /// Config must be set before this call. The total stopwatch starts here and only stops in
        /// Release, so TotalTime in the closing log spans the reader's whole life.
        /// </summary>
        public void ExecuteQuery(string query)
        {
            if (Config == null)
            {
                throw new Exception("Reader config not set");
            }

            _swTotal.Start();
            // A fetch size of zero or less in Config becomes 1, which means single-row fetches.
            _suggestedFetchSize = Config.FetchSize > 0 ? Config.FetchSize : 1; // if fetchsize set then use else defaults to 1
            _columnMode = Config.ColumnMode;

            // A new statement handle on the borrowed connection; Release frees it.
            SqlReturnCode ret = (SqlReturnCode)Odbc64InteropWrapper.SQLAllocHandle(SqlHandleType.SQL_HANDLE_STMT, _dbcHandle, out _stmtHandle);
            if (!IsOk(ret))
            {
                throw new Exception($"Unable to allocate statement handle {ret}");
            }

            if (Config.Timeout > 0)
            {
                // The timeout is passed by value inside the pointer argument, which is how integer
                // statement attributes are set in ODBC; a timeout of zero or less leaves the
                // driver default.
                ret = (SqlReturnCode)Odbc64InteropWrapper.SQLSetStmtAttrW(_stmtHandle, (int)StatementAttribute.SQL_ATTR_QUERY_TIMEOUT, new IntPtr(Config.Timeout), 0);
                if (!IsOk(ret))
                {
                    ThrowOdbcException("Unable to set query timeout", ret);
                }
            }

            _swQuery.Start();
            // The length argument is the string length in characters, which matches the
            // wide-character call.
            ret = (SqlReturnCode)Odbc64InteropWrapper.SQLExecDirectW(_stmtHandle, query, query.Length);
            if (!IsOk(ret))
            {
                // The stopwatch is stopped before throwing so QueryTime stays meaningful if the
                // error is caught.
                _swQuery.Stop();
                ThrowOdbcException("Unable to execute statement", ret);
            }

            _swQuery.Stop();
            ret = (SqlReturnCode)Odbc64InteropWrapper.SQLNumResultCols(_stmtHandle, out _numColumns);
            if (!IsOk(ret))
            {
                ThrowOdbcException("Unable to retrieve number of columns", ret);
            }
            
            // Column metadata must exist before the first Read, because buffer sizes and C types
            // are derived from it.
            LoadColumnInfos();

            // A statement with no result columns (for example an update) is marked complete at
            // once, so Read never allocates buffers for it.
            _readComplete = _numColumns == 0;
        }

        /// <summary>
        /// Returns true when GetDataRow may be called. The first call sets up and binds the
        /// buffers. Each later call moves to the next row in the current batch, and only once the
        /// batch is used up does it call SQLFetch for another.
        /// </summary>
        public bool Read()
        {
            if (_readComplete) { // If it is the last fetch and if there are no rows then
                return false;
            }

            // Does nothing after the first call; binding has to be in place before the first
            // SQLFetch.
            PrepareBuffer();

            // Before the first fetch both counters are 0, so this is false and a fetch happens;
            // within a batch of 3 it moves the row index 0 to 1 to 2, then fails at 3.
            if (MoveNext())
            {
                return true;
            }

            // Counted before the call, so NumFetches includes a final fetch that returns no data.
            _currentFetch++;
            _swFetch.Start();
            SqlReturnCode ret = (SqlReturnCode)Odbc64InteropWrapper.SQLFetch(_stmtHandle);
            _swFetch.Stop();

            // No data means the result set is exhausted; the flag keeps later Reads from fetching
            // again.
            if (ret == SqlReturnCode.SqlNoData)
            {
                _readComplete = true;
                return false;
            }
            else if (ret == SqlReturnCode.SqlSuccess || ret == SqlReturnCode.SqlSuccessWithInfo)
            {
                if (ret == SqlReturnCode.SqlSuccessWithInfo)
                {
                    _fetchWarnings++;
                }

                // The driver writes the number of rows in this batch into the 8-byte SQLULEN
                // registered as SQL_ATTR_ROWS_FETCHED_PTR. This can be less than _fetchSize on the
                // last batch.
                _numFetchedRows = (int)Marshal.ReadInt64(_numRowsPtr);
                // A successful fetch that reports zero rows is treated like end of data.
                if (_numFetchedRows == 0)
                {
                    _readComplete = true;
                    return false;
                }

                TotalRowsFetched += _numFetchedRows;
                // A new batch always starts reading at its first row.
                _currentRow = 0;
            }
            else
            {
                // Any other return code, such as an error, is thrown along with the statement's
                // diagnostic message.
                ThrowOdbcException("SQLFetch failed", ret);
            }

            return true;
        }

        /// <summary>
        /// Call only after Read has returned true; the row comes from whichever buffer layout
        /// PrepareBuffer chose.
        /// </summary>
        public object[] GetDataRow()
        {
            // Guards against reading past the rows the driver filled in the current batch.
            if (_currentRow >= _numFetchedRows) {
                throw new Exception($"No more rows {_currentRow} {_numFetchedRows}");
            }

            object[] data = null;
            if (_columnMode)
            {
                data = GetDataRowbyColumns(_currentRow);
            }
            else 
            {
                data = GetDataRowWise(_currentRow);
            }
            
            return data;
        }

        /// <summary>
        /// colIndex is zero-based, unlike ODBC column numbers.
        /// </summary>
        public string GetDataTypeName(int colIndex)
        {
            return _columnInfos[colIndex].TypeName;
        }

        /// <summary>
        /// Advances within the batch but never past its end, and returns whether the new index is
        /// still a valid row.
        /// </summary>
        private bool MoveNext()
        {
            if (_currentRow < _numFetchedRows) {
                _currentRow += 1;
            }

            return _currentRow < _numFetchedRows;
        }

        /// <summary>
        /// Describes every result column once, caps the reported size of variable-length text
        /// columns, looks up the driver's type name and logs a single summary line for the whole
        /// schema.
        /// </summary>
        private void LoadColumnInfos()
        {
            // A second call keeps the first result.
            if (_columnInfos != null) {
                return;
            }

            _columnInfos = new OdbcColumnInfo[_numColumns];

            if (_numColumns == 0) {
                return;
            }

            // A configured limit outside 1..4096 falls back to 4096.
            int maxStringLength = Config.MaxStringLength;
            if (maxStringLength < 1 || maxStringLength > 4096)
            {
                maxStringLength = 4096;
            }
            // Shared by the name lookup and the type-name lookup; its capacity is the length limit
            // passed to the driver.
            var buffer = new StringBuilder(4000);

            var sbLog = new StringBuilder(10000);
            sbLog.Append("nativereader-columnInfos ");
            // SQL uses 1 based index for columns
            for (short i = 1; i <= _numColumns; i++)
            {
                short nameLength, decimalDigits, nullable;
                ulong sizeL;
                // ODBC column numbers start at 1, so column i is stored at index i - 1 below.
                SqlReturnCode ret = (SqlReturnCode)Odbc64InteropWrapper.SQLDescribeColW(_stmtHandle, (ushort)i, buffer, (short)buffer.Capacity, out nameLength, out var datatype, out sizeL, out decimalDigits, out nullable);
                if (!IsOk(ret))
                {
                    ThrowOdbcException($"Unable to get column details {i}", ret);
                }

                // Only the number of characters the driver reported is taken, so leftover text
                // from a longer earlier name is not kept.
                string label = buffer.ToString(0, nameLength);

                var type = (SqlDataTypes)datatype;
                if (type == SqlDataTypes.SQL_VARCHAR || type == SqlDataTypes.SQL_LONGVARCHAR || type == SqlDataTypes.SQL_WVARCHAR
                    || type == SqlDataTypes.SQL_WLONGVARCHAR || type == SqlDataTypes.SQL_SS_XML ) 
                {
                    // Drivers report size 0 or very large values for unbounded text columns; for
                    // example a size of 0 or 1,000,000 with the default limit becomes 4096.
                    // Without this cap the buffer would be sized from that raw value.
                    if (sizeL == 0 || sizeL > (ulong)maxStringLength)
                    {
                        SdkLogger.Warn($"Column[{i}] size {sizeL} outside the range, resetting size to {maxStringLength}");
                        sizeL = (ulong)maxStringLength;
                    }
                }

                string typeName;
                // Only the first column of a given SQL type pays for this call; later columns of
                // that type reuse the cached name.
                if(!_typeCache.TryGetValue(type, out typeName)) {
                    // This value may vary based on type
                    short stringLength;
                    long numericAttribute = 0;
                    ret = (SqlReturnCode)Odbc64InteropWrapper.SQLColAttributeW(_stmtHandle, (ushort)i, 14, buffer,
                        (short) buffer.Capacity, out stringLength, out numericAttribute);
                    // A return other than SqlSuccess aborts here with the diagnostic text.
                    if (ret != SqlReturnCode.SqlSuccess)
                    {
                        throw new Exception($"Unable to get column attribute {i}: {GetLastError()}");
                    }

                    _typeCache.Add(type, buffer.ToString());
                }
                
                sbLog.Append($"[{i}]: Type:{type}, Length:{sizeL}, Precision:{decimalDigits}, Nullable:{nullable}, TypeName:{_typeCache[type]}");
                if(i < _numColumns) {
                    sbLog.Append(", ");
                }

                // ColumnSize is clamped to int.MaxValue, because the driver reports an unsigned
                // 64-bit size.
                _columnInfos[i - 1] = new OdbcColumnInfo() {
                    Name = label,
                    SqlType = type,
                    ColumnSize = (int)Math.Min(sizeL, int.MaxValue),
                    Precision = decimalDigits,
                    Nullable = nullable,
                    TypeName = _typeCache[type]
                };
            }

            // Log to connector log
            SdkLogger.Info(sbLog.ToString(), _callContext);
        }

        /// <summary>
        /// Runs once per reader, on the first Read. The order matters: the layout and fetch size
        /// are fixed first, then the row-count and status buffers are sized from the final fetch
        /// size and registered, and only then are the columns bound.
        /// </summary>
        private void PrepareBuffer()
        {
            if(_fetchSize != -1) {
                return;
            }

            _swPrepare.Start();

            // Fills the per-column type, width and offset tables and picks _fetchSize, which must
            // be final before anything is allocated.
            CalculateFetchSize();
            // May lower _fetchSize to what the driver accepts, so every allocation below uses the
            // value the driver will really fill.
            SetFetchSize();

            // Log this
            SdkLogger.Info($"nativereader-preparebuffer NumColumns:{_numColumns}, RowBufferSize:{_rowBufferSize}, RowBufferWithOffSet:{_rowBufferSizeWithOffset}, Actual Fetch Size:{_fetchSize}", _callContext);
            
            // The row status array holds one 2-byte value per row in a batch, and the driver fills
            // it on each fetch. The rows-fetched counter is a single 8-byte SQLULEN.
            _rowStatusPtr = Marshal.AllocHGlobal(2 * _fetchSize);
            _numRowsPtr = Marshal.AllocHGlobal(8);

            // From here on the driver writes each batch's row count to _numRowsPtr, which Read
            // reads after every fetch.
            SqlReturnCode ret = (SqlReturnCode)Odbc64InteropWrapper.SQLSetStmtAttrW(_stmtHandle, (int)StatementAttribute.SQL_ATTR_ROWS_FETCHED_PTR, _numRowsPtr,
                0);
            if (!IsOk(ret))
            {
                ThrowOdbcException("Unable to set SQL_ATTR_ROWS_FETCHED_PTR", ret);
            }

            ret = (SqlReturnCode) Odbc64InteropWrapper.SQLSetStmtAttrW(_stmtHandle, (int)StatementAttribute.SQL_ATTR_ROW_STATUS_PTR, _rowStatusPtr, 0);
            if (!IsOk(ret))
            {
                ThrowOdbcException("Unable to set SQL_ATTR_ROW_STATUS_PTR", ret);
            }

            if (_columnMode)
            {
                SetupColumnWiseBinding();
            }
            else
            {
                SetupRowwiseBinding();
            }

            _swPrepare.Stop();
        }

        /// <summary>
        /// Asks the driver to return _fetchSize rows per SQLFetch. If the driver answers with a
        /// warning it has substituted its own value, so that value is read back and adopted.
        /// </summary>
        private void SetFetchSize()
        {
            SqlReturnCode ret = (SqlReturnCode)Odbc64InteropWrapper.SQLSetStmtAttrW(_stmtHandle, (int)StatementAttribute.SQL_ATTR_ROW_ARRAY_SIZE, new IntPtr(_fetchSize), 0);
            if (ret == SqlReturnCode.SqlSuccessWithInfo) {
                // This would mean that the value that we are trying to pass in not valid
                // We should retrieve the value and use it
                IntPtr newValue;
                int stringLength = 0;
                ret = (SqlReturnCode)Odbc64InteropWrapper.SQLGetStmtAttrW(_stmtHandle, (int)StatementAttribute.SQL_ATTR_ROW_ARRAY_SIZE, out newValue, 0, out stringLength);
                // A zero string length is also treated as a failed read of the attribute.
                if (ret != SqlReturnCode.SqlSuccess || stringLength == 0)
                {
                    ThrowOdbcException("Unable to get SQL_ATTR_ROW_ARRAY_SIZE", ret);
                }

                int suggested = newValue.ToInt32();
                // The value the driver substitutes has to lie between 1 and the requested size;
                // for example a request of 5000 answered with 1000 leaves _fetchSize at 1000.
                if(suggested <= 0 || suggested > _fetchSize) {
                    throw new Exception($"Invalid fetch size received {suggested}");
                }

                _fetchSize = suggested;
            }
            else if(ret == SqlReturnCode.SqlError) {
                ThrowOdbcException($"Unable to set SQL_ATTR_ROW_ARRAY_SIZE, value: {_fetchSize}", ret);
            }
        }

        /// <summary>
        /// Binding type 0 selects column-wise binding, where each bound buffer is an array holding
        /// one element per row.
        /// </summary>
        private void SetupColumnWiseBinding()
        {
            SqlReturnCode ret = (SqlReturnCode)Odbc64InteropWrapper.SQLSetStmtAttrW(_stmtHandle, (int)StatementAttribute.SQL_ATTR_ROW_BINDING_TYPE, new IntPtr(0), 0);
            if (!IsOk(ret))
            {
                ThrowOdbcException("Unable to set SQL_ATTR_ROW_BIND_TYPE to columnwise", ret);
            }

            AllocateAndBindColumnBuffer();
        }

        private void SetupRowwiseBinding()
        {
            // In row-wise mode the binding type is the byte length of one row record, which tells
            // the driver how far apart consecutive rows are.
            SqlReturnCode ret = (SqlReturnCode)Odbc64InteropWrapper.SQLSetStmtAttrW(_stmtHandle, (int)StatementAttribute.SQL_ATTR_ROW_BINDING_TYPE, new IntPtr(_rowBufferSizeWithOffset), 0);
            if (!IsOk(ret))
            {
                ThrowOdbcException("Unable to set SQL_ATTR_ROW_BIND_TYPE to row wise", ret);
            }

            // One allocation holds every row of the batch back to back, each row
            // _rowBufferSizeWithOffset bytes long.
            _rowBufferPtr = Marshal.AllocHGlobal(_rowBufferSizeWithOffset * _fetchSize);

            BindColumnsRowWise();
        }

        /// <summary>
        /// Binds each column to its slot in the first row record; the driver finds the same column
        /// in later rows by adding the record length.
        /// </summary>
        private unsafe void BindColumnsRowWise()
        {
            byte* buffer = (byte*)_rowBufferPtr.ToPointer();
            for (ushort i = 0; i < _numColumns; i++)
            {
                ushort column = (ushort)(i + 1);
                var colInfo = _columnInfos[i];

                var targetBytes = _targetByteSize[i];
                var targetType = _targetCDataType[i];
                // The column's data starts at its offset within the record, and its 8-byte
                // length/indicator sits directly after the data, where CalculateRowSizeMapping
                // left room for it.
                var pDataBuff = buffer + _columnOffset[i];
                SqlReturnCode res = (SqlReturnCode)Odbc64InteropWrapper.SQLBindColPtr(_stmtHandle, column, (short)targetType, pDataBuff, targetBytes, (long*)(pDataBuff + targetBytes));
                // Only SqlSuccess is accepted here, unlike the column-wise path, which also
                // accepts a warning.
                if (res != SqlReturnCode.SqlSuccess) {
                    ThrowOdbcException($"Unable to bind column {i}", res);
                }
            }
        }

        /// <summary>
        /// Allocates, for each column, a data array of targetBytes times _fetchSize and an array of
        /// 8-byte length indicators with one per row, then binds both. These allocations are freed
        /// by ReleaseBuffer.
        /// </summary>
        private unsafe void AllocateAndBindColumnBuffer()
        {
            _columnBuffers = new ColumnBuffer[_numColumns];

            for (int i = 0; i < _numColumns; i++)
            {
                ushort column = (ushort)(i + 1);
                SqlReturnCode ret = SqlReturnCode.SqlSuccess;

                var targetBytes = _targetByteSize[i];
                _columnBuffers[i] = new ColumnBuffer()
                {
                    BytesSize = targetBytes,
                    StatusPtr = (long *)Marshal.AllocHGlobal(8 * _fetchSize).ToPointer(),
                    BufferPtr = Marshal.AllocHGlobal(targetBytes * _fetchSize).ToPointer()
                };

                // The per-element width passed to the driver; the driver limits what it writes
                // into each row slot to this many bytes.
                long bytesAvailLen = targetBytes;
                var targetType = _targetCDataType[i];
                ret = (SqlReturnCode)Odbc64InteropWrapper.SQLBindColPtr(_stmtHandle, column, (short)targetType, _columnBuffers[i].BufferPtr, bytesAvailLen, _columnBuffers[i].StatusPtr);
                if (!IsOk(ret))
                {
                    ThrowOdbcException($"Unable to bind column {column} type {targetType} with length {bytesAvailLen}", ret);
                }
            }
        }

        private void DumpAllBuffer() {
        }

        /// <summary>
        /// Copies numBytes bytes from unmanaged memory into a file, overwriting any existing file
        /// at that path.
        /// </summary>
        private unsafe void DumpBuffer(byte* bufferPtr, long numBytes, string path)
        {
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                for (int j = 0; j < numBytes; j++)
                {
                    var ptr = bufferPtr + j;
                    fs.WriteByte(*ptr);
                }
                fs.Flush();
            }
        }

        /// <summary>
        /// Builds one row from the column-wise arrays. Fixed-size values are read by indexing a
        /// typed pointer with the row number, while strings, binary and GUIDs are found at
        /// rowNumber times the column's byte width.
        /// </summary>
        private unsafe object[] GetDataRowbyColumns(int rowNumber)
        {
            object[] res = new object[_numColumns];

            // The driver writes one status per row on each fetch; a row without a success status
            // is rejected instead of read.
            short rowStatus = ((short*)_rowStatusPtr.ToPointer())[rowNumber];
            switch (rowStatus)
            {
                case (short)RowStatus.SQL_ROW_SUCCESS:
                case (short)RowStatus.SQL_ROW_SUCCESS_WITH_INFO:

                    for (int colIndex = 0; colIndex < _numColumns; colIndex++) {
                        try
                        {
                            var colInfo = _columnInfos[colIndex];

                            // The driver writes the length or null indicator for this row; a
                            // column skipped here leaves a null entry in the result.
                            var byteLen = _columnBuffers[colIndex].StatusPtr[rowNumber];
                            if (byteLen <= 0)
                            {
                                // The above value can be -1 if null, 0 if size of string is 0, -4 for nts and n being number of characters
                                continue;
                            }

                            switch (colInfo.SqlType)
                            {
                                case SqlDataTypes.SQL_TINYINT:
                                case SqlDataTypes.SQL_SMALLINT:
                                    // TINYINT is bound as a signed short, so it is read back with
                                    // the same 2-byte width.
                                    var pBuff = (short*)_columnBuffers[colIndex].BufferPtr;
                                    res[colIndex] = pBuff[rowNumber];
                                    break;

                                case SqlDataTypes.SQL_INTEGER:
                                    var iBuff = (int*)_columnBuffers[colIndex].BufferPtr;
                                    res[colIndex] = iBuff[rowNumber];
                                    break;

                                case SqlDataTypes.SQL_BIGINT:
                                    var lBuff = (long*)_columnBuffers[colIndex].BufferPtr;
                                    res[colIndex] = lBuff[rowNumber];
                                    break;

                                case SqlDataTypes.SQL_TIMESTAMP:
                                case SqlDataTypes.SQL_TYPE_TIMESTAMP:
                                    // ODBC timestamps hold the fraction in nanoseconds; dividing
                                    // by 1,000,000 gives milliseconds, so a fraction of
                                    // 123,456,789 becomes 123 ms and the rest is dropped.
                                    var tsBuff = (SqlTimeStamp*)_columnBuffers[colIndex].BufferPtr;
                                    var ts = tsBuff[rowNumber];
                                    res[colIndex] = new DateTime(ts.year, ts.month, ts.day, ts.hour, ts.minute, ts.second, ts.fraction / 1000000);
                                    break;

                                case SqlDataTypes.SQL_TIME:
                                case SqlDataTypes.SQL_TYPE_TIME:
                                    var timeBuffer = (SqlTime*)_columnBuffers[colIndex].BufferPtr;
                                    var time = timeBuffer[rowNumber];
                                    // Any fractional seconds are not part of the time structure
                                    // that is read here.
                                    res[colIndex] = new TimeSpan(time.hour, time.minute, time.second);
                                    break;

                                case SqlDataTypes.SQL_DATE:
                                case SqlDataTypes.SQL_TYPE_DATE:
                                    var dateBuffer = (SqlDate*)_columnBuffers[colIndex].BufferPtr;
                                    var d = dateBuffer[rowNumber];
                                    res[colIndex] = new DateTime(d.year, d.month, d.day);
                                    break;

                                case SqlDataTypes.SQL_NUMERIC:
                                case SqlDataTypes.SQL_DECIMAL:
                                    // NUMERIC and DECIMAL are bound as SQL_C_DOUBLE, so the driver
                                    // has already converted them to double.
                                    var nBuff = (double*)_columnBuffers[colIndex].BufferPtr;
                                    res[colIndex] = nBuff[rowNumber];
                                    break;

                                case SqlDataTypes.SQL_FLOAT:
                                case SqlDataTypes.SQL_REAL:
                                case SqlDataTypes.SQL_DOUBLE:
                                    var dblBuff = (double*)_columnBuffers[colIndex].BufferPtr;
                                    res[colIndex] = dblBuff[rowNumber];
                                    break;

                                case SqlDataTypes.SQL_BIT:
                                    // BIT is bound with a 1-byte width, so adding rowNumber to the
                                    // byte pointer reaches that row.
                                    var bBuff = (byte*)_columnBuffers[colIndex].BufferPtr + rowNumber;
                                    res[colIndex] = (*bBuff) != 0;
                                    break;

                                case SqlDataTypes.SQL_VARCHAR:
                                case SqlDataTypes.SQL_CHAR:
                                case SqlDataTypes.SQL_LONGVARCHAR:
                                    // Narrow text columns are bound as SQL_C_WCHAR in
                                    // CalculateRowSizeMapping, so they are decoded as UTF-16 just
                                    // like the wide types.
                                    res[colIndex] = GetUnicodeString((byte*)_columnBuffers[colIndex].BufferPtr + rowNumber * _targetByteSize[colIndex],
                                        _targetByteSize[colIndex], byteLen);
                                    break;

                                case SqlDataTypes.SQL_WCHAR:
                                case SqlDataTypes.SQL_WVARCHAR:
                                case SqlDataTypes.SQL_WLONGVARCHAR:
                                case SqlDataTypes.SQL_SS_XML:
                                    res[colIndex] = GetUnicodeString((byte*)_columnBuffers[colIndex].BufferPtr + rowNumber * _targetByteSize[colIndex],
                                        _targetByteSize[colIndex], byteLen);
                                    break;

                                case SqlDataTypes.SQL_BINARY:
                                case SqlDataTypes.SQL_VARBINARY:
                                case SqlDataTypes.SQL_LONGVARBINARY:
                                case SqlDataTypes.SQL_UNKNOWN_TYPE:
                                    // Binary columns are bound as SQL_C_CHAR, so the driver hands
                                    // back text, two characters per byte, and that text is
                                    // returned as a string.
                                    res[colIndex] = GetAnsiString((byte*)_columnBuffers[colIndex].BufferPtr + rowNumber * _targetByteSize[colIndex],
                                        _targetByteSize[colIndex], byteLen);
                                    break;

                                case SqlDataTypes.SQL_GUID:
                                    res[colIndex] = GetGuid((byte*)_columnBuffers[colIndex].BufferPtr + rowNumber * _targetByteSize[colIndex]);
                                    break;

                                default:
                                    res[colIndex] = GetAnsiString((byte*)_columnBuffers[colIndex].BufferPtr + rowNumber * _targetByteSize[colIndex],
                                        _targetByteSize[colIndex], byteLen);
                                    break;
                            }
                        }
                        catch(Exception ex) {
                            // The log keeps the original exception, while the rethrown one carries
                            // only the message text.
                            var error = $"Failed to read data at {{{_currentFetch * _currentRow}:{(colIndex + 1)}}}";
                            SdkLogger.Error(error, _callContext, ex);
                            throw new Exception(error);
                        }
                    }

                    return res;

                default:
                    throw new Exception($"Invalid row status {rowStatus} at {rowNumber}");
            }

        }

        /// <summary>
        /// Builds one row from the packed row-wise buffer. Each record starts at the row number
        /// times the record length, and each column is read at its own offset. With a 42-byte
        /// record, row 2 starts 84 bytes into the block.
        /// </summary>
        private unsafe object[] GetDataRowWise(int rowNumber)
        {
            byte* buffer = (byte*)_rowBufferPtr.ToPointer();
            buffer += _rowBufferSizeWithOffset * rowNumber;

            object[] row = new object[_numColumns];
            for (int colIndex = 0; colIndex < _numColumns; colIndex++)
            {
                try
                {
                    var colInfo = _columnInfos[colIndex];

                    var pColumnBuffer = buffer + _columnOffset[colIndex];
                    int targetBytes = _targetByteSize[colIndex];
                    // The indicator is the 8 bytes right after the column's data, matching the
                    // address used in BindColumnsRowWise.
                    var pStatus = (long*)(pColumnBuffer + targetBytes);
                    // A negative indicator marks a null, and zero is an empty value; both leave
                    // the entry null.
                    if (*pStatus <= 0)
                    {
                        // if -1 value is itself null for the field
                        continue;
                    }

                    switch (colInfo.SqlType)
                    {
                        case SqlDataTypes.SQL_TINYINT:
                        case SqlDataTypes.SQL_SMALLINT:
                            row[colIndex] = *(short*)pColumnBuffer;
                            break;

                        case SqlDataTypes.SQL_INTEGER:
                            row[colIndex] = *(int*)pColumnBuffer;
                            break;

                        case SqlDataTypes.SQL_BIGINT:
                            row[colIndex] = *(long*)pColumnBuffer;
                            break;

                        case SqlDataTypes.SQL_FLOAT:
                        case SqlDataTypes.SQL_REAL:
                        case SqlDataTypes.SQL_DOUBLE:
                            row[colIndex] = *(double*)pColumnBuffer;
                            break;

                        case SqlDataTypes.SQL_NUMERIC:
                        case SqlDataTypes.SQL_DECIMAL:
                            row[colIndex] = *(double*)pColumnBuffer;
                            break;

                        case SqlDataTypes.SQL_TYPE_DATE:
                        case SqlDataTypes.SQL_DATE:
                            var d = *(SqlDate*)pColumnBuffer;
                            row[colIndex] = new DateTime(d.year, d.month, d.day);
                            break;

                        case SqlDataTypes.SQL_TYPE_TIME:
                        case SqlDataTypes.SQL_TIME:
                            var ts = *(SqlTime*)pColumnBuffer;
                            row[colIndex] = new TimeSpan(ts.hour, ts.minute, ts.second);
                            break;

                        case SqlDataTypes.SQL_TYPE_TIMESTAMP:
                        case SqlDataTypes.SQL_TIMESTAMP:
                            var ts2 = *(SqlTimeStamp*)pColumnBuffer;
                            row[colIndex] = new DateTime(ts2.year, ts2.month, ts2.day, ts2.hour, ts2.minute, ts2.second, ts2.fraction / 1000000);
                            break;

                        case SqlDataTypes.SQL_VARCHAR:
                        case SqlDataTypes.SQL_CHAR:
                        case SqlDataTypes.SQL_LONGVARCHAR:
                            // Narrow text is bound as SQL_C_WCHAR, so it is read as UTF-16 here as
                            // well.
                            row[colIndex] = GetUnicodeString(pColumnBuffer, targetBytes, *pStatus);
                            break;

                        case SqlDataTypes.SQL_WVARCHAR:
                        case SqlDataTypes.SQL_WCHAR:
                        case SqlDataTypes.SQL_WLONGVARCHAR:
                        case SqlDataTypes.SQL_SS_XML:
                            row[colIndex] = GetUnicodeString(pColumnBuffer, targetBytes, *pStatus);
                            break;

                        case SqlDataTypes.SQL_BIT:
                            // BIT is read from the first byte of the column's slot, and any
                            // non-zero value becomes true.
                            row[colIndex] = (*pColumnBuffer) != 0;
                            break;

                        case SqlDataTypes.SQL_BINARY:
                        case SqlDataTypes.SQL_VARBINARY:
                        case SqlDataTypes.SQL_LONGVARBINARY:
                        case SqlDataTypes.SQL_UNKNOWN_TYPE:
                            row[colIndex] = GetAnsiString(pColumnBuffer, targetBytes, *pStatus);
                            break;

                        case SqlDataTypes.SQL_GUID:
                            row[colIndex] = GetGuid(pColumnBuffer);
                            break;

                        default:
                            row[colIndex] = GetAnsiString(pColumnBuffer, targetBytes, *pStatus);
                            break;
                        }
                }
                catch(Exception ex) {
                    var error = $"Failed to read data at {{{_currentFetch * _currentRow}:{(colIndex + 1)}}}";
                    SdkLogger.Error(error, _callContext, ex);
                    throw new Exception(error);
                }
            }

            return row;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe Guid GetGuid(byte* buffer)
        {
            // An ODBC GUID is 16 bytes long, matching the SQL_C_GUID binding width.
            const int UUID_BYTES_LEN = 16;

            byte[] data = new byte[UUID_BYTES_LEN];
            for (int i = 0; i < UUID_BYTES_LEN; i++)
            {
                data[i] = buffer[i];
            }

            return new Guid(data);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe string GetUnicodeString(byte* buffer, int totalBytes, long status)
        {
            const int NUL_TERMINATOR_LEN = 2;

            int numBytes = totalBytes - NUL_TERMINATOR_LEN; // For SQL_DATA_LEN_AT_EXEC(dataLength), the status is that value itself
            // The caller has already skipped indicators of zero or less, so bytesToCopy is
            // positive here.
            long bytesToCopy = (status < numBytes ? status : numBytes);

            return new string((char*)buffer, 0, (int)bytesToCopy / 2);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe string GetAnsiString(byte* buffer, int totalBytes, long status)
        {
            const int NUL_TERMINATOR_LEN = 1;

            int numBytes = totalBytes - NUL_TERMINATOR_LEN;     // SQL_DATA_LEN_AT_EXEC(dataLength), the status is that value itself
            long bytesToCopy = (status < numBytes ? status : numBytes);

            return new string((sbyte*)buffer, 0, (int)bytesToCopy);
        }

        /// <summary>
        /// Chooses a C type and byte width for each column and lays the columns out inside one row
        /// record, with an 8-byte indicator after each field. Example: INTEGER then VARCHAR(10)
        /// gives widths 4 and 22, offsets 0 and 12, _rowBufferSize 26 and a record length of 42.
        /// </summary>
        private unsafe void CalculateRowSizeMapping()
        {
            int maxFieldBufferSize = Config.MaxFieldBufferSize;
            // A configured per-field limit outside 1..16384 becomes 16384.
            if (maxFieldBufferSize < 1 || maxFieldBufferSize > 16384)
            {
                maxFieldBufferSize = 16384;
            }

            // We are assuming that the number of columns is less than 65535, so int is enough
            int rowSizeOffset = 0;
            // _rowBufferSize sums only data widths, while rowSizeOffset also counts each field's
            // 8-byte indicator and becomes the record length.
            _rowBufferSize = 0;
            _targetCDataType = new SqlCDataTypes[_columnInfos.Length];
            _targetByteSize = new int[_columnInfos.Length];
            _columnOffset = new int[_columnInfos.Length];
            for (int colIndex = 0; colIndex < _columnInfos.Length; colIndex++)
            {
                // Ignoring the offset of first column, it will always be 0
                if(colIndex > 0) {
                    _columnOffset[colIndex] = rowSizeOffset;
                }

                var colInfo = _columnInfos[colIndex];
                int targetBytes = 0; SqlCDataTypes targetType = SqlCDataTypes.SQL_C_CHAR;

                switch (colInfo.SqlType)
                {
                    case SqlDataTypes.SQL_TINYINT:
                    case SqlDataTypes.SQL_SMALLINT:
                        targetBytes = sizeof(short);
                        targetType = SqlCDataTypes.SQL_C_SSHORT;
                        break;

                    case SqlDataTypes.SQL_INTEGER:
                        targetBytes = sizeof(int);
                        targetType = SqlCDataTypes.SQL_C_SLONG;
                        break;

                    case SqlDataTypes.SQL_BIGINT:
                        targetBytes = sizeof(long);
                        targetType = SqlCDataTypes.SQL_C_SBIGINT;
                        break;

                    case SqlDataTypes.SQL_FLOAT:
                    case SqlDataTypes.SQL_REAL:
                    case SqlDataTypes.SQL_DOUBLE:
                        targetBytes = sizeof(double);
                        targetType = SqlCDataTypes.SQL_C_DOUBLE;
                        break;

                    case SqlDataTypes.SQL_NUMERIC:
                    case SqlDataTypes.SQL_DECIMAL:
                        targetBytes = sizeof(double);
                        targetType = SqlCDataTypes.SQL_C_DOUBLE;
                        break;

                    case SqlDataTypes.SQL_DATE:
                    case SqlDataTypes.SQL_TYPE_DATE:
                        targetBytes = sizeof(SqlDate);
                        targetType = SqlCDataTypes.SQL_C_TYPE_DATE;
                        break;

                    case SqlDataTypes.SQL_TIME:
                    case SqlDataTypes.SQL_TYPE_TIME:
                        targetBytes = sizeof(SqlTime);
                        targetType = SqlCDataTypes.SQL_C_TYPE_TIME;
                        break;

                    case SqlDataTypes.SQL_TIMESTAMP:
                    case SqlDataTypes.SQL_TYPE_TIMESTAMP:
                        targetBytes = sizeof(SqlTimeStamp);
                        targetType = SqlCDataTypes.SQL_C_TYPE_TIMESTAMP;
                        break;

                    case SqlDataTypes.SQL_VARCHAR:
                    case SqlDataTypes.SQL_CHAR:
                    case SqlDataTypes.SQL_LONGVARCHAR:
                        if (colInfo.ColumnSize == 0)
                        {
                            throw new Exception($"Column size cannot be zero {colIndex} for {colInfo.SqlType}");
                        }
                        // Narrow text is fetched as wide characters, so each character needs 2
                        // bytes plus a 2-byte terminator: a size of 10 gives 22 bytes.
                        targetBytes = (colInfo.ColumnSize + 1) * 2; // For unicode conversion, termination
                        targetType = SqlCDataTypes.SQL_C_WCHAR;
                        break;

                    case SqlDataTypes.SQL_WVARCHAR:
                    case SqlDataTypes.SQL_WCHAR:
                    case SqlDataTypes.SQL_WLONGVARCHAR:
                    case SqlDataTypes.SQL_SS_XML:
                        if (colInfo.ColumnSize == 0)
                        {
                            throw new Exception($"Column size cannot be zero {colIndex} for {colInfo.SqlType}");
                        }
                        targetBytes = (colInfo.ColumnSize + 1) * 2; // This includes terminating character and 2 bytes for each character
                        targetType = SqlCDataTypes.SQL_C_WCHAR;
                        break;

                    case SqlDataTypes.SQL_BINARY:
                    case SqlDataTypes.SQL_VARBINARY:
                    case SqlDataTypes.SQL_LONGVARBINARY:
                        // Two characters per byte plus a terminator, computed in 64 bits so a huge
                        // column size cannot overflow: a size of 16 gives 33 bytes.
                        targetBytes = (int)Math.Min((colInfo.ColumnSize * 2L) + 1, int.MaxValue);
                        targetType = SqlCDataTypes.SQL_C_CHAR;
                        break;

                    case SqlDataTypes.SQL_BIT:
                        targetBytes = 1;
                        targetType = SqlCDataTypes.SQL_C_BIT;
                        break;

                    case SqlDataTypes.SQL_GUID:
                        targetBytes = sizeof(SqlGuid);      // Should match ODBC 16 byte
                        targetType = SqlCDataTypes.SQL_C_GUID;
                        break;

                    case SqlDataTypes.SQL_UNKNOWN_TYPE:
                    default:
                        if (colInfo.ColumnSize == 0)
                        {
                            throw new Exception($"Column size cannot be zero {colIndex} for {colInfo.SqlType}");
                        }
                        // Computed in long so that a ColumnSize of int.MaxValue does not wrap
                        // before the clamp.
                        targetBytes = (int)Math.Min(colInfo.ColumnSize + 1L, int.MaxValue);  // This includes terminating character and 1 bytes for each character
                        targetType = SqlCDataTypes.SQL_C_CHAR;
                        break;
                }

                // Any field is capped at the per-field limit, so longer values come back truncated
                // rather than growing the buffer; at 16384 bytes a wide column holds at most 8191
                // characters.
                if(targetBytes > maxFieldBufferSize) {
                    targetBytes = maxFieldBufferSize;
                }

                _targetCDataType[colIndex] = targetType;
                _targetByteSize[colIndex] = targetBytes;

                _rowBufferSize += targetBytes;
                rowSizeOffset += targetBytes + sizeof(long); // Buffer for status from server
            }

            _rowBufferSizeWithOffset = rowSizeOffset;
        }

        /// <summary>
        /// Uses the suggested fetch size when a whole batch of data fits in the total buffer
        /// budget, and otherwise fits as many rows as the budget allows. Example: 1000-byte rows
        /// and a suggestion of 10,000 need 10,000,000 bytes, more than the 4,194,304 cap, so 4194
        /// rows are fetched per batch.
        /// </summary>
        private void CalculateFetchSize()
        {
            if(_suggestedFetchSize < 1) {
                _suggestedFetchSize = 1; // Min and default value
            }

            CalculateRowSizeMapping();
            // Computed in long so that a large row width times a large fetch size cannot overflow.
            long allocateSize = (long)_rowBufferSize * _suggestedFetchSize;

            int maxBuffer = Config.MaxTotalBufferSize;
            // The configured budget is clamped into 1024..4194304 bytes.
            if (maxBuffer < 1024)
            {
                maxBuffer = 1024;
            }
            else if (maxBuffer > 4194304)
            {
                maxBuffer = 4194304;
            }
            
            if (allocateSize <= maxBuffer)
            {
                _fetchSize = _suggestedFetchSize;
                return;
            }

            // At least one row per batch, even when a single row is wider than the whole budget.
            _fetchSize = Math.Max(1, maxBuffer / _rowBufferSize);
        }

        public void Cancel()
        {
        }

        /// <summary>
        /// Must be called while the statement handle is still valid, because the diagnostic text is
        /// read from it; the message is logged with the return code and then thrown.
        /// </summary>
        private void ThrowOdbcException(string logMessage, SqlReturnCode returnCode)
        {
            string lastError = GetLastError();
            logMessage = $"{logMessage}, SqlReturnCode: {returnCode}, SqlErrorMessage: {lastError}";
            SdkLogger.Error(logMessage, _callContext);
            throw new NativeOdbcException(lastError, returnCode);
        }

        /// <summary>
        /// Frees both the data array and the indicator array of every column, then drops the array
        /// so a second call does nothing.
        /// </summary>
        private unsafe void ReleaseBuffer()
        {
            if (_columnBuffers != null)
            {
                for (int i = 0; i < _numColumns; i++)
                {
                    Marshal.FreeHGlobal(new IntPtr(_columnBuffers[i].BufferPtr));
                    Marshal.FreeHGlobal(new IntPtr(_columnBuffers[i].StatusPtr));
                }

                _columnBuffers = null;
            }

            
        }

        /// <summary>
        /// Safe to call more than once, because each handle or pointer is cleared after it is
        /// freed. The statement is only closed, unbound, reset and freed while the connection is
        /// still open. In every case the reference is dropped and the native buffers are freed.
        /// </summary>
        public void Release()
        {
            if (_stmtHandle != IntPtr.Zero)
            {
                try
                {
                    if (_odbcConnection.State == System.Data.ConnectionState.Open)
                    {
                        Odbc64InteropWrapper.SQLFreeStmt(_stmtHandle, 0 /*SQL_CLOSE*/);
                        Odbc64InteropWrapper.SQLFreeStmt(_stmtHandle, 2); // SQL_UNBIND
                        Odbc64InteropWrapper.SQLFreeStmt(_stmtHandle, 3); // SQL_RESET
                        Odbc64InteropWrapper.SQLFreeHandle(SqlHandleType.SQL_HANDLE_STMT, _stmtHandle);
                    }
                    else
                    {
                        // Connection has been closed
                        SdkLogger.Warn("Connection already closed", _callContext);
                    }
                }
                catch (Exception e)
                {
                    SdkLogger.Warn("Unable to free statment: " + e.Message); 
                }

                // Cleared even when freeing failed or the connection was already closed, so the
                // statement is never freed twice.
                _stmtHandle = IntPtr.Zero;
            }

            if (_rowStatusPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_rowStatusPtr);
                _rowStatusPtr = IntPtr.Zero;
            }

            if (_numRowsPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_numRowsPtr);
                _numRowsPtr = IntPtr.Zero;
            }

            if (_rowBufferPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_rowBufferPtr);
                _rowBufferPtr = IntPtr.Zero;
            }

            ReleaseBuffer();
            _swTotal.Stop();

            SdkLogger.Info($"nativereader-end Columms:{_numColumns}, BufferSize:{_rowBufferSize}, FetchSize:{_fetchSize}, Fetch Warning: {_fetchWarnings}, " +
                $"Fetch Count: {_currentFetch - 1}, TotalBufferSize:{_rowBufferSize * _fetchSize}, TotalRowsFetched:{TotalRowsFetched}, " +
                $"TotalTime:{_swTotal.Elapsed.ToString()}, QueryTime:{_swQuery.Elapsed.ToString()}, TotalFetchTime: {_swFetch.Elapsed.ToString()}", _callContext);
        }

        /// <summary>
        /// Returns the message of the first diagnostic record on the statement, or an empty string
        /// if no statement is allocated; the return code of the diagnostic call is not checked.
        /// </summary>
        private string GetLastError()
        {
            if (_stmtHandle == IntPtr.Zero)
            {
                return string.Empty;
            }

            const int ERROR_MESSAGE_SIZE = 10000;

            var message = new StringBuilder(ERROR_MESSAGE_SIZE);
            var state = new StringBuilder(ERROR_MESSAGE_SIZE);

            Odbc64InteropWrapper.SQLGetDiagRecW(
                (short)SqlHandleType.SQL_HANDLE_STMT,
                _stmtHandle,
                1,
                state,
                out var nativeError,
                message,
                ERROR_MESSAGE_SIZE,
                out var _);

            return message.ToString();
        }

        /// <summary>
        /// SqlSuccessWithInfo counts as success, so driver warnings do not fail the call.
        /// </summary>
        private static bool IsOk(SqlReturnCode ret)
        {
            return ret == SqlReturnCode.SqlSuccess || ret == SqlReturnCode.SqlSuccessWithInfo;
        }
    }
}
