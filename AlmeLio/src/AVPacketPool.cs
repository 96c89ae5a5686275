/*
 * Recycles FFmpeg packets through a thread-safe bag. The constructor preallocates packets, Get
 * takes one or allocates a new one when the bag is empty, Return unrefs a packet and adds it back,
 * and Dispose frees only the packets currently in the bag.
 */
using System;
using System.Collections.Concurrent;
using FFmpeg.AutoGen;

public class AVPacketPool : IDisposable
{
    private readonly ConcurrentBag<IntPtr> _pool = new ConcurrentBag<IntPtr>();
    
    public unsafe AVPacketPool(int initialSize = 32)
    {
        for (int i = 0; i < initialSize; i++)
        {
            _pool.Add((IntPtr)ffmpeg.av_packet_alloc());
        }
    }

    public unsafe AVPacket* Get()
    {
        if (_pool.TryTake(out var ptr))
            return (AVPacket*)ptr;
        
        return ffmpeg.av_packet_alloc();
    }

    public unsafe void Return(AVPacket* packet)
    {
        if (packet == null) return;
        // Unref releases the packet's data before reuse, so the next Get receives an empty packet.
        ffmpeg.av_packet_unref(packet);
        _pool.Add((IntPtr)packet);
    }

    public unsafe void Dispose()
    {
        while (_pool.TryTake(out var ptr))
        {
            AVPacket* p = (AVPacket*)ptr;
            ffmpeg.av_packet_free(&p);
        }
        GC.SuppressFinalize(this);
    }
}
