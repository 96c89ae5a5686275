/*
 * Keeps a thread-safe queue of allocated FFmpeg frames so encoding code can borrow frames instead
 * of allocating one each time. Initialize fills the queue, GetFrame hands a frame out wrapped in a
 * PooledFrame, and disposing that wrapper unreferences the frame's data and queues the same frame
 * back. When the queue is empty, GetFrame allocates a new frame, which also joins the pool when it
 * is returned.
 */
namespace AlmeLio.RealTime;

using System;
using System.Collections.Concurrent;
using global::FFmpeg.AutoGen;
using unsafe AVFrame = global::FFmpeg.AutoGen.AVFrame;
using unsafe ffmpeg = global::FFmpeg.AutoGen.ffmpeg;

public sealed unsafe class PooledFrame : IDisposable
{
    private AVFramePool? _ownerPool;
    public AVFrame* Ptr { get; private set; }

    internal PooledFrame(AVFrame* frame, AVFramePool pool)
    {
        Ptr = frame;
        _ownerPool = pool;
    }

    public void Dispose()
    {
        // A second Dispose finds Ptr null and returns early, so one frame is never queued twice.
        if (Ptr == null)
            return;

        // Reset frame state before reuse (unrefs data buffers, keeps structure)
        ffmpeg.av_frame_unref(Ptr);

        _ownerPool!.Return(Ptr);
        // Clearing both references leaves the wrapper unusable, so the caller cannot reach a frame
        // that another borrower may now hold.
        Ptr = null;
        _ownerPool = null;
    }
}

public unsafe class AVFramePool : IDisposable
{
    private readonly ConcurrentQueue<IntPtr> _pool = new();

    // Pre-allocate frames to avoid allocation during encoding
    public void Initialize(int frameCount)
    {
        for (int i = 0; i < frameCount; i++) {
            var frame = ffmpeg.av_frame_alloc();
            if (frame == null) {
                throw new OutOfMemoryException("Failed to allocate AVFrame for the pool.");
            }
            _pool.Enqueue((IntPtr)frame);
        }
    }

    public PooledFrame? GetFrame()
    {
        if (_pool.TryDequeue(out IntPtr ptr)) {
            return new PooledFrame((AVFrame*)ptr, this);
        }

        // Pool exhausted — allocate extra frame (fallback, rare)
        var newFrame = ffmpeg.av_frame_alloc();
        if (newFrame == null) {
            // Null means even the fallback allocation failed, so callers must check the result.
            return null;
        }

        return new PooledFrame(newFrame, this);
    }

    internal void Return(AVFrame* frame)
    {
        _pool.Enqueue((IntPtr)frame);
    }

    public void Dispose()
    {
        // Only frames sitting in the queue at this moment are freed.
        while (_pool.TryDequeue(out IntPtr ptr)) {
            AVFrame* frame = (AVFrame*)ptr;
            ffmpeg.av_frame_free(&frame);
        }

        GC.SuppressFinalize(this);
    }
}
