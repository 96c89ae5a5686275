using System.Net.Sockets;

namespace AlmeLio.Talk;

/// <summary>Camera backchannel via SIP: the user agent places a call with the configured
/// credentials, and once the call is established the negotiated payload type and the camera's
/// RTP endpoint are used to start sending audio.</summary>
internal class TalkSIP : RtpTalkBase
{
	private readonly string _host;
	private readonly string _username;
	private readonly string _password;
	private readonly string _targetUri;
	private SipUserAgent _sip;

	public TalkSIP(string host, string username, string password, string sipAddress,
		ITalkSource audioSource, AlmeLio.Objects.Camera cam)
		: base(audioSource, cam)
	{
		_host = host;
		_username = username;
		_password = password;
		sipAddress = sipAddress?.Trim() ?? "";
		if (sipAddress.Length > 0)
		{
			_targetUri = sipAddress.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)
				? sipAddress : "sip:" + sipAddress;
		}
	}

	protected override void OnStart()
	{
		// The local RTP socket is opened first so its port can be offered in the call.
		int rtpPort = OpenRtpSocket();
		_sip = new SipUserAgent(_host, 0, _username, _password, _targetUri);
		// Audio starts only once the device has answered; until then no endpoint or payload type
		// is known.
		_sip.CallEstablished += (rtpTarget, payloadType) => StartRtp(rtpTarget, payloadType, 16);
		_sip.CallFailed += reason =>
		{
			AlmeLio.Utilities.Logger.LogError("SIP talk failed: " + reason, null, false, "OnStart");
			// A failed or remotely ended call tears the whole talk session down, not just the SIP
			// leg.
			Dispose();
		};
		_sip.CallEnded += () =>
		{
			AlmeLio.Utilities.Logger.LogMessage("SIP talk ended by device.", null, "OnStart");
			Dispose();
		};
		_sip.Call(rtpPort);
		Utilities.Logger.LogDebug($"SIP talk: calling {_targetUri ?? _host}...", null, "OnStart");
	}

	protected override void OnStopExtra()
	{
		// Clearing the field before disposing means a repeated stop finds null and does nothing.
		var sip = _sip;
		_sip = null;
		sip?.Dispose();
	}
}
