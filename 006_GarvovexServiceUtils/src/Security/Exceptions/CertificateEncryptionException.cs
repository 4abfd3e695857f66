/*
 * An Exception subtype whose only constructor takes a message and an inner exception.
 */
using System;

namespace Garvovex.ServiceUtils.Security.Exceptions;
public class CertificateEncryptionException : Exception
{
    public CertificateEncryptionException(string message, Exception ex) : base(message, ex)
    {
    }
}
