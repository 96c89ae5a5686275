using AlmeLio.FFmpegHelpers;
using AlmeLio.Objects;
using AlmeLio.Sources.Audio.streams;
using AlmeLio.Talk;
using AlmeLio.Utilities;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace AlmeLio.Sources.Audio
{
    /// <summary>
    /// Plays a sound (a WAV in memory, or a sound file) through a camera's speaker: the sound is
    /// decoded to 8 kHz 16-bit mono PCM and fed in real time, in 100 ms packets, to the camera's
    /// talk target, which is closed again when the sound has played. Play returns at once.
    /// </summary>
    public static class AudioSynth
    {
        /// <summary>The PCM format sounds are decoded to.</summary>
        public static readonly WaveFormat Format = new WaveFormat(8000, 16, 1);
        private const int PacketMs = 100;

        /// <summary>Plays WAV data through the camera.</summary>
        public static void Play(byte[] wav, Camera camera)
        {
            _ = Task.Run(() => PlayPcm(() => DecodeWav(new WaveFileReader(new MemoryStream(wav))), camera, "speech"));
        }

        /// <summary>Plays a sound file (WAV, MP3, OGG) through the camera.</summary>
        public static void Play(string file, Camera camera)
        {
            _ = Task.Run(() => PlayPcm(() => Decode(file), camera, Path.GetFileName(file)));
        }

        /// <summary>A sound file (WAV, MP3, OGG) decoded to PCM in <see cref="Format"/>.</summary>
        public static byte[] Decode(string file)
        {
            return file.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)
                ? DecodeWav(new WaveFileReader(file))
                : DecodeFile(file);
        }

        private static async Task PlayPcm(Func<byte[]> decode, Camera camera, string name)
        {
            AudioInStream source = null;
            ITalkTarget target = null;
            try
            {
                byte[] pcm = decode();
                if (pcm == null || pcm.Length == 0)
                {
                    Logger.LogWarning("Nothing to play in " + name, camera, nameof(AudioSynth));
                    return;
                }
                int packet = Format.AverageBytesPerSecond * PacketMs / 1000;
                source = new AudioInStream { RecordingFormat = Format, PacketSize = packet };
                target = TalkHelper.GetTalkTarget(camera, source);
                if (target == null)
                {
                    Logger.LogWarning("No talk target to play " + name, camera, nameof(AudioSynth));
                    return;
                }
                target.TalkError += (_, msg) => Logger.LogWarning(msg, camera, nameof(AudioSynth));
                target.Start();
                Logger.LogMessage("Playing " + name + " through the camera", camera, nameof(AudioSynth));

                // Each packet goes when its time has come, so the camera gets the sound at the
                // rate it plays it.
                var clock = Stopwatch.StartNew();
                for (int offset = 0, n = 0; offset < pcm.Length && target.Connected; offset += packet, n++)
                {
                    int wait = n * PacketMs - (int)clock.ElapsedMilliseconds;
                    if (wait > 0)
                        await Task.Delay(wait).ConfigureAwait(false);
                    source.AddSamples(pcm.AsSpan(offset, Math.Min(packet, pcm.Length - offset)));
                }
                // The last packet plays out before the target closes.
                await Task.Delay(PacketMs * 5).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, camera, nameof(AudioSynth));
            }
            finally
            {
                target?.Dispose();
                source?.Dispose();
            }
        }

        private static byte[] DecodeWav(WaveFileReader reader)
        {
            using (reader)
            {
                ISampleProvider samples = reader.ToSampleProvider();
                if (samples.WaveFormat.Channels == 2)
                    samples = new StereoToMonoSampleProvider(samples);
                else if (samples.WaveFormat.Channels > 2)
                    throw new NotSupportedException("WAV with " + samples.WaveFormat.Channels + " channels");
                if (samples.WaveFormat.SampleRate != Format.SampleRate)
                    samples = new WdlResamplingSampleProvider(samples, Format.SampleRate);
                var pcm16 = samples.ToWaveProvider16();
                using var ms = new MemoryStream();
                var buffer = new byte[Format.AverageBytesPerSecond];
                int read;
                while ((read = pcm16.Read(buffer)) > 0)
                    ms.Write(buffer, 0, read);
                return ms.ToArray();
            }
        }

        // Other formats are decoded by the ffmpeg program to raw PCM on its output.
        private static byte[] DecodeFile(string file)
        {
            var psi = new ProcessStartInfo(FFMPEGParser.ffmpegFilename)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var arg in new[] { "-nostdin", "-v", "error", "-i", file, "-f", "s16le", "-acodec", "pcm_s16le", "-ac", "1", "-ar", Format.SampleRate.ToString(), "-" })
                psi.ArgumentList.Add(arg);
            using var p = Process.Start(psi);
            var errors = p.StandardError.ReadToEndAsync();
            using var ms = new MemoryStream();
            p.StandardOutput.BaseStream.CopyTo(ms);
            p.WaitForExit();
            if (p.ExitCode != 0)
                Logger.LogError("ffmpeg could not decode " + file + ": " + errors.Result, null, nameof(AudioSynth));
            return ms.ToArray();
        }
    }
}
