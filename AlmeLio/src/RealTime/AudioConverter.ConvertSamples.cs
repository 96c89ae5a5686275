namespace AlmeLio.RealTime;

using global::FFmpeg.AutoGen;
using unsafe ffmpeg = global::FFmpeg.AutoGen.ffmpeg;

public unsafe partial class AudioConverter
{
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
