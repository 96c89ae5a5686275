/*
 * Handles the result of setting the remote session description: success needs no action here,
 * while failure logs the error and stops Connection, which must be set beforehand.
 */
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;
using Pixiv.Webrtc;

namespace AlmeLio.WebRTC.observers
{
    internal sealed class SetRemoteDescriptionObserver : IManagedSetSessionDescriptionObserver
    {
        public RTCConnection Connection;

        public void OnSuccess()
        {
        }

        public void OnFailure(RtcError error)
        {
            Logger.LogError(error.Message, null, false, "OnFailure");
            Connection.Stop("");
        }
    }
}
