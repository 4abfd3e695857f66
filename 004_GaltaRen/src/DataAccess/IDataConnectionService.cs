using System.Threading.Tasks;

namespace GaltaRen.DataAccess
{
    /// <summary>
    /// Defines Garvovex Data Catalog DataConnection service methods
    /// </summary>
    public interface IDataConnectionService
    {
        /// <summary>
        /// Retrieves current <see cref="DataConfiguration" />
        /// </summary>
        /// <returns><see cref="DataConfiguration" /></returns>
        Task<DataConfiguration> GetConnectionConfiguration();

        /// <summary>
        /// Saves a configuration to local configuration files
        /// </summary>
        /// <param name="cfg"></param>
        /// <returns></returns>
        Task<bool> SaveConfiguration(DataConfiguration cfg);

        /// <summary>
        /// Test a given configuration
        /// </summary>
        /// <param name="cfg"></param>
        /// <returns></returns>
        Task<bool> TestConfiguration(DataConfiguration cfg);
    }
}
