using System;
using Emgu.CV;
using System.Diagnostics;

namespace AlmeLio.Objects.Helpers
{
    /// <summary>
    /// Holder for an audio or video frame.
    /// </summary>
    /// <remarks>Used to transfer video frames to the video and audio manager threads. Intended to be reused once all the decoding is completed.</remarks>
    public class FrameBuffer
    {
        public Mat? Image { get; private set; }
        public byte[]? Audio { get; private set; }
        public int Level { get; private set; }
        public int ByteLength { get; private set; }
        public long TimeStamp { get; private set; }
        public FrameType Type { get; private set; }

        public enum FrameType
        {
            Video, Audio
        }

        private FrameBuffer() { }

        /// <summary>
        /// Create a frame buffer.
        /// </summary>
        /// <returns>The new buffer</returns>
        public static FrameBuffer Create()
        {
            return new FrameBuffer();
        }

        /// <summary>
        /// Initialize the buffer with a video frame and pixel format
        /// </summary>
        /// <param name="frame">The source video frame</param>
        /// <param name="level">Pixel format</param>
        public void Initialize(Mat frame, int level)
        {
            if (Image == null)
            {
                Image = new Mat();
            }
            // The frame is copied into a Mat the buffer owns, so the caller's frame can be reused
            // right away; after the first call that Mat is reused.
            frame.CopyTo(Image);
            Level = level;
            Type = FrameType.Video;
            TimeStamp = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Initialize the buffer with an audio frame
        /// </summary>
        /// <param name="audio">The source audio frame</param>
        /// <param name="byteLength">The size of the data</param>
        /// <param name="level">Number of audio channels</param>
        public void Initialize(byte[] audio, int byteLength, int level)
        {
            // The array only ever grows, so it can be longer than the data; ByteLength, not
            // Audio.Length, gives the valid byte count.
            if (Audio == null || Audio.Length < byteLength)
            {
                Audio = new byte[byteLength];
            }
            // Throws if audio holds fewer than byteLength bytes.
            Array.Copy(audio, 0, Audio, 0, byteLength);
            ByteLength = byteLength;
            Level = level;
            Type = FrameType.Audio;
            // Stopwatch ticks rather than wall time; convert them with Stopwatch.Frequency.
            TimeStamp = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Releases storage for the buffer
        /// </summary>
        public void Dispose()
        {
            // After this call the next Initialize allocates new storage.
            Image?.Dispose();
            Image = null;
            Audio = null;
            ByteLength = 0;
        }
    }
}
