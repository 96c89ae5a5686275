using FFmpeg.AutoGen;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace AlmeLio.Sources.Combined.FFAsync
{
    /// <summary>
    /// Buffers raw packets on a separate thread.
    /// </summary>
    public class PacketBuffer: IDisposable
    {
        /// <summary>
        /// Duplicates the incoming packet to the raw buffer.
        /// </summary>
        public ConcurrentQueue<RawBufferPacket> RawBuffer { get; } = new ConcurrentQueue<RawBufferPacket>();

        internal static readonly long TicksPerSecond = Stopwatch.Frequency;

        private long _nextBufferCheckTimestamp;

        private AlmeLio.Objects.IAgentControl _control;
        // Dispose flag, thread locks
        private bool _isDisposed;
        private readonly Lock _disposeLock = new();
        // Deep copy for recording - fresh allocation per packet, off  the pool / codec thread so
        // the FFmpeg recording pipeline sees none of the PacketBuffer / decode contention race.
        // Off for playback, nothing else touches the packets there and playback needs no off-thread work.
        public bool DeepCopy;
        public event NewPacketEventHandler NewPacket;

        public PacketBuffer(AlmeLio.Objects.IAgentControl control, bool isMain = false)
        {
            _control = control;
        }

        /// <summary>
        /// Buffers the specified packet.
        /// </summary>
        /// <param name="packet">Packet to buffer.</param>
        public unsafe void BufferPacket(IntPtr packet, int level)
        {
            using (_disposeLock.EnterScope())
            {
                if (_isDisposed)
                    return;
                // Prune the file-recording buffer at most once per second instead of allocating a timer
                // and a callback thread for every camera.
                long now = Stopwatch.GetTimestamp();
                // Pruning is time-gated to once per second on the ingest thread. The first call
                // always prunes because the next check starts at 0.
                if (now > _nextBufferCheckTimestamp)
                {
                    // Defaults to 2 seconds when there is no control. CheckRawBuffer raises any
                    // value below 2 to 2.
                    CheckRawBuffer(_control?.BufferSeconds ?? 2);
                    _nextBufferCheckTimestamp = now + TicksPerSecond;
                }
                AVPacket* avp = (AVPacket*)packet;
                RawBufferPacket probuff = new RawBufferPacket();
                probuff.Packet = ffmpeg.av_packet_alloc();
                // If allocation fails, the packet is silently dropped from the recording buffer.
                if (probuff.Packet == null)
                    return;
                bool ok;
                if (DeepCopy)
                {
                    // Manual full copy, deliberately not av_packet_ref: callers pass packets from the
                    // PacketPool with the writer's 64-byte input padding profile, whose interior slack
                    // av_packet_ref would fail on.
                    if (avp->size > 0 && avp->data != null)
                    {
                        ok = ffmpeg.av_new_packet(probuff.Packet, avp->size) >= 0;
                        if (ok)
                            Buffer.MemoryCopy(avp->data, probuff.Packet->data, avp->size, avp->size);
                    }
                    else
                    {
                        // Empty packets still carry their properties without any data.
                        ok = true;
                    }

                    if (ok)
                    {
                        ffmpeg.av_packet_copy_props(probuff.Packet, avp);
                        // The stream index is set again explicitly because it is needed to route
                        // the packet when writing.
                        probuff.Packet->stream_index = avp->stream_index;
                    }
                }
                else
                {
                    ok = ffmpeg.av_packet_ref(probuff.Packet, avp) >= 0;
                }
                if (ok)
                {
                    probuff.Level = level;
                    // Uses the same timestamp as the prune check, so ages are compared on one
                    // clock.
                    probuff.TimeStamp = now;
                    RawBuffer.Enqueue(probuff);
                }
                else
                {
                    // A failed copy frees its own allocation so nothing leaks into the queue.
                    AVPacket* p = probuff.Packet;
                    ffmpeg.av_packet_free(&p);
                }
            }
        }

        private unsafe void CheckRawBuffer(int seconds)
        {
            // At least 2 seconds is kept. The oldest entries at the front are dropped until one is
            // newer than the cutoff.
            long sec = Math.Max(2, seconds);
            long then = Stopwatch.GetTimestamp() - sec * TicksPerSecond;
            while (true)
            {
                // Relies on FIFO order, meaning timestamps never decrease from front to back.
                if (!RawBuffer.TryPeek(out RawBufferPacket peek) || peek.TimeStamp > then)
                    break;
                if (RawBuffer.TryDequeue(out RawBufferPacket disp))
                {
                    AVPacket* p = disp.Packet;
                    ffmpeg.av_packet_free(&p);
                }
            }
        }
        public unsafe void ClearRawBuffer()
        {
            while (RawBuffer.TryDequeue(out RawBufferPacket disp))
            {
                AVPacket* p = disp.Packet;
                ffmpeg.av_packet_free(&p);
            }
        }

        public void Dispose()
        {
            using (_disposeLock.EnterScope())
            {
                if (_isDisposed)
                    return;

                // The flag is set under the lock before clearing, so a concurrent BufferPacket
                // cannot enqueue after the clear.
                _isDisposed = true;
                ClearRawBuffer();
            }
            GC.SuppressFinalize(this);
        }

    }
}
