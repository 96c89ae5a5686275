/*
 * Declares the callback delegates and the provider contract for a WebRTC peer connection. Events
 * report log lines, local ICE candidates, data-channel messages, buffered amounts and state, ICE
 * connection state, remote audio, binary messages, the SDP answer, failures and errors, and
 * closing. Methods take ICE server settings, remote candidates and the SDP offer, send text or
 * bytes over named data channels, and push outgoing audio samples and video frames.
 */
using AlmeLio.Helpers;
using AlmeLio.Logic;
using Emgu.CV.Structure;
using System.Drawing;

namespace AlmeLio.Server.WebRTC
{
    /// <summary>
    /// Raw audio arrives as a native pointer plus unsigned bits, samples, channels and frames
    /// values, so the type carries no managed buffer.
    /// </summary>
    public delegate void OnCallbackAudioRender(IntPtr data, uint bits, uint samples, uint channels, uint frames);
    public delegate void OnCallbackBinaryMessage(string channel, byte[] msg);
    public delegate void OnCallbackBufferedAmountChange(string channelName, ulong amount);
    public delegate void OnCallbackDataChannelStateChange(string channelName, uint state);
    public delegate void OnCallbackDataMessage(string channelName, string data);
    /// <summary>
    /// Carries an ICE candidate as media id, media line index and candidate text, the same three
    /// values AddIceCandidate takes.
    /// </summary>
    public delegate void OnCallbackIceCandidate(string sdp_mid, int sdp_mline_index, string sdp);
    public delegate void OnCallbackIceConnectionChange(uint state);
    public delegate void OnCallbackLogMessage(string msg);
    public delegate void OnCallbackRenderAudioRemote(IntPtr data, uint bits, uint samples, uint channels, uint frames);
    /// <summary>
    /// Shared by the success-answer, failure and error events, each of which receives a single
    /// string.
    /// </summary>
    public delegate void OnCallbackSdp(string sdp);

    public interface IRTCProvider
    {
        event OnCallbackLogMessage OnLogMessage;
        event OnCallbackIceCandidate OnIceCandidate;
        event OnCallbackDataMessage OnDataMessage;
        event OnCallbackBufferedAmountChange OnBufferedAmountChange;
        event OnCallbackDataChannelStateChange OnDataChannelStateChange;
        event OnCallbackIceConnectionChange OnIceConnectionChange;
        event OnCallbackRenderAudioRemote OnRenderAudioRemote;
        event OnCallbackSdp OnSuccessAnswer;
        event OnCallbackSdp OnFailure;
        event OnCallbackSdp OnError;
        event EventHandler OnClosed;
        event OnCallbackBinaryMessage OnBinaryMessage;
        void Close();
        void DataChannelSendText(string channel, string text);
        /// <summary>
        /// len says how many bytes of data to send, so a larger reused buffer can be passed.
        /// </summary>
        void DataChannelSendData(string channel, byte[] data, int len);
        void AddIceCandidate(string sdpMid, int sdpMLineIndex, string candidate);
        void AddServerConfig(string url, string username, string password);
        bool InitializePeerConnection();
        void OnOfferRequest(string sdp);
        void AddAudioSamples(byte[] samples, int len);
        /// <summary>
        /// The frame is passed as a native-sized integer with its dimensions, not as a managed
        /// image.
        /// </summary>
        void PushFrame(nint frame, Size size);
        string ChangeResolution(Size sz);
    }
}
