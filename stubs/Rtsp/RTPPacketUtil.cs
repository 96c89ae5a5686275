// Stand-in for the SharpRTSP package (namespace Rtsp; not served here): writes the fixed RTP header
// (RFC 3550, 12 bytes, big-endian) into a packet buffer.
using System.Buffers.Binary;

namespace Rtsp
{
    public static class RTPPacketUtil
    {
        /// <summary>Bytes 0-1: V(2) P(1) X(1) CC(4), M(1) PT(7).</summary>
        public static void WriteHeader(byte[] packet, int version, int padding, int extension, int csrcCount, int marker, int payloadType)
        {
            packet[0] = (byte)((version << 6) | (padding << 5) | (extension << 4) | (csrcCount & 0x0F));
            packet[1] = (byte)((marker << 7) | (payloadType & 0x7F));
        }

        public static void WriteSequenceNumber(byte[] packet, ushort sequenceNumber) =>
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), sequenceNumber);

        public static void WriteTS(byte[] packet, uint timestamp) =>
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), timestamp);

        public static void WriteSSRC(byte[] packet, uint ssrc) =>
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), ssrc);
    }
}
