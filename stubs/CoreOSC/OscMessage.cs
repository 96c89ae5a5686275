// Stand-in for the CoreOSC package (not served here): OSC 1.0 messages, encoded as the OSC 1.0
// specification lays them out (padded address, type tag string, big-endian arguments).
using System.Buffers.Binary;
using System.Text;

namespace CoreOSC
{
    /// <summary>An OSC address pattern such as "/device/zoom".</summary>
    public readonly struct Address
    {
        public Address(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    public class OscMessage
    {
        public OscMessage(Address address, IEnumerable<object> arguments)
        {
            Address = address;
            Arguments = arguments ?? Array.Empty<object>();
        }

        public Address Address { get; }

        public IEnumerable<object> Arguments { get; }

        /// <summary>
        /// The message as sent on the wire: the address and the type tag string (',' and one 'i'
        /// per argument), each zero-terminated and padded to a multiple of 4 bytes, then the
        /// arguments as big-endian int32 (the only type the callers send).
        /// </summary>
        internal byte[] ToBytes()
        {
            var tags = new StringBuilder(",");
            var data = new List<byte>();
            foreach (var arg in Arguments)
            {
                switch (arg)
                {
                    case int i:
                        tags.Append('i');
                        AddInt(data, i);
                        break;
                    default:
                        throw new ArgumentException("Only int32 arguments are sent, not " + (arg?.GetType().Name ?? "null"));
                }
            }

            var message = new List<byte>();
            AddString(message, Address.Value ?? "");
            AddString(message, tags.ToString());
            message.AddRange(data);
            return message.ToArray();
        }

        private static void AddInt(List<byte> buffer, int value)
        {
            Span<byte> b = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(b, value);
            buffer.AddRange(b.ToArray());
        }

        private static void AddString(List<byte> buffer, string value)
        {
            buffer.AddRange(Encoding.ASCII.GetBytes(value));
            buffer.Add(0);
            Pad(buffer);
        }

        private static void Pad(List<byte> buffer)
        {
            while (buffer.Count % 4 != 0)
                buffer.Add(0);
        }
    }
}
