// Stand-in for the SIPSorcery package (not served here): a plain stand-in, no SIP/WebRTC stack.
// A data channel: it opens only when its peer connection is linked to another one of this
// process, and then hands each message to the counterpart channel; otherwise a send goes nowhere.
using System.Text;

namespace SIPSorcery.Net
{
    public enum RTCDataChannelState
    {
        connecting,
        open,
        closing,
        closed,
    }

    /// <summary>SCTP payload protocol identifiers of WebRTC data channels (RFC 8831).</summary>
    public enum DataChannelPayloadProtocols : uint
    {
        WebRTC_String = 51,
        WebRTC_Binary = 53,
    }

    public delegate void OnDataChannelMessageDelegate(RTCDataChannel dc, DataChannelPayloadProtocols protocol, byte[] data);

    public class RTCDataChannel
    {
        private RTCDataChannel _remote;

        public string label { get; }

        public RTCDataChannelState readyState { get; private set; } = RTCDataChannelState.connecting;

        public event OnDataChannelMessageDelegate onmessage;
        public event Action onclose;

        internal RTCDataChannel(string label)
        {
            this.label = label;
        }

        public void send(string message)
        {
            Deliver(DataChannelPayloadProtocols.WebRTC_String, Encoding.UTF8.GetBytes(message ?? ""));
        }

        public void send(byte[] data)
        {
            Deliver(DataChannelPayloadProtocols.WebRTC_Binary, (byte[])data.Clone());
        }

        public void close()
        {
            if (readyState == RTCDataChannelState.closed)
                return;
            readyState = RTCDataChannelState.closed;
            var remote = _remote;
            _remote = null;
            onclose?.Invoke();
            remote?.close();
        }

        internal void Open(RTCDataChannel remote)
        {
            if (readyState != RTCDataChannelState.connecting)
                return;
            _remote = remote;
            readyState = RTCDataChannelState.open;
        }

        private void Deliver(DataChannelPayloadProtocols protocol, byte[] data)
        {
            var remote = _remote;
            if (readyState != RTCDataChannelState.open || remote == null)
                return;
            remote.onmessage?.Invoke(remote, protocol, data);
        }
    }
}
