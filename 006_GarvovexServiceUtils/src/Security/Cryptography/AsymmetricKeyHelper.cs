/*
 * Serializes a BouncyCastle asymmetric key to PEM text. It writes the key through a PemWriter into
 * an in-memory StringWriter and returns the accumulated string.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using System.IO;

namespace Garvovex.ServiceUtils.Security.Cryptography;

public static class AsymmetricKeyHelper
{
    /// <summary>
    /// Writes a Pem string from an AsymmetricKeyParameter object
    /// </summary>
    public static string GetPemFromKey(AsymmetricKeyParameter key)
    {
        using TextWriter textWriter = new StringWriter();
        PemWriter pemWriter = new(textWriter);
        pemWriter.WriteObject(key);
        // Flushing before ToString makes sure any buffered PEM output has reached the
        // StringWriter.
        pemWriter.Writer.Flush();
        return textWriter.ToString();
    }
}
