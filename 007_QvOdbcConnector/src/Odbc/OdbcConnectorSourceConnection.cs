using System.Data;
using System.Data.Odbc;
using Garvovex.Connectors.SDK.Common.Source;

namespace Garvovex.Connectors.Odbc
{
    /// <summary>
    /// The ODBC data source of a request: an ODBC connection string (DSN or driver) and the
    /// connection type that selects the driver's unlock routine in the ODBC wrapper.
    /// </summary>
    public class OdbcConnectorSourceConnection : ISourceConnection
    {
        private readonly OdbcEnvironmentManager _environmentManager;

        public OdbcConnectorSourceConnection(OdbcEnvironmentManager environmentManager)
        {
            _environmentManager = environmentManager;
        }

        public string ConnectionString { get; set; }

        public string ConnectionType { get; set; }

        public IDbConnection Open()
        {
            var connection = new OdbcConnection(ConnectionString);
            connection.Open();
            try
            {
                _environmentManager.OdbcWrapper.UnlockConnection(connection, ConnectionString, ConnectionType);
            }
            catch
            {
                connection.Dispose();
                throw;
            }
            return connection;
        }
    }
}
