/*
 * Reports whether an exception, or any exception down its InnerException chain, is a
 * SocketException.
 */
using System;
using System.Net.Sockets;

namespace Garvovex.ServiceUtils.Extensions;

public static class ExceptionExtensions
{
    public static bool IsNetworkError( this Exception ex )
    {
        return ex is SocketException || ex.InnerException is { } && IsNetworkError( ex.InnerException );
    }
}
