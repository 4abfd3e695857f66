/*
 * Rewrites each named connector's exe config to request .NET Framework 4.8, but only when the
 * registry shows a release below 4.8.1 or no readable release at all. The Release value is read
 * once. Then, for each connector, the XML is loaded, any missing startup or supportedRuntime
 * element is added, version and sku are set, and the file is saved in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Microsoft.Win32;
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;

namespace Garvovex.Installer.Utility
{
    /// <summary>
    /// Sets the supportedRuntime of connector config files (connectorsFolder\name\name.exe.config).
    /// </summary>
    public class NetFrameworkHandler : INetFrameworkHandler
    {
        /// <summary>
        /// The Release value of the .NET Framework 4.8.1 setup key.
        /// </summary>
        private const int NetFramework481Release = 533320;
        private const string Sku48 = ".NETFramework,Version=v4.8";

        private readonly IRegistryManager _registryManager;
        private readonly string _connectorsFolder;

        public NetFrameworkHandler(IRegistryManager registryManager, string connectorsFolder)
        {
            _registryManager = registryManager;
            _connectorsFolder = connectorsFolder;
        }

        public void UpdateConfigFile(List<string> connectorNames, IFileSystemManager fileSystemManager)
        {
            var release = _registryManager.ReadValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release");
            // A missing or non-numeric value fails TryParse and counts as older than 4.8.1, so the
            // files are changed.
            if (int.TryParse(release, out var releaseNumber) && releaseNumber >= NetFramework481Release)
            {
                Logger.AppendToLog(".NET Framework 4.8.1 is installed, config files are left as they are.");
                return;
            }

            foreach (var connectorName in connectorNames)
            {
                var configPath = Path.Combine(_connectorsFolder, connectorName, connectorName + ".exe.config");
                if (!fileSystemManager.FileExists(configPath))
                {
                    Logger.AppendToLog("Config file not found: " + configPath);
                    continue;
                }

                var config = XDocument.Load(configPath);
                // Only the first startup element and its first supportedRuntime element are
                // touched; any other supportedRuntime entries stay as they are.
                var startup = config.Root.Element("startup");
                if (startup == null)
                {
                    startup = new XElement("startup");
                    config.Root.Add(startup);
                }

                var supportedRuntime = startup.Element("supportedRuntime");
                if (supportedRuntime == null)
                {
                    supportedRuntime = new XElement("supportedRuntime");
                    startup.Add(supportedRuntime);
                }

                // Version stays v4.0 because the 4.x frameworks share the 4.0 runtime; the sku
                // picks 4.8 within it.
                supportedRuntime.SetAttributeValue("version", "v4.0");
                supportedRuntime.SetAttributeValue("sku", Sku48);
                config.Save(configPath);
                Logger.AppendToLog(configPath + " now targets .NET Framework 4.8.");
            }
        }
    }
}
