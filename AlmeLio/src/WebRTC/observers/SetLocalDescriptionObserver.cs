/*
 * Handles the result of setting the local session description: on success it hands Sdp to
 * Connection.SetAnswer, and on failure it logs the error and stops the connection. Connection and
 * Sdp must be set before either callback runs.
 */
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;
using Pixiv.Webrtc;

namespace AlmeLio.WebRTC.observers
{
    internal sealed class SetLocalDescriptionObserver : IManagedSetSessionDescriptionObserver
    {
        public RTCConnection Connection;
        public string Type;
        public string Sdp;
        public void OnSuccess()
        {
            Connection.SetAnswer(Sdp);
        }

        public void OnFailure(RtcError error)
        {
            Logger.LogError(error.Message, null, false, "OnFailure");
            Connection.Stop("");
        }
    }
}
