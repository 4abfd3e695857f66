// Stand-in for the connector SDK's source, service and configuration contracts and their Default*
// classes that a connector registers: called members only. The Default* classes that no request
// reaches hold nothing beyond what their registration needs.
using System;
using System.Collections.Generic;
using System.Data;
using Garvovex.Connectors.SDK.Common.DataContracts;
using GarvovexView.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common
{
    /// <summary>Base of a connector's native environment (driver manager, process bitness).</summary>
    public abstract class EnvironmentManager { }

    public interface IConnectorConfiguration { }

    public interface IConnectionPropertiesFactory { }

    public interface ICommandFactory { }

    public interface IFileManager { }

    public interface IQvxCommandsController { }
}

namespace Garvovex.Connectors.SDK.Common.Source
{
    /// <summary>The data source a request names: the connector's connection string and type.</summary>
    public interface ISourceConnection
    {
        string ConnectionString { get; set; }

        string ConnectionType { get; set; }

        IDbConnection Open();
    }

    public interface ISourceMetadataService
    {
        IList<string> GetDatabases(ISourceConnection connection);

        IList<string> GetOwners(ISourceConnection connection, string database);

        IList<string> GetTables(ISourceConnection connection, string database, string owner);

        IList<FieldInfo> GetFields(ISourceConnection connection, string database, string owner, string table);

        IList<object> GetRelations(ISourceConnection connection, string database, string owner, string table);
    }

    public interface ISourceDataTypeMetadataService
    {
        IList<KeyValuePair<string, string>> GetDataTypes(ISourceConnection connection);
    }

    /// <summary>Rows of one SELECT, read forward once.</summary>
    public interface IConnectorSourceDataReader : IDisposable
    {
        IList<string> FieldNames { get; }

        bool Read();

        object[] GetValues();
    }

    public interface IConnectorSourceDataReaderFactory
    {
        IConnectorSourceDataReader Create(ISourceConnection connection, string query, EngineCallContext context);
    }

    public interface ISourceConnectionFactory { }

    public class DefaultSourceConnectionFactory : ISourceConnectionFactory { }
}

namespace Garvovex.Connectors.SDK.Common.Services
{
    using Garvovex.Connectors.SDK.Common.Source;

    public interface ITestConnectionService
    {
        void TestConnection(ISourceConnection connection);
    }

    /// <summary>A connection tests good when it opens.</summary>
    public class DefaultTestConnectionService : ITestConnectionService
    {
        public void TestConnection(ISourceConnection connection)
        {
            using (connection.Open()) { }
        }
    }

    public interface IQueryBuilderService { }

    public interface IQueryParserService { }

    public interface ICachingService { }

    public class InMemoryCachingService : ICachingService { }

    public interface ISelectPropertiesOverrider { }

    public class DefaultSelectPropertiesOverrider : ISelectPropertiesOverrider { }
}

namespace Garvovex.Connectors.SDK.Common.JSON
{
    public interface IJsonRequestHandler { }
}

namespace Garvovex.Connectors.SDK.Common.Encryption
{
    public interface IEncryptionService { }

    public class DummyEncryptionService : IEncryptionService { }
}

namespace Garvovex.Connectors.SDK.Common.OAuth
{
    public class OAuthTokenServerResponse { }

    public class OAuthTokenError { }

    public interface IOAuthResponseHandler<TResponse, TError> { }

    public class DefaultOauthResponseHandler : IOAuthResponseHandler<OAuthTokenServerResponse, OAuthTokenError> { }

    public interface IOAuthHelper { }

    public class DefaultOAuthHelper<TResponse, TError> : IOAuthHelper { }
}

namespace Garvovex.Connectors.SDK.Common.Utilities.EventAggregator
{
    public interface IEventAggregator { }

    public class EventAggregator : IEventAggregator { }
}
