using System;
using System.Buffers.Binary;

namespace AlmeLio.Analytics
{
    /// <summary>
    /// The stored form of a heat grid (64 by 48 cells, row by row, seconds per cell): only the
    /// cells that hold something, each as a little-endian 16-bit cell index and 32-bit float.
    /// </summary>
    internal static class AnalyticsHeat
    {
        public const int Columns = 64;
        public const int Rows = 48;
        public const int Cells = Columns * Rows;

        /// <summary>The packed grid; null when there is no grid or no cell holds anything.</summary>
        public static byte[] Encode(float[] grid)
        {
            if (grid == null) return null;
            int used = 0;
            for (int i = 0; i < Math.Min(grid.Length, Cells); i++)
            {
                if (Usable(grid[i])) used++;
            }
            if (used == 0) return null;

            var packed = new byte[used * 6];
            int at = 0;
            for (int i = 0; i < Math.Min(grid.Length, Cells); i++)
            {
                if (!Usable(grid[i])) continue;
                BinaryPrimitives.WriteUInt16LittleEndian(packed.AsSpan(at), (ushort)i);
                BinaryPrimitives.WriteSingleLittleEndian(packed.AsSpan(at + 2), grid[i]);
                at += 6;
            }
            return packed;
        }

        /// <summary>Adds a packed grid into <paramref name="grid"/>; cells beyond the grid and damaged tails are skipped.</summary>
        public static void AddInto(float[] grid, byte[] packed)
        {
            if (grid == null || packed == null) return;
            for (int at = 0; at + 6 <= packed.Length; at += 6)
            {
                int i = BinaryPrimitives.ReadUInt16LittleEndian(packed.AsSpan(at));
                float v = BinaryPrimitives.ReadSingleLittleEndian(packed.AsSpan(at + 2));
                if (i < grid.Length && Usable(v)) grid[i] += v;
            }
        }

        private static bool Usable(float v) => v > 0f && !float.IsNaN(v) && !float.IsInfinity(v);
    }
}
