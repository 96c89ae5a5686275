using AlmeLio.Sources.Audio;
using AlmeLio.Utilities;
using System;
using System.Buffers;
using System.IO;
using System.Net.Sockets;

namespace AlmeLio.Talk;

/// <summary>
/// Base class for camera two-way-audio protocols that write encoded audio
/// to a TCP stream. Handles TCP connect and the
/// OnAudioAvailable -> encode -> buffer -> write pipeline.
/// </summary>
internal abstract class HttpStreamTalkBase : TalkBase
{
    /// <summary>
    /// Set by subclasses after Connect; cleared and closed in OnStop.
    /// </summary>
    protected TcpClient? _client;
    protected Stream? _avstream;

    // buffer + packet-fill length for sub-class-defined packet sizes
    private byte[] _talkBuffer = new byte[2500];
    /// <summary>
    /// Number of encoded bytes waiting in _talkBuffer that do not yet fill a whole packet.
    /// </summary>
    private int _talkDatalen;

    // Pooled scratch for Encode() output. Sized on demand per audio callback;
    // grows monotonically and never shrinks while the talk session runs.
    private byte[] _rentedEncodeBuffer = Array.Empty<byte>();

    /// <summary>
    /// The wave format is passed straight to the base class, which resamples capture audio into it.
    /// </summary>
    protected HttpStreamTalkBase(ITalkSource audioSource, Objects.Camera cam, NAudio.Wave.WaveFormat? wf = null)
        : base(audioSource, cam, wf) { }

    /// <summary>
    /// Encode one resampled PCM chunk into wire-format bytes written to
    /// <paramref name="dest"/>. Returns the number of bytes written.
    /// </summary>
    protected abstract int Encode(ReadOnlySpan<byte> pcm, Span<byte> dest);

    /// <summary>Wire-packet size in bytes; 0 or less to write straight without slicing.</summary>
    protected abstract int PacketSize { get; }

    /// <summary>Compute the encoded-output size for this pcmByteCount input. Default 2:1 ratio.</summary>
    protected virtual int EncodedLength(int pcmByteCount) => pcmByteCount / 2;

    /// <summary>True for protocols where the stream must be flushed after every audio chunk.</summary>
    protected virtual bool FlushAfterWrite => false;

    /// <summary>TCP connect with a synchronous timeout. Throws on timeout or connection failure.</summary>
    protected static TcpClient Connect(string host, int port, int timeoutMs = 5_000)
    {
        // Disposed on timeout or failure, so the caller never holds a half-open client.
        var tcp = new TcpClient();
        try
        {
            // Blocks the calling thread for up to timeoutMs.
            if (!tcp.ConnectAsync(host, port).Wait(timeoutMs))
                throw new TimeoutException($"Talk: connection to {host}:{port} timed out after {timeoutMs}ms");
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
        return tcp;
    }

    protected override void OnAudioAvailable(DataAvailableEventArgs e)
    {
        try
        {
            // Hold the base lock so OnStop() can't Close() _avstream mid-Write.
            lock (_lock)
            {
                // Audio that arrives after stop or before connect is dropped without error.
                if (!Connected || _avstream == null) return;

                var spanSamples = ResampleAudio(e);
                if (spanSamples.IsEmpty) return;

                int needed = EncodedLength(spanSamples.Length);
                // A zero or negative size means there is nothing to encode.
                if (needed <= 0) return;
                if (_rentedEncodeBuffer.Length < needed)
                {
                    // The empty initial array did not come from the pool, so it must not be
                    // returned to it.
                    if (_rentedEncodeBuffer.Length > 0)
                        ArrayPool<byte>.Shared.Return(_rentedEncodeBuffer);
                    // Rent may hand back a larger array, which is why the span is cut to needed.
                    _rentedEncodeBuffer = ArrayPool<byte>.Shared.Rent(needed);
                }
                // Encode may write fewer bytes than needed; only encodedLen bytes are sent.
                int encodedLen = Encode(spanSamples, _rentedEncodeBuffer.AsSpan(0, needed));
                ReadOnlySpan<byte> encoded = new ReadOnlySpan<byte>(_rentedEncodeBuffer, 0, encodedLen);

                int packetSize = PacketSize;
                if (packetSize <= 0)
                {
                    _avstream.Write(encoded);
                }
                else
                {
                    // Buffered slice-fill: append + drain in packetSize chunks.
                    EnsureBufferCapacity(ref _talkBuffer, _talkDatalen, encoded.Length);
                    encoded.CopyTo(_talkBuffer.AsSpan(_talkDatalen));
                    _talkDatalen += encoded.Length;

                    int sliceStart = 0;
                    // With PacketSize 160 and 350 bytes held, two packets go out and 30 bytes are
                    // kept for the next callback.
                    while (sliceStart + packetSize <= _talkDatalen)
                    {
                        _avstream.Write(new ReadOnlySpan<byte>(_talkBuffer, sliceStart, packetSize));
                        sliceStart += packetSize;
                    }
                    if (sliceStart > 0)
                    {
                        int remaining = _talkDatalen - sliceStart;
                        if (remaining > 0)
                            _talkBuffer.AsSpan(sliceStart, remaining).CopyTo(_talkBuffer.AsSpan(0));
                        _talkDatalen = remaining;
                    }
                }

                if (FlushAfterWrite)
                    _avstream.Flush();
            }
        }
        catch (Exception ex)
        {
            Logger.LogException(ex);
            // Any write or encode failure ends the whole talk session instead of retrying.
            Dispose();
        }
    }

    /// <summary>
    /// The stream is closed before the client so no write races a dead socket; the pooled buffer is
    /// returned last.
    /// </summary>
    protected override void OnStop()
    {
        _avstream?.Close();
        _client?.Close();
        _avstream = null;
        _client = null;
        _talkDatalen = 0;
        // Subclass cleanup runs after the sockets are gone but before the encode buffer is
        // released.
        OnStopExtra();
        if (_rentedEncodeBuffer.Length > 0)
        {
            ArrayPool<byte>.Shared.Return(_rentedEncodeBuffer);
            _rentedEncodeBuffer = Array.Empty<byte>();
        }
    }

    /// <summary>Hook for sub-class extra cleanup (e.g., stop a download thread). Base does nothing.</summary>
    protected virtual void OnStopExtra() { }
}
