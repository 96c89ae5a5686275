/*
 * Exposes a byte array as a readable NAudio wave stream with a caller-supplied format and length.
 * Each read copies from the current position forward and advances it until the length is reached.
 */
using System;
using NAudio.Wave;

namespace AlmeLio.Talk;


/// <summary>
/// Read-only wave stream over an in-memory audio buffer
/// </summary>
internal class TalkHelperStream : WaveStream
{
    private readonly WaveFormat format;
    private long position;
    private readonly long length;
    private readonly byte[] _buffer;

    public TalkHelperStream(byte[] src, long length, WaveFormat format)
    {
        this.format = format;
        this.length = length;
        _buffer = src;
    }

    public override WaveFormat WaveFormat => format;
    public override long Length => length;

    public override long Position
    {
        get => position;
        set => position = value;
    }

    public override int Read(byte[] dest, int offset, int count)
        => Read(dest.AsSpan(offset, count));

    public override int Read(Span<byte> dest)
    {
        if (position >= length)
            return 0;

        // Only the first length bytes are served, however large the array is. For example, with
        // length 1000, position 960 and a 160-byte destination, 40 bytes are copied and the next
        // read returns 0.
        int count = (int)Math.Min(dest.Length, length - position);
        _buffer.AsSpan((int)position, count).CopyTo(dest);
        position += count;
        return count;
    }
}
