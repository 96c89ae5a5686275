using System.Collections.Concurrent;
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlmeLio.Enums;
using AlmeLio.Mcp;
using AlmeLio.Objects;
using AlmeLio.OAUTH2;
using AlmeLio.RealTime;
using AlmeLio.Server;
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;
using ConfigurationData;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;

namespace AlmeLio.LocalServer
{
    /// <summary>
    /// The program's web server (ASP.NET Core Kestrel) on the configured port: the JSON API
    /// (/command.jpg, /command.cgi), the MJPEG and audio streams, recordings, local WebRTC
    /// signalling, the MCP endpoint and the files of Statics.ServerRoot. Every request passes
    /// Authorised first.
    /// </summary>
    public class AgentDVRServer
    {
        private const string SessionCookie = "session";
        private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(12);

        private readonly Lock _lock = new();
        private WebApplication _app;

        /// <summary>Signed-in users by the token of their session cookie.</summary>
        private readonly ConcurrentDictionary<string, SignedIn> _sessions = new();

        /// <summary>OAuth2 sign-ins under way: the code verifier by the state sent to the provider.</summary>
        private readonly ConcurrentDictionary<string, string> _pendingOAuth = new();

        private sealed record SignedIn(configurationUser User, string IdToken, string DiscoveryEndpoint, DateTime Expires);

        /// <summary>The HTTP port the server was started on.</summary>
        public int Port { get; private set; }

        /// <summary>Starts the server on port (stopping it first when it runs).</summary>
        public void Start(int port)
        {
            using (_lock.EnterScope())
            {
                Stop();
                Port = port;
                WebApplication app = null;
                try
                {
                    app = Build(port);
                    app.StartAsync().GetAwaiter().GetResult();
                    _app = app;
                }
                catch (Exception ex)
                {
                    Logger.LogError("Web server could not start on port " + port + ": " + ex.Message, null, false, nameof(Start));
                    (app as IDisposable)?.Dispose();
                }
            }
        }

        /// <summary>
        /// Starts the server again on another thread: the settings request that asks for it is
        /// served by this server and must be answered before the server stops.
        /// </summary>
        public void Restart(int port) => Task.Run(() => Start(port));

        public void Stop()
        {
            WebApplication app = Interlocked.Exchange(ref _app, null);
            if (app == null)
                return;
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                app.StopAsync(cts.Token).GetAwaiter().GetResult();
                app.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, nameof(Stop));
            }
        }

        private WebApplication Build(int port)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = Statics.AppPath, WebRootPath = Statics.ServerRoot });
            // The program's Logger is the log; its host handles the process signals.
            builder.Logging.ClearProviders();
            builder.Services.AddSingleton<IHostLifetime, ServerLifetime>();
            // Uploads come as form values (base64); the commands check their own sizes.
            builder.Services.Configure<FormOptions>(o => { o.ValueLengthLimit = int.MaxValue; o.MultipartBodyLengthLimit = long.MaxValue; });

            X509Certificate2 cert = LoadCertificate();
            builder.WebHost.ConfigureKestrel(o =>
            {
                // The streaming handlers write to the response synchronously.
                o.AllowSynchronousIO = true;
                o.Limits.MaxRequestBodySize = null;
                if (cert == null || !Statics.Conf.SSLOnly)
                    Listen(o, port, null);
                if (cert != null)
                    Listen(o, Statics.Conf.SSLServerPort, cert);
            });
            McpLocalEndpoint.AddServices(builder);

            var app = builder.Build();
            app.Use(Gate);
            McpLocalEndpoint.Map(app, this);
            app.Use(Dispatch);
            app.UseDefaultFiles();
            app.UseStaticFiles(new StaticFileOptions { ServeUnknownFileTypes = true });
            return app;
        }

        private static void Listen(Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions o, int port, X509Certificate2 cert)
        {
            Action<Microsoft.AspNetCore.Server.Kestrel.Core.ListenOptions> https = l => { if (cert != null) l.UseHttps(cert); };
            IPAddress bind = BindAddress();
            if (bind == null)
                o.ListenAnyIP(port, https);
            else
                o.Listen(bind, port, https);
        }

        /// <summary>
        /// The address of Conf.BindInterface: an IP address, or the name of a network interface
        /// (its first address); null (every address) for "*", empty or an unknown name.
        /// </summary>
        private static IPAddress BindAddress()
        {
            string bind = (Statics.Conf.BindInterface ?? "").Trim();
            if (bind == "" || bind == "*")
                return null;
            if (IPAddress.TryParse(bind, out IPAddress ip))
                return ip;
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name.Equals(bind, StringComparison.OrdinalIgnoreCase));
            var addr = nic?.GetIPProperties().UnicastAddresses.Select(a => a.Address).OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).FirstOrDefault();
            if (addr == null)
                Logger.LogWarning("Bind interface " + bind + " not found - listening on every address", null, nameof(BindAddress));
            return addr;
        }

        /// <summary>
        /// The certificate of the SSL port (Conf.SSLCert, a PKCS#12 file, with Conf.SSLPassword);
        /// null when SSL is not set up or the file cannot be read.
        /// </summary>
        private static X509Certificate2 LoadCertificate()
        {
            string path = (Statics.Conf.SSLCert ?? "").Trim().Trim('"');
            if (Statics.Conf.SSLServerPort <= 0 || path == "")
                return null;
            try
            {
                return X509CertificateLoader.LoadPkcs12FromFile(path, Statics.Conf.SSLPassword);
            }
            catch (Exception ex)
            {
                Logger.LogError("SSL certificate " + path + " could not be loaded: " + ex.Message, null, false, nameof(LoadCertificate));
                return null;
            }
        }

        /// <summary>
        /// The caller's address (the client a trusted proxy names in X-Forwarded-For) and whether
        /// it is on this machine or the local network.
        /// </summary>
        public static bool IsLocalRequest(IHttpContext context, out string ip)
        {
            IPAddress addr = context.Request.RemoteEndPoint.Address;
            if (IsTrustedProxy(addr))
            {
                string forwarded = context.Request.Headers["X-Forwarded-For"]?.Split(',').LastOrDefault()?.Trim();
                if (IPAddress.TryParse(forwarded, out IPAddress client))
                    addr = client;
            }
            if (addr.IsIPv4MappedToIPv6)
                addr = addr.MapToIPv4();
            ip = addr.ToString();
            if (addr.AddressFamily == AddressFamily.InterNetworkV6)
                return IPAddress.IsLoopback(addr) || addr.IsIPv6LinkLocal || addr.IsIPv6SiteLocal || addr.IsIPv6UniqueLocal;
            return !PublicIPFinder.IsPublicIPAddress(addr);
        }

        private static bool IsTrustedProxy(IPAddress addr)
        {
            foreach (string entry in (Statics.Conf.TrustedProxies ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (IPAddress.TryParse(entry, out IPAddress a) && a.Equals(addr.IsIPv4MappedToIPv6 ? addr.MapToIPv4() : addr))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Whether the request may go on. A signed-in session (cookie) or valid credentials (HTTP
        /// Basic: a local user, else an LDAP user when LDAP is on) let it in as that user; without
        /// them local callers get in unless the API password is required, and so does every local
        /// caller while there is no account to sign in with. Otherwise it answers 401 itself, with
        /// a Basic challenge when challenge is set.
        /// </summary>
        public async Task<bool> Authorised(IHttpContext context, bool challenge, bool isLocal, bool requirePassword)
        {
            configurationUser user = SessionUser(context) ?? await CredentialsUser(context).ConfigureAwait(false);
            if (user != null)
            {
                if (context is KestrelHttpContext k)
                    k.Context.Items[typeof(configurationUser)] = user;
                return true;
            }
            if (isLocal && (!requirePassword || (Statics.Conf.Users?.Count ?? 0) == 0))
                return true;

            var res = context.Response;
            res.StatusCode = 401;
            res.ContentType = "application/json";
            if (challenge)
                res.AddHeader("WWW-Authenticate", "Basic realm=\"Server\", charset=\"UTF-8\"");
            byte[] body = Encoding.UTF8.GetBytes("{\"error\":\"Sign in required\"}");
            await res.OutputStream.WriteAsync(body).ConfigureAwait(false);
            res.Close();
            return false;
        }

        private configurationUser SessionUser(IHttpContext context)
        {
            string token = CookieValue(context.Request.Headers["Cookie"], SessionCookie);
            if (token == null || !_sessions.TryGetValue(token, out SignedIn s))
                return null;
            // An account deleted since the sign-in ends the session.
            if (s.Expires < DateTime.UtcNow || Statics.Conf.Users?.Contains(s.User) != true)
            {
                _sessions.TryRemove(token, out _);
                return null;
            }
            return s.User;
        }

        private static string CookieValue(string header, string name)
        {
            foreach (string part in (header ?? "").Split(';', StringSplitOptions.TrimEntries))
            {
                if (part.StartsWith(name + "=", StringComparison.Ordinal))
                    return part.Substring(name.Length + 1);
            }
            return null;
        }

        /// <summary>
        /// The account of the Basic credentials of the request: a local account whose stored
        /// password (EncDec, keyed with the account's uniqueID) matches, else an LDAP sign-in,
        /// which starts a session so a browser keeps it without asking the directory again.
        /// </summary>
        private async Task<configurationUser> CredentialsUser(IHttpContext context)
        {
            string auth = context.Request.Headers["Authorization"];
            if (auth == null || !auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return null;
            string username, password;
            try
            {
                string pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6).Trim()));
                int colon = pair.IndexOf(':');
                if (colon < 0)
                    return null;
                username = pair.Substring(0, colon);
                password = pair.Substring(colon + 1);
            }
            catch (FormatException)
            {
                return null;
            }

            IsLocalRequest(context, out string ip);
            // Accounts past the licence's user count are not signed in.
            configurationUser user = (Statics.Conf.Users ?? new List<configurationUser>()).Take(Statics.MaxUsers)
                .FirstOrDefault(u => !u.isLDAP && !u.isOAUTH && u.username.Equals(username, StringComparison.OrdinalIgnoreCase) && PasswordMatches(u, password));
            if (user == null && Statics.Conf.LDAP?.Enable == true)
            {
                try
                {
                    user = await LDAP.ConnectionManager.AuthenticateUser(username, password).ConfigureAwait(false);
                }
                catch (ApplicationException ex)
                {
                    Logger.LogWarning("LDAP sign-in of " + username + " from " + ip + " refused: " + ex.Message, null, nameof(CredentialsUser));
                }
            }
            if (user == null)
            {
                Logger.LogWarning("Sign-in failed for " + username + " from " + ip, null, nameof(CredentialsUser));
                return null;
            }
            if (user.isLDAP)
                StartSession(context, new SignedIn(user, null, null, DateTime.UtcNow + SessionLifetime));
            Logger.LogDebug("Signed in: " + user.username + " from " + ip);
            return user;
        }

        private static bool PasswordMatches(configurationUser u, string password)
        {
            string stored;
            try
            {
                stored = EncDec.DecryptData(u.password, u.uniqueID) ?? "";
            }
            catch (Exception)
            {
                return false;
            }
            return stored.Length > 0 && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(stored), Encoding.UTF8.GetBytes(password));
        }

        private void StartSession(IHttpContext context, SignedIn signedIn)
        {
            foreach (var s in _sessions.Where(s => s.Value.Expires < DateTime.UtcNow))
                _sessions.TryRemove(s.Key, out _);
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _sessions[token] = signedIn;
            context.Response.AppendHeader("Set-Cookie", SessionCookie + "=" + token + "; Path=/; HttpOnly; SameSite=Lax" + (context.Request.IsSecureConnection ? "; Secure" : ""));
        }

        /// <summary>The access mask of a user as sessions carry it: null for an admin, else the user's access groups.</summary>
        public static string AccessMask(configurationUser user) => user == null || user.isAdmin ? null : user.groups ?? "";

        private static bool CanAccess(configurationUser user, IAgentControl io) => io == null || RTCServer.CanAccess(AccessMask(user), io);

        /// <summary>
        /// Runs first: CORS for the allowed origins, the sign-in and sign-out routes, then
        /// Authorised for everything but /mcp (which its own gate authorises).
        /// </summary>
        private async Task Gate(HttpContext ctx, Func<Task> next)
        {
            string origin = ctx.Request.Headers.Origin;
            if (!string.IsNullOrEmpty(origin) && (Statics.Conf.AllowedOrigins ?? "").Split(',', StringSplitOptions.TrimEntries).Any(o => o == "*" || o.Equals(origin, StringComparison.OrdinalIgnoreCase)))
            {
                ctx.Response.Headers.AccessControlAllowOrigin = origin;
                ctx.Response.Headers.AccessControlAllowCredentials = "true";
                ctx.Response.Headers.Vary = "Origin";
                if (HttpMethods.IsOptions(ctx.Request.Method))
                {
                    ctx.Response.Headers.AccessControlAllowMethods = "GET, POST, OPTIONS";
                    ctx.Response.Headers.AccessControlAllowHeaders = ctx.Request.Headers.AccessControlRequestHeaders;
                    ctx.Response.StatusCode = 204;
                    return;
                }
            }
            if (ctx.Request.Path.StartsWithSegments(McpLocalEndpoint.Path))
            {
                await next().ConfigureAwait(false);
                return;
            }

            var hctx = new KestrelHttpContext(ctx);
            if (await SignInRoutes(hctx).ConfigureAwait(false))
                return;
            if (await Authorised(hctx, true, IsLocalRequest(hctx, out _), Statics.Conf.APIPassword).ConfigureAwait(false))
                await next().ConfigureAwait(false);
        }

        /// <summary>
        /// OAuth2 sign-in (/oauth2/login to the provider, back to the path of RedirectURI with
        /// code and state) and /logout. True when the request was one of them.
        /// </summary>
        private async Task<bool> SignInRoutes(KestrelHttpContext hctx)
        {
            HttpContext ctx = hctx.Context;
            string path = ctx.Request.Path.Value ?? "/";
            var oauth = Statics.Conf.OAUTH2;

            if (path.Equals("/oauth2/login", StringComparison.OrdinalIgnoreCase))
            {
                string url = "", verifier = null, state = null;
                if (oauth?.Enable == true)
                    url = OAuth2Helper.CreateAuthorizationUrl(oauth, out verifier, out state);
                if (url == "")
                {
                    ctx.Response.StatusCode = 404;
                    return true;
                }
                _pendingOAuth[state] = verifier;
                ctx.Response.Redirect(url);
                return true;
            }

            string code = ctx.Request.Query["code"], stateBack = ctx.Request.Query["state"];
            if (oauth?.Enable == true && code != null && stateBack != null && Uri.TryCreate(oauth.RedirectURI, UriKind.Absolute, out Uri redirect)
                && path.Equals(redirect.AbsolutePath, StringComparison.OrdinalIgnoreCase) && _pendingOAuth.TryRemove(stateBack, out string codeVerifier))
            {
                IsLocalRequest(hctx, out string ip);
                try
                {
                    var (user, idToken, discovery) = await OAuth2Helper.AuthenticateOAuth2User(code, codeVerifier).ConfigureAwait(false);
                    StartSession(hctx, new SignedIn(user, idToken, discovery, DateTime.UtcNow + SessionLifetime));
                    Logger.LogMessage("Signed in (OAuth2): " + user.username + " from " + ip);
                    ctx.Response.Redirect("/");
                }
                catch (Exception ex) when (ex is ApplicationException or ArgumentException)
                {
                    Logger.LogWarning("OAuth2 sign-in from " + ip + " refused: " + ex.Message, null, nameof(SignInRoutes));
                    ctx.Response.StatusCode = 403;
                    await ctx.Response.WriteAsync(ex.Message).ConfigureAwait(false);
                }
                return true;
            }

            if (path.Equals("/logout", StringComparison.OrdinalIgnoreCase))
            {
                string token = CookieValue(ctx.Request.Headers.Cookie, SessionCookie);
                ctx.Response.Headers.Append("Set-Cookie", SessionCookie + "=; Path=/; Max-Age=0");
                string target = "/";
                if (token != null && _sessions.TryRemove(token, out SignedIn s) && s.IdToken != null)
                {
                    // An OAuth2 session is ended at the provider too, which sends the browser back here.
                    try
                    {
                        var config = await OpenIdConnectConfigurationRetriever.GetAsync(s.DiscoveryEndpoint, ctx.RequestAborted).ConfigureAwait(false);
                        target = OAuth2Helper.CreateLogoutUrl(config.EndSessionEndpoint, s.IdToken, ctx.Request.Scheme + "://" + ctx.Request.Host + "/");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex, nameof(SignInRoutes));
                    }
                }
                ctx.Response.Redirect(target);
                return true;
            }
            return false;
        }

        /// <summary>The API, the streams and the signalling; other requests go on to the files of the server root.</summary>
        private async Task Dispatch(HttpContext ctx, Func<Task> next)
        {
            var hctx = new KestrelHttpContext(ctx);
            string path = (ctx.Request.Path.Value ?? "").ToLowerInvariant();
            var user = ctx.Items.TryGetValue(typeof(configurationUser), out object u) ? (configurationUser)u : null;
            try
            {
                switch (path)
                {
                    case "/command.jpg":
                        await Command(ctx, user).ConfigureAwait(false);
                        return;
                    case "/command.cgi":
                        var (reply, _) = await Statics.ProcessCommand(hctx.Request.RawUrl).ConfigureAwait(false);
                        await Reply(ctx, reply).ConfigureAwait(false);
                        return;
                    case "/video.mjpg":
                        await Video(hctx, user).ConfigureAwait(false);
                        return;
                    case "/streamfile":
                        await StreamFile(hctx, user).ConfigureAwait(false);
                        return;
                    case "/rtc":
                        await Signal(hctx, user).ConfigureAwait(false);
                        return;
                }
                if (path.StartsWith("/audio.", StringComparison.Ordinal))
                {
                    await Audio(hctx, user, path.Substring("/audio.".Length)).ConfigureAwait(false);
                    return;
                }
            }
            catch (Exception ex)
            {
                if (Helper.IsClientDisconnect(ex))
                    return;
                Logger.LogException(ex, "Web request " + path);
                if (!ctx.Response.HasStarted)
                    await Reply(ctx, "{\"error\":" + JsonSerializer.Serialize(ex.Message) + "}", 500).ConfigureAwait(false);
                return;
            }
            await next().ConfigureAwait(false);
        }

        private static async Task Reply(HttpContext ctx, string json, int status = 200)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.Headers.CacheControl = "no-cache, no-store";
            await ctx.Response.WriteAsync(json ?? "", Encoding.UTF8).ConfigureAwait(false);
        }

        /// <summary>
        /// POST /command.jpg: cmd (the command with its arguments, "getobject&amp;oid=1"), oid, ot,
        /// data (the posted JSON of a save), lc and sessionID (the caller's WebRTC session) in the
        /// form body; further form values are arguments of the command. The command runs with the
        /// caller's session, which a signed-in user who is not an admin must name. The reply is
        /// the command's JSON.
        /// </summary>
        private static async Task Command(HttpContext ctx, configurationUser user)
        {
            if (!HttpMethods.IsPost(ctx.Request.Method) || !ctx.Request.HasFormContentType)
            {
                await Reply(ctx, "{\"error\":\"POST the command as a form\"}", 405).ConfigureAwait(false);
                return;
            }
            var form = await ctx.Request.ReadFormAsync(ctx.RequestAborted).ConfigureAwait(false);
            string fullcmd = form["cmd"].ToString().Trim();
            int cut = fullcmd.IndexOf('&');
            string cmd = cut >= 0 ? fullcmd.Substring(0, cut) : fullcmd;
            foreach (var kv in form.Where(kv => kv.Key is not ("cmd" or "data" or "lc" or "sessionID")))
                fullcmd += "&" + Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value.ToString());
            int.TryParse(form["oid"], NumberStyles.Integer, CultureInfo.InvariantCulture, out int oid);
            int.TryParse(form["ot"], NumberStyles.Integer, CultureInfo.InvariantCulture, out int ot);
            RTCSession session = Guid.TryParse(form["sessionID"], out Guid id)
                ? RTCServer.Sessions.FirstOrDefault(s => s.SessionID == id && (user == null || s.Username == user.username)) : null;
            if ((AccessMask(user) != null && session == null) || (oid > 0 && !CanAccess(user, Statics.GetControl(ot, oid))))
            {
                await Reply(ctx, "{\"error\":\"Access denied\"}", 403).ConfigureAwait(false);
                return;
            }
            string json = await JsonProcessor.LoadJson(oid, ot, form["lc"], cmd, fullcmd, form["data"], session).ConfigureAwait(false);
            await Reply(ctx, json).ConfigureAwait(false);
        }

        /// <summary>
        /// GET /video.mjpg: oid (a camera; with ticks, its recordings from that time), or oids
        /// (several devices composited; cycle seconds per view); size (WxH), fit (FitType), col
        /// ("r,g,b" background) and fps.
        /// </summary>
        private static async Task Video(KestrelHttpContext hctx, configurationUser user)
        {
            var q = hctx.Request.QueryString;
            var ctrls = (q["oids"] ?? q["oid"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(id => int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out int oid) ? Statics.GetControl(2, oid) : null)
                .Where(c => c != null && CanAccess(user, c)).ToList();
            if (ctrls.Count == 0)
            {
                await Reply(hctx.Context, "{\"error\":\"Camera not found\"}", 404).ConfigureAwait(false);
                return;
            }
            var cam = (Camera)ctrls[0];
            Size sz = ParseSize(q["size"], new Size(cam.Width > 0 ? cam.Width : 640, cam.Height > 0 ? cam.Height : 480));
            FitType fit = Enum.TryParse(q["fit"], true, out FitType f) ? f : FitType.AspectFit;
            string col = q["col"] ?? "0,0,0";
            int fps = int.TryParse(q["fps"], NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : Statics.Conf.MJPEGStreamInterval;

            if (q["oids"] != null)
            {
                int cycle = int.TryParse(q["cycle"], NumberStyles.Integer, CultureInfo.InvariantCulture, out int c) ? c : 0;
                hctx.RegisterStreamTask(new MjpgStreamer().Start(ctrls, hctx, sz, fit, col, cycle, fps, cam));
            }
            else if (long.TryParse(q["ticks"], NumberStyles.Integer, CultureInfo.InvariantCulture, out long ticks))
            {
                int.TryParse(q["duration"], NumberStyles.Integer, CultureInfo.InvariantCulture, out int duration);
                hctx.RegisterStreamTask(new MjpgHistoryStreamer().Start(cam, hctx, sz, fit, col, ticks, duration));
            }
            else
            {
                hctx.RegisterStreamTask(new MjpgRawStreamer().Start(cam, hctx, sz, fit, col));
            }
            await hctx.WhenStreamingComplete().ConfigureAwait(false);
        }

        private static Size ParseSize(string value, Size def)
        {
            var parts = (value ?? "").Split('x');
            return parts.Length == 2 && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int w) && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int h)
                ? new Size(Math.Clamp(w, 10, 3840), Math.Clamp(h, 10, 2160)) : def;
        }

        /// <summary>GET /audio.&lt;format&gt;?oid=: a microphone's live audio encoded in that format (mp3, ogg, wav, aac...).</summary>
        private static async Task Audio(KestrelHttpContext hctx, configurationUser user, string extension)
        {
            int.TryParse(hctx.Request.QueryString["oid"], NumberStyles.Integer, CultureInfo.InvariantCulture, out int oid);
            if (Statics.GetControl(1, oid) is not Microphone mic || !CanAccess(user, mic) || user?.audio == false)
            {
                await Reply(hctx.Context, "{\"error\":\"Microphone not found\"}", 404).ConfigureAwait(false);
                return;
            }
            hctx.RegisterStreamTask(Task.Run(() => new AudioStreamer().StartFeed(mic, hctx, extension)));
            await hctx.WhenStreamingComplete().ConfigureAwait(false);
        }

        /// <summary>GET /streamfile?oid=&amp;ot=&amp;fn=: a file of the device's folder (a recording, a grab), with byte ranges.</summary>
        private static async Task StreamFile(KestrelHttpContext hctx, configurationUser user)
        {
            var q = hctx.Request.QueryString;
            int.TryParse(q["oid"], NumberStyles.Integer, CultureInfo.InvariantCulture, out int oid);
            if (!int.TryParse(q["ot"], NumberStyles.Integer, CultureInfo.InvariantCulture, out int ot))
                ot = 2;
            IAgentControl io = Statics.GetControl(ot, oid);
            string path = null;
            try
            {
                if (io != null && CanAccess(user, io) && user?.downloads != false)
                    path = ArchiveHelpers.GetSafePath(io.Folder, q["fn"]);
            }
            catch (InvalidDataException)
            {
                // a name outside the device's folder is not served
            }
            if (path == null || !File.Exists(path))
            {
                await Reply(hctx.Context, "{\"error\":\"File not found\"}", 404).ConfigureAwait(false);
                return;
            }
            hctx.RegisterStreamTask(Task.Run(() => new FileStreamer().StartFeed(Path.GetExtension(path), path, hctx)));
            await hctx.WhenStreamingComplete().ConfigureAwait(false);
        }

        /// <summary>
        /// POST /rtc: WebRTC signalling of a browser on this server, the messages the relay
        /// carries for remote ones ("offer" with sessionID, IceConfig, desc.sdp, maxH264Profile,
        /// answered with the session's answer; "onicecandidate" with sessionID and candidate), for
        /// the signed-in user.
        /// </summary>
        private static async Task Signal(KestrelHttpContext hctx, configurationUser user)
        {
            JsonNode json = await JsonNode.ParseAsync(hctx.Context.Request.Body, cancellationToken: hctx.RequestAborted).ConfigureAwait(false);
            if (!Guid.TryParse(json?["sessionID"]?.ToString(), out Guid sessionId))
            {
                await Reply(hctx.Context, "{\"error\":\"sessionID missing\"}", 400).ConfigureAwait(false);
                return;
            }
            IsLocalRequest(hctx, out string ip);
            switch (json["command"]?.ToString())
            {
                case "offer":
                    string answer = await RTCServer.ProcessOffer(sessionId, null, json["IceConfig"]?.ToString(), json["desc"]?["sdp"]?.ToString(),
                        user?.username ?? "", ip, AccessMask(user), json["maxH264Profile"]?.ToString() ?? "").ConfigureAwait(false);
                    if (answer == null)
                        await Reply(hctx.Context, "{\"error\":\"The offer could not be answered\"}", 400).ConfigureAwait(false);
                    else
                        await Reply(hctx.Context, new JsonObject { ["type"] = "answer", ["sdp"] = answer }.ToJsonString()).ConfigureAwait(false);
                    return;
                case "onicecandidate":
                    var cand = json["candidate"];
                    if (cand?["sdpMLineIndex"] != null)
                        RTCServer.ProcessCandidate((int)cand["sdpMLineIndex"], cand["sdpMid"]?.ToString(), cand["candidate"]?.ToString(), sessionId);
                    break;
            }
            await Reply(hctx.Context, JsonProcessor.ok).ConfigureAwait(false);
        }

        /// <summary>The program's own host handles the process signals; this server starts and stops with the program.</summary>
        private sealed class ServerLifetime : IHostLifetime
        {
            public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
            public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }
    }
}
