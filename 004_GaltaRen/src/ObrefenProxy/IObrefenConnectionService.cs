namespace GaltaRen.ObrefenProxy
{
    using System.Threading.Tasks;
    
    /// <summary>
    /// Holds and tests the catalog server connection settings, caching the resolved configuration
    /// in memory between calls.
    /// </summary>
    public interface IObrefenConnectionService
    {
        /// <summary>
        /// Get the current retrieved config. First time the async pull of configuration and resolution of parameters will take as long as it takes.
        /// After that it will return immediately with cached values in memory.
        /// </summary>
        /// <returns>The connection configuration</returns>
        Task<ObrefenConnectionConfiguration> GetConnectionConfiguration();

        /// <summary>
        /// Reset config.
        /// Next call to GetConnectionConfiguration() will override cached config
        /// </summary>
        void ResetConnectionConfiguration();

        #region V2

        /// <summary>
        /// Set server configuration.  Validating that at least the server, user and credentials are set.
        /// </summary>
        /// <param name="server">The OBREFEN server hostname</param>
        /// <param name="user">The qlikservice username to use on OBREFEN</param>
        /// <param name="password">The password associated with the qlikservice user on OBREFEN</param>
        /// <param name="certPath">Cert path to the OBREFEN root certificate when using Cert auth</param>
        /// <param name="AuthModeDisable">Whether the OBREFEN authentication mode is disabled for Cert auth or enabled for API Key auth</param>
        /// <returns>a task tracking the server configuration</returns>
        Task SetServer(string server, string user, string password, string certPath, bool AuthModeDisable);

        /// <summary>
        /// Test a connection to the OBREFEN instance using the provided configuration
        /// </summary>
        /// <param name="server">The OBREFEN server hostname</param>
        /// <param name="user">The qlikservice username to use on OBREFEN</param>
        /// <param name="password">The password associated with the qlikservice user on OBREFEN</param>
        /// <param name="certPath">Cert path to the OBREFEN root certificate when using Cert auth</param>
        /// <param name="AuthModeDisable">Whether the OBREFEN authentication mode is disabled for Cert auth or enabled for API Key auth</param>
        /// <returns>a task tracking the testing of the configuration</returns>
        Task<bool> TestServer(string server, string user, string password, string certPath, bool AuthModeDisable);

        #endregion
    }
}
