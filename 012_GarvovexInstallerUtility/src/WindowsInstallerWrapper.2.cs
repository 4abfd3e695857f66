/*
 * Queries Windows Installer through the Deployment Tools Foundation ProductInstallation API for
 * the products that share an upgrade code. It returns the install folder of the first such product
 * that records one, and the highest installed version among them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller;
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;

namespace Garvovex.Installer.Utility
{
    public class WindowsInstallerWrapper : IWindowsInstallerWrapper
    {
        private readonly IRegistryManager _registryManager;

        public WindowsInstallerWrapper(IRegistryManager registryManager)
        {
            _registryManager = registryManager;
        }

        /// <summary>
        /// Returns the first non-empty InstallLocation, adding a trailing backslash if missing, so
        /// C:\App becomes C:\App\. No match, or any error such as a malformed upgrade code, gives
        /// an empty string.
        /// </summary>
        public string GetInstallDir(string upgradeCode)
        {
            try
            {
                IEnumerable<ProductInstallation> relatedProducts = ProductInstallation.GetRelatedProducts(upgradeCode);
                foreach (ProductInstallation productInstallation in relatedProducts)
                {
                    string path = productInstallation.InstallLocation;
                    if (!string.IsNullOrEmpty(path))
                    {
                        if (path[path.Length - 1] != '\\')
                        {
                            path = path + @"\";
                        }
                        return path;
                    }
                }
                return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Errors from the query are not caught here. No related products gives null; otherwise the
        /// highest ProductVersion wins, starting from 0.0.0, so 1.2.3 beats 1.2.0.
        /// </summary>
        public Version GetInstalledVersion(string upgradeCode)
        {
            Version retval = new Version(0, 0, 0);
            List<ProductInstallation> relatedProducts = ProductInstallation.GetRelatedProducts(upgradeCode).ToList();

            if (relatedProducts.Count == 0)
            {
                return null;
            }

            foreach (ProductInstallation productInstallation in relatedProducts)
            {
                if (productInstallation.ProductVersion > retval)
                    retval = productInstallation.ProductVersion;
            }
            return retval;
        }
    }
}
