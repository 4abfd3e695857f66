using System;
using System.IO;
using System.Security.Cryptography;

namespace GaltaRen.ObrefenProxy
{
    /// <summary>
    /// The AES key (base64, 32 bytes) that stored Obrefen passwords are encrypted with. It is made once
    /// and kept in a file, protected with the machine's data protection (DPAPI LocalMachine), so it is
    /// the same after a restart. The file is GALTAREN_MASTER_KEY_FILE when that environment variable is
    /// set, else GaltaRen/master.key under the local application data folder.
    /// </summary>
    public sealed class MasterKeyProvider
    {
        public const string KeyFileVariable = "GALTAREN_MASTER_KEY_FILE";

        private static readonly Lazy<MasterKeyProvider> _instance = new Lazy<MasterKeyProvider>(() => new MasterKeyProvider());

        private readonly Lazy<string> _key;

        private MasterKeyProvider()
        {
            _key = new Lazy<string>(LoadOrCreate);
        }

        public static MasterKeyProvider Instance => _instance.Value;

        public string GetKey()
        {
            return _key.Value;
        }

        private static string LoadOrCreate()
        {
            var path = Environment.GetEnvironmentVariable(KeyFileVariable);
            if (string.IsNullOrWhiteSpace(path))
            {
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GaltaRen", "master.key");
            }

            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.WriteAllBytes(path, ProtectedData.Protect(RandomNumberGenerator.GetBytes(32), null, DataProtectionScope.LocalMachine));
            }

            return Convert.ToBase64String(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.LocalMachine));
        }
    }
}
