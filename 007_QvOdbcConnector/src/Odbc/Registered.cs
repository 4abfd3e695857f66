// Connector classes that Program registers but that no request of this build reaches (query
// builder and parser, dialogs, editors, configuration, file manager, command factory, JSON
// handler, caches, driver service, QVX commands): they hold no more than the registration needs.
using Garvovex.Connectors.SDK.Common;
using Garvovex.Connectors.SDK.Common.JSON;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Windows;
using Garvovex.Connectors.SDK.Common.Windows.Connection;

namespace Garvovex.Connectors.Odbc
{
    public class ConnectorConfiguration : IConnectorConfiguration { }

    public class OdbcConnectionPropertiesFactory : IConnectionPropertiesFactory { }

    public class CommandFactory : ICommandFactory { }

    public class OdbcFileManager : IFileManager { }
}

namespace Garvovex.Connectors.Odbc.JSON
{
    public class JsonRequestHandler : IJsonRequestHandler { }
}

namespace Garvovex.Connectors.Odbc.QvConnect
{
    public class QvxCommandsController : IQvxCommandsController { }
}

namespace Garvovex.Connectors.Odbc.Services
{
    public class OdbcQueryBuilderService : IQueryBuilderService { }

    public class OdbcQueryParserService : IQueryParserService { }

    public class OdbcDriverService { }

    public class TableInfoCacheService { }
}

namespace Garvovex.Connectors.Odbc.Services.ConnectionCacheService
{
    public interface IConnectionCacheService { }

    public class DummyConnectionCacheService : IConnectionCacheService { }
}

namespace Garvovex.Connectors.Odbc.Windows
{
    public class ConnectionDialogViewModel : IConnectionDialogViewModel { }

    public class EditConnectionDialog : System.Windows.Window { }

    public class CustomConnectionEditorController : IEditorController { }
}
