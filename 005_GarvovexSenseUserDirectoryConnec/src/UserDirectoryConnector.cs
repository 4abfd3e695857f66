using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Resources;

namespace Garvovex.Sense.UserDirectoryConnector
{
    /// <summary>
    /// Contract every connector plug-in implements; the only shared state is what Setup receives,
    /// so settings must be read through GetConfiguration.
    /// </summary>
    public interface IUserDirectoryConnector
    {
        /// <summary>
        /// True if the connector can connect to the user directory in question.
        /// </summary>
        bool IsOperational { get; }

        /// <summary>
        /// Name of the user directory - could be LDAP or Windows Domain or SQL Server name etc... 
        /// </summary>
        string UserDirectoryName { get; }

        /// <summary>
        /// Name of the user directory type - could be LDAP or Windows Domain or SQL Server... etc...
        /// </summary>
        string UserDirectoryTypeLocalizedName { get; }

        /// <summary>
        /// Load all (filtered if filter is registered) users and stream them back to the client
        /// </summary>
        IList<UdcEntity> SyncUsers(params string[] usersToFilterOn);

        /// <summary>
        /// Get list of configurable settings. Use GetConfiguration().FirstOrDefault(s => s.IdName == _UserSyncConfigKeys.SomeKey)?.Value.ToString()) for reading values inside the connector.
        /// </summary>
        IEnumerable<UdcSetting> GetConfiguration();

        /// <summary>
        /// Verify that we can connect to the directory
        /// </summary>
        bool Setup(Logger logger);

        /// <summary>
        /// Declared on the interface itself rather than through IDisposable, so callers holding the
        /// interface type call it directly.
        /// </summary>
        void Dispose();
    }

    /// <summary>
    /// Callback handed to Setup so a connector writes log output without knowing the host's logging
    /// implementation.
    /// </summary>
    public delegate void Logger(LogType type, string message);
}
