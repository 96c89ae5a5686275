using System;
using System.IO;
using NAudio.Wave;
using System.Threading;
using NAudio.Wave.SampleProviders;

namespace AlmeLio.NAudioUtils
{
    /// <summary>
    /// Replacement for NAudio's <see cref="AudioFileReader"/>.
    /// </summary>
    /// <remarks>
    /// Uses <see cref="WaveFileReader"/> for PCM and IEEE float WAV files,
    /// <see cref="AiffFileReader"/> for AIFF files and <see cref="MediaFoundationReader"/>
    /// for everything else.
    /// </remarks>
    public class SafeAudioFileReader : WaveStream, ISampleProvider
    {
        /// <summary>Path the reader was created with.</summary>
        public string FileName { get; }

        // readerStream is nulled by Dispose under _lock so a concurrent
        // Read() can never run on a disposed reader.
        private WaveStream readerStream;
        /// <summary>
        /// Converts source samples to floats; the length and position math depends on its channel
        /// count.
        /// </summary>
        private readonly SampleChannel sampleChannel; // sample provider that gives access to the Sample interface

        private readonly int destBytesPerSample;
        private readonly int sourceBytesPerSample;
        private readonly long length;
        private readonly Lock _lock = new Lock();

        /// <summary>
        /// Opens an audio file for reading. Throws if the path doesn't exist
        /// or the format is unsupported.
        /// </summary>
        public SafeAudioFileReader(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                throw new ArgumentException("Audio filename is required.", nameof(fileName));

            if (!File.Exists(fileName))
                throw new FileNotFoundException("Audio file was not found.", fileName);

            FileName = fileName;
            CreateReaderStream(fileName);

            // This is bytes per sample frame; for example, 16-bit stereo gives 2 * 2 = 4.
            sourceBytesPerSample = readerStream.WaveFormat.BitsPerSample / 8 * readerStream.WaveFormat.Channels;
            if (sourceBytesPerSample <= 0)
                throw new InvalidOperationException("Audio source format has an invalid sample size.");

            sampleChannel = new SampleChannel(readerStream, false);
            // Output is 32-bit float per channel, so stereo gives 8 bytes per frame.
            destBytesPerSample = 4 * sampleChannel.WaveFormat.Channels;
            if (destBytesPerSample <= 0)
                throw new InvalidOperationException("Audio destination format has an invalid sample size.");

            // Example: 176400 source bytes at 4 bytes per frame is 44100 frames, which at 8 bytes
            // per frame is 352800 bytes.
            length = SourceToDest(readerStream.Length);
        }

        private void CreateReaderStream(string fileName)
        {
            // The extension alone picks the reader; file contents are not inspected.
            if (fileName.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
            {
                readerStream = new WaveFileReader(fileName);
                if (readerStream.WaveFormat.Encoding != WaveFormatEncoding.Pcm
                    && readerStream.WaveFormat.Encoding != WaveFormatEncoding.IeeeFloat)
                {
                    // Decode other WAV encodings through Media Foundation.
                    readerStream.Dispose();
                    readerStream = new MediaFoundationReader(fileName);
                }
            }
            else if (fileName.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
            {
                readerStream = new MediaFoundationReader(fileName);
            }
            else if (fileName.EndsWith(".aiff", StringComparison.OrdinalIgnoreCase)
                     || fileName.EndsWith(".aif", StringComparison.OrdinalIgnoreCase))
            {
                readerStream = new AiffFileReader(fileName);
            }
            else
            {
                // Default fall-through: rely on Windows Media Foundation to detect format.
                readerStream = new MediaFoundationReader(fileName);
            }
        }

        /// <inheritdoc/>
        public override WaveFormat WaveFormat => sampleChannel.WaveFormat;

        /// <inheritdoc/>
        public override long Length => length;

        /// <inheritdoc/>
        public override long Position
        {
            get
            {
                // Reports 0 after dispose instead of throwing.
                using (_lock.EnterScope())
                {
                    return SourceToDest(readerStream?.Position ?? 0);
                }
            }
            set
            {
                using (_lock.EnterScope())
                {
                    if (readerStream != null)
                        readerStream.Position = DestToSource(value);
                }
            }
        }

        /// <inheritdoc/>
        public override int Read(byte[] buffer, int offset, int count)
        {
            return Read(buffer.AsSpan(offset, count));
        }

        /// <inheritdoc/>
        public override int Read(Span<byte> buffer)
        {
            // Any trailing bytes that do not fill a whole float are left unwritten and not
            // counted.
            var floatBuffer = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(buffer);
            int samplesRead = Read(floatBuffer);
            return samplesRead * sizeof(float); // Converting samples read to bytes read
        }

        /// <summary>
        /// Reads float samples directly via the configured <see cref="SampleChannel"/>.
        /// </summary>
        /// <param name="buffer">Destination buffer of float samples.</param>
        /// <returns>Number of samples read.</returns>
        public int Read(Span<float> buffer)
        {
            using (_lock.EnterScope())
            {
                // Returns 0 once disposed, so reads after Dispose act as end of stream.
                if (sampleChannel == null || readerStream == null)
                    return 0;

                return sampleChannel.Read(buffer);
            }
        }

        /// <summary>
        /// Gets or sets the playback volume on a 0.0–1.0 scale.
        /// </summary>
        public float Volume
        {
            // Volume is not guarded by the lock.
            get { return sampleChannel.Volume; }
            set { sampleChannel.Volume = value; }
        }

        private long SourceToDest(long sourceBytes)
        {
            // Integer division drops a partial frame; for example, 10 source bytes at 4 bytes per
            // frame gives 2 frames, which is 16 destination bytes.
            return destBytesPerSample * (sourceBytes / sourceBytesPerSample);
        }

        private long DestToSource(long destBytes)
        {
            return sourceBytesPerSample * (destBytes / destBytesPerSample);
        }

        /// <summary>
        /// Disposes the underlying reader.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Taking the lock keeps Dispose from running while a Read is in progress.
                using (_lock.EnterScope())
                {
                    if (readerStream != null)
                    {
                        readerStream.Dispose();
                        readerStream = null;
                    }
                }
            }
            base.Dispose(disposing);
        }
    }
}
