using System;
using System.Threading.Tasks;
using AlmeLio.Utilities;

namespace AlmeLio.Server.WebRTC
{
    /// <summary>
    /// Sends a file to a viewer over a data channel in chunks, each small enough for one
    /// data-channel message in every browser.
    /// </summary>
    internal static class FileSender
    {
        private const int ChunkSize = 16 * 1024;

        /// <summary>
        /// Sends the first size bytes of data on channelName in the background, in order; a failure
        /// ends the send and is logged.
        /// </summary>
        public static Task StartNew(string channelName, byte[] data, int size, RTCSession session)
        {
            return Task.Run(() =>
            {
                try
                {
                    for (int offset = 0; offset < size; offset += ChunkSize)
                    {
                        int len = Math.Min(ChunkSize, size - offset);
                        byte[] chunk = data.AsSpan(offset, len).ToArray();
                        session.Connection.DataChannelSendData(channelName, chunk, len);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, "FileSender");
                }
            });
        }
    }
}
