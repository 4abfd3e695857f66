/*
 * Converts BouncyCastle asymmetric keys to and from PEM text, using in-memory string writers and
 * readers so no files are involved.
 */
using System.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;

namespace Garvovex.ServiceUtils.Security.Cryptography
{
    public static class AsymmetricKeyHelper
    {
        public static string GetPemFromKey(AsymmetricKeyParameter key)
        {
            string pem = string.Empty;
            using (TextWriter textWriter = new StringWriter())
            {
                var pemWriter = new Org.BouncyCastle.OpenSsl.PemWriter(textWriter);
                pemWriter.WriteObject(key);
                // Flushed before the StringWriter is read, so the whole PEM block is in the
                // string.
                pemWriter.Writer.Flush();

                pem = textWriter.ToString();
            }

            return pem;
        }

        public static AsymmetricKeyParameter GetKeyFromPem(string key, bool isPrivate)
        {
            AsymmetricKeyParameter asymmetricKeyParameter = null;
            using (TextReader reader = new StringReader(key))
            {
                var pemReader = new PemReader(reader);
                if (isPrivate)
                {
                    // A private-key PEM is expected to read as a key pair, and its private half is
                    // returned; any other object makes this cast throw.
                    asymmetricKeyParameter = ((AsymmetricCipherKeyPair)pemReader.ReadObject()).Private;
                }
                else
                {
                    object pemObject = pemReader.ReadObject();
                    var keyPair = pemObject as AsymmetricCipherKeyPair;
                    // Public reads accept either a full key pair, taking its public half, or a
                    // bare key object.
                    asymmetricKeyParameter = keyPair != null ? keyPair.Public : (AsymmetricKeyParameter)pemObject;
                }
            }

            return asymmetricKeyParameter;
        }
    }
}
