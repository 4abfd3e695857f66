/*
 * Lists the catalogs, schemas, or tables and views of an ODBC data source in a 32-bit process by
 * calling the ODBC API directly through Odbc32InteropWrapper rather than through OdbcConnection.
 * The three listing overrides all go through GetDatabaseInfo. It builds its own environment,
 * connection and statement handles, runs SQLTables, gathers the bound column text and then
 * releases each handle it acquired in reverse order. Before the catalog call it runs UnlockDriver,
 * which looks up the driver name in a static map that every instance shares and that the static
 * constructor fills once. UnlockConnection applies the same unlock step to a connection
 * OdbcConnection has already opened, reaching its native handle by reflection.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using System.Data.Odbc;
using System.Runtime.InteropServices;
using System.Text;
using Garvovex.Connectors.SDK.Common;
using Garvovex.Connectors.SDK.Common.DataContracts;


namespace OdbcWrapper
{
    internal class OdbcWrapper32 : OdbcWrapper
    {
        internal OdbcWrapper32()
        {
        }

        /// <summary>
        /// Keyed by driver name, as passed into UnlockDriver; the lookup uses the dictionary's
        /// default case-sensitive string comparison. Because it is static, the entries belong to
        /// the type, not to any one wrapper.
        /// </summary>
        public static Dictionary<string, UnlockDriverDelegate> _unlockFunctionsMap = new Dictionary<string, UnlockDriverDelegate>();

        /// <summary>
        /// Runs once per process before the type is first used, handing the empty map and the three
        /// private unlock routines to UnlockInitializer to populate.
        /// </summary>
        static OdbcWrapper32()
        {
            new UnlockInitializer().Initialize(_unlockFunctionsMap, UnlockDummy, UnlockSimbaDriver, UnlockProgressDriver);
        }

        public override IList<string> GetDatabaseOwners(string connectionString, string connectionType, string driverName)
        {
            // Schema names come from column 2 of a SQLTables call that enumerates schemas only.
            return GetDatabaseInfo<string>(connectionString, OdbcMetadataType.SchemaList, driverName);
        }

        public override IList<string> GetTablesAndViews(string connectionString, string connectionType, string catalog, string owner, string driverName)
        {
            // Table and view names come from column 3, limited to the given catalog and owner.
            return GetDatabaseInfo<string>(connectionString, OdbcMetadataType.TablesAndViewsList, driverName, catalog, owner);
        }

        public override IList<FieldInfo> GetColumns(string connectionString, string connectionType, string catalog, string owner, string table, string driverName)
        {
            throw new NotImplementedException("GetColumns is not supported for 32-bit");
        }

        public override IList<KeyValuePair<string, string>> GetDataTypes(string connectionString, string connectionType)
        {
            throw new NotImplementedException("GetDataTypes is not supported for 32-bit");
        }

        public override List<TableRelationsInfo> GetTableRelations(string connectionString, string catalog, string owner, string table, string driverName)
        {
            throw new NotImplementedException("x86 is not supported");
        }

        public override IList<string> GetDatabaseNames(string connectionString, string connectionType, string driverName)
        {
            // Catalog names come from column 1 of a SQLTables call that enumerates catalogs only.
            return GetDatabaseInfo<string>(connectionString, OdbcMetadataType.DatabaseList, driverName);
        }

		public override void AddApplicationToSnowlakeConnection(OdbcConnection connection, string applicationName)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// A driver name with no map entry is silently skipped, so metadata calls still proceed
		/// without any unlock statement.
		/// </summary>
		protected override void UnlockDriver(IntPtr stmtHandle, string driverName, string connectionString)
        {
            if (_unlockFunctionsMap.ContainsKey(driverName))
            {
                _unlockFunctionsMap[driverName](stmtHandle, connectionString);
            }
        }

        private static void UnlockProgressDriver(IntPtr stmtHandle, string connectionString)
        {
            // The statement text is loaded from a resource and run on the caller's statement
            // handle; its return code is not checked, so a failed run does not stop the caller.
            string stmtText = Utils.GetResource(ResourceMode.Mode86);
            Odbc32InteropWrapper.SQLExecDirect(stmtHandle, stmtText, stmtText.Length);
        }
        /// <summary>
        /// Does nothing; it lets a map entry name a driver that needs no unlock step.
        /// </summary>
        private static void UnlockDummy(IntPtr stmtHandle, string connectionString)
        {
        }

        private static void UnlockSimbaDriver(IntPtr stmtHandle, string connectionString)
        {
            throw new NotImplementedException();
        }

        public override void UnlockSimbaDriver(string connectionString)
        {
            throw new NotImplementedException();
        }

        public override void UnlockConnection(OdbcConnection connection, string connectionString, string driverName)
        {
            // OdbcConnection does not expose its native connection handle, so its internal
            // ConnectionHandle object and that object's handle field are read through Utils
            // reflection helpers; the connection must already be open for this handle to exist.
            IntPtr dbcHandle = Utils.GetInternalField<IntPtr>(Utils.GetInternalProperty<object>(connection, "ConnectionHandle"), "handle");
            // ToInt32 is enough for the parent handle because pointers in this 32-bit process fit
            // in 32 bits.
            if ((SqlReturnCode)Odbc32InteropWrapper.SQLAllocHandle(3 /*SQL_HANDLE_STMT*/, dbcHandle.ToInt32(), out IntPtr stmtHandle) != SqlReturnCode.SqlSuccess)
                throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_allocate_SQL_statement_handle__ + GetSqlError(IntPtr.Zero, dbcHandle, stmtHandle));
            // The temporary statement is freed in finally, so it is released even when the unlock
            // routine throws.
            try
            {
                UnlockDriver(stmtHandle, driverName, connectionString);
            }
            finally
            {
                Odbc32InteropWrapper.SQLFreeHandle(3 /*SQL_HANDLE_STMT*/, stmtHandle);
            }
        }

        /// <summary>
        /// SQLError returns one pending diagnostic for the most specific non-zero handle given;
        /// only the message text is returned and the SQL state is dropped.
        /// </summary>
        private string GetSqlError(IntPtr environmentHandle, IntPtr dbcHandle, IntPtr stmtHandle)
        {
            StringBuilder messageBuffer = new StringBuilder(10000);
            StringBuilder sqlStateBuffer = new StringBuilder(10000);
            int nativeCode;
            short messageTextLengthPointer;

            // The 10000 passed here matches the capacity of messageBuffer, so the driver cannot be
            // told the buffer is larger than it is.
            Odbc32InteropWrapper.SQLError(environmentHandle, dbcHandle, stmtHandle, sqlStateBuffer, out nativeCode, messageBuffer, 10000, out messageTextLengthPointer);

            return messageBuffer.ToString();
        }

        /// <summary>
        /// Opens a fresh ODBC environment and connection, lists catalogs, schemas or tables and views
        /// through SQLTables, and returns the non-blank names. Any failed setup step throws, and its
        /// message includes the ODBC error text.
        /// </summary>
        private IList<TResultType> GetDatabaseInfo<TResultType>(string connectionString, OdbcMetadataType metadataType, string driverName, string catalog = null, string owner = null)
        {
            // http://msdn.microsoft.com/en-us/library/windows/desktop/ms718355(v=vs.85).aspx
            SqlReturnCode sqlRet;
            // Handles start at zero so the error text built by GetSqlError can pass the ones not
            // yet allocated.
            IntPtr environmentHandle = IntPtr.Zero;
            IntPtr dbcHandle = IntPtr.Zero;
            IntPtr stmtHandle = IntPtr.Zero;
            IntPtr textLen = IntPtr.Zero;

            // Each bound column gets 2560 bytes of unmanaged memory; under ODBC character binding
            // a longer value is cut short and the fetch reports success with info, which IsOk
            // still counts as a row.
            const int bufLen = 2560;
            IntPtr col1Ptr = Marshal.AllocHGlobal(bufLen);
            IntPtr col2Ptr = Marshal.AllocHGlobal(bufLen);
            IntPtr col3Ptr = Marshal.AllocHGlobal(bufLen);
            IntPtr col4Ptr = Marshal.AllocHGlobal(bufLen);
            IntPtr col5Ptr = Marshal.AllocHGlobal(bufLen);

            // Each flag is set only after its step succeeds, so finally undoes exactly the steps
            // that completed, whichever one threw.
            bool environmentHandleNeedFree = false;
            bool dbcHandleNeedFree = false;
            bool dbcConnectionNeedClose = false;
            bool stmtHandleNeedFree = false;

            StringBuilder col1Buf = new StringBuilder();
            StringBuilder col2Buf = new StringBuilder();
            StringBuilder col3Buf = new StringBuilder();
            StringBuilder col4Buf = new StringBuilder();
            StringBuilder col5Buf = new StringBuilder();

            // Receives the completed connection string from SQLDriverConnect; its contents are
            // never read afterwards.
            StringBuilder outBuf = new StringBuilder(1024);

            try
            {
                // alloc handle to environment
                sqlRet = (SqlReturnCode)Odbc32InteropWrapper.SQLAllocHandle(1 /* SQL_HANDLE_ENV*/, 0, out environmentHandle);
                if (IsOk(sqlRet))
                {
                    environmentHandleNeedFree = true;
                }
                else
                {
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_allocate_environment_handle__ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));
                }

                // ODBC requires the version attribute on the environment before a connection
                // handle can be allocated from it, so this step must stay ahead of the DBC
                // allocation.
                sqlRet = (SqlReturnCode)Odbc32InteropWrapper.SQLSetEnvAttr(environmentHandle, 200 /*SQL_ATTR_ODBC_VERSION*/, new IntPtr(3) /*SQL_OV_ODBC3*/, 0);
                if (!IsOk(sqlRet))
                {
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_set_ODBC_version__ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));
                }

                // alloc handle to connection
                sqlRet = (SqlReturnCode)Odbc32InteropWrapper.SQLAllocHandle(2 /*SQL_HANDLE_DBC*/, environmentHandle.ToInt32(), out dbcHandle);
                if (IsOk(sqlRet))
                {
                    dbcHandleNeedFree = true;
                }
                else
                {
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_allocate_DBC_handle__ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));
                }

                // Length of the completed connection string written into outBuf; unused after the
                // call.
                short outLength;
                // connect
                sqlRet = (SqlReturnCode)Odbc32InteropWrapper.SQLDriverConnect(dbcHandle, IntPtr.Zero, connectionString, 256 /*SQL_DRIVER_NOPROMPT*/, outBuf, 1024, out outLength, 0);
                if (IsOk(sqlRet))
                {
                    dbcConnectionNeedClose = true;
                }
                else
                {
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_connect_to_ODBC_data_source__ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));
                }

                // alloc handle to statement
                sqlRet = (SqlReturnCode)Odbc32InteropWrapper.SQLAllocHandle(3 /*SQL_HANDLE_STMT*/, dbcHandle.ToInt32(), out stmtHandle);
                if (IsOk(sqlRet))
                {
                    stmtHandleNeedFree = true;
                }
                else
                {
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_allocate_SQL_statement_handle__ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));
                }

                // The unlock runs on the same statement that later executes SQLTables, so it has
                // to happen after the statement is allocated and before the catalog call.
                UnlockDriver(stmtHandle, driverName, connectionString);


                // bind shared column buffers
                sqlRet = (SqlReturnCode)Odbc32InteropWrapper.SQLBindCol(stmtHandle, 1, 1, col1Ptr, bufLen, out textLen);
                if (!IsOk(sqlRet))
                {
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_bind_SQL_column__1___ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));
                }
                // All five result columns are bound with C type 1 (character data), which is why
                // rows are later read as ANSI strings; binding all five lets one fetch loop serve
                // every metadata type even though each type reads only one column.
                sqlRet = (SqlReturnCode)Odbc32InteropWrapper.SQLBindCol(stmtHandle, 2, 1, col2Ptr, bufLen, out textLen);
                if (!IsOk(sqlRet))
                {
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_bind_SQL_column__2___ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));
                }
                sqlRet = (SqlReturnCode)Odbc32InteropWrapper.SQLBindCol(stmtHandle, 3, 1, col3Ptr, bufLen, out textLen);
                if (!IsOk(sqlRet))
                {
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_bind_SQL_column__3___ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));
                }
                sqlRet = (SqlReturnCode)Odbc32InteropWrapper.SQLBindCol(stmtHandle, 4, 1, col4Ptr, bufLen, out textLen);
                if (!IsOk(sqlRet))
                {
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_bind_SQL_column__4___ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));
                }
                sqlRet = (SqlReturnCode)Odbc32InteropWrapper.SQLBindCol(stmtHandle, 5, 1, col5Ptr, bufLen, out textLen);
                if (!IsOk(sqlRet))
                {
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_bind_SQL_column__5___ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));
                }


                // Under ODBC rules a "%" in exactly one of catalog or schema, with the other
                // arguments empty, turns SQLTables into a pure enumeration of catalogs or schemas;
                // -3 marks each argument as null-terminated.
                switch (metadataType)
                {
                    case OdbcMetadataType.DatabaseList:
                        sqlRet = (SqlReturnCode)Odbc32InteropWrapper.SQLTables(stmtHandle, "%", -3, "", -3, "", -3, "", -3);
                        break;
                    case OdbcMetadataType.SchemaList:
                        sqlRet = (SqlReturnCode)Odbc32InteropWrapper.SQLTables(stmtHandle, "", -3, "%", -3, "", -3, "", -3);
                        break;
                    case OdbcMetadataType.TablesAndViewsList:
                        // Tables and views of the given catalog and owner; their names arrive in
                        // column 3 (TABLE_NAME).
                        sqlRet = (SqlReturnCode)Odbc32InteropWrapper.SQLTables(stmtHandle, catalog, -3, owner, -3, "%", -3, "TABLE,VIEW", -3);
                        break;
                    default:
                        throw new ArgumentException(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_Unsupported_metadata_type);
                }

                // Any of the three calls reaches this check; an unknown metadata type has already
                // thrown ArgumentException before it.
                if (!IsOk(sqlRet))
                {
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_execute_SQLTables__ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));
                }

                // SQLFetch rewrites the five bound buffers on every row, so each value is copied
                // out at once and ended with "\n". The loop stops on SQL_NO_DATA (100) or any
                // error; only success codes count as a row. Each buffer starts empty so a NULL
                // column reads as an empty string.
                void ClearColumnBuffers()
                {
                    // Only the first byte of each buffer is zeroed, enough to make it read as an
                    // empty ANSI string if the driver writes nothing for a NULL value.
                    foreach (var columnPtr in new[] { col1Ptr, col2Ptr, col3Ptr, col4Ptr, col5Ptr })
                    {
                        Marshal.WriteByte(columnPtr, 0);
                    }
                }

                ClearColumnBuffers();
                // SQL_NO_DATA and every error code end the loop alike, so a fetch error midway
                // returns the rows read so far without throwing.
                while (IsOk((SqlReturnCode)Odbc32InteropWrapper.SQLFetch(stmtHandle)))
                {
                    // The order of the appends does not matter; each column builder receives
                    // exactly one line per fetched row.
                    col3Buf.Append(Marshal.PtrToStringAnsi(col3Ptr));
                    col3Buf.Append("\n");

                    col1Buf.Append(Marshal.PtrToStringAnsi(col1Ptr));
                    col1Buf.Append("\n");

                    col2Buf.Append(Marshal.PtrToStringAnsi(col2Ptr));
                    col2Buf.Append("\n");

                    col4Buf.Append(Marshal.PtrToStringAnsi(col4Ptr));
                    col4Buf.Append("\n");

                    col5Buf.Append(Marshal.PtrToStringAnsi(col5Ptr));
                    col5Buf.Append("\n");

                    ClearColumnBuffers();
                }
            }
            finally
            {
                // Release runs in the reverse of setup: statement, disconnect, connection handle,
                // environment.
                if (stmtHandleNeedFree)
                {
                    Odbc32InteropWrapper.SQLFreeStmt(stmtHandle, 0);
                }

                if (dbcConnectionNeedClose)
                {
                    Odbc32InteropWrapper.SQLDisconnect(dbcHandle);
                }

                if (dbcHandleNeedFree)
                {
                    Odbc32InteropWrapper.SQLFreeHandle(2 /*SQL_HANDLE_DBC*/, dbcHandle);
                }

                if (environmentHandleNeedFree)
                {
                    Odbc32InteropWrapper.SQLFreeEnv(environmentHandle);
                }

                // The five column buffers were allocated before the try block, so they are freed
                // on every path, including an early throw.
                Marshal.FreeHGlobal(col1Ptr);
                Marshal.FreeHGlobal(col2Ptr);
                Marshal.FreeHGlobal(col3Ptr);
                Marshal.FreeHGlobal(col4Ptr);
                Marshal.FreeHGlobal(col5Ptr);
            }

            // Picks the column that holds the requested names. Example: catalogs "sales", NULL and
            // "hr" give "sales\n\nhr\n", which splits into "sales", "", "hr", "" and filters to
            // ["sales", "hr"]; duplicate names are kept.
            switch (metadataType)
            {
                case OdbcMetadataType.DatabaseList:
                    // The double cast succeeds only when TResultType is string; any other type
                    // argument raises InvalidCastException here, after the ODBC work has finished.
                    return (IList<TResultType>)(object)col1Buf.ToString().Split('\n').Where((string x) => !string.IsNullOrWhiteSpace(x.Trim())).ToList();

                case OdbcMetadataType.SchemaList:
                    return (IList<TResultType>)(object)col2Buf.ToString().Split('\n').Where((string x) => !string.IsNullOrWhiteSpace(x.Trim())).ToList();

                case OdbcMetadataType.TablesAndViewsList:
                    return (IList<TResultType>)(object)col3Buf.ToString().Split('\n').Where((string x) => !string.IsNullOrWhiteSpace(x.Trim())).ToList();

                default:
                    throw new ArgumentException(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_Unsupported_metadata_type);
            }
        }

        /// <summary>
        /// Success with info counts as success, so warnings such as truncated values do not stop
        /// setup or fetching.
        /// </summary>
        private static bool IsOk(SqlReturnCode ret)
        {
            // http://msdn.microsoft.com/en-us/library/windows/desktop/ms716317(v=vs.85).aspx
            return ret == SqlReturnCode.SqlSuccess || ret == SqlReturnCode.SqlSuccessWithInfo;
        }
    }
}
