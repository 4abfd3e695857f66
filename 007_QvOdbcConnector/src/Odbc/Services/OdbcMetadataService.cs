/*
 * Maps each catalog request of the connector SDK onto one ODBC wrapper call, passing the source
 * connection's connection string and connection type on every call. No results are cached.
 */
using System.Collections.Generic;
using System.Linq;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Source;

namespace Garvovex.Connectors.Odbc.Services
{
    /// <summary>
    /// Databases, owners, tables and views, fields and relations of an ODBC source, read through
    /// the ODBC wrapper; the connection type is handed on as the driver name for the unlock step.
    /// </summary>
    public class OdbcMetadataService : ISourceMetadataService
    {
        private readonly OdbcEnvironmentManager _environmentManager;

        public OdbcMetadataService(OdbcEnvironmentManager environmentManager)
        {
            _environmentManager = environmentManager;
        }

        public IList<string> GetDatabases(ISourceConnection connection)
        {
            // ConnectionType is passed twice, once as connectionType and once as driverName.
            return _environmentManager.OdbcWrapper.GetDatabaseNames(connection.ConnectionString, connection.ConnectionType, connection.ConnectionType);
        }

        public IList<string> GetOwners(ISourceConnection connection, string database)
        {
            return _environmentManager.OdbcWrapper.GetDatabaseOwners(connection.ConnectionString, connection.ConnectionType, connection.ConnectionType);
        }

        public IList<string> GetTables(ISourceConnection connection, string database, string owner)
        {
            // The SDK's database and owner arguments become the wrapper's catalog and owner
            // arguments.
            return _environmentManager.OdbcWrapper.GetTablesAndViews(connection.ConnectionString, connection.ConnectionType, database, owner, connection.ConnectionType);
        }

        public IList<FieldInfo> GetFields(ISourceConnection connection, string database, string owner, string table)
        {
            return _environmentManager.OdbcWrapper.GetColumns(connection.ConnectionString, connection.ConnectionType, database, owner, table, connection.ConnectionType);
        }

        public IList<object> GetRelations(ISourceConnection connection, string database, string owner, string table)
        {
            // GetTableRelations returns a List<TableRelationsInfo>. That list cannot be used as
            // IList<object> directly, so Cast<object>().ToList() copies it into a new
            // List<object>.
            return _environmentManager.OdbcWrapper.GetTableRelations(connection.ConnectionString, database, owner, table, connection.ConnectionType).Cast<object>().ToList();
        }
    }
}
