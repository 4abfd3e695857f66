/*
 * Exception thrown when a request fails the anti-forgery key check.
 */
using System;

namespace Garvovex.ServiceUtils.Security.AntiForgery;

public class AntiForgeryException : Exception
{
    public AntiForgeryException(string message) : base(message)
    {
    }
}
