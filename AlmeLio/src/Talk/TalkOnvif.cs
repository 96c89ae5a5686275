using System;
using AlmeLio.Onvif;
using AlmeLio.Sources.Audio;
using AlmeLio.Sources.Audio.codecs;
using AlmeLio.Utilities;
using FFmpeg.AutoGen;

namespace AlmeLio.Talk;

/// <summary>
/// ONVIF audio back channel: an RTSP session on the camera's stream URL sets up the send-only
/// audio track, then audio is encoded to the codec the camera offered (G.711, G.726 or AAC)
/// and sent interleaved on that session.
/// </summary>
internal unsafe class TalkOnvif : TalkBase
{
    private readonly string _url;
    private readonly string _username;
    private readonly string _password;
    private readonly Objects.Camera _cam;
    private RTSPTalkClient _client;
    private PacedFrameSender _pacer;
    private MuLawChatCodec _muLaw;
    private Enums.ONVIFTalkEncoder _encoder = Enums.ONVIFTalkEncoder.None;
    private int _samplesPerFrame;
    private byte[] _pcmBuffer = new byte[8192];
    private int _pcmLen;

    // FFmpeg encoder for G.726 and AAC.
    private AVCodecContext* _codecContext;
    private AVFrame* _frame;
    private AVPacket* _packet;
    private SwrContext* _swr;

    public TalkOnvif(string url, string username, string password, ITalkSource audioSource, Objects.Camera cam)
        : base(audioSource, cam)
    {
        _url = url;
        _username = username;
        _password = password;
        _cam = cam;
    }

    protected override void OnStart()
    {
        if (string.IsNullOrEmpty(_url))
            throw new ApplicationException("ONVIF talk: the camera has no RTSP URL.");
        _client = new RTSPTalkClient(_url, _username, _password);
        _client.RtspError += (_, message) => RaiseTalkError(message);
    }

    protected override void OnAudioAvailable(DataAvailableEventArgs e)
    {
        lock (_lock)
        {
            var client = _client;
            if (client == null || !client.CanPlay)
                return;
            if (_pacer == null)
                StartSending(client);

            ReadOnlySpan<byte> pcm = ResampleAudio(e);
            if (pcm.IsEmpty)
                return;
            EnsureBufferCapacity(ref _pcmBuffer, _pcmLen, pcm.Length);
            pcm.CopyTo(_pcmBuffer.AsSpan(_pcmLen));
            _pcmLen += pcm.Length;

            int frameBytes = _samplesPerFrame * 2;
            int consumed = 0;
            while (_pcmLen - consumed >= frameBytes)
            {
                var encoded = Encode(_pcmBuffer.AsSpan(consumed, frameBytes));
                if (encoded != null)
                    _pacer.Enqueue(encoded);
                consumed += frameBytes;
            }
            if (consumed > 0)
            {
                _pcmBuffer.AsSpan(consumed, _pcmLen - consumed).CopyTo(_pcmBuffer);
                _pcmLen -= consumed;
            }
        }
    }

    /// <summary>
    /// Runs once the camera has accepted the back channel: audio is converted to the
    /// negotiated rate from then on.
    /// </summary>
    private void StartSending(RTSPTalkClient client)
    {
        _encoder = client.Encoder;
        _waveFormat = new NAudio.Wave.WaveFormat(client.SampleRate, 16, 1);
        _converter?.Dispose();
        _converter = _audioSource.RecordingFormat.Equals(_waveFormat)
            ? null
            : new WaveFormatConverter(_audioSource.RecordingFormat, _waveFormat, _cam);

        switch (_encoder)
        {
            case Enums.ONVIFTalkEncoder.G726:
                OpenEncoder(AVCodecID.AV_CODEC_ID_ADPCM_G726LE, client.SampleRate);
                break;
            case Enums.ONVIFTalkEncoder.AAC:
            case Enums.ONVIFTalkEncoder.AACLATM:
                OpenEncoder(AVCodecID.AV_CODEC_ID_AAC, client.SampleRate);
                break;
            default:
                // G.711: 20 ms frames.
                _samplesPerFrame = client.SampleRate / 50;
                break;
        }

        int frameMs = Math.Max(1, _samplesPerFrame * 1000 / client.SampleRate);
        _pacer = new PacedFrameSender(frame => client.SendData(frame, frame.Length, client.AudioChannel),
            frameMs, Math.Max(2, 500 / frameMs),
            ex =>
            {
                Logger.LogException(ex, "ONVIF talk: send failed.");
                RaiseTalkError("Lost the connection to the camera during talk.");
                Dispose();
            });
        _pacer.Start();
        Logger.LogMessage($"ONVIF talk: sending {_encoder} at {client.SampleRate} Hz", _cam, "StartSending");
    }

    private byte[] Encode(ReadOnlySpan<byte> pcm)
    {
        var samples = pcm.Length / 2;
        if (_codecContext == null)
        {
            var encoded = new byte[samples];
            // A plain G.711 offer says which law by its payload type: 8 is A-law.
            if (_encoder == Enums.ONVIFTalkEncoder.PCMA)
            {
                ALawEncoder.ALawEncode(pcm, encoded);
            }
            else
            {
                _muLaw ??= new MuLawChatCodec();
                _muLaw.Encode(pcm, encoded);
            }
            return encoded;
        }

        ffmpeg.av_frame_make_writable(_frame);
        fixed (byte* p = pcm)
        {
            byte* input = p;
            ffmpeg.swr_convert(_swr, (byte**)&_frame->data, samples, &input, samples);
        }
        _frame->nb_samples = samples;
        if (ffmpeg.avcodec_send_frame(_codecContext, _frame) < 0)
            return null;
        byte[] result = null;
        while (ffmpeg.avcodec_receive_packet(_codecContext, _packet) >= 0)
        {
            // One packet a frame is expected; a late one replaces an earlier.
            result = new ReadOnlySpan<byte>(_packet->data, _packet->size).ToArray();
            ffmpeg.av_packet_unref(_packet);
        }
        return result;
    }

    private void OpenEncoder(AVCodecID codecId, int sampleRate)
    {
        AVCodec* codec = ffmpeg.avcodec_find_encoder(codecId);
        if (codec == null)
            throw new ApplicationException("ONVIF talk: no encoder for " + codecId);
        _codecContext = ffmpeg.avcodec_alloc_context3(codec);
        _codecContext->sample_rate = sampleRate;
        ffmpeg.av_channel_layout_default(&_codecContext->ch_layout, 1);
        _codecContext->sample_fmt = codec->sample_fmts != null ? codec->sample_fmts[0] : AVSampleFormat.AV_SAMPLE_FMT_S16;
        _codecContext->time_base = new AVRational { num = 1, den = sampleRate };
        // 32 kbit/s: G.726 at four bits a sample, and a speech rate for AAC.
        _codecContext->bit_rate = 32000;
        if (ffmpeg.avcodec_open2(_codecContext, codec, null) < 0)
            throw new ApplicationException("ONVIF talk: could not open encoder for " + codecId);

        _frame = RealTime.FFmpegBase.AllocAudioFrame(_codecContext, true);
        _samplesPerFrame = _frame->nb_samples;
        _packet = ffmpeg.av_packet_alloc();

        SwrContext* swr = null;
        ffmpeg.swr_alloc_set_opts2(&swr, &_codecContext->ch_layout, _codecContext->sample_fmt, sampleRate,
            &_codecContext->ch_layout, AVSampleFormat.AV_SAMPLE_FMT_S16, sampleRate, 0, null);
        ffmpeg.swr_init(swr);
        _swr = swr;
    }

    protected override void OnStop()
    {
        _pacer?.Dispose();
        _pacer = null;
        _client?.Dispose();
        _client = null;
        _muLaw?.Dispose();
        _muLaw = null;
        if (_codecContext != null)
        {
            var c = _codecContext;
            ffmpeg.avcodec_free_context(&c);
            _codecContext = null;
        }
        if (_frame != null)
        {
            var f = _frame;
            ffmpeg.av_frame_free(&f);
            _frame = null;
        }
        if (_packet != null)
        {
            var p = _packet;
            ffmpeg.av_packet_free(&p);
            _packet = null;
        }
        if (_swr != null)
        {
            var s = _swr;
            ffmpeg.swr_free(&s);
            _swr = null;
        }
        _pcmLen = 0;
    }
}
