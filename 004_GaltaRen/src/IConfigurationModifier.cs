namespace GaltaRen
{
    using System.Threading.Tasks;
    using Garvovex.ServiceUtils.Logging;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Exposes functionality to modify a configuration file.
    /// </summary>
    public interface IConfigurationModifier
    {
        /// <summary>
        /// Saves a modified <see cref="IConfiguration"/> section in local configuration
        /// while preserving existing configurations.
        /// </summary>
        /// <param name="section">Name of section to save</param>
        /// <param name="obj">A modified <see cref="IConfiguration"/> configuration.</param>
        /// <returns>Returns <code>true</code> if the save operation succeeds, otherwise <code>false</code>.</returns>
        Task<bool> Save(string section, object obj);
    }
}
