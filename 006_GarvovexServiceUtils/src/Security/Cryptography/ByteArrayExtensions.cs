/*
 * Byte array helpers that join two arrays, split one array in two at an offset, and compare two
 * arrays element by element.
 */
using System;
using System.Linq;

namespace Garvovex.ServiceUtils.Security.Cryptography;
public static class ByteArrayExtensions
{
    public static byte[] Concatenate(this byte[] first, byte[] second)
    {
        // A null second array is treated as empty, so first.Concatenate(null) returns a copy of
        // first.
        second = second ?? [];
        var bytes = new byte[first.Length + second.Length];
        Buffer.BlockCopy(first, 0, bytes, 0, first.Length);
        Buffer.BlockCopy(second, 0, bytes, first.Length, second.Length);
        return bytes;
    }

    /// <summary>
    /// For an input of length 10 with firstLength 4 and offset 2, the first part is bytes 2–5 and
    /// the second is bytes 6–9. Bytes before the offset are dropped.
    /// </summary>
    public static byte[][] Split(this byte[] input, int firstLength, int offset = 0)
    {
        var result = new byte[2][];

        result[0] = new byte[firstLength];
        Buffer.BlockCopy(input, offset, result[0], 0, firstLength);

        var secondOffset = offset + firstLength;
        result[1] = new byte[input.Length - secondOffset];
        Buffer.BlockCopy(input, secondOffset, result[1], 0, result[1].Length);

        return result;
    }

    public static bool Matches(this byte[] first, byte[] other)
    {
        if (first.Length != other.Length)
        {
            return false;
        }
        
        return !first.Where((t, i) => t != other[i]).Any();
    }
}
