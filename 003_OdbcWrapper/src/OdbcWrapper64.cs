/*
 * Reads database metadata and foreign-key relations through the 64-bit ODBC API, and runs
 * per-driver unlock routines. Each public metadata method goes through GetDatabaseInfo or
 * GetTableRelationsInternal. Each of those opens a fresh environment, connection and statement
 * handle for the call, connects through GetSQLDriverConnectReturnCode with retries, and calls
 * UnlockDriver. It then binds wide-character column buffers, runs an ODBC catalog function,
 * fetches the rows and frees the handles in reverse order. UnlockDriver picks the routine from the
 * static _unlockFunctionsMap, which the static constructor fills once. Failures raise exceptions
 * whose text comes from GetSqlError on whichever handles exist at that moment.
 */
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Exceptions;
using Garvovex.Connectors.SDK.Common;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace OdbcWrapper
{
    /// <summary>
    /// No native handle outlives a single method call; the only state shared between calls is the
    /// static unlock map.
    /// </summary>
    internal class OdbcWrapper64 : OdbcWrapper
    {
        /// <summary>
        /// Maps a driver name to its unlock routine. UnlockDriver does an exact lookup with the
        /// dictionary's default case-sensitive string comparer, so a name with different casing
        /// gets no unlock step.
        /// </summary>
        public static Dictionary<string, UnlockDriverDelegate> _unlockFunctionsMap;

        /// <summary>
        /// Runs once, before the type is first used. Which driver names map to UnlockDummy,
        /// UnlockSimbaDriver or UnlockProgressDriver is decided by UnlockInitializer.Initialize.
        /// </summary>
        static OdbcWrapper64()
        {
            _unlockFunctionsMap = new Dictionary<string, UnlockDriverDelegate>();
            UnlockInitializer initializer = new UnlockInitializer();
            initializer.Initialize(_unlockFunctionsMap, UnlockDummy, UnlockSimbaDriver, UnlockProgressDriver);
        }

        private HashSet<string> simbaDriversSet = new HashSet<string>();
        
        internal OdbcWrapper64() 
        { }
        
        /// <summary>
        /// Schema names come from column 2 of the SQLTables schema enumeration; blank names are
        /// dropped and duplicates are kept.
        /// </summary>
        public override IList<string> GetDatabaseOwners(string connectionString, string connectionType, string driverName)
        {
            return GetDatabaseInfo<string>(connectionString, OdbcMetadataType.SchemaList, connectionType, driverName);
        }

        /// <summary>
        /// Catalog names come from column 1 of the SQLTables catalog enumeration.
        /// </summary>
        public override IList<string> GetDatabaseNames(string connectionString, string connectionType, string driverName)
        {
            return GetDatabaseInfo<string>(connectionString, OdbcMetadataType.DatabaseList, connectionType, driverName);            
        }

        /// <summary>
        /// Only names of tables and views in the given catalog and owner are returned; the table
        /// pattern is "%", so every name matches.
        /// </summary>
        public override IList<string> GetTablesAndViews(string connectionString, string connectionType, string catalog, string owner, string driverName)
        {
            return GetDatabaseInfo<string>(connectionString, OdbcMetadataType.TablesAndViewsList, connectionType, driverName, catalog, owner, null);
        }

        /// <summary>
        /// Each FieldInfo pairs COLUMN_NAME (result column 4) with TYPE_NAME (result column 6) from
        /// SQLColumns.
        /// </summary>
        public override IList<FieldInfo> GetColumns(string connectionString, string connectionType, string catalog, string owner, string table, string driverName)
        {
            return GetDatabaseInfo<FieldInfo>(connectionString, OdbcMetadataType.ColumnList, connectionType, driverName, catalog, owner, table);
        }

        /// <summary>
        /// driverName is passed as null, so no unlock routine runs for this query.
        /// </summary>
        public override IList<KeyValuePair<string, string>> GetDataTypes(string connectionString, string connectionType)
        {
            return GetDatabaseInfo<KeyValuePair<string, string>>(connectionString, OdbcMetadataType.DataTypes, connectionType, null);
        }
        
        /// <summary>
        /// Opens two separate connections. The first lists keys in other tables that reference this
        /// table and keeps those whose referencing table has the same catalog and owner. The second
        /// lists keys this table holds and keeps those whose referenced table has the same catalog
        /// and owner. Comparison ignores case, and a null value read back matches only a null
        /// argument. A self-referencing key passes both filters, so it appears twice.
        /// </summary>
        public override List<TableRelationsInfo> GetTableRelations(string connectionString, string catalog, string owner, string table, string driverName)
        {
            var tableRelations = new List<TableRelationsInfo>();
            
            // Gets internal references tables
            tableRelations
                .AddRange(GetTableRelationsInternal(connectionString, catalog, owner, table, true, driverName)
                .Where(ri => string.Equals(ri.FkCatalogName, catalog, StringComparison.OrdinalIgnoreCase) && string.Equals(ri.FkOwnerName, owner, StringComparison.OrdinalIgnoreCase)));

            // And related tables
            tableRelations
                .AddRange(GetTableRelationsInternal(connectionString, catalog, owner, table, false, driverName)
                .Where(ri => string.Equals(ri.PkCatalogName, catalog, StringComparison.OrdinalIgnoreCase) && string.Equals(ri.PkOwnerName, owner, StringComparison.OrdinalIgnoreCase)));

            return tableRelations;
        }

        public override void AddApplicationToSnowlakeConnection(OdbcConnection connection, string applicationName)
        {
            // The native connection handle is read from the OdbcConnection's non-public
            // ConnectionHandle property and its handle field. The connection stays open and owned
            // by the caller.
            IntPtr dbcHandle = Utils.GetInternalField<IntPtr>(Utils.GetInternalProperty<object>(connection, "ConnectionHandle"), "handle");

            // Sets driver connection attribute 16469 to applicationName, passing its length in
            // characters. A failing call throws with the driver's diagnostic text.
            if (!IsOk((SqlReturnCode)Odbc64InteropWrapper.SQLSetConnectAttrW(dbcHandle, 16469, applicationName, applicationName.Length)))
            {
                throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_allocate_environment_handle__ + GetSqlError(IntPtr.Zero, dbcHandle, IntPtr.Zero));
            }
        }
        
        /// <summary>
        /// Does nothing when driverName is null or has no entry. Otherwise the routine receives the
        /// caller's statement handle before any column is bound or query executed on it.
        /// </summary>
        protected override void UnlockDriver(IntPtr stmtHandle, string driverName, string connectionString)
        {
            if (driverName != null && _unlockFunctionsMap.ContainsKey(driverName))
                _unlockFunctionsMap[driverName](stmtHandle, connectionString);
        }

        private static void UnlockProgressDriver(IntPtr stmtHandle, string connectionString)
        {
            // Executes the text from Utils.GetResource(ResourceMode.Mode64) directly on the
            // supplied statement handle. connectionString is not used.
            string resourceString = Utils.GetResource(ResourceMode.Mode64);
            Odbc64InteropWrapper.SQLExecDirectW(stmtHandle, resourceString, resourceString.Length);
        }

        /// <summary>
        /// Lets a driver be registered in the map with no unlock action.
        /// </summary>
        private static void UnlockDummy(IntPtr stmtHandle, string connectionString)
        {
            return;
        }

        /// <summary>
        /// Opens its own environment, connection and statement handles from connectionString; the
        /// stmtHandle parameter is overwritten at the start. It reads a function pointer that the
        /// driver exposes through connection attribute 30001 and calls it with the key from
        /// Utils.GetDriverUnlockKey. Every failure throws, and the finally block releases only the
        /// handles whose flag was set.
        /// </summary>
        private static void UnlockSimbaDriver(IntPtr stmtHandle, string connectionString)
        {
            IntPtr environmentHandle = IntPtr.Zero;
            IntPtr dbcHandle = IntPtr.Zero;
            stmtHandle = IntPtr.Zero;

            IntPtr unlockFunctionPtr = IntPtr.Zero;
            IntPtr unlockFunctionPtrLenPtr = IntPtr.Zero;

            // Each flag is set right after its resource is acquired, so the finally block releases
            // exactly what exists when an exception stops the sequence part-way.
            bool doDispose = false;
            bool doFreeDbc = false;
            bool doFreeHandle = false;
            bool doFreeStmt = false;

            // Receives the completed connection string from SQLDriverConnectW; its 4096 capacity
            // is passed as the buffer length.
            StringBuilder completedConnString = new StringBuilder(4096);
            try
            {
                // Allocate environment handle
                if (IsOk((SqlReturnCode)Odbc64InteropWrapper.SQLAllocHandle(UtilsConstants.OdbcFlags.SqlHandleEnv, IntPtr.Zero, out environmentHandle)))
                    doDispose = true;
                else
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_allocate_environment_handle__ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));

                // ODBC 3 behaviour must be declared on the environment before a connection handle
                // is allocated from it.
                if (!IsOk((SqlReturnCode)Odbc64InteropWrapper.SQLSetEnvAttr(environmentHandle, UtilsConstants.OdbcAttributes.SqlAttrOdbcVersion, new IntPtr(3), 0)))
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_set_ODBC_version__ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));

                // Allocate connection handle
                if (IsOk((SqlReturnCode)Odbc64InteropWrapper.SQLAllocHandle(UtilsConstants.OdbcFlags.SqlHandleDbc, environmentHandle, out dbcHandle)))
                    doFreeDbc = true;
                else
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_allocate_DBC_handle__ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));

                // Connect to datasource
                if (IsOk(GetSQLDriverConnectReturnCode(connectionString, dbcHandle, completedConnString)))
                    doFreeHandle = true;
                else
                    throw new Garvovex.Connectors.SDK.Common.Exceptions.DataSourceException(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_connect_to_ODBC_data_source__ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));

                // Allocate statement handle
                if (IsOk((SqlReturnCode)Odbc64InteropWrapper.SQLAllocHandle(UtilsConstants.OdbcFlags.SqlHandleStmt, dbcHandle, out stmtHandle)))
                    doFreeStmt = true;
                else
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_allocate_SQL_statement_handle__ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));

                // The attribute value is read as a raw pointer (SqlIsPointer). Failing to read it
                // is treated as an error, not as a driver without an unlock function.
                if (IsOk((SqlReturnCode)Odbc64InteropWrapper.SQLGetConnectAttrW(dbcHandle, 30001, out unlockFunctionPtr, UtilsConstants.OdbcMisc.SqlIsPointer, unlockFunctionPtrLenPtr)))
                {
                    // Unlock driver
                    var unlockKey = Utils.GetDriverUnlockKey();
                    // Turns the native pointer into a callable delegate, which is invoked before
                    // the finally block disconnects.
                    var unlockCaller = Marshal.GetDelegateForFunctionPointer<UnlockFunctionCallbackDelegate>(unlockFunctionPtr);

                    if (!IsOk(unlockCaller(unlockKey)))
                    {
                        throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_unlock_driver__ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));
                    }
                }
                else
                {
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_get_SQL_Connect_Attr__ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));
                }
            }
            finally
            {
                // Teardown runs child before parent: statement, then disconnect, connection handle
                // and environment. ODBC requires child handles to be released before their parent.
                // Option 0 closes the statement's cursor.
                if (doFreeStmt)
                {
                    Odbc64InteropWrapper.SQLFreeStmt(stmtHandle, 0);
                }

                if (doFreeHandle)
                {
                    Odbc64InteropWrapper.SQLDisconnect(dbcHandle);
                }

                if (doFreeDbc)
                {
                    Odbc64InteropWrapper.SQLFreeHandle(UtilsConstants.OdbcFlags.SqlHandleDbc, dbcHandle);
                }

                if (doDispose)
                {
                    Odbc64InteropWrapper.SQLFreeEnv(environmentHandle);
                }
            }
        }

        /// <summary>
        /// Gets one diagnostic message through SQLError, which reports on the most specific
        /// non-zero handle passed. The SQLSTATE and native error code are read but discarded, so
        /// callers see only the message text, up to the 10000-size buffer. Zero handles stand for
        /// parts not yet allocated.
        /// </summary>
        private static string GetSqlError(IntPtr environmentHandle, IntPtr dbcHandle, IntPtr stmtHandle)
        {
            StringBuilder errorMessage = new StringBuilder(10000);
            StringBuilder sqlState = new StringBuilder(10000);
            int nativeError;
            short errorMessageLength;

            Odbc32InteropWrapper.SQLError(environmentHandle, dbcHandle, stmtHandle, sqlState, out nativeError, errorMessage, 10000, out errorMessageLength);

            return errorMessage.ToString();
        }


        #region Metadata Methods

        /// <summary>
        /// SQLDriverConnect can fail with SQL_ERROR if the ODBC driver is busy.
        /// In that case the call is attempted up to 3 times in total, waiting between attempts.
        /// </summary>
        private static SqlReturnCode GetSQLDriverConnectReturnCode(string connectionString, IntPtr dbcHandle, StringBuilder completedConnString)
        {
            SqlReturnCode result;
            short completedConnStringLenPtr;
            const int maxAttempts = 3;
            int repetitions = maxAttempts;

            // Trace: repetitions goes 3→2 and the first call fails, so it warns "2 attempts left"
            // and sleeps 2 s. It goes 2→1, the second call fails, and it warns and sleeps again.
            // It goes 1→0, the third call runs, and the loop exits whatever the result. That is at
            // most three calls and two 2-second waits; any success exits at once.
            do
            {
                repetitions--;

                // With SqlDriverNoPrompt and a zero window handle no dialog is shown, so a
                // connection string missing required values fails instead of asking the user. Both
                // lengths are cast to short, so a length above 32767 would wrap to a negative
                // value.
                result = (SqlReturnCode)Odbc64InteropWrapper.SQLDriverConnectW(dbcHandle, IntPtr.Zero, connectionString, (short)connectionString.Length, completedConnString, (short)completedConnString.Capacity, out completedConnStringLenPtr, UtilsConstants.DriverCompleteOptions.SqlDriverNoPrompt);

                if (repetitions > 0 && !IsOk(result))
                {
                    LoggingService.GetLog().WarnFormat("Trying SQLDriverConnect : {0} attempts left", repetitions);
                    Thread.Sleep(2000);
                }

            } while (repetitions > 0 && !IsOk(result));

            // When all three attempts fail, this is the last failure code. The caller then reads
            // diagnostics from the same connection handle.
            return result;
        }
        
        /// <summary>
        /// Returns a sequence of metadata based on the metadata type requested.
        /// </summary>
        private IList<T> GetDatabaseInfo<T>(string connectionString, OdbcMetadataType metadataType, string connectionType, string driverName, string catalog = null, string owner = null, string table = null)
        {
            SqlReturnCode returnCode;
            IntPtr environmentHandle = System.IntPtr.Zero;
            IntPtr dbcHandle = System.IntPtr.Zero;
            IntPtr stmtHandle = System.IntPtr.Zero;
            IntPtr lengthIndicator = System.IntPtr.Zero;

            // Each buffer is 2560 bytes, room for 1280 UTF-16 characters including the terminator.
            // All six are freed in the finally block whether or not the query succeeds.
            IntPtr dbNameUnmanaged = System.Runtime.InteropServices.Marshal.AllocHGlobal(2560);
            IntPtr ownerNameUnmanaged = System.Runtime.InteropServices.Marshal.AllocHGlobal(2560);
            IntPtr tableNameUnmanaged = System.Runtime.InteropServices.Marshal.AllocHGlobal(2560);
            IntPtr columnNameUnmanaged = System.Runtime.InteropServices.Marshal.AllocHGlobal(2560);
            IntPtr columnTypeUnmanaged = System.Runtime.InteropServices.Marshal.AllocHGlobal(2560);
            IntPtr typeUnmanaged = System.Runtime.InteropServices.Marshal.AllocHGlobal(2560);
            // A NULL column leaves its buffer untouched, so the buffers start out as empty strings.
            ZeroBuffers(2560, dbNameUnmanaged, ownerNameUnmanaged, tableNameUnmanaged, columnNameUnmanaged, columnTypeUnmanaged, typeUnmanaged);
            bool doDispose = false;
            bool doFreeDbc = false;
            bool doFreeHandle = false;
            bool doFreeStmt = false;
            // Each builder collects one result column across all rows, one entry per row followed
            // by a newline. The result switch after the finally block splits them back into lists.
            StringBuilder tableNameBuilder = new StringBuilder();
            StringBuilder dbNameBuilder = new StringBuilder();
            StringBuilder ownerNameBuilder = new StringBuilder();
            StringBuilder columnNameBuilder = new StringBuilder();
            StringBuilder columnTypeBuilder = new StringBuilder();
            StringBuilder typeBuilder = new StringBuilder();

            StringBuilder completedConnString = new StringBuilder(4096);

            try
            {
                // Allocate environment handle
                returnCode = (SqlReturnCode)Odbc64InteropWrapper.SQLAllocHandle(UtilsConstants.OdbcFlags.SqlHandleEnv, System.IntPtr.Zero, out environmentHandle);
                if (IsOk(returnCode))
                    doDispose = true;
                else
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_allocate_environment_handle__ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));

                returnCode = (SqlReturnCode)Odbc64InteropWrapper.SQLSetEnvAttr(environmentHandle, UtilsConstants.OdbcAttributes.SqlAttrOdbcVersion, new IntPtr(3), 0);

                if (!IsOk(returnCode))
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_set_ODBC_version__ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));

                // Allocate connection handle
                returnCode = (SqlReturnCode)Odbc64InteropWrapper.SQLAllocHandle(UtilsConstants.OdbcFlags.SqlHandleDbc, environmentHandle, out dbcHandle);

                if (IsOk(returnCode))
                    doFreeDbc = true;
                else
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_allocate_DBC_handle__ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));

                // Connect to datasource

                returnCode = GetSQLDriverConnectReturnCode(connectionString, dbcHandle, completedConnString);

                if (IsOk(returnCode))
                    doFreeHandle = true;
                else
                {
                    LoggingService.GetLog().InfoFormat("Out of attempts : Wrapper64 - SQLDriverConnect 1");
                    throw new Garvovex.Connectors.SDK.Common.Exceptions.DataSourceException(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_connect_to_ODBC_data_source__ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));
                }

                // Allocate statement handle
                returnCode = (SqlReturnCode)Odbc64InteropWrapper.SQLAllocHandle(UtilsConstants.OdbcFlags.SqlHandleStmt, dbcHandle, out stmtHandle);
                if (IsOk(returnCode))
                {
                    doFreeStmt = true;
                }
                else
                {
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_allocate_SQL_statement_handle__ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));
                }

                // Runs before binding and executing, on the same statement handle that will carry
                // the catalog query.
                UnlockDriver(stmtHandle, driverName, connectionString);

                // Columns 1–5 are bound as wide-character text (type -8, SQL_C_WCHAR) for every
                // metadata type. For SQLTables they hold catalog, schema, table name, table type
                // and remarks. For SQLColumns they hold catalog, schema, table, column name and
                // data type code. For SQLGetTypeInfo only the first two are used: type name and
                // data type.
                returnCode = (SqlReturnCode)Odbc64InteropWrapper.SQLBindCol(stmtHandle, 1, -8, dbNameUnmanaged, 2560, out lengthIndicator);

                if (!IsOk(returnCode))
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_bind_SQL_column__1___ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));

                returnCode = (SqlReturnCode)Odbc64InteropWrapper.SQLBindCol(stmtHandle, 2, -8, ownerNameUnmanaged, 2560, out lengthIndicator);

                if (!IsOk(returnCode))
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_bind_SQL_column__2___ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));

                returnCode = (SqlReturnCode)Odbc64InteropWrapper.SQLBindCol(stmtHandle, 3, -8, tableNameUnmanaged, 2560, out lengthIndicator);

                if (!IsOk(returnCode))
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_bind_SQL_column__3___ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));

                returnCode = (SqlReturnCode)Odbc64InteropWrapper.SQLBindCol(stmtHandle, 4, -8, columnNameUnmanaged, 2560, out lengthIndicator);

                if (!IsOk(returnCode))
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_bind_SQL_column__4___ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));

                returnCode = (SqlReturnCode)Odbc64InteropWrapper.SQLBindCol(stmtHandle, 5, -8, columnTypeUnmanaged, 2560, out lengthIndicator);

                if (!IsOk(returnCode))
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_bind_SQL_column__5___ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));

                // Only SQLColumns needs column 6 (TYPE_NAME), so it is bound just for that case.
                if (metadataType == OdbcMetadataType.ColumnList)
                {
                    returnCode = (SqlReturnCode)Odbc64InteropWrapper.SQLBindCol(stmtHandle, 6, -8, typeUnmanaged, 2560, out lengthIndicator);

                    if (!IsOk(returnCode))
                    {
                        throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_bind_SQL_column__5___ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));
                    }
                }
                switch (metadataType)
                {
                    case OdbcMetadataType.DatabaseList:
                        // With catalog "%" and empty schema and table, SQLTables returns one row
                        // per catalog. Each -3 length marks its string as null-terminated
                        // (SQL_NTS).
                        returnCode = (SqlReturnCode)Odbc64InteropWrapper.SQLTablesW(stmtHandle, "%", -3, "", -3, "", -3, "", -3);
                        break;
                    case OdbcMetadataType.SchemaList:
                        // With schema "%" and empty catalog and table, SQLTables returns one row
                        // per schema.
                        returnCode = (SqlReturnCode)Odbc64InteropWrapper.SQLTablesW(stmtHandle, "", -3, "%", -3, "", -3, "", -3);
                        break;
                    case OdbcMetadataType.TablesAndViewsList:
                        // The type list "TABLE,VIEW" leaves out system tables and every other
                        // table type.
                        returnCode = (SqlReturnCode)Odbc64InteropWrapper.SQLTablesW(stmtHandle, catalog, -3, owner, -3, "%", -3, "TABLE,VIEW", -3);
                        break;
                    case OdbcMetadataType.ColumnList:
                        // A null column-name pattern with length 0 does not constrain the search,
                        // so every column of the table is listed.
                        returnCode = (SqlReturnCode)Odbc64InteropWrapper.SQLColumnsW(stmtHandle, catalog, -3, owner, -3, table, -3, null, 0);
                        break;
                    case OdbcMetadataType.DataTypes:
                        // Type 0 asks for every data type the driver supports (SQL_ALL_TYPES).
                        returnCode = (SqlReturnCode)Odbc64InteropWrapper.SQLGetTypeInfoW(stmtHandle, 0);
                        break;
                    // Not reached from the public methods, which each pass one of the five handled
                    // types.
                    default:
                        throw new ArgumentException(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_Unsupported_metadata_type);
                }

                if (!IsOk(returnCode))
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_execute_SQLTables__ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));

                // The loop stops on no-data or any error; only success codes count as a row. The
                // bound buffers are read after each fetch and keep the previous row's text when a
                // column is NULL.
                while (IsOk((SqlReturnCode)Odbc64InteropWrapper.SQLFetch(stmtHandle)))
                {
                    // A value longer than its buffer is truncated by the driver with
                    // SuccessWithInfo, which IsOk accepts, so the row is kept with shortened text.
                    // PtrToStringUni reads up to the first null character.
                    tableNameBuilder.Append(System.Runtime.InteropServices.Marshal.PtrToStringUni(tableNameUnmanaged));
                    tableNameBuilder.Append("\n");

                    dbNameBuilder.Append(System.Runtime.InteropServices.Marshal.PtrToStringUni(dbNameUnmanaged));
                    dbNameBuilder.Append("\n");

                    ownerNameBuilder.Append(System.Runtime.InteropServices.Marshal.PtrToStringUni(ownerNameUnmanaged));
                    ownerNameBuilder.Append("\n");

                    columnNameBuilder.Append(System.Runtime.InteropServices.Marshal.PtrToStringUni(columnNameUnmanaged));
                    columnNameBuilder.Append("\n");

                    columnTypeBuilder.Append(System.Runtime.InteropServices.Marshal.PtrToStringUni(columnTypeUnmanaged));
                    columnTypeBuilder.Append("\n");

                    // typeBuilder is only filled for column lists, matching the bind of column 6.
                    if (metadataType == OdbcMetadataType.ColumnList)
                    {
                        typeBuilder.Append(System.Runtime.InteropServices.Marshal.PtrToStringUni(typeUnmanaged));
                        typeBuilder.Append("\n");
                    }
                }
            } // End of try block
            finally
            {
                // Same child-before-parent teardown as in UnlockSimbaDriver. It also runs after a
                // normal end of the fetch loop, before the result lists are built from the managed
                // builders.
                if (doFreeStmt)
                {
                    Odbc64InteropWrapper.SQLFreeStmt(stmtHandle, 0);
                }

                // Free connection, and environment handles
                if (doFreeHandle)
                {
                    Odbc64InteropWrapper.SQLDisconnect(dbcHandle);
                }

                if (doFreeDbc)
                {
                    Odbc64InteropWrapper.SQLFreeHandle(UtilsConstants.OdbcFlags.SqlHandleDbc, dbcHandle);
                }

                if (doDispose)
                {
                    Odbc64InteropWrapper.SQLFreeEnv(environmentHandle);
                }

                // Free unmanaged column buffers
                System.Runtime.InteropServices.Marshal.FreeHGlobal(dbNameUnmanaged);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(ownerNameUnmanaged);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(tableNameUnmanaged);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(columnNameUnmanaged);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(columnTypeUnmanaged);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(typeUnmanaged);
            }

            // The result is built only after all native resources are freed. Each case splits a
            // builder on UtilsConstants.Lf and drops blank or whitespace-only entries; this
            // removes the trailing empty piece and rows whose column was empty. Duplicates stay.
            // If T does not match the list type a case builds, the as cast returns null instead of
            // throwing.
            switch (metadataType)
            {
                case OdbcMetadataType.DatabaseList:
                    return dbNameBuilder.ToString().Split(UtilsConstants.Lf).Where(x => !string.IsNullOrWhiteSpace(x.Trim())).ToList() as IList<T>;
                case OdbcMetadataType.SchemaList:
                    return ownerNameBuilder.ToString().Split(UtilsConstants.Lf).Where(x => !string.IsNullOrWhiteSpace(x.Trim())).ToList() as IList<T>;
                case OdbcMetadataType.TablesAndViewsList:
                    return tableNameBuilder.ToString().Split(UtilsConstants.Lf).Where(x => !string.IsNullOrWhiteSpace(x.Trim())).ToList() as IList<T>;
                case OdbcMetadataType.ColumnList:
                    // Names and type names are filtered separately and then paired by index, so
                    // each FieldInfo takes the i-th remaining name and i-th remaining type name,
                    // with table as the caller gave it.
                    var columns = columnNameBuilder.ToString().Split(UtilsConstants.Lf).Where(x => !string.IsNullOrWhiteSpace(x.Trim())).ToList();
                    var columnTypes = typeBuilder.ToString().Split(UtilsConstants.Lf).Where(x => !string.IsNullOrWhiteSpace(x.Trim())).ToList();

                    var fields = new List<FieldInfo>();
                    for (var i = 0; i < columns.Count; i++)
                        fields.Add(new FieldInfo(columns[i], table, columnTypes[i], null));
                    return fields as IList<T>;
                case OdbcMetadataType.DataTypes:
                    // For SQLGetTypeInfo, column 1 (gathered in dbNameBuilder) is TYPE_NAME and
                    // column 2 (gathered in ownerNameBuilder) is DATA_TYPE as text. For example, a
                    // row with TYPE_NAME "varchar" and DATA_TYPE 12 becomes the pair key "12",
                    // value "varchar".
                    var dataTypeNames = dbNameBuilder.ToString().Split(UtilsConstants.Lf).Where(x => !string.IsNullOrWhiteSpace(x.Trim())).ToList();
                    var dataTypes = ownerNameBuilder.ToString().Split(UtilsConstants.Lf).Where(x => !string.IsNullOrWhiteSpace(x.Trim())).ToList();
                    var typeMappings = new List<KeyValuePair<string, string>>();
                    for (var i = 0; i < dataTypeNames.Count; i++)
                        typeMappings.Add(new KeyValuePair<string, string>(dataTypes[i], dataTypeNames[i]));
                    return typeMappings as IList<T>;
                default:
                    throw new ArgumentException(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_Unsupported_metadata_type);
            }
        }

        /// <summary>
        /// Returns the foreign key relations of the given table.
        /// </summary>
        private List<TableRelationsInfo> GetTableRelationsInternal(string connectionString, string catalog, string owner, string tableName, bool getDependent, string driverName)
        {
            // One TableRelationsInfo is added per key-column row, so a two-column composite key
            // gives two items.
            List<TableRelationsInfo> result = new List<TableRelationsInfo>();

            IntPtr environmentHandle = IntPtr.Zero;
            IntPtr dbcHandle = IntPtr.Zero;
            IntPtr stmtHandle = IntPtr.Zero;

            // SqlBindInternal gives the driver the first 2552 bytes of each buffer for text and
            // uses the last 8 as that column's length indicator, so one allocation per column
            // holds both.
            const int bufferLen = 2560;
            IntPtr outpPkCatalogName = Marshal.AllocHGlobal(bufferLen);
            IntPtr outpPkOwnerName = Marshal.AllocHGlobal(bufferLen);
            IntPtr outpPkTableName = Marshal.AllocHGlobal(bufferLen);
            IntPtr outpPkColumnName = Marshal.AllocHGlobal(bufferLen);
            IntPtr outpFkCatalogName = Marshal.AllocHGlobal(bufferLen);
            IntPtr outpFkOwnerName = Marshal.AllocHGlobal(bufferLen);
            IntPtr outpFkTableName = Marshal.AllocHGlobal(bufferLen);
            IntPtr outpFkColumnName = Marshal.AllocHGlobal(bufferLen);
            // Zeroing gives every buffer a terminator and a zero indicator before the first fetch.
            ZeroBuffers(bufferLen, outpPkCatalogName, outpPkOwnerName, outpPkTableName, outpPkColumnName, outpFkCatalogName, outpFkOwnerName, outpFkTableName, outpFkColumnName);

            bool doDispose = false;
            bool doFreeDbc = false;
            bool doFreeHandle = false;
            bool doFreeStmt = false;
            
            // Receives the completed connection string written back by the driver; it is not read
            // afterwards.
            var connectionStringBuilder = new StringBuilder(4096);
            try
            {
                // Allocate environment handle
                if (IsOk((SqlReturnCode)Odbc64InteropWrapper.SQLAllocHandle(UtilsConstants.OdbcFlags.SqlHandleEnv, IntPtr.Zero, out environmentHandle)))
                    doDispose = true;
                else
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_allocate_environment_handle__ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));

                if (!IsOk((SqlReturnCode)Odbc64InteropWrapper.SQLSetEnvAttr(environmentHandle, UtilsConstants.OdbcAttributes.SqlAttrOdbcVersion, new IntPtr(3), 0)))
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_set_ODBC_version__ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));

                // Allocate connection handle
                if (IsOk((SqlReturnCode)Odbc64InteropWrapper.SQLAllocHandle(UtilsConstants.OdbcFlags.SqlHandleDbc, environmentHandle, out dbcHandle)))
                    doFreeDbc = true;
                else
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_allocate_DBC_handle__ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));
                if (IsOk(GetSQLDriverConnectReturnCode(connectionString, dbcHandle, connectionStringBuilder)))
                    doFreeHandle = true;
                else
                    throw new DataSourceException(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_connect_to_ODBC_data_source__ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));

                // Allocate statement handle
                if (IsOk((SqlReturnCode)Odbc64InteropWrapper.SQLAllocHandle(UtilsConstants.OdbcFlags.SqlHandleStmt, dbcHandle, out stmtHandle)))
                    doFreeStmt = true;
                else
                    throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_allocate_SQL_statement_handle__ + GetSqlError(environmentHandle, dbcHandle, stmtHandle));

                // Runs before the columns are bound and SQLForeignKeys executes on this statement
                // handle.
                UnlockDriver(stmtHandle, driverName, connectionString);

                // Binds the eight SQLForeignKeys result columns in order: primary-key catalog,
                // schema, table and column, then the same four for the foreign-key side. The first
                // failed bind throws.
                SqlBindInternal(stmtHandle, outpPkCatalogName, -8, bufferLen, 1, environmentHandle, dbcHandle);
                SqlBindInternal(stmtHandle, outpPkOwnerName, -8, bufferLen, 2, environmentHandle, dbcHandle);
                SqlBindInternal(stmtHandle, outpPkTableName, -8, bufferLen, 3, environmentHandle, dbcHandle);
                SqlBindInternal(stmtHandle, outpPkColumnName, -8, bufferLen, 4, environmentHandle, dbcHandle);
                SqlBindInternal(stmtHandle, outpFkCatalogName, -8, bufferLen, 5, environmentHandle, dbcHandle);
                SqlBindInternal(stmtHandle, outpFkOwnerName, -8, bufferLen, 6, environmentHandle, dbcHandle);
                SqlBindInternal(stmtHandle, outpFkTableName, -8, bufferLen, 7, environmentHandle, dbcHandle);
                SqlBindInternal(stmtHandle, outpFkColumnName, -8, bufferLen, 8, environmentHandle, dbcHandle);
                
                // Arguments left null with length 0 do not constrain the search, so only the side
                // chosen below filters the keys.
                string pkCatalogName = null, pkOwnerName = null, pkTableName = null;
                string fkCatalogName = null, fkOwnerName = null, fkTableName = null;
                int pkCatalogNameLen = 0, pkOwnerNameLen = 0, pkTableNameLen = 0, fkCatalogNameLen = 0, fkOwnerNameLen = 0, fkTableNameLen = 0;
                
                // When getDependent is true, this table is the primary-key side, and
                // SQLForeignKeys returns keys in other tables that refer to it. When it is false,
                // this table is the foreign-key side, and the result is the keys it holds and the
                // tables they refer to. Each -3 marks a name as null-terminated.
                if (getDependent)
                {
                    pkCatalogName = catalog;
                    pkCatalogNameLen = -3;
                    pkOwnerName = owner;
                    pkOwnerNameLen = -3;
                    pkTableName = tableName;
                    pkTableNameLen = -3;
                }
                else
                {
                    fkCatalogName = catalog;
                    fkCatalogNameLen = -3;
                    fkOwnerName = owner;
                    fkOwnerNameLen = -3;
                    fkTableName = tableName;
                    fkTableNameLen = -3;
                }

                if (IsOk((SqlReturnCode)Odbc64InteropWrapper.SQLForeignKeysW(stmtHandle, pkCatalogName, pkCatalogNameLen, pkOwnerName, pkOwnerNameLen, pkTableName, pkTableNameLen, fkCatalogName, fkCatalogNameLen, fkOwnerName, fkOwnerNameLen, fkTableName, fkTableNameLen)))
                {
                    // The loop ends on no-data or on any fetch error without throwing, and the
                    // rows read so far are returned.
                    while (IsOk((SqlReturnCode)Odbc64InteropWrapper.SQLFetch(stmtHandle)))
                    {
                        // ReadBoundString turns a NULL column into null rather than an empty
                        // string; a null catalog, for example, only equals a null catalog argument
                        // in the filters of GetTableRelations.
                        TableRelationsInfo item = new TableRelationsInfo
                        {
                            PkCatalogName = ReadBoundString(outpPkCatalogName, bufferLen),
                            PkOwnerName = ReadBoundString(outpPkOwnerName, bufferLen),
                            PkTableName = ReadBoundString(outpPkTableName, bufferLen),
                            PkColumnName = ReadBoundString(outpPkColumnName, bufferLen),
                            FkCatalogName = ReadBoundString(outpFkCatalogName, bufferLen),
                            FkOwnerName = ReadBoundString(outpFkOwnerName, bufferLen),
                            FkTableName = ReadBoundString(outpFkTableName, bufferLen),
                            FkColumnName = ReadBoundString(outpFkColumnName, bufferLen)
                        };

                        result.Add(item);
                    }
                }
                else
                {
                    throw new Exception("ODBC Wrapper: Unable to execute SQLForeignKeys: " + GetSqlError(environmentHandle, dbcHandle, stmtHandle));
                }
            }     
            finally
            {
                // Same child-before-parent teardown as the other query methods, followed by
                // freeing the eight column buffers.
                if (doFreeStmt)
                {
                    Odbc64InteropWrapper.SQLFreeStmt(stmtHandle, 0);
                }

                // Free connection, and environment handles
                if (doFreeHandle)
                {
                    Odbc64InteropWrapper.SQLDisconnect(dbcHandle);
                }

                if (doFreeDbc)
                {
                    Odbc64InteropWrapper.SQLFreeHandle(UtilsConstants.OdbcFlags.SqlHandleDbc, dbcHandle);
                }

                if (doDispose)
                {
                    Odbc64InteropWrapper.SQLFreeEnv(environmentHandle);
                }

                // Free unmanaged column buffers
                Marshal.FreeHGlobal(outpPkCatalogName);
                Marshal.FreeHGlobal(outpPkOwnerName);
                Marshal.FreeHGlobal(outpPkTableName);
                Marshal.FreeHGlobal(outpPkColumnName);
                Marshal.FreeHGlobal(outpFkCatalogName);
                Marshal.FreeHGlobal(outpFkOwnerName);
                Marshal.FreeHGlobal(outpFkTableName);
                Marshal.FreeHGlobal(outpFkColumnName);
            }

            // Returned only after the finally block has freed every handle and buffer.
            return result;
        }

        #endregion

        #region Auxiliary Methods

        /// <summary>
        /// Binds one result column to a caller-owned buffer. The buffer must stay allocated until
        /// fetching ends; its last 8 bytes hold the length indicator the driver writes on each fetch.
        /// </summary>
        private static void SqlBindInternal(IntPtr stmtHandle, IntPtr targetColumn, short columnType, int columnBufferLength, ushort columnNumber, IntPtr environmentHandle, IntPtr dbcHandle)
        {
            // Example: with columnBufferLength 2560, dataLength is 2552 and the indicator goes at
            // targetColumn + 2552, which is the last 8 bytes. Text the driver writes stays within
            // the first 2552 bytes and never overlaps the indicator.
            int dataLength = columnBufferLength - sizeof(long);

            if (!IsOk((SqlReturnCode)Odbc64InteropWrapper.SQLBindCol(stmtHandle, columnNumber, columnType, targetColumn, dataLength, targetColumn + dataLength)))
                throw new Exception($"ODBC Wrapper: Unable to bind SQL column ({columnNumber}): {GetSqlError(environmentHandle, dbcHandle, stmtHandle)}");
        }

        /// <summary>
        /// Reads a column bound by SqlBindInternal: null when its length indicator says SQL_NULL_DATA.
        /// </summary>
        private static string ReadBoundString(IntPtr buffer, int bufferLength)
        {
            // For a 2560-byte buffer the indicator is read at offset 2552. Any indicator value
            // other than -1 is ignored, and the text is read up to its terminator.
            return Marshal.ReadInt64(buffer + bufferLength - sizeof(long)) == -1 ? null : Marshal.PtrToStringUni(buffer);
        }

        /// <summary>
        /// Copies one zero array into each buffer in turn; every buffer must be at least length
        /// bytes long.
        /// </summary>
        private static void ZeroBuffers(int length, params IntPtr[] buffers)
        {
            var zeros = new byte[length];
            foreach (var buffer in buffers)
                Marshal.Copy(zeros, 0, buffer, length);
        }

        /// <summary>
        /// Used to allocate unmanaged memory to pass to the SQL ODBC API
        /// </summary>
        private IntPtr AllocatePinnedMemory(object managedObject, List<GCHandle> allocatedObjects)
        {
            // Pinning keeps the GC from moving managedObject while native code holds its address.
            // Every handle added to allocatedObjects stays pinned until Free is called on it.
            var pinnedSpace = GCHandle.Alloc(managedObject, GCHandleType.Pinned);

            allocatedObjects.Add(pinnedSpace);

            return pinnedSpace.AddrOfPinnedObject();
        }
        
        /// <summary>
        /// Checks if an ODBC call returned SqlSuccess or SqlSuccessWithInfo
        /// as per MSDN documentation - http://msdn.microsoft.com/en-gb/library/ms710255(v=vs.85).aspx and
        /// http://msdn.microsoft.com/en-gb/library/ms715433(v=vs.85).aspx
        /// </summary>
        private static bool IsOk(SqlReturnCode ret)
        {
            return (ret == SqlReturnCode.SqlSuccess || ret == SqlReturnCode.SqlSuccessWithInfo);
        }
        #endregion

        /// <summary>
        /// The zero handle passed here is not used, because the routine allocates its own statement
        /// from connectionString.
        /// </summary>
        public override void UnlockSimbaDriver(string connectionString)
        {
            UnlockSimbaDriver(IntPtr.Zero, connectionString);
        }

        /// <summary>
        /// Works on a connection already opened through OdbcConnection. It allocates a statement on
        /// that connection's native handle, runs the mapped unlock routine for driverName on it,
        /// and frees the statement with SQLFreeHandle even if the routine throws. The connection
        /// itself stays open and owned by the caller.
        /// </summary>
        public override void UnlockConnection(OdbcConnection connection, string connectionString, string driverName)
        {
            IntPtr dbcHandle = Utils.GetInternalField<IntPtr>(Utils.GetInternalProperty<object>(connection, "ConnectionHandle"), "handle");
            // If allocation fails, ODBC leaves stmtHandle as a null handle, so the diagnostic
            // comes from the connection handle.
            if (!IsOk((SqlReturnCode)Odbc64InteropWrapper.SQLAllocHandle(UtilsConstants.OdbcFlags.SqlHandleStmt, dbcHandle, out IntPtr stmtHandle)))
                throw new Exception(LocalizableResources.OdbcWrapper32_GetDatabaseInfo_ODBC_Wrapper__Unable_to_allocate_SQL_statement_handle__ + GetSqlError(IntPtr.Zero, dbcHandle, stmtHandle));
            try
            {
                UnlockDriver(stmtHandle, driverName, connectionString);
            }
            finally
            {
                Odbc64InteropWrapper.SQLFreeHandle(UtilsConstants.OdbcFlags.SqlHandleStmt, stmtHandle);
            }
        }
    }
}
