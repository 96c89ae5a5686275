// Stand-in for the CoreOSC package (not served here): sending an OSC message as one UDP datagram.
using System.Net.Sockets;

namespace CoreOSC.IO
{
    public static class UdpClientExtensions
    {
        /// <summary>Sends the message to the client's connected remote end point.</summary>
        public static async Task SendMessageAsync(this UdpClient client, OscMessage message)
        {
            var bytes = message.ToBytes();
            await client.SendAsync(bytes, bytes.Length).ConfigureAwait(false);
        }
    }
}
