using System.Security.Cryptography;

namespace Garvovex.ServiceUtils.Security.Cryptography;

/// <summary>
/// Ciphers data with the machine's data protection key (DPAPI, LocalMachine scope, no entropy), the
/// scheme in which stored passwords are written.
/// </summary>
public class MachineKeyDataCipher : ISimpleDataCipher
{
    public byte[] Encrypt(byte[] input)
    {
        return ProtectedData.Protect(input, null, DataProtectionScope.LocalMachine);
    }

    public byte[] Decrypt(byte[] input)
    {
        return ProtectedData.Unprotect(input, null, DataProtectionScope.LocalMachine);
    }
}
