/*
 * Reads the first eight bytes of the Guid's byte form as a long.
 */
using System;


namespace GaltaRen.Extensions
{
    public static class GuidExtensions
    {
        public static long ToInt64(this Guid guid)
        {
            return BitConverter.ToInt64(guid.ToByteArray(), 0);
        }
    }
}
