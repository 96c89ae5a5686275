/*
 * Turns the talk address into an RTP target and sends audio there through the base class's RTP
 * sender. The constructor splits the address into host and port and picks the payload type from
 * the codec; OnStart resolves the host to an IPv4 endpoint and starts sending.
 */
using System.Net;
using System.Net.Sockets;

namespace AlmeLio.Talk;

/// <summary>G.711 → RTP over UDP (RFC 3550, no SIP/SDP signalling).
///
/// Target: "rtp://host:port" in the talk address. A bare address without a port uses
/// <see cref="DefaultRtpPort"/>; an empty address falls back to the camera host.</summary>
internal class TalkRTP : RtpTalkBase
{
	private const int DefaultRtpPort = 5004;

	private readonly int _port = DefaultRtpPort;
	private readonly string _host;
	/// <summary>
	/// Stays 0 unless the codec is "pcma", so any other codec sends with payload type 0.
	/// </summary>
	private readonly int _payloadType;

	public TalkRTP(string host, string address, string codec,
		ITalkSource audioSource, AlmeLio.Objects.Camera cam)
		: base(audioSource, cam)
	{
		_host = host;
		if (string.Equals(codec?.Trim(), "pcma", StringComparison.OrdinalIgnoreCase))
		{
			_payloadType = (int)SIPSorceryMedia.Abstractions.SDPWellKnownMediaFormatsEnum.PCMA;
		}

		address = (address ?? "").Trim();
		if (address.Length == 0)
		{
			// The camera host and the default port stay in effect.
			return;
		}
		if (address.StartsWith("rtp://", StringComparison.OrdinalIgnoreCase))
		{
			address = address.Substring("rtp://".Length);
		}
		int colon = address.LastIndexOf(':');
		if (colon > 0 && int.TryParse(address.Substring(colon + 1), out int port))
		{
			_host = address.Substring(0, colon);
			_port = port;
		}
		else
		{
			_host = address;
		}
	}

	protected override void OnStart()
	{
		if (string.IsNullOrWhiteSpace(_host))
		{
			throw new ApplicationException("RTP talk: no target host configured.");
		}
		if (!IPAddress.TryParse(_host, out IPAddress address))
		{
			// Takes the first IPv4 result only.
			address = Dns.GetHostAddresses(_host)
				.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
				?? throw new ApplicationException($"RTP talk: no IPv4 address found for {_host}.");
		}
		StartRtp(new IPEndPoint(address, _port), _payloadType, 16);
	}
}
