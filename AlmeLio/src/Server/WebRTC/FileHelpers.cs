/*
 * Loads a whole file into an array rented from ArrayPool<byte>.Shared and exposes only the bytes
 * read. The holder must dispose the struct to give the array back, and must not use Bytes after
 * that.
 */
using System;
using System.IO;

namespace AlmeLio.Server.WebRTC
{
    public static class FileHelpers
    {
        /// <summary>
        /// Reads a whole file into a buffer rented from the shared byte-array pool.
        /// <see cref="Bytes"/> covers exactly the file's length.
        /// </summary>
        public readonly struct PooledFileBytes : IDisposable
        {
            private readonly byte[]? _rentedBuffer;

            public readonly ReadOnlyMemory<byte> Bytes;

            public PooledFileBytes(string path)
            {
                using FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                long len = fs.Length;
                if (len > int.MaxValue)
                    throw new InvalidDataException("File is too large to buffer in memory.");

                // Rent may hand back a longer array than requested, so Bytes, not the array
                // length, marks where the file ends.
                _rentedBuffer = System.Buffers.ArrayPool<byte>.Shared.Rent((int)len);

                fs.ReadExactly(_rentedBuffer, 0, (int)len);
                Bytes = new ReadOnlyMemory<byte>(_rentedBuffer, 0, (int)len);
            }

            public void Dispose()
            {
                // A default struct never rented anything, hence the null check.
                if (_rentedBuffer != null)
                    System.Buffers.ArrayPool<byte>.Shared.Return(_rentedBuffer);
            }
        }
    }
}
