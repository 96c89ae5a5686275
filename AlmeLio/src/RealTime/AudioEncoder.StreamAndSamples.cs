namespace AlmeLio.RealTime;

using AlmeLio.Utilities;
using global::FFmpeg.AutoGen;
using System;
using System.Runtime.InteropServices;
using unsafe AVCodec = global::FFmpeg.AutoGen.AVCodec;
using unsafe AVCodecContext = global::FFmpeg.AutoGen.AVCodecContext;
using unsafe AVFrame = global::FFmpeg.AutoGen.AVFrame;
using unsafe ffmpeg = global::FFmpeg.AutoGen.ffmpeg;
using unsafe SwrContext = global::FFmpeg.AutoGen.SwrContext;

public unsafe partial class AudioEncoder
{
    /// <summary>
    /// Sets up the encoder context and the output stream for the microphone's audio (16-bit PCM in
    /// its source's recording format): same rate and channels, the codec's own sample format, and
    /// a resampler when that format is not 16-bit interleaved.
    /// </summary>
    private void AddAudioStream(AVCodecID codecId)
    {
        var src = _source.Source?.RecordingFormat ?? Statics.OutFormat;
        AVCodec* codec = ffmpeg.avcodec_find_encoder(codecId);
        if (codec == null) {
            throw new Exception("Cannot find audio codec.");
        }

        _audioStream = ffmpeg.avformat_new_stream(_formatContext, null);
        if (_audioStream == null) {
            throw new Exception("Cannot add audio stream.");
        }

        AVCodecContext* c = ffmpeg.avcodec_alloc_context3(codec);
        _audioCodecContext = c;
        c->codec_id = codecId;
        c->codec_type = AVMediaType.AVMEDIA_TYPE_AUDIO;
        c->sample_rate = src.SampleRate;
        ffmpeg.av_channel_layout_default(&c->ch_layout, src.Channels);
        c->sample_fmt = AVSampleFormat.AV_SAMPLE_FMT_S16;
        if (codec->sample_fmts != null) {
            // 16-bit interleaved when the codec takes it, so the PCM goes in as it is.
            c->sample_fmt = codec->sample_fmts[0];
            for (var f = codec->sample_fmts; *f != AVSampleFormat.AV_SAMPLE_FMT_NONE; f++) {
                if (*f == AVSampleFormat.AV_SAMPLE_FMT_S16) {
                    c->sample_fmt = *f;
                }
            }
        }
        c->bit_rate = 32000L * src.Channels;
        c->time_base = new AVRational { num = 1, den = src.SampleRate };
        c->strict_std_compliance = ffmpeg.FF_COMPLIANCE_EXPERIMENTAL;
        if ((_formatContext->oformat->flags & ffmpeg.AVFMT_GLOBALHEADER) != 0) {
            c->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;
        }
        _audioStream->time_base = c->time_base;

        if (c->sample_fmt != AVSampleFormat.AV_SAMPLE_FMT_S16) {
            SwrContext* swr = null;
            if (ffmpeg.swr_alloc_set_opts2(&swr, &c->ch_layout, c->sample_fmt, c->sample_rate,
                    &c->ch_layout, AVSampleFormat.AV_SAMPLE_FMT_S16, c->sample_rate, 0, null) < 0 || ffmpeg.swr_init(swr) < 0) {
                ffmpeg.swr_free(&swr);
                throw new Exception("Cannot initialize the audio resampler.");
            }
            _swrContext = swr;
        }
    }

    /// <summary>
    /// Queues 16-bit PCM and encodes every whole frame of it; what is left below one frame waits
    /// for the next call. Audio beyond the buffer is dropped.
    /// </summary>
    private void AddAudioSamples(byte[] soundBuffer, int soundBufferSize)
    {
        int nbSamples = _audioFrame->nb_samples;
        // Bytes of 16-bit input per encoder frame, e.g. 1152 samples of mono give 2304.
        srcSize = nbSamples * _audioCodecContext->ch_layout.nb_channels * 2;

        int toCopy = Math.Min(soundBufferSize, _audioBuffer!.Length - _audioBufferSizeCurrent);
        Buffer.BlockCopy(soundBuffer, 0, _audioBuffer, _audioBufferSizeCurrent, toCopy);
        _audioBufferSizeCurrent += toCopy;

        int used = 0;
        AVPacket* packet = ffmpeg.av_packet_alloc();
        try {
            while (_audioBufferSizeCurrent - used >= srcSize) {
                if (ffmpeg.av_frame_make_writable(_audioFrame) < 0) {
                    break;
                }
                fixed (byte* p = &_audioBuffer[used]) {
                    if (_swrContext != null) {
                        byte* input = p;
                        dstSize = ffmpeg.swr_convert(_swrContext, (byte**)&_audioFrame->data, nbSamples, &input, nbSamples);
                    }
                    else {
                        Buffer.MemoryCopy(p, _audioFrame->data[0], srcSize, srcSize);
                    }
                }
                used += srcSize;

                if (_enablePts) {
                    _audioFrame->pts = _lastAudioPts;
                    _lastAudioPts += nbSamples;
                }

                int ret = ffmpeg.avcodec_send_frame(_audioCodecContext, _audioFrame);
                while (ret >= 0) {
                    ret = ffmpeg.avcodec_receive_packet(_audioCodecContext, packet);
                    if (ret == 0 && packet->size > 0) {
                        AdjustTimeStamps(packet, _audioCodecContext->time_base, _audioStream->time_base);
                        packet->stream_index = _audioStream->index;
                        ret = ffmpeg.av_interleaved_write_frame(_formatContext, packet);
                    }
                }
                ffmpeg.av_packet_unref(packet);
            }
        }
        finally {
            ffmpeg.av_packet_free(&packet);
        }

        // The partial frame moves to the front for the next call.
        _audioBufferSizeCurrent -= used;
        if (used > 0 && _audioBufferSizeCurrent > 0) {
            Buffer.BlockCopy(_audioBuffer, used, _audioBuffer, 0, _audioBufferSizeCurrent);
        }
    }

    /// <summary>
    /// Flushes the encoder, finishes the stream and frees the native objects, then raises Closed.
    /// Later calls do nothing.
    /// </summary>
    public void Close()
    {
        if (_formatContext == null) {
            return;
        }

        try {
            Flush();
            if (_opened) {
                ffmpeg.av_write_trailer(_formatContext);
            }
        }
        catch (Exception ex) {
            Logger.LogException(ex, source: nameof(Close));
        }
        _opened = false;

        if (_audioFrame != null) {
            var frame = _audioFrame;
            ffmpeg.av_frame_free(&frame);
            _audioFrame = null;
        }
        if (_audioCodecContext != null) {
            var c = _audioCodecContext;
            ffmpeg.avcodec_free_context(&c);
            _audioCodecContext = null;
        }
        if (_swrContext != null) {
            var swr = _swrContext;
            ffmpeg.swr_free(&swr);
            _swrContext = null;
        }

        // The AVIO context does not own its buffer (allocated here), so both are freed apart.
        var pb = _formatContext->pb;
        _formatContext->pb = null;
        if (pb != null) {
            ffmpeg.avio_context_free(&pb);
        }
        ffmpeg.avformat_free_context(_formatContext);
        _formatContext = null;
        _audioStream = null;
        if (_conversionBufferPointer != IntPtr.Zero) {
            Marshal.FreeHGlobal(_conversionBufferPointer);
            _conversionBufferPointer = IntPtr.Zero;
        }

        Closed?.Invoke(this, EventArgs.Empty);
    }
}
