using AlmeLio.Objects;
using AlmeLio.RealTime;
using FFmpeg.AutoGen;
using NAudio.Wave;

namespace AlmeLio.Talk;

/// <summary>
/// Resamples 16-bit PCM from one rate and channel count to another. Process writes into
/// OutputBuffer, which holds up to two seconds of the target format.
/// </summary>
internal unsafe class WaveFormatConverter : FFmpegBase
{
    public WaveFormatConverter(WaveFormat fromFormat, WaveFormat toFormat, IAgentControl control = null)
        : base(control?.ObjectName, "Wave Format Converter")
    {
        _control = control;
        FromFormat = fromFormat;
        _toFormat = toFormat;
        OutputBuffer = new byte[toFormat.AverageBytesPerSecond * 2];

        AVChannelLayout inLayout = default;
        AVChannelLayout outLayout = default;
        ffmpeg.av_channel_layout_default(&inLayout, fromFormat.Channels);
        ffmpeg.av_channel_layout_default(&outLayout, toFormat.Channels);
        SwrContext* swr = null;
        Throw("SWR_ALLOC", ffmpeg.swr_alloc_set_opts2(&swr, &outLayout, AVSampleFormat.AV_SAMPLE_FMT_S16, toFormat.SampleRate,
            &inLayout, AVSampleFormat.AV_SAMPLE_FMT_S16, fromFormat.SampleRate, 0, null));
        _swrContext = swr;
        Throw("SWR_INIT", ffmpeg.swr_init(swr));
    }

    /// <summary>
    /// Converts the samples and returns the number of bytes written to OutputBuffer; input
    /// beyond what two seconds of output hold is dropped.
    /// </summary>
    public int Process(ReadOnlySpan<byte> input)
    {
        using (_lock.EnterScope())
        {
            if (_swrContext == null)
                return 0;
            int outChannels = _toFormat.Channels;
            int maxOut = OutputBuffer.Length / (2 * outChannels);
            int inSamples = input.Length / (2 * FromFormat.Channels);
            int maxIn = (int)((long)maxOut * FromFormat.SampleRate / _toFormat.SampleRate);
            inSamples = Math.Min(inSamples, maxIn);
            int converted;
            fixed (byte* inPtr = input)
            fixed (byte* outPtr = OutputBuffer)
            {
                byte* inData = inPtr;
                byte* outData = outPtr;
                converted = ffmpeg.swr_convert(_swrContext, &outData, maxOut, &inData, inSamples);
            }
            return converted > 0 ? converted * 2 * outChannels : 0;
        }
    }

    /// <summary>
    /// Source format of the audio being converted.
    /// </summary>
    public readonly WaveFormat FromFormat;

    private readonly WaveFormat _toFormat;

    public byte[] OutputBuffer { get; }

    /// <summary>
    /// Close simply disposes.
    /// </summary>
    public void Close() => Dispose();
}
