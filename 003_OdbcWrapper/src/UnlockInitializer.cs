/*
 * Fills a caller-owned map from connection-type keys to one of three unlock delegates, so later
 * code can look up the routine to run for a driver kind.
 */
using System.Collections.Generic;

namespace OdbcWrapper
{
    public class UnlockInitializer
    {
        /// <summary>
        /// Adds 21 keys: 14 map to unlockDummy, 2 to unlockProgress and 5 to the delegate passed
        /// third. Dictionary.Add throws ArgumentException on a key that is already present, so
        /// calling this twice on the same map fails. Lookups must use the exact key spelling,
        /// including the mix of hyphens and underscores, unless the dictionary was built with a
        /// comparer of its own.
        /// </summary>
        public void Initialize(Dictionary<string, UnlockDriverDelegate> _unlockFunctionsMap, UnlockDriverDelegate unlockDummy, UnlockDriverDelegate unlockSimba, UnlockDriverDelegate unlockProgress)
        {
            _unlockFunctionsMap.Add("mssql", unlockDummy);
            _unlockFunctionsMap.Add("azure_sql", unlockDummy);
            _unlockFunctionsMap.Add("azure-synapse", unlockDummy);
            _unlockFunctionsMap.Add("gbq", unlockDummy);
            _unlockFunctionsMap.Add("redshift", unlockDummy);
            _unlockFunctionsMap.Add("apache-hive", unlockDummy);
            _unlockFunctionsMap.Add("impala", unlockDummy);
            _unlockFunctionsMap.Add("db2", unlockProgress);
            _unlockFunctionsMap.Add("mysql", unlockDummy);
            _unlockFunctionsMap.Add("oracle", unlockDummy); 
            _unlockFunctionsMap.Add("postgres", unlockDummy);
            _unlockFunctionsMap.Add("sybase", unlockProgress);
            _unlockFunctionsMap.Add("teradata", unlockDummy); 
            _unlockFunctionsMap.Add("hive", unlockDummy);
            _unlockFunctionsMap.Add("presto", unlockDummy);
            _unlockFunctionsMap.Add("drill", unlockSimba); 
            _unlockFunctionsMap.Add("mongo", unlockSimba); 
            _unlockFunctionsMap.Add("apache-phoenix", unlockSimba); 
            _unlockFunctionsMap.Add("apache-spark", unlockSimba); 
            _unlockFunctionsMap.Add("databricks", unlockSimba);
            _unlockFunctionsMap.Add("snowflake", unlockDummy);
        }
    }
}
