/*
 * An Exception subtype whose only constructor passes a message to the base.
 */
using System;

namespace Garvovex.ServiceUtils.Security.Exceptions;

public class CertificateDoesNotExistException : Exception
{
    public CertificateDoesNotExistException(string message)
        : base(message)
    {
    }
}
