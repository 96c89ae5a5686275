/*
 * Byte-array helpers: a whole-array equality test, a check that a needle matches at a given
 * offset, and a search for the first offset of a needle inside a bounded window of a larger array.
 * The search uses Array.IndexOf to jump to each occurrence of the needle's first byte, then checks
 * the rest of the needle byte by byte.
 */
using System;

namespace AlmeLio
{
    public static class ByteArrayUtils
    {
        /// <summary>
        /// Compare byte arrays
        /// </summary>
        /// <param name="a1"></param>
        /// <param name="a2"></param>
        /// <returns></returns>
        public static bool UnsafeCompare(byte[] a1, byte[] a2)
        {
            // Null or different-length arrays give false, so two nulls also compare unequal.
            if (a1 == null || a2 == null || a1.Length != a2.Length)
            {
                return false;
            }

            return new ReadOnlySpan<byte>(a1).SequenceEqual(a2);
        }

        /// <summary>
        /// Compare matching byte arrays
        /// </summary>
        /// <param name="array"></param>
        /// <param name="needle"></param>
        /// <param name="startIndex"></param>
        /// <returns></returns>
        public static bool Compare(byte[] array, byte[] needle, int startIndex)
        {
            // Nothing here checks bounds: callers must ensure startIndex + needle.Length <=
            // array.Length, or the indexing throws; an empty needle returns true.
            int length = needle.Length;
            int i = 0;
            int position = startIndex;
            while (i < length)
            {
                if (array[position] != needle[i])
                {
                    return false;
                }
                i++;
                position++;
            }
            return true;

        }

        /// <summary>
        /// Search for byte mathes
        /// </summary>
        /// <param name="array"></param>
        /// <param name="needle"></param>
        /// <param name="startIndex"></param>
        /// <param name="sourceLength"></param>
        /// <returns></returns>
        public static int Find(byte[] array, byte[] needle, int startIndex, int sourceLength)
        {
            // An empty needle makes needle[0] below throw.
            int needleLength = needle.Length;
            while (sourceLength >= needleLength)
            {
                // The count limits candidates to starts where the whole needle still fits in the
                // window: a 10-byte window with a 3-byte needle gives 8 start positions.
                int candidate = Array.IndexOf(array, needle[0], startIndex, sourceLength - needleLength + 1);
                if (candidate == -1)
                {
                    return -1;
                }
                int matched = 0;
                int position = candidate;
                while (matched < needleLength)
                {
                    if (array[position] != needle[matched])
                    {
                        break;
                    }
                    matched++;
                    position++;
                }
                if (matched == needleLength)
                {
                    return candidate;
                }
                // The window shrinks by the bytes up to and including the failed candidate, so its
                // end stays fixed. For example, startIndex 4, sourceLength 10 and candidate 6 give
                // sourceLength 7 and startIndex 7, and the window still ends at 14.
                sourceLength -= candidate - startIndex + 1;
                startIndex = candidate + 1;
            }
            return -1;
        }
    }
}
