using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
namespace AlmeLio.Sources.Video.P2P;

internal class utils
    {
        public static class commands
        {
            public static byte[] get = new byte[2] { 241, 208 };
        }
        

        /// <summary>
        /// Packs the low 16 bits big-endian, so 300 gives {1, 44}; bits above 65535 are dropped.
        /// </summary>
        public static byte[] doublebyte(int num)
        {
            return new byte[2] { (byte)(num >> 8), (byte)num };
        }

        public static async Task SendGet(UdpClient client, IPEndPoint addr, int seq, string url)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(url);

            // concat byte arrays magic
            byte[] data = new byte[2] { 209, 0 }.Concat(doublebyte(seq)).Concat(new byte[3] { 1, 10, 0 }).Concat(doublebyte(url.Length + 4)).Concat(new byte[7] { 0, 0, 0, 71, 69, 84, 32 }).Concat(buffer).ToArray();

            // The whole request goes out as the payload of a message under the get command ID.
            await SendMessage(client, addr, utils.commands.get, data);
        }

        public async Task sendAuthenticatedGet(UdpClient client, IPEndPoint addr, int seq, string unauthUrl, string user, string pass)
        {
            // Credentials are added as query parameters in two name pairs, without any escaping.
            string url = $"{unauthUrl}?loginuse={user}&loginpas={pass}&user={user}&pwd={pass}&";
            await SendGet(client, addr, seq, url);
        }
        public async Task SendMultipleGet(UdpClient client, IPEndPoint addr, int seq, string[] urls)
        {
            // Every URL is sent with the same seq value, one after another, each awaited in turn.
            foreach (string url in urls)
            {
                await SendGet(client, addr, seq, url);
            }
        }
        /// <summary>
        /// The frame is msgID, then a 2-byte big-endian payload length, then the payload.
        /// </summary>
        public static async Task SendMessage(UdpClient client, IPEndPoint addr, byte[] msgID, byte[] payload = null, Action callback = null)
        {
            if (payload == null)
            {
                // A null payload sends a frame with a zero length field.
                payload = new byte[0];
            }
            byte[] buffer = doublebyte(payload.Length);
            byte[] data = msgID.Concat(buffer).Concat(payload).ToArray();
            await client.SendAsync(data, data.Length, addr);
            // The callback runs only after the send has completed.
            if (callback != null)
            {
                callback();
            }
        }

        public static string ByteArrayToString(byte[] ba)
        {
            var hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba) hex.AppendFormat("{0:x2}", b);

            return hex.ToString();
        }
        public static byte[] uidtoBuffer(string uid) {
            uid = uid.Replace("-", "");
            // A 15-character ID (after dashes are removed) has a 4-character prefix; any other
            // length has 3.
            var prefixLength = (uid.Length == 15 ? 4 : 3);
            var prefixBuffer = Encoding.UTF8.GetBytes(uid.Substring(0, prefixLength));
            // The six characters after the prefix are read as a decimal number and become three
            // big-endian bytes, so "123456" gives 0x01E240, which is 01 E2 40.
            var numberString = Convert.ToInt32(uid.Substring(prefixLength, 6));
            var hexString = numberString.ToString("X");

            hexString = hexString.Length switch
            {
                1 => "00000" + hexString,
                2 => "0000" + hexString,
                3 => "000" + hexString,
                4 => "00" + hexString,
                5 => "0" + hexString,
                _ => hexString
            };
            var numberBytes = new byte[3]{(byte)Convert.ToInt16(hexString.Substring(0, 2), 16),
                (byte)Convert.ToInt16(hexString.Substring(2, 2), 16),
                (byte)Convert.ToInt16(hexString.Substring(4, 2), 16) };
            var fillerBytes = new List<byte>();
            // The filler brings prefix plus filler to 9 bytes, so the fixed parts add up to 9 + 3
            // + 5 + 3 = 20.
            for (var i = 0; i < 9 - prefixLength; i++) fillerBytes.Add(0x00);
            var bufferData = fillerBytes.ToArray().Concat(numberBytes);

            // The 5-character suffix starts right after the six digits.
            var suffixBuffer = Encoding.UTF8.GetBytes(uid.ToCharArray(), 6 + prefixLength, 5);
            var end = new byte[3] { 0x0, 0x0, 0x0 };
            var buf = prefixBuffer.Concat(bufferData).Concat(suffixBuffer).Concat(end).ToArray();
            // Any other length, such as a suffix that encodes to more than 5 bytes, gives null
            // instead of a buffer.
            if (buf.Length != 20)
                return null;
            return buf;
        }
    }
