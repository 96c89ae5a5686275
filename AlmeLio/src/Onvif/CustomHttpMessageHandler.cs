/*
 * Sends ONVIF HTTP requests through an inner HttpClientHandler and handles authentication for
 * them. Each request first has its Content-Type rewritten from an X-Content-Type header. If
 * credentials exist, it gets a cached Basic or Digest header, has its body buffered, and is sent.
 * On a 401 it retries with Basic when the response has no challenge, then once with Digest if one
 * is offered, otherwise once with Basic. The realm, nonce, qop, opaque, algorithm and nonce-count
 * fields are shared by every request through this instance and are read and written only under
 * _authSync.
 */
using AlmeLio.Objects;
using AlmeLio.Utilities;
using System;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace AlmeLio.Onvif;

/// <summary>
/// HTTP message handler that handles session reset and re-authentication for ONVIF.
/// Caches the last Basic/Digest outcome so subsequent requests can authenticate proactively.
/// Forces Content-Type (e.g. application/soap+xml) that StringContent in newer
/// .NET normalizes to text/xml.
/// </summary>
/// <remarks>
/// The client-side Expect: 100-continue handshake is disabled on every outgoing
/// request by this handler (see <see cref="PrepareRequest"/>).
/// </remarks>
internal class CustomHttpMessageHandler : DelegatingHandler {
	/// <summary>Credentials for proactive auth and 401 retry</summary>
	private readonly NetworkCredential? _credentials;

	/// <summary>Cached auth state shared by all requests sent through this handler.</summary>
	private bool _useBasicAuth;
	private string? _realm;
	/// <summary>
	/// A non-empty nonce is what enables proactive Digest; MarkBasicAccepted and
	/// InvalidateAuthCache clear only this field, leaving realm and the other parameters stale but
	/// unused until the next challenge overwrites them.
	/// </summary>
	private string? _nonce;
	private string? _qop;
	private string? _opaque;
	private string? _algorithm;
	/// <summary>
	/// Reset to 0 per new challenge and pre-incremented per Digest header built, so the first
	/// header after a challenge sends nc=00000001.
	/// </summary>
	private int _ncCounter;
	/// <summary>
	/// Guards every auth field above, since concurrent requests share one handler and each Digest
	/// header bumps the counter.
	/// </summary>
	private readonly Lock _authSync = new();

	/// <param name="validateCertificate">Checks the device's certificate; without it any certificate,
	/// such as a camera's self-signed one, is accepted.</param>
	public CustomHttpMessageHandler(HttpClientHandler innerHandler, NetworkCredential? credentials = null, bool validateCertificate = false) : base(innerHandler) {
		_credentials = credentials;
		// When validateCertificate is false the inner handler accepts any server certificate; when
		// true the callback is null and default validation applies.
		innerHandler.ServerCertificateCustomValidationCallback = validateCertificate ? null : HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
	}

	/// <summary>
	/// Writes only when the ONVIFDebug logging setting is on.
	/// </summary>
	private static void LogDebug(string msg) {
		if (Statics.Conf.Logging.ONVIFDebug)
			AlmeLio.Utilities.Logger.LogDebug(msg);
	}

	protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
		try {
			PrepareRequest(request);

			// Without usable credentials no auth is attached and any 401 is returned to the caller
			// unchanged.
			bool haveCreds = _credentials is not null && !_credentials.IsEmpty();

			// If we already have a cached auth challenge with credentials, attach it to
			// the outgoing request BEFORE sending.
			if (haveCreds && request.Headers.Authorization == null) {
				// Runs only when the caller set no Authorization header. It returns Basic if Basic
				// was last accepted, else Digest from the cached nonce with the next nc, else
				// null.
				AuthenticationHeaderValue? proactiveAuth = TryGetProactiveAuth(request.Method.Method, request.RequestUri!);
				if (proactiveAuth is not null) {
					request.Headers.Authorization = proactiveAuth;
					LogDebug("ONVIF HTTP >> Pre-attached cached " + proactiveAuth.Scheme + " auth");
				}
			}
			LogDebug($"ONVIF HTTP >> {request.Method} {request.RequestUri}");
			LogDebug("ONVIF HTTP >> Auth scheme: " + (request.Headers.Authorization?.Scheme ?? "(none)"));
			LogDebug($"ONVIF HTTP >> Has credentials: {haveCreds}, User: {_credentials?.UserName ?? "(null)"}");

			// For POST requests with content, load the content into a buffer FIRST.
			// This ensures Content-Length is set and the body is fully materialized
			// before any auth retry.
			if (request.Content is not null)
				await request.Content.LoadIntoBufferAsync().ConfigureAwait(false);

			// First attempt, carrying either the proactive header or no auth at all.
			HttpResponseMessage response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

			LogDebug($"ONVIF HTTP << {(int)response.StatusCode} {response.StatusCode}");
			LogDebug("ONVIF HTTP << WWW-Authenticate: [" + string.Join(", ", response.Headers.WwwAuthenticate.Select(h => h.Scheme + " " + h.Parameter)) + "]");

			// Any non-401 status, or a 401 without credentials, ends here with the original
			// response.
			if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized || !haveCreds)
				return response;

			// Dahua devices return 401 with empty WWW-Authenticate when they reject
			// a pre-attached Digest. Attempt Basic in this case.
			IEnumerable<AuthenticationHeaderValue> challenges = response.Headers.WwwAuthenticate;
			if (!challenges.Any()) {
				LogDebug("ONVIF HTTP -- No WWW-Authenticate challenges, sending Basic probe");
				response.Dispose();
				// Each retry sends a new message copied from the buffered original, without the
				// rejected Authorization header.
				HttpRequestMessage probeRequest = await CloneRequestAsync(request).ConfigureAwait(false);
				probeRequest.Headers.Authorization = BuildBasicHeader();
				response = await base.SendAsync(probeRequest, cancellationToken).ConfigureAwait(false);
				LogDebug($"ONVIF HTTP << Basic probe response: {(int)response.StatusCode} {response.StatusCode}");
				LogDebug("ONVIF HTTP << WWW-Authenticate: [" + string.Join(", ", response.Headers.WwwAuthenticate.Select(h => h.Scheme + " " + h.Parameter)) + "]");
				if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized) {
					MarkBasicAccepted();
					return response;
				}
				// If the probe still gets 401, its challenges replace the empty set so the Digest
				// and Basic branches below can act on them.
				challenges = response.Headers.WwwAuthenticate;
			}

			// Digest is chosen over Basic when the server offers both.
			AuthenticationHeaderValue? digestChallenge = challenges.FirstOrDefault(c => string.Equals(c.Scheme, "Digest", StringComparison.OrdinalIgnoreCase));
			if (digestChallenge is not null) {
				LogDebug("ONVIF HTTP -- Digest challenge received: " + digestChallenge.Parameter);
				// Caching resets the nonce-count, so this retry carries nc=00000001 and later
				// requests can reuse the nonce proactively.
				CacheDigestChallenge(digestChallenge);

				response.Dispose();
				HttpRequestMessage digestRequest = await CloneRequestAsync(request).ConfigureAwait(false);
				LogDebug($"ONVIF HTTP -- Clone content length: {digestRequest.Content?.Headers.ContentLength ?? -1}");
				// The hash uses the original request's method and URI, which the clone shares.
				digestRequest.Headers.Authorization = BuildCachedDigest(request.Method.Method, request.RequestUri!);
				LogDebug("ONVIF HTTP >> Sending Digest auth");

				var digestResponse = await base.SendAsync(digestRequest, cancellationToken).ConfigureAwait(false);
				LogDebug($"ONVIF HTTP << Digest auth response: {(int)digestResponse.StatusCode} {digestResponse.StatusCode}");
				// Only one Digest retry is made per call; clearing the cache makes the next
				// request go out unauthenticated and draw a fresh challenge.
				if (digestResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
					// Cached Digest was rejected. Invalidate the cache
					// so we don't reproduce the same failure on each subsequent request.
					InvalidateAuthCache();
					LogDebug("ONVIF HTTP << Digest reject WWW-Authenticate: [" + string.Join(", ", digestResponse.Headers.WwwAuthenticate.Select(h => h.Scheme + " " + h.Parameter)) + "]");
					try {
						string body = await digestResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
						// The logged body is capped at 500 characters.
						if (body.Length > 500)
							body = body[..500];
						LogDebug("ONVIF HTTP << Digest reject body: " + body);
					} catch {
						// Body may be unreadable on some stacks; the WWW-Authenticate dump above is usually enough.
					}
				}
				return digestResponse;
			}

			// Reached only when no Digest challenge exists.
			AuthenticationHeaderValue? basicChallenge = challenges.FirstOrDefault(c => string.Equals(c.Scheme, "Basic", StringComparison.OrdinalIgnoreCase));
			if (basicChallenge is not null) {
				LogDebug("ONVIF HTTP -- Using Basic auth fallback");
				response.Dispose();
				HttpRequestMessage basicRequest = await CloneRequestAsync(request).ConfigureAwait(false);
				basicRequest.Headers.Authorization = BuildBasicHeader();
				var basicResponse = await base.SendAsync(basicRequest, cancellationToken).ConfigureAwait(false);
				LogDebug($"ONVIF HTTP << Basic auth response: {(int)basicResponse.StatusCode} {basicResponse.StatusCode}");
				// Only a non-401 result switches later requests to proactive Basic.
				if (basicResponse.StatusCode != System.Net.HttpStatusCode.Unauthorized) {
					MarkBasicAccepted();
				}
				return basicResponse;
			}

			LogDebug("ONVIF HTTP -- No supported auth challenge found, returning 401");
			return response;
		} catch (OperationCanceledException) {
			throw;
		} catch (Exception ex) {
			Logger.LogException(ex);
			throw;
		}
	}

	/// <summary>
	/// UTF-8 "user:password" in Base64, e.g. "admin:pw" gives "YWRtaW46cHc=". Callers reach this
	/// only when credentials were found present.
	/// </summary>
	private AuthenticationHeaderValue BuildBasicHeader() =>
		new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(_credentials!.UserName + ":" + _credentials.Password)));

	/// <summary>
	/// Clearing the nonce together with setting the flag means proactive auth uses only Basic from
	/// now on.
	/// </summary>
	private void MarkBasicAccepted() {
		lock (_authSync) {
			_useBasicAuth = true;
			_nonce = null;
		}
	}

	private void InvalidateAuthCache() {
		lock (_authSync) {
			_nonce = null;
			_useBasicAuth = false;
		}
	}

	/// <summary>
	/// Parsing happens outside the lock; a missing realm or nonce becomes "", while missing qop,
	/// opaque and algorithm stay null.
	/// </summary>
	private void CacheDigestChallenge(AuthenticationHeaderValue challenge) {
		var challengeParams = ParseDigestChallenge(challenge.Parameter);
		lock (_authSync) {
			_useBasicAuth = false;
			_realm = challengeParams.GetValueOrDefault("realm") ?? "";
			_nonce = challengeParams.GetValueOrDefault("nonce") ?? "";
			_qop = challengeParams.GetValueOrDefault("qop");
			_opaque = challengeParams.GetValueOrDefault("opaque");
			_algorithm = challengeParams.GetValueOrDefault("algorithm");
			_ncCounter = 0;
		}
	}

	/// <summary>
	/// Basic takes priority over Digest; an empty nonce yields null so the request goes out bare.
	/// </summary>
	private AuthenticationHeaderValue? TryGetProactiveAuth(string method, Uri uri) {
		lock (_authSync) {
			if (_useBasicAuth)
				return BuildBasicHeader();
			if (!string.IsNullOrEmpty(_nonce))
				return BuildDigestLocked(method, uri);
			return null;
		}
	}

	private AuthenticationHeaderValue BuildCachedDigest(string method, Uri uri) {
		lock (_authSync) {
			return BuildDigestLocked(method, uri);
		}
	}

	/// <summary>
	/// Must run with _authSync held because it increments _ncCounter.
	/// </summary>
	private AuthenticationHeaderValue BuildDigestLocked(string method, Uri uri) {
		string realm = _realm ?? "";
		string nonce = _nonce ?? "";
		string? algorithm = _algorithm;
		string? opaque = _opaque;
		int nc = ++_ncCounter;
		// E.g. "MD5-sess" or "SHA-256-sess" sets isSess; the hash family is picked separately by
		// ComputeHash.
		bool isSess = algorithm is not null && algorithm.EndsWith("-sess", StringComparison.OrdinalIgnoreCase);
		// qop is used only when "auth" is one of its comma-separated tokens, e.g. "auth,auth-int"
		// enables it and "auth-int" alone does not.
		bool useQop = !string.IsNullOrEmpty(_qop) && _qop.Split(',').Any(x => x.Trim().Equals("auth", StringComparison.OrdinalIgnoreCase));
		// 8 random bytes give a 16-character lowercase hex cnonce, new for each header.
		string cnonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
		string ncFormatted = nc.ToString("x8");
		// RFC 7616 3.4.5: uri in the Digest computation must equal the Request-URI
		// exactly as sent on the request line — path plus query, no scheme, host, or port.
		string digestUri = uri.PathAndQuery;
		LogDebug($"ONVIF HTTP -- Digest inputs: method={method}, uri={digestUri}, realm={realm}, qop={(useQop ? "auth" : "(none)")}, alg={algorithm ?? "MD5"}, nc={ncFormatted}");

		// HA1 = H(user:realm:password); for -sess variants it is rehashed with the nonce and
		// cnonce.
		string ha1 = ComputeHash(algorithm, $"{_credentials!.UserName}:{realm}:{_credentials.Password}");
		if (isSess)
			ha1 = ComputeHash(algorithm, $"{ha1}:{nonce}:{cnonce}");

		string ha2 = ComputeHash(algorithm, method + ":" + digestUri);

		// With qop the response mixes in nc, cnonce and "auth"; without qop it is
		// H(HA1:nonce:HA2).
		string response = useQop
			? ComputeHash(algorithm, $"{ha1}:{nonce}:{ncFormatted}:{cnonce}:auth:{ha2}")
			: ComputeHash(algorithm, $"{ha1}:{nonce}:{ha2}");

		var authValue = new StringBuilder();
		// qop and nc are written unquoted, other values quoted.
		authValue.Append($"username=\"{_credentials.UserName}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"{digestUri}\", response=\"{response}\"");
		if (useQop)
			authValue.Append($", qop=auth, nc={ncFormatted}, cnonce=\"{cnonce}\"");
		// algorithm is echoed only if the challenge named one; when absent, hashing falls back to
		// MD5.
		if (!string.IsNullOrEmpty(algorithm))
			authValue.Append($", algorithm={algorithm}");
		if (!string.IsNullOrEmpty(opaque))
			authValue.Append($", opaque=\"{opaque}\"");

		return new AuthenticationHeaderValue("Digest", authValue.ToString());
	}

	/// <summary>
	/// Keys are case-insensitive, so "Nonce" and "nonce" are the same entry; null or empty input
	/// gives an empty map.
	/// </summary>
	private static Dictionary<string, string> ParseDigestChallenge(string? challengeParameter) {
		Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);
		if (string.IsNullOrEmpty(challengeParameter))
			return result;

		// RFC 2617 challenge: `realm="IPCamera Login", nonce="abc", qop="auth"`.
		// Realms may contain spaces, so walk the string directly and honor quotes
		// so embedded spaces, commas, and equals signs are preserved.
		int i = 0;
		while (i < challengeParameter.Length) {
			// Skips separators, so repeated commas or spaces between pairs are ignored.
			while (i < challengeParameter.Length && (challengeParameter[i] == ',' || challengeParameter[i] == ' '))
				i++;
			if (i >= challengeParameter.Length)
				break;

			int keyStart = i;
			// A trailing fragment with no '=' ends parsing and is dropped.
			while (i < challengeParameter.Length && challengeParameter[i] != '=')
				i++;
			if (i >= challengeParameter.Length)
				break;

			string key = challengeParameter[keyStart..i].Trim();
			i++; // skip '='

			string value;
			if (i < challengeParameter.Length && challengeParameter[i] == '"') {
				i++;
				int valStart = i;
				while (i < challengeParameter.Length && challengeParameter[i] != '"') {
					// A backslash skips the next character so an escaped quote doesn't end the
					// value, but the backslash itself stays in the sliced value.
					if (challengeParameter[i] == '\\' && i + 1 < challengeParameter.Length)
						i++;
					i++;
				}
				value = challengeParameter[valStart..i];
				// An unterminated quote takes everything to the end as the value.
				if (i < challengeParameter.Length)
					i++;
			} else {
				int valStart = i;
				// Unquoted values such as algorithm=MD5 end at the next comma or space.
				while (i < challengeParameter.Length && challengeParameter[i] != ',' && challengeParameter[i] != ' ')
					i++;
				value = challengeParameter[valStart..i];
			}

			// A repeated key keeps its last value.
			result[key] = value;
		}
		return result;
	}

	/// <summary>
	/// "SHA-256" and "SHA-256-sess" select SHA-256; null or any other algorithm name falls back to
	/// MD5. The output is lowercase hex.
	/// </summary>
	private static string ComputeHash(string? algorithm, string input) {
		byte[] bytes = Encoding.UTF8.GetBytes(input);
		byte[] hash;
		if (algorithm is not null && algorithm.StartsWith("SHA-256", StringComparison.OrdinalIgnoreCase))
			hash = SHA256.HashData(bytes);
		else
			hash = MD5.HashData(bytes);
		return Convert.ToHexStringLower(hash);
	}

	private static async Task<HttpRequestMessage> CloneRequestAsync(HttpRequestMessage original) {
		HttpRequestMessage clone = new HttpRequestMessage(original.Method, original.RequestUri);
		if (original.Content is not null) {
			// Reads the body already buffered in SendAsync, so the same bytes go out on every
			// retry.
			byte[] body = await original.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
			clone.Content = new ByteArrayContent(body);
			foreach (var header in original.Content.Headers) {
				clone.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
			}
		}
		// Authorization is left out so each caller can set the header for its own retry.
		foreach (var header in original.Headers) {
			if (!string.Equals(header.Key, "Authorization", StringComparison.OrdinalIgnoreCase))
				clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
		}

		// Options and Version are carried over so the retry is sent the same way as the original.
		foreach (var pair in original.Options)
			clone.Options.TryAdd(pair.Key, pair.Value);
		clone.Version = original.Version;
		return clone;
	}

	/// <summary>
	/// Disables Expect: 100-continue and applies the Content-Type passed through
	/// the X-Content-Type header.
	/// </summary>
	private static void PrepareRequest(HttpRequestMessage request) {
		request.Headers.ExpectContinue = false;

		// Only the first value is used, and the header is removed so it is never sent; with no
		// content the header is just dropped.
		if (request.Headers.TryGetValues("X-Content-Type", out IEnumerable<string>? vals)) {
			string realContentType = vals.First();
			request.Headers.Remove("X-Content-Type");
			if (request.Content is not null) {
				// A parseable type is set as a typed header; otherwise the raw string is added
				// without validation.
				if (MediaTypeHeaderValue.TryParse(realContentType, out MediaTypeHeaderValue? mediaType)) {
					request.Content.Headers.ContentType = mediaType;
				} else {
					request.Content.Headers.Remove("Content-Type");
					request.Content.Headers.TryAddWithoutValidation("Content-Type", realContentType);
				}
			}
		}
	}
}
