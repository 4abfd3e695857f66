using System.Collections.Generic;
using Garvovex.Connectors.SDK.Common.Source;

namespace Garvovex.Connectors.Odbc.Services
{
    /// <summary>The data types the ODBC driver supports, as (type code, type name) pairs.</summary>
    public class OdbcDataTypeMetadataService : ISourceDataTypeMetadataService
    {
        private readonly OdbcEnvironmentManager _environmentManager;

        public OdbcDataTypeMetadataService(OdbcEnvironmentManager environmentManager)
        {
            _environmentManager = environmentManager;
        }

        public IList<KeyValuePair<string, string>> GetDataTypes(ISourceConnection connection)
        {
            // GetDataTypes takes no driver name, unlike the catalog calls in OdbcMetadataService.
            return _environmentManager.OdbcWrapper.GetDataTypes(connection.ConnectionString, connection.ConnectionType);
        }
    }
}
