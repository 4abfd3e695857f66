using Garvovex.Connectors.SDK.Common;
using OdbcWrapper;

namespace Garvovex.Connectors.Odbc
{
    /// <summary>
    /// The native ODBC environment of this process: the wrapper that matches its bitness.
    /// </summary>
    public class OdbcEnvironmentManager : EnvironmentManager
    {
        public IOdbcWrapper OdbcWrapper { get; } = global::OdbcWrapper.OdbcWrapper.Create();
    }
}
