/*
 * Encodes microphone audio into a container format chosen from a file extension, and passes the
 * muxed bytes to subscribers instead of writing them to a file. The constructor picks the format
 * and codec, sets up the stream and the open codec, and attaches a custom write-only I/O context
 * whose callback is WritePacket. WriteAudio writes the container header on its first call and then
 * feeds samples in; each block the muxer emits reaches AudioAvailable through WritePacket. Flush
 * drains the encoder's remaining packets into the muxer at the end of a recording.
 */
namespace AlmeLio.RealTime;

using AlmeLio.Objects;
using AlmeLio.Sources;
using AlmeLio.Sources.Audio;
using AlmeLio.Utilities;
using global::FFmpeg.AutoGen;
using System;
using System.Runtime.InteropServices;
using unsafe AVCodec = global::FFmpeg.AutoGen.AVCodec;
using unsafe AVCodecContext = global::FFmpeg.AutoGen.AVCodecContext;
using unsafe AVFormatContext = global::FFmpeg.AutoGen.AVFormatContext;
using unsafe AVFrame = global::FFmpeg.AutoGen.AVFrame;
using unsafe AVStream = global::FFmpeg.AutoGen.AVStream;
using unsafe ffmpeg = global::FFmpeg.AutoGen.ffmpeg;
using unsafe SwsContext = global::FFmpeg.AutoGen.SwsContext;
using unsafe SwrContext = global::FFmpeg.AutoGen.SwrContext;

public unsafe partial class AudioEncoder : FFmpegBaseHelpers
{
    public new delegate int InterruptCallback();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public delegate int WritePacketCallback(void* opaque, byte* buf, int bufSize);

    public event DataAvailableEventHandler? AudioAvailable;
    public event EventHandler? Closed;

    /// <summary>
    /// Called from native code with each block the muxer writes; every call copies the block into a
    /// new array before raising AudioAvailable, and the event-args object is reused across calls.
    /// </summary>
    public int WritePacket(void* opaque, byte* buf, int bufSize)
    {
        var handler = AudioAvailable;
        if (handler != null) {
            var buffer = new byte[bufSize];
            Marshal.Copy((IntPtr)buf, buffer, 0, bufSize);
            _dataAvailableEventArgs.SetData(buffer, bufSize, Statics.OutFormat);
            handler(this, _dataAvailableEventArgs);
        }

        // Returning the full size tells the I/O context that every byte was consumed.
        return bufSize;
    }

    private readonly int AudioBufferSize = 96000;
    public int Timeout = 5000;
    private readonly int ConvBufferSize = 3000;
    private readonly Microphone _source;
    private bool _opened;
    private readonly bool _enablePts;
    /// <summary>
    /// The delegate is kept in a field so it stays alive while native code holds the function
    /// pointer made from it.
    /// </summary>
    private readonly WritePacketCallback _wpCallback;
    private readonly nint _callbackAddress;
    private IntPtr _conversionBufferPointer;
    private avio_alloc_context_write_packet_func wcbf;
    private DataAvailableEventArgs _dataAvailableEventArgs = new();

    // Track recording start time
    private DateTime _recordingStartTime;

    private AVFormatContext* _formatContext;
    private AVCodecContext* _audioCodecContext;
    private AVStream* _audioStream;
    private AVFrame* _audioFrame;
    private SwrContext* _swrContext;

    private int _audioBufferSizeCurrent;
    private byte[]? _audioBuffer;
    private int srcSize;
    private int dstSize;

    private long _lastAudioPts;

    public AudioEncoder(string filename, Microphone source)
    {
        _source = source;

        // Determine if there's a format that can contain the given codec
        var fn = filename[(filename.LastIndexOf(".", StringComparison.Ordinal) + 1)..];
        AVOutputFormat* outputFormat = ffmpeg.av_guess_format(fn, filename, null);
        if (outputFormat == null)
            throw new Exception("Could not determine output format for '" + filename + "'");

        var audioCodec = outputFormat->audio_codec;
        // WAV is forced to 16-bit little-endian PCM and OGG to Vorbis; any other extension keeps
        // the format's default audio codec.
        switch (fn) {
            case "wav":
                audioCodec = AVCodecID.AV_CODEC_ID_PCM_S16LE;
                break;
            case "ogg":
                audioCodec = AVCodecID.AV_CODEC_ID_VORBIS;
                break;
        }

        // Allocate the output media context
        _formatContext = ffmpeg.avformat_alloc_context();
        if (_formatContext == null) {
            throw new Exception("Cannot allocate format context.");
        }
        _formatContext->oformat = outputFormat;

        // AddAudioStream must run first, because OpenAudio reads the codec context and the stream
        // that it sets up.
        AddAudioStream(audioCodec);
        OpenAudio();

        _conversionBufferPointer = Marshal.AllocHGlobal(ConvBufferSize);
        _wpCallback = WritePacket;
        _callbackAddress = Marshal.GetFunctionPointerForDelegate(_wpCallback);

        wcbf = new avio_alloc_context_write_packet_func {
            Pointer = _callbackAddress
        };

        // The write flag is 1 and there are no read or seek callbacks, so the muxer can only
        // append; the 3000-byte native buffer bounds how much it hands to WritePacket at once.
        AVIOContext* pIOContext = ffmpeg.avio_alloc_context(
            (byte*)_conversionBufferPointer, ConvBufferSize,
            1, null, (avio_alloc_context_read_packet)null, wcbf, (avio_alloc_context_seek)null);

        _formatContext->pb = pIOContext;

        // This tests the format's default codec, not the codec chosen above.
        if (outputFormat->audio_codec == AVCodecID.AV_CODEC_ID_VORBIS) {
            _enablePts = true;
        }
    }

    public void WriteAudio(byte[] soundBuffer, int soundBufferSize)
    {
        // The header is written lazily, so a stream that never receives audio never writes one; a
        // failure closes the encoder before throwing.
        if (!_opened) {
            int ret = ffmpeg.avformat_write_header(_formatContext, null);
            if (ret < 0) {
                Close();
                throw new Exception("Cannot generate header (" + ret + ")");
            }
            _opened = true;
            _recordingStartTime = DateTime.UtcNow;
        }

        if (ffmpeg.avcodec_is_open(_audioCodecContext) <= 0) {
            throw new Exception("audio codec is not open");
        }

        AddAudioSamples(soundBuffer, soundBufferSize);
    }

    /// <summary>
    /// Nothing happens before the header is written. A null frame puts the codec into flush mode;
    /// each drained packet has its timestamps moved from the codec time base to the stream time
    /// base, and is tagged with the stream index before interleaved writing.
    /// </summary>
    private void Flush()
    {
        if (_opened) {
            if (_audioStream != null && _audioCodecContext != null) {
                AVPacket* packet = ffmpeg.av_packet_alloc();
                int ret = ffmpeg.avcodec_send_frame(_audioCodecContext, null);
                // The loop stops when receiving returns EAGAIN, EOF or an error, or when a write
                // fails.
                while (ret >= 0) {
                    ret = ffmpeg.avcodec_receive_packet(_audioCodecContext, packet);
                    if (ret == 0 && packet->size > 0) {
                        AdjustTimeStamps(packet, _audioCodecContext->time_base, _audioStream->time_base);
                        packet->stream_index = _audioStream->index;
                        ret = ffmpeg.av_interleaved_write_frame(_formatContext, packet);
                    }
                }
                ffmpeg.av_packet_unref(packet);
                ffmpeg.av_packet_free(&packet);
            }
        }
    }

    private void OpenAudio()
    {
        AVCodec* codec;
        codec = ffmpeg.avcodec_find_encoder(_audioCodecContext->codec_id);
        if (codec == null) {
            throw new Exception("Cannot find audio codec.");
        }

        // The "tune" option is set on the codec's private options before opening.
        ffmpeg.av_opt_set(_audioCodecContext->priv_data, "tune", "zerolatency", 0);
        if (ffmpeg.avcodec_open2(_audioCodecContext, codec, null) < 0) {
            throw new Exception("Cannot open audio codec.");
        }

        // The stream parameters are copied from the opened context so that the header written
        // later describes the real encoder settings.
        ffmpeg.avcodec_parameters_from_context(_audioStream->codecpar, _audioCodecContext);

        _audioFrame = FFmpegBase.AllocAudioFrame(_audioCodecContext, true);
        _audioBuffer = new byte[AudioBufferSize];
    }
}
