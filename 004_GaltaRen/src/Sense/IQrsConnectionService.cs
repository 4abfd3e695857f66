using System.Threading.Tasks;

namespace GaltaRen.Sense
{
    public interface IQrsConnectionService
    {
        /// <summary>
        /// Get the current retrieved config. First time the async pull of configuration and resolution of parameters will take as long as it takes.
        /// After that it will return immediately with cached values in memory.
        /// </summary>
        /// <returns>The connection configuration</returns>
        Task<IQrsConfiguration> GetConfiguration();
        
        /// <summary>
        /// Save QRS configuration settings
        /// </summary>
        Task<bool> SaveConfiguration(IQrsConfiguration cfg);

        /// <summary>
        /// Test a configuration on the QRS instance
        /// </summary>
        Task<bool> TestConfiguration(IQrsConfiguration cfg);
    }
}
