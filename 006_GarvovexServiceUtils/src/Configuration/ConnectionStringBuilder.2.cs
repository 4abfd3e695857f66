/*
 * Flattens the direct children of a configuration section into key=value pairs joined by
 * semicolons, lower-casing the first letter of each key. For example, Host=db and Username=app
 * become host=db;username=app. A null config gives a null string.
 */
using System.Linq;
using Microsoft.Extensions.Configuration;
using JetBrains.Annotations;
using System;

namespace Garvovex.ServiceUtils.Configuration
{
    public class ConnectionStringBuilder
    {
        [UsedImplicitly]
        public string ConnectionString { get;  }
        public ConnectionStringBuilder(IConfiguration config, Func<string, string, string> valuePreProcessor = null )
        {
            ConnectionString = config == null ? null :
                string.Join(";", config.GetChildren()
                    .Select<IConfigurationSection, dynamic>(kp =>
                    {
                        // Pre-process
                        if (valuePreProcessor == null) return kp;
                        // The optional preprocessor receives the key and the raw value, and its
                        // result replaces the value. Using dynamic lets both this anonymous object
                        // and a plain section reach the same formatting step.
                        return new { kp.Key, Value = valuePreProcessor(kp.Key, kp.Value) };
                    }).Select(kp => $"{char.ToLowerInvariant(kp.Key[0])}{kp.Key.Substring(1)}={kp.Value}")); // Make first letter lower case: Username ==> username
        }
    }

}
