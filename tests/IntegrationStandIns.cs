using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Tests;

// Local stand-ins for the servers the integrations talk to, which are not on this machine: an
// HTTP server answering WebDAV (MKCOL, PUT), S3 (PUT object) and camera (GET) requests, and an SMTP listener.

/// <summary>
/// Keeps what is PUT to it by path and gives it back to a GET; MKCOL makes a folder. Basic sign-in
/// when a user is given. Every request's path and query is kept in Requests.
/// </summary>
internal sealed class HttpStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _user, _password;
    public readonly ConcurrentDictionary<string, byte[]> Files = new();
    public readonly ConcurrentBag<string> Folders = new();
    public readonly ConcurrentQueue<string> Requests = new();
    public int Port { get; }
    public string Url => "http://127.0.0.1:" + Port + "/";

    public HttpStandIn(string user = null, string password = null)
    {
        _user = user;
        _password = password;
        Port = FreePort();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            try { await Handle(ctx); }
            catch { ctx.Response.StatusCode = 500; }
            finally { ctx.Response.Close(); }
        }
    }

    private async Task Handle(HttpListenerContext ctx)
    {
        if (_user != null)
        {
            string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_user + ":" + _password));
            if (ctx.Request.Headers["Authorization"] != expected)
            {
                ctx.Response.StatusCode = 401;
                ctx.Response.AddHeader("WWW-Authenticate", "Basic realm=\"dav\"");
                return;
            }
        }
        string path = Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath);
        Requests.Enqueue(ctx.Request.RawUrl);
        switch (ctx.Request.HttpMethod)
        {
            case "GET" when Files.TryGetValue(path, out byte[] file):
                await ctx.Response.OutputStream.WriteAsync(file);
                break;
            case "MKCOL":
                Folders.Add(path.TrimEnd('/'));
                ctx.Response.StatusCode = 201;
                break;
            case "PUT":
                using (var ms = new MemoryStream())
                {
                    await ctx.Request.InputStream.CopyToAsync(ms);
                    byte[] body = ms.ToArray();
                    // S3 clients send the object in aws-chunked framing
                    if ((ctx.Request.Headers["Content-Encoding"] ?? "").Contains("aws-chunked") || ctx.Request.Headers["x-amz-decoded-content-length"] != null)
                        body = Unchunk(body);
                    Files[path] = body;
                }
                ctx.Response.AddHeader("ETag", "\"1\"");
                ctx.Response.StatusCode = ctx.Request.Headers["x-amz-date"] != null ? 200 : 201;
                break;
            default:
                ctx.Response.StatusCode = 405;
                break;
        }
    }

    // "size[;ext]\r\n data \r\n ... 0[;ext]\r\n trailers \r\n"
    private static byte[] Unchunk(byte[] body)
    {
        var result = new MemoryStream();
        int i = 0;
        while (i < body.Length)
        {
            int eol = IndexOf(body, i);
            string head = Encoding.ASCII.GetString(body, i, eol - i);
            int size = Convert.ToInt32(head.Split(';')[0].Trim(), 16);
            i = eol + 2;
            if (size == 0)
                break;
            result.Write(body, i, size);
            i += size + 2;
        }
        return result.ToArray();
    }

    private static int IndexOf(byte[] b, int from)
    {
        for (int i = from; i < b.Length - 1; i++)
            if (b[i] == '\r' && b[i + 1] == '\n')
                return i;
        return b.Length;
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}

/// <summary>Takes mail over plain SMTP and keeps each message: its recipients and its data.</summary>
internal sealed class SmtpStandIn : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    public readonly ConcurrentQueue<(List<string> To, string Data)> Messages = new();
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public SmtpStandIn()
    {
        _listener.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { return; }
            _ = Task.Run(() => Session(client));
        }
    }

    private async Task Session(TcpClient client)
    {
        using (client)
        using (var stream = client.GetStream())
        using (var reader = new StreamReader(stream, Encoding.ASCII))
        using (var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
        {
            await writer.WriteLineAsync("220 localhost ready");
            var to = new List<string>();
            string line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                string verb = line.Split(' ')[0].ToUpperInvariant();
                if (verb == "EHLO" || verb == "HELO")
                    await writer.WriteLineAsync("250 localhost");
                else if (verb == "MAIL")
                    await writer.WriteLineAsync("250 OK");
                else if (verb == "RCPT")
                {
                    to.Add(line.Substring(line.IndexOf(':') + 1).Trim().Trim('<', '>'));
                    await writer.WriteLineAsync("250 OK");
                }
                else if (verb == "DATA")
                {
                    await writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
                    var data = new StringBuilder();
                    while ((line = await reader.ReadLineAsync()) != null && line != ".")
                        data.AppendLine(line);
                    Messages.Enqueue((to, data.ToString()));
                    to = new List<string>();
                    await writer.WriteLineAsync("250 OK queued");
                }
                else if (verb == "QUIT")
                {
                    await writer.WriteLineAsync("221 Bye");
                    return;
                }
                else
                    await writer.WriteLineAsync("250 OK");
            }
        }
    }

    public void Dispose() => _listener.Stop();
}
