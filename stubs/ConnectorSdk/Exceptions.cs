// Stand-in for the connector SDK's exceptions: called members only.
using System;

namespace Garvovex.Connectors.SDK.Common.Exceptions
{
    public class DataSourceException : Exception
    {
        public DataSourceException(string message) : base(message) { }
    }
}
