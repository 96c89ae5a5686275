using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AlmeLio.Utilities;

namespace AlmeLio.Talk;

/// <summary>
/// TP-Link Tapo two-way audio: a digest-authenticated HTTP POST to /stream that stays open,
/// carrying MPEG-TS packets holding A-law (PCMA) audio whose PTS counts samples directly.
///
/// AUTH: username "admin" with the TP-Link (Tapo app) account password, hashed as MD5 or SHA256
/// (the order tried depends on the challenge's encrypt_type).
/// PROTOCOL: multipart parts on the open POST. The first part is a JSON talk request; the device
/// answers with a JSON part carrying "session_id", which every later audio part echoes in its
/// X-Session-Id header.
/// </summary>
internal class TalkTapo : TalkBase
{
	private const int DefaultPort = 8800;
	private const string ClientBoundary = "----client-stream-boundary--";
	private const string DeviceBoundary = "device-stream-boundary";

	// 160-byte A-law frames are sent one per part.
	private const int TapoFrameBytes = 160;

	private readonly string _host;
	private readonly int _port = DefaultPort;
	private readonly string _cloudPassword;

	private TcpClient _client;
	private NetworkStream _stream;
	private TapoTsMuxer _muxer;
	private string _sessionId;
	private volatile bool _ready;
	private CancellationTokenSource _drainCts;
	/// <summary>
	/// Grown on demand to the largest per-callback sample count seen; never shrunk.
	/// </summary>
	private byte[] _encodeBuffer = [];
	/// <summary>
	/// Holds A-law bytes left over between callbacks that do not yet fill a 160-byte frame.
	/// </summary>
	private byte[] _frameBuffer = new byte[TapoFrameBytes * 10];
	private int _frameDataLen;
	/// <summary>
	/// Counts A-law samples sent; at 8000 Hz each 160-byte frame advances it by 160, i.e. 20 ms.
	/// </summary>
	private uint _tsClock;
	private PacedFrameSender _pacer;

	public TalkTapo(string host, string cloudPassword, ITalkSource audioSource, AlmeLio.Objects.Camera cam)
		: base(audioSource, cam, null)
	{
		_host = host;
		_cloudPassword = (cloudPassword ?? "").Trim();
	}

	protected override void OnStart()
	{
		if (_cloudPassword.Length == 0)
		{
			throw new ApplicationException(
				"Tapo talk: no cloud password configured. Open the talk settings (gear next to the Model dropdown) and enter your TP-Link (Tapo app) account password.");
		}

		// Step 1: expect a 401 with a digest challenge; no credentials are sent for this round.
		OpenConnection();
		// No credentials yet, so the device only has to answer with its challenge.
		WriteRaw(BuildPost(null));
		(int code, var headers, string body) = ReadHttpResponse();
		if (code != 401)
		{
			throw new ApplicationException(
				$"Tapo talk: expected a 401 digest challenge, got HTTP {code}. Headers: {DumpHeaders(headers)}");
		}
		string challenge = Get(headers, "WWW-Authenticate") ?? "";
		Logger.LogDebug($"Tapo talk: cloud pw len={_cloudPassword.Length}; challenge=[{challenge}]");
		// This first connection only reads the challenge's encrypt_type to choose which hash to
		// try first.
		CloseConnection();

		// Step 2: MD5/SHA256-password digest as username admin; restart the handshake for each
		// attempt (the digest is nonce-bound).
		byte[] passBytes = Encoding.UTF8.GetBytes(_cloudPassword);
		string sha256Pwd = Convert.ToHexString(SHA256.HashData(passBytes));
		string md5Pwd = Convert.ToHexString(MD5.HashData(passBytes));
		// With encrypt_type "3" SHA256 is tried first, otherwise MD5; both are always tried before
		// giving up.
		var attempts = (challenge ?? "").Contains("encrypt_type=\"3\"", StringComparison.OrdinalIgnoreCase)
			? new[] { ("SHA256", sha256Pwd), ("MD5", md5Pwd) }
			: new[] { ("MD5", md5Pwd), ("SHA256", sha256Pwd) };

		bool authorized = false;
		string lastBody = body;
		foreach ((string encName, string passwordHex) in attempts)
		{
			OpenConnection();
			WriteRaw(BuildPost(null)); // discover this attempt's (nonce-bound) challenge
			(int c1, var h1, string _) = ReadHttpResponse();
			// Anything other than 401 here means the device is not asking for digest auth, so no
			// further attempt is made.
			if (c1 != 401)
			{
				CloseConnection();
				throw new ApplicationException($"Tapo talk: expected 401 on re-challenge, got HTTP {c1}.");
			}
			// Falls back to the first challenge if this response lacks the header.
			string authChallenge = Get(h1, "WWW-Authenticate") ?? challenge;
			WriteRaw(BuildPost(BuildDigest(authChallenge, "admin", passwordHex)));
			(int code2, _, string body2) = ReadHttpResponse();
			Logger.LogDebug($"Tapo talk: auth attempt admin/{encName} -> HTTP {code2}");
			// On success the connection is kept open; the talk session continues on this same
			// socket.
			if (code2 == 200) { authorized = true; break; }
			lastBody = body2;
			CloseConnection();
			// A status other than 200 or 401 ends the loop at once instead of trying the other
			// hash.
			if (code2 != 401)
			{
				throw new ApplicationException($"Tapo talk: stream request failed with HTTP {code2}. Body: {body2}");
			}
		}
		if (!authorized)
		{
			throw new ApplicationException(
				"Tapo talk: authentication rejected (HTTP 401) with the cloud password. On current " +
				"Tapo firmware this almost always means third-party access is off. In the Tapo phone " +
				"app (v3.8.103+): Me -> Tapo Lab -> Third-Party Compatibility -> ON, then give the " +
				"camera internet access briefly and open it in the app once so the setting syncs to " +
				"the device. Also confirm the password is your TP-Link (Tapo app) ACCOUNT password " +
				"— not the camera-account/RTSP password. " + (string.IsNullOrWhiteSpace(lastBody) ? "" : $"Device response [{lastBody}]"));
		}

		// Control part: announce the talk session and wait for the device to hand us its id.
		_client.ReceiveTimeout = 10_000;
		// The trailing CRLF is sent only after this JSON part; audio parts omit it.
		WritePart("application/json",
			Encoding.UTF8.GetBytes("{\"params\":{\"talk\":{\"mode\":\"aec\"},\"method\":\"get\"},\"seq\":3,\"type\":\"request\"}"),
			null, trailingCrlf: true);
		_sessionId = ReadSessionId();
		Logger.LogDebug($"Tapo talk: session {_sessionId} established.");

		// The MPEG-TS header chunk next; _ready last so audio frames can't race ahead.
		_muxer = new TapoTsMuxer();
		WritePart("audio/mp2t", _muxer.GetHeader(), _sessionId, trailingCrlf: false);
		// Set after the TS header is written so OnAudioAvailable never sends audio before it.
		_ready = true;

		// Pace the sends so frames leave at a steady rate instead of as fast as they are captured.
		_pacer = new PacedFrameSender(frame => SendTapoFrame(frame), 20, 20, ex =>
		{
			Logger.LogException(ex, "Tapo talk: send failed.");
			RaiseTalkError("Lost the connection to the Tapo camera during talk.");
			Dispose();
		});
		_pacer.Start();

		// Discard anything the device sends until it closes.
		_client.ReceiveTimeout = 0;
		_drainCts = new CancellationTokenSource();
		var drainToken = _drainCts.Token;
		_ = Task.Run(() =>
		{
			var buf = new byte[4096];
			// Reading keeps the device's replies from filling the receive buffer; a read of 0
			// means the device closed.
			try { while (!drainToken.IsCancellationRequested && _stream != null && _stream.Read(buf, 0, buf.Length) > 0) { } }
			catch { /* socket closed/cancelled */ }
		}, drainToken);

		Logger.LogMessage($"Tapo talk connected to {_host}:{_port} (PCMA/8000 over MPEG-TS).");
	}

	// --- HTTP session -------------------------------------------------------

	private void OpenConnection()
	{
		CloseConnection();
		_client = new TcpClient();
		try
		{
			if (!_client.ConnectAsync(_host, _port).Wait(5000))
			{
				throw new TimeoutException($"Tapo talk: connection to {_host}:{_port} timed out.");
			}
		}
		catch
		{
			_client.Dispose();
			_client = null;
			throw;
		}
		_client.ReceiveTimeout = 10_000;
		_client.SendTimeout = 10_000;
		_stream = _client.GetStream();
	}

	private void CloseConnection()
	{
		try { _stream?.Close(); } catch { /* ignore */ }
		try { _client?.Close(); } catch { /* ignore */ }
		_stream = null;
		_client = null;
	}

	private string BuildDigest(string challenge, string username, string password)
	{
		string realm = GrabVar("realm", challenge) ?? "";
		string nonce = GrabVar("nonce", challenge) ?? "";
		string qop = GrabVar("qop", challenge) ?? "auth";
		string opaque = GrabVar("opaque", challenge);
		const string uri = "/stream";
		const string nc = "00000001";
		string cnonce = Guid.NewGuid().ToString("N");

		// The hex password hash stands in for the plain password in HA1.
		string ha1 = Md5Hex($"{username}:{realm}:{password}");
		string ha2 = Md5Hex($"POST:{uri}");
		string response = Md5Hex($"{ha1}:{nonce}:{nc}:{cnonce}:{qop}:{ha2}");

		string auth = $"Digest username=\"{username}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"{uri}\", qop={qop}, nc={nc}, cnonce=\"{cnonce}\", response=\"{response}\"";
		if (!string.IsNullOrEmpty(opaque))
		{
			// algorithm=MD5 is added only together with opaque; without opaque the header carries
			// no algorithm field.
			auth += $", opaque=\"{opaque}\", algorithm=MD5";
		}
		return auth;
	}

	private string BuildPost(string authorization)
	{
		var sb = new StringBuilder();
		sb.Append("POST /stream HTTP/1.1\r\n");
		sb.Append($"Host: {_host}:{_port}\r\n");
		// Declares "--client-stream-boundary--"; each part line then writes "--" plus that, which
		// is ClientBoundary.
		sb.Append("Content-Type: multipart/mixed; boundary=--client-stream-boundary--\r\n");
		sb.Append("Connection: keep-alive\r\n");
		if (authorization != null)
		{
			sb.Append("Authorization: ").Append(authorization).Append("\r\n");
		}
		sb.Append("\r\n");
		return sb.ToString();
	}

	/// <summary>Reads one HTTP response: status line, headers, Content-Length body.</summary>
	private (int code, Dictionary<string, string> headers, string body) ReadHttpResponse()
	{
		string status = ReadLine();
		string[] p = status.Split(' ');
		if (p.Length < 2 || !int.TryParse(p[1], out int code))
		{
			throw new InvalidDataException("Tapo talk: bad HTTP status line '" + status + "'.");
		}
		var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		string line;
		// An empty line ends the headers; duplicate header names keep the first value.
		while ((line = ReadLine()).Length > 0)
		{
			int c = line.IndexOf(':');
			if (c > 0)
			{
				headers.TryAdd(line.Substring(0, c).Trim(), line.Substring(c + 1).Trim());
			}
		}
		string body = "";
		// A missing or zero Content-Length leaves the body empty; no chunked body is read.
		if (int.TryParse(Get(headers, "Content-Length"), out int len) && len > 0)
		{
			var buf = new byte[len];
			ReadExactly(buf, len);
			body = Encoding.UTF8.GetString(buf);
		}
		return (code, headers, body);
	}

	private static string DumpHeaders(Dictionary<string, string> headers) =>
		string.Join(" | ", headers.Select(h => h.Key + ": " + h.Value));

	/// <summary>Reads device parts until one carries the talk params (session_id, or an error code).</summary>
	private string ReadSessionId()
	{
		// Gives up after 8 device parts; non-JSON parts and JSON without "params" count toward
		// this limit.
		for (int i = 0; i < 8; i++)
		{
			(var headers, byte[] body) = ReadPart();
			if (!(Get(headers, "Content-Type") ?? "").Contains("json", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			using JsonDocument doc = JsonDocument.Parse(body);
			if (!doc.RootElement.TryGetProperty("params", out var p)) continue;

			if (p.TryGetProperty("error_code", out var err) && err.ValueKind == JsonValueKind.Number && err.GetInt64() != 0)
			{
				throw new ApplicationException($"Tapo talk: device refused the talk session (error_code {err.GetInt64()}). Another talk session may already be active.");
			}
			if (p.TryGetProperty("session_id", out var sid))
			{
				// A numeric id is kept as its raw JSON text so it can be echoed in a header
				// unchanged.
				return sid.ValueKind == JsonValueKind.String ? sid.GetString() : sid.GetRawText();
			}
		}
		throw new ApplicationException("Tapo talk: device never returned a talk session_id.");
	}

	/// <summary>Skips to the next device-boundary header line and reads one part (headers + body).</summary>
	private (Dictionary<string, string> headers, byte[] body) ReadPart()
	{
		string line;
		do
		{
			line = ReadLine();
		} while (!(line.StartsWith("--", StringComparison.Ordinal) && line.Contains(DeviceBoundary, StringComparison.OrdinalIgnoreCase)));

		var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		while ((line = ReadLine()).Length > 0)
		{
			int colon = line.IndexOf(':');
			if (colon > 0)
			{
				headers.TryAdd(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
			}
		}
		byte[] body = [];
		if (int.TryParse(Get(headers, "Content-Length"), out int len) && len > 0)
		{
			body = new byte[len];
			ReadExactly(body, len);
		}
		return (headers, body);
	}

	// --- Audio --------------------------------------------------------------
	// PCM in → A-law → fixed 160-byte frames → paced sender, which writes one "audio/mp2t" part
	// per frame on the open POST.

	protected override void OnAudioAvailable(Sources.Audio.DataAvailableEventArgs e)
	{
		try
		{
			// The same lock guards _ready and the frame buffer, so a stop cannot interleave with a
			// partial frame cut.
			using var scope = _lock.EnterScope();
			if (!_ready)
			{
				return;
			}
			ReadOnlySpan<byte> pcm = ResampleAudio(e);
			if (pcm.IsEmpty) return;

			// 16-bit PCM gives one A-law byte per two input bytes; an odd trailing byte is
			// dropped.
			int frames = pcm.Length / 2;
			if (frames <= 0)
			{
				return;
			}
			if (_encodeBuffer.Length < frames)
			{
				Array.Resize(ref _encodeBuffer, frames);
			}
			Span<byte> alaw = _encodeBuffer.AsSpan(0, frames);
			Sources.Audio.codecs.ALawEncoder.ALawEncode(pcm, alaw);

			// Makes room for frames more bytes after the _frameDataLen already held.
			EnsureBufferCapacity(ref _frameBuffer, _frameDataLen, frames);
			alaw.CopyTo(_frameBuffer.AsSpan(_frameDataLen));
			_frameDataLen += frames;

			// Cut out as many 160-byte frames as are ready and enqueue each for the paced sender.
			int consumed = 0;
			while (consumed + TapoFrameBytes <= _frameDataLen)
			{
				// Each frame is copied out because the buffer is compacted and reused right after.
				_pacer?.Enqueue(_frameBuffer.AsSpan(consumed, TapoFrameBytes).ToArray());
				consumed += TapoFrameBytes;
			}
			if (consumed > 0)
			{
				int rest = _frameDataLen - consumed;
				if (rest > 0)
				{
					// Shifts the leftover partial frame to the start, e.g. 400 bytes buffered
					// leaves 80 after two frames.
					_frameBuffer.AsSpan(consumed, rest).CopyTo(_frameBuffer.AsSpan());
				}
				_frameDataLen = rest;
			}
		}
		catch (Exception ex)
		{
			Logger.LogException(ex, "Tapo talk: encode failed.");
			Dispose();
		}
	}

	private void SendTapoFrame(byte[] frame)
	{
		byte[] payload = _muxer.GetPayload(_tsClock, frame);
		_tsClock += (uint)frame.Length; // the timestamp advances by one per sample
		WritePart("audio/mp2t", payload, _sessionId, trailingCrlf: false);
	}

	// --- Writing ------------------------------------------------------------

	/// <summary>Writes one request-boundary part: headers, the body and, if asked, a trailing CRLF.</summary>
	private void WritePart(string contentType, byte[] body, string sessionId, bool trailingCrlf = false)
	{
		var sb = new StringBuilder();
		sb.Append(ClientBoundary).Append("\r\n");
		sb.Append("Content-Type: ").Append(contentType).Append("\r\n");
		if (sessionId != null)
		{
			sb.Append("X-If-Encrypt: 0\r\n");
			sb.Append("X-Session-Id: ").Append(sessionId).Append("\r\n");
		}
		sb.Append("Content-Length: ").Append(body.Length).Append("\r\n\r\n");

		byte[] head = Encoding.ASCII.GetBytes(sb.ToString());
		_stream.Write(head, 0, head.Length);
		_stream.Write(body, 0, body.Length);
		if (trailingCrlf)
		{
			_stream.Write("\r\n"u8.ToArray(), 0, 2);
		}
	}

	private void WriteRaw(string text)
	{
		byte[] bytes = Encoding.ASCII.GetBytes(text);
		_stream.Write(bytes, 0, bytes.Length);
	}

	private string ReadLine()
	{
		var sb = new StringBuilder(64);
		while (true)
		{
			int b = _stream.ReadByte();
			if (b < 0)
			{
				throw new EndOfStreamException("Tapo talk: connection closed by device.");
			}
			if (b == '\n')
			{
				// Only '\n' ends a line; a preceding '\r' is dropped, and bytes map to chars one
				// to one.
				return sb.ToString().TrimEnd('\r');
			}
			sb.Append((char)b);
		}
	}

	private void ReadExactly(byte[] buffer, int count)
	{
		int got = 0;
		while (got < count)
		{
			int n = _stream.Read(buffer, got, count - got);
			if (n <= 0)
			{
				throw new EndOfStreamException("Tapo talk: connection closed by device.");
			}
			got += n;
		}
	}

	private static string Md5Hex(string input)
	{
		byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(input));
		return Convert.ToHexStringLower(hash);
	}

	private static string Get(Dictionary<string, string> headers, string name) =>
		headers.TryGetValue(name, out string v) ? v : null;

	/// <summary>Pulls name="value" (or an unquoted name=value) out of a challenge header.</summary>
	private static string GrabVar(string name, string header)
	{
		int start = header.IndexOf(name + "=", StringComparison.OrdinalIgnoreCase);
		if (start < 0)
		{
			return null;
		}
		// Rejects a match inside a longer name, e.g. "cnonce=" when looking for "nonce".
		if (start > 0 && (char.IsLetterOrDigit(header[start - 1]) || header[start - 1] == '-'))
		{
			return null; // matched the tail of another token
		}
		int valueStart = start + name.Length + 1;
		if (valueStart >= header.Length)
		{
			return null;
		}
		if (header[valueStart] == '"')
		{
			valueStart++;
			int end = header.IndexOf('"', valueStart);
			return end < 0 ? null : header.Substring(valueStart, end - valueStart);
		}
		int stop = valueStart;
		// An unquoted value ends at a comma, space or the header's end.
		while (stop < header.Length && header[stop] != ',' && header[stop] != ' ')
		{
			stop++;
		}
		return header.Substring(valueStart, stop - valueStart);
	}

	protected override void OnStop()
	{
		// Cleared first so audio callbacks stop queuing frames while the pacer and socket shut
		// down.
		_ready = false;
		_pacer?.Dispose();
		_pacer = null;
		try { _drainCts?.Cancel(); } catch { /* ignore */ }
		_drainCts?.Dispose();
		_drainCts = null;
		// Closing the stream also unblocks the drain task's pending Read.
		_stream?.Close();
		_client?.Close();
		_stream = null;
		_client = null;
		_muxer = null;
		_sessionId = null;
		// Drops any partial frame so a restart begins on a fresh 160-byte boundary.
		_frameDataLen = 0;
		Logger.LogMessage("Tapo talk stopped.");
	}
}
