/*
 * Turns a GUID into a long built from the first eight bytes of its byte array.
 */
using System;

namespace GaltaRen.Extensions
{
    public static class GuidExtensions
    {
        public static long ToInt64(this Guid guid) => BitConverter.ToInt64(guid.ToByteArray(), 0);
    }
}
