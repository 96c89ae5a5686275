/*
 * Turns raw captured audio into encoded packets for a live stream, under one lock shared by
 * Convert and Close. Convert passes the input through the wave-format converter, AddAudioSamples
 * cuts the 16-bit output into frames of the codec's frame size, and each frame is encoded and
 * drained by ReceivePackets, which raises AudioAvailable once per packet. Close can be called
 * while Convert is still running, so it only sets a flag and Convert finishes the teardown;
 * CloseInternal flushes the encoder, frees every native object and then raises Closed.
 */
namespace AlmeLio.RealTime;

using AlmeLio.Objects;
using AlmeLio.Sources;
using AlmeLio.Sources.Audio;
using AlmeLio.Talk;
using AlmeLio.Utilities;
using global::FFmpeg.AutoGen;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using unsafe AVCodec = global::FFmpeg.AutoGen.AVCodec;
using unsafe AVCodecContext = global::FFmpeg.AutoGen.AVCodecContext;
using unsafe AVFrame = global::FFmpeg.AutoGen.AVFrame;
using unsafe AVPacket = global::FFmpeg.AutoGen.AVPacket;
using unsafe ffmpeg = global::FFmpeg.AutoGen.ffmpeg;
using unsafe SwrContext = global::FFmpeg.AutoGen.SwrContext;

public unsafe partial class AudioConverter : FFmpegBaseHelpers
{
    private const int EAGAIN = 11;
    private const int AVERROR_EOF = -541478725;

    private AVCodecContext* _audioCodecContext;
    private readonly WaveFormatConverter _wfConverter;
    private AVFrame* _audioFrame;
    private AVPacket* _audioPacket;
    private SwrContext* _swrContext;
    private bool _closed;
    /// <summary>
    /// System.Threading.Lock can be re-entered by the thread that holds it, so an AudioAvailable
    /// handler that calls Close runs inside Convert's scope.
    /// </summary>
    private readonly Lock _codecLock = new();
    // State tracking to prevent use-after-free during Convert()
    private bool _inConvert;
    private bool _closeRequested;

    private long _audioPts;
    private readonly byte[] _audioBuffer;
    private int _audioBufferPos;
    private readonly int _samplesPerFrame;

    // Reusable buffer for encoded packets to avoid per-packet allocation
    private byte[]? _encodedBuffer;

    // Reusable event args to reduce GC pressure
    private readonly DataAvailableEventArgs _dataAvailableEventArgs = new();

    public event DataAvailableEventHandler? AudioAvailable;
    public event EventHandler? Closed;

    public void Convert(ReadOnlySpan<byte> soundBuffer)
    {
        using (_codecLock.EnterScope()) {
            if (_closed || _closeRequested) {
                return;
            }
            // A codec context that was never opened, or has already been freed, makes Convert drop
            // the input.
            if (ffmpeg.avcodec_is_open(_audioCodecContext) <= 0) {
                return;
            }

            // Mark that we're actively using the codec context
            _inConvert = true;

            try {
                // Direct conversion to output buffer
                var len = _wfConverter.Process(soundBuffer);

                if (len > 0) {
                    // Use span directly without copying
                    ReadOnlySpan<byte> audioData = new(_wfConverter.OutputBuffer, 0, len);
                    AddAudioSamples(audioData);
                }
            }
            finally {
                // Clear the flag and check if Close was requested
                _inConvert = false;
                // The deferred close runs after the flag is cleared, so the codec is freed only
                // once nothing above it on the stack is still using it.
                if (_closeRequested) {
                    // Complete the deferred close
                    CloseInternal();
                }
            }
        }
    }

    /// <summary>
    /// Input chunks need not line up with frame boundaries. For example, with 1024 samples per
    /// frame in stereo, frameSize is 1024 * 2 * 2 = 4096 bytes; 3000 buffered bytes plus 2096 new
    /// ones encode one frame and leave 1000 bytes at the front of the buffer.
    /// </summary>
    private void AddAudioSamples(ReadOnlySpan<byte> resampled)
    {
        if (resampled.IsEmpty) {
            return;
        }

        ReadOnlySpan<byte> remaining = resampled;

        while (!remaining.IsEmpty) {
            // Copy to audio buffer for frame assembly
            var freeSpace = _audioBuffer.Length - _audioBufferPos;
            // _audioBuffer must hold at least one full frame; otherwise toCopy stays zero once the
            // buffer is full, and remaining never gets shorter.
            var toCopy = Math.Min(remaining.Length, freeSpace);

            if (toCopy > 0) {
                remaining[..toCopy].CopyTo(_audioBuffer.AsSpan(_audioBufferPos));
                _audioBufferPos += toCopy;
            }

            // Process complete frames
            // Calculate actual bytes per sample based on codec context
            const int bytesPerSample = 2; // 16-bit PCM (always 16-bit input from WaveFormatConverter)
            var frameSize = _samplesPerFrame * _audioCodecContext->ch_layout.nb_channels * bytesPerSample;

            while (_audioBufferPos >= frameSize) {
                // Process frame from buffer
                ProcessAudioFrame(_audioBuffer.AsSpan(0, frameSize));

                // Shift remaining data
                var remainingInBuffer = _audioBufferPos - frameSize;
                if (remainingInBuffer > 0) {
                    // Leftover bytes move to the start of the buffer so that the next frame always
                    // begins at offset 0.
                    _audioBuffer.AsSpan(frameSize, remainingInBuffer).CopyTo(_audioBuffer.AsSpan(0));
                }

                _audioBufferPos = remainingInBuffer;
            }

            // Move to next chunk
            remaining = remaining[toCopy..];

        }
    }

    private void ProcessAudioFrame(ReadOnlySpan<byte> frameData)
    {
        // When the frame cannot be made writable, the whole frame of samples is dropped and the
        // PTS does not advance.
        if (ffmpeg.av_frame_make_writable(_audioFrame) < 0) {
            return;
        }

        fixed (byte* pData = frameData) {
            // If resampling needed, convert samples
            if (_audioCodecContext->sample_fmt != AVSampleFormat.AV_SAMPLE_FMT_S16) {
                // Resample to codec's required format
                ConvertSamples(pData, frameData.Length);
            }
            else {
                // Direct copy for S16 format
                Buffer.MemoryCopy(pData, _audioFrame->data[0], frameData.Length, frameData.Length);
            }
        }

        _audioFrame->pts = _audioPts;
        // PTS counts samples, not bytes, so each frame moves the clock forward by the frame's
        // nb_samples.
        _audioPts += _audioFrame->nb_samples;

        if (ffmpeg.avcodec_send_frame(_audioCodecContext, _audioFrame) < 0) {
            return;
        }

        ReceivePackets();
    }

    private void ReceivePackets()
    {
        int ret;
        // Each packet is drained as it comes; zero means a packet was produced, and any other code
        // ends the loop.
        while ((ret = ffmpeg.avcodec_receive_packet(_audioCodecContext, _audioPacket)) == 0) {
            if (_audioPacket->size > 0) {
                // Reuse buffer to avoid per-packet allocation
                if (_encodedBuffer == null || _encodedBuffer.Length < _audioPacket->size) {
                    _encodedBuffer = new byte[_audioPacket->size];
                }
                Marshal.Copy((IntPtr)_audioPacket->data, _encodedBuffer, 0, _audioPacket->size);
                _dataAvailableEventArgs.SetData(_encodedBuffer, _audioPacket->size);
                AudioAvailable?.Invoke(this, _dataAvailableEventArgs);
            }

            ffmpeg.av_packet_unref(_audioPacket);
        }

        // EAGAIN means the encoder needs more input, and EOF follows the flush in CloseInternal;
        // both are normal ends of the drain.
        if (ret != AVERROR(EAGAIN) && ret != AVERROR_EOF) {
            Logger.LogError($"Error receiving packet: {ret}", null, false, nameof(ReceivePackets));
        }
    }

    public void Close()
    {
        using (_codecLock.EnterScope()) {
            // If Convert() is currently running, defer the close to prevent use-after-free
            if (_inConvert) {
                _closeRequested = true;
                return;
            }
            CloseInternal();
        }
    }

    private void CloseInternal()
    {
        if (_closed) {
            return;
        }
        // The flag is set first, so a repeated close, or one reached through both Close and
        // Convert, does nothing.
        _closed = true;

        if (_audioCodecContext != null && ffmpeg.avcodec_is_open(_audioCodecContext) > 0) {
            // A null frame switches the encoder into flush mode, and draining then emits the
            // packets it still holds before the context is freed.
            ffmpeg.avcodec_send_frame(_audioCodecContext, null);
            ReceivePackets();
        }

        // Close the format converter
        _wfConverter?.Close();

        // Free the resampler context
        if (_swrContext != null) {
            // The free functions take the address of a pointer, and a field of a class object
            // cannot be addressed without pinning, so a local copy is freed and the field is then
            // set to null.
            var swr = _swrContext;
            ffmpeg.swr_free(&swr);
            _swrContext = null;
        }

        if (_audioPacket != null) {
            var packet = _audioPacket;
            ffmpeg.av_packet_free(&packet);
            _audioPacket = null;
        }

        if (_audioFrame != null) {
            var frame = _audioFrame;
            ffmpeg.av_frame_free(&frame);
            _audioFrame = null;
        }

        if (_audioCodecContext != null) {
            var codecCtx = _audioCodecContext;
            ffmpeg.avcodec_free_context(&codecCtx);
            _audioCodecContext = null;
        }

        // Closed fires only after all native resources are released.
        Closed?.Invoke(this, EventArgs.Empty);
    }

    private static int AVERROR(int err) => -err;
}
