// Stand-in for the SIPSorcery package (not served here): a plain stand-in, no SIP/WebRTC stack.
// The transport-wide congestion control feedback (RTCP) as the bitrate controller reads it.
namespace SIPSorcery.Net
{
    /// <summary>Status of one packet in a TWCC feedback, as coded in its packet status chunks.</summary>
    public enum TWCCPacketStatusType
    {
        NotReceived = 0,
        ReceivedSmallDelta = 1,
        ReceivedLargeDelta = 2,
    }

    public class TWCCPacketStatus
    {
        public TWCCPacketStatusType Status { get; set; }

        /// <summary>Receive delta in microseconds; null for a packet that was not received.</summary>
        public int? Delta { get; set; }
    }

    public class RTCPTWCCFeedback
    {
        public List<TWCCPacketStatus> PacketStatuses { get; set; } = new List<TWCCPacketStatus>();
    }
}
