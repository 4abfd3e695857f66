using System;
using System.Linq;

namespace Garvovex.ServiceUtils.Security.Cryptography
{
    public static class ByteArrayExtensions
    {
        public static byte[] Concatenate(this byte[] first, byte[] second)
        {
            // A null second array is treated as empty; a null first array throws.
            second = second ?? new byte[0];
            var result = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, result, 0, first.Length);
            Buffer.BlockCopy(second, 0, result, first.Length, second.Length);
            return result;
        }

        /// <summary>Splits the specified input array into two separate arrays.</summary>
        /// <param name="input">The input byte array.</param>
        /// <param name="firstLength">The length of the first array.</param>
        /// <param name="offset">The offset the start splitting at.</param>
        /// <returns>The array of arrays containing the split values.</returns>
        public static byte[][] Split(this byte[] input, int firstLength, int offset = 0)
        {
            byte[][] split = new byte[2][];

            // A fixed number of bytes at the start.
            split[0] = new byte[firstLength];
            Buffer.BlockCopy(input, offset, split[0], 0, firstLength);

            // Everything following that.
            int start = offset + firstLength;
            // The second part runs to the end of the input; an offset plus length past the end
            // throws.
            split[1] = new byte[input.Length - start];
            Buffer.BlockCopy(input, start, split[1], 0, split[1].Length);

            return split;
        }

        /// <summary>Performs a simple comparison of this array to another.</summary>
        /// <param name="first">The main array.</param>
        /// <param name="other">The other array to compare to.</param>
        /// <returns>True if each byte is the same in each array, false otherwise.</returns>
        public static bool Matches(this byte[] first, byte[] other)
        {
            if (first.Length != other.Length)
            {
                return false;
            }

            // Compares byte by byte and stops at the first difference.
            return !first.Where((t, i) => t != other[i]).Any();
        }
    }
}
