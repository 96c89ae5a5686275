using System;
using System.Linq;
using NAudio.Wave;

namespace AlmeLio.Sources.Audio.codecs
{
    /// <summary>
    /// Represents a Voice Over IP codec
    /// </summary>
    public interface INetworkChatCodec : IDisposable
    {
        /// <summary>
        /// Returns the name of this codec
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Indicates whether the codec is available for use
        /// </summary>
        bool IsAvailable { get; }

        /// <summary>
        /// Suggested number of bits per second to use for recording
        /// </summary>
        int BitsPerSecond { get; }

        /// <summary>
        /// The format of the recording. Used for encoding.
        /// </summary>
        WaveFormat RecordFormat { get; }

        /// <summary>
        /// Encodes from the supplied array, from the provided offset
        /// and outputting the specified length
        /// </summary>
        /// <param name="data">Data to be encoded</param>
        /// <param name="offset">Offset within that data</param>
        /// <param name="length">Number of bytes to encode</param>
        /// <returns>Encoded data</returns>
        byte[] Encode(byte[] data, int offset, int length);

        /// <summary>
        /// Decodes from the supplied array, from the provided offset
        /// and outputting the specified length
        /// </summary>
        /// <param name="data">Data to be decoded</param>
        /// <param name="offset">Offset within that data</param>
        /// <param name="length">Number of bytes of encoded to decode</param>
        /// <returns>Decoded data</returns>
        byte[] Decode(byte[] data, int offset, int length);
    }
}
