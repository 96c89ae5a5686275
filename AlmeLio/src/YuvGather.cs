/*
 * Gathers bytes from a source plane into a target plane in the order an index map gives.
 */
using System.Runtime.CompilerServices;

internal static class YuvGather
{
    public static unsafe void ProcessPlane(byte* target, byte* source, int* map, int count)
    {
        for (int i = 0; i < count; i++)
        {
            // source[index] lookup
            target[i] = source[map[i]];
        }
    }
}
