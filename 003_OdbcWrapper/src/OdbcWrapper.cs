/*
 * Defines the metadata operations callers use on an ODBC source: databases, owners, tables and
 * views, columns, data types and table relations, each driven by a connection string and, for most
 * of them, a driver name. The static Create method picks a concrete subclass sized to the running
 * process's pointer width, so that handles match the bitness of the native driver manager that
 * gets loaded. Unlock operations are abstract here; subclasses run a driver-specific routine on a
 * statement handle before metadata queries.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using Garvovex.Connectors.SDK.Common.DataContracts;

namespace OdbcWrapper
{
    public abstract class OdbcWrapper : IOdbcWrapper
    {
        public abstract IList<string> GetDatabaseNames(string connectionString, string connectionType, string driverName);

        public abstract IList<string> GetDatabaseOwners(string connectionString, string connectionType, string driverName);

        public abstract IList<string> GetTablesAndViews(string connectionString, string connectionType, string catalog, string owner, string driverName);

        public abstract IList<FieldInfo> GetColumns(string connectionString, string connectionType, string catalog, string owner, string table, string driverName);

        public abstract IList<KeyValuePair<string, string>> GetDataTypes(string connectionString, string connectionType);


        /// <summary>
        /// With the default Automatic mode the choice follows the process. Explicit modes skip that
        /// check, so the caller must ensure the chosen bitness matches the process.
        /// </summary>
        public static IOdbcWrapper Create(OdbcWrapperCreateMode createMode = OdbcWrapperCreateMode.Automatic)
        {
            switch (createMode)
            {
                case OdbcWrapperCreateMode.Automatic:
                    // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one; any other size
                    // throws a SystemException rather than guessing.
                    switch (IntPtr.Size)
                    {
                        case 4:
                            return new OdbcWrapper32();
                        case 8:
                            return new OdbcWrapper64();
                        default:
                            throw new SystemException(LocalizableResources.OdbcWrapper_Create_Unsupported_system_architecture);
                    }
                case OdbcWrapperCreateMode.Odbc32:
                    return new OdbcWrapper32();
                case OdbcWrapperCreateMode.Odbc64:
                    return new OdbcWrapper64();
                default:
                    // Reached only when a value outside the declared enum members is cast in.
                    throw new ArgumentException(LocalizableResources.OdbcWrapper_Create_Unsupported_create_mode);
            }
        }

        public abstract List<TableRelationsInfo> GetTableRelations(string connectionString, string catalog, string owner, string table, string driverName);

        public abstract void UnlockSimbaDriver(string connectionString);

        /// <summary>
        /// Runs the unlock routine of the driver name on a statement of the caller's open connection,
        /// as the metadata calls run it on theirs.
        /// </summary>
        public abstract void UnlockConnection(OdbcConnection connection, string connectionString, string driverName);

        public abstract void AddApplicationToSnowlakeConnection(OdbcConnection connection, string applicationName);

        /// <summary>
        /// Receives a statement handle already allocated on the caller's connection, so an
        /// implementation works inside an existing statement and does not open a connection of its
        /// own.
        /// </summary>
        protected abstract void UnlockDriver(IntPtr stmtHandle, string driverName, string connectionString);
    }
}
