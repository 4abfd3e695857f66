using System.Collections.Generic;

namespace Garvovex.Installer.Utility.Interfaces
{
    public interface INetFrameworkHandler
    {
        /// <summary>
        /// Points the config file of each named connector at .NET Framework 4.8, unless 4.8.1 is
        /// installed.
        /// </summary>
        void UpdateConfigFile(List<string> connectorNames, IFileSystemManager fileSystemManager);
    }
}
