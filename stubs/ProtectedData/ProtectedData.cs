// Stand-in for System.Security.Cryptography.ProtectedData (Windows DPAPI), used when the projects are
// not built on Windows. It hands on to ASP.NET Core Data Protection; its keys are kept in the folder
// that the environment variable PROTECTEDDATA_KEYS names (default: ~/.local/share/ProtectedData-keys),
// so data protected by one process can be unprotected by another, also after a restart.
using System.IO;
using Microsoft.AspNetCore.DataProtection;

namespace System.Security.Cryptography
{
    /// <summary>
    /// The scope of the protection: the scope and the optional entropy both have to match to unprotect.
    /// </summary>
    public enum DataProtectionScope
    {
        CurrentUser = 0,
        LocalMachine = 1
    }

    public static class ProtectedData
    {
        public const string KeysFolderVariable = "PROTECTEDDATA_KEYS";

        private static readonly Lazy<IDataProtectionProvider> Provider = new(() =>
        {
            string folder = Environment.GetEnvironmentVariable(KeysFolderVariable) is { Length: > 0 } configured
                ? configured
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProtectedData-keys");
            return DataProtectionProvider.Create(new DirectoryInfo(folder), setup => setup.SetApplicationName("ProtectedData"));
        });

        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(userData);
            return GetProtector(optionalEntropy, scope).Protect(userData);
        }

        /// <summary>
        /// Throws CryptographicException when the data was not protected with the same scope and entropy.
        /// </summary>
        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(encryptedData);
            return GetProtector(optionalEntropy, scope).Unprotect(encryptedData);
        }

        private static IDataProtector GetProtector(byte[]? optionalEntropy, DataProtectionScope scope)
        {
            string user = scope == DataProtectionScope.CurrentUser ? Environment.UserName : string.Empty;
            return Provider.Value.CreateProtector(scope.ToString(), user, Convert.ToBase64String(optionalEntropy ?? []));
        }
    }
}
