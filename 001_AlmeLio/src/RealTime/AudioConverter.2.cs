namespace AlmeLio.RealTime;

using AlmeLio.Talk;
using global::FFmpeg.AutoGen;
using NAudio.Wave;
using System;
using unsafe AVCodec = global::FFmpeg.AutoGen.AVCodec;
using unsafe AVCodecContext = global::FFmpeg.AutoGen.AVCodecContext;
using unsafe ffmpeg = global::FFmpeg.AutoGen.ffmpeg;
using unsafe SwrContext = global::FFmpeg.AutoGen.SwrContext;

public unsafe partial class AudioConverter
{
    /// <summary>
    /// Encodes 16-bit PCM in sourceFormat with the given codec at the rate and channels of
    /// targetFormat; each encoded packet comes out through AudioAvailable.
    /// </summary>
    public AudioConverter(WaveFormat sourceFormat, WaveFormat targetFormat, AVCodecID codecId)
    {
        AVCodec* codec = ffmpeg.avcodec_find_encoder(codecId);
        if (codec == null) {
            throw new Exception("Cannot find audio codec.");
        }

        AVCodecContext* c = ffmpeg.avcodec_alloc_context3(codec);
        _audioCodecContext = c;
        c->codec_type = AVMediaType.AVMEDIA_TYPE_AUDIO;
        c->sample_rate = targetFormat.SampleRate;
        ffmpeg.av_channel_layout_default(&c->ch_layout, targetFormat.Channels);
        c->sample_fmt = AVSampleFormat.AV_SAMPLE_FMT_S16;
        if (codec->sample_fmts != null) {
            // 16-bit interleaved when the codec takes it, so frames are copied as they are.
            c->sample_fmt = codec->sample_fmts[0];
            for (var f = codec->sample_fmts; *f != AVSampleFormat.AV_SAMPLE_FMT_NONE; f++) {
                if (*f == AVSampleFormat.AV_SAMPLE_FMT_S16) {
                    c->sample_fmt = *f;
                }
            }
        }
        c->time_base = new AVRational { num = 1, den = targetFormat.SampleRate };
        c->strict_std_compliance = ffmpeg.FF_COMPLIANCE_EXPERIMENTAL;
        if (ffmpeg.avcodec_open2(c, codec, null) < 0) {
            var ctx = c;
            ffmpeg.avcodec_free_context(&ctx);
            _audioCodecContext = null;
            throw new Exception("Cannot open audio codec.");
        }

        if (c->sample_fmt != AVSampleFormat.AV_SAMPLE_FMT_S16) {
            SwrContext* swr = null;
            if (ffmpeg.swr_alloc_set_opts2(&swr, &c->ch_layout, c->sample_fmt, c->sample_rate,
                    &c->ch_layout, AVSampleFormat.AV_SAMPLE_FMT_S16, c->sample_rate, 0, null) < 0 || ffmpeg.swr_init(swr) < 0) {
                ffmpeg.swr_free(&swr);
                throw new Exception("Cannot initialize the audio resampler.");
            }
            _swrContext = swr;
        }

        _audioFrame = FFmpegBase.AllocAudioFrame(c, true);
        _samplesPerFrame = _audioFrame->nb_samples;
        _audioPacket = ffmpeg.av_packet_alloc();
        // Room for a few frames, so a frame is always drained before the buffer fills.
        _audioBuffer = new byte[_samplesPerFrame * targetFormat.Channels * 2 * 4];
        _wfConverter = new WaveFormatConverter(sourceFormat, new WaveFormat(targetFormat.SampleRate, 16, targetFormat.Channels));
    }

    /// <summary>
    /// Converts one frame of 16-bit interleaved samples into the codec's sample format in
    /// _audioFrame.
    /// </summary>
    private void ConvertSamples(byte* pData, int length)
    {
        int samples = length / (2 * _audioCodecContext->ch_layout.nb_channels);
        ffmpeg.swr_convert(_swrContext, (byte**)&_audioFrame->data, _audioFrame->nb_samples, &pData, samples);
    }
}
