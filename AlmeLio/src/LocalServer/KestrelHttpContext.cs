using System.Collections.Specialized;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Net.Http.Headers;

namespace AlmeLio.LocalServer
{
    /// <summary>
    /// IHttpContext over an ASP.NET Core (Kestrel) request, so the handlers written against
    /// IHttpContext run on the web server.
    /// </summary>
    public class KestrelHttpContext : IHttpContext
    {
        private readonly List<Task> _streamTasks = new();

        public KestrelHttpContext(HttpContext context)
        {
            Context = context;
            Request = new KestrelHttpRequest(context);
            Response = new KestrelHttpResponse(context);
        }

        public HttpContext Context { get; }
        public IHttpRequest Request { get; }
        public IHttpResponse Response { get; }
        public CancellationToken RequestAborted => Context.RequestAborted;

        public void RegisterStreamTask(Task task)
        {
            lock (_streamTasks)
                _streamTasks.Add(task);
        }

        public Task WhenStreamingComplete()
        {
            lock (_streamTasks)
                return Task.WhenAll(_streamTasks.ToArray());
        }
    }

    public class KestrelHttpRequest : IHttpRequest
    {
        private readonly HttpContext _context;
        private NameValueCollection _query, _headers;

        public KestrelHttpRequest(HttpContext context) => _context = context;

        public Uri Url => new Uri(_context.Request.GetDisplayUrl());
        public string RawUrl => _context.Features.Get<IHttpRequestFeature>()?.RawTarget ?? _context.Request.GetEncodedPathAndQuery();
        public string HttpMethod => _context.Request.Method;
        public bool IsSecureConnection => _context.Request.IsHttps;
        public NameValueCollection QueryString => _query ??= ToCollection(_context.Request.Query);
        public NameValueCollection Headers => _headers ??= ToCollection(_context.Request.Headers);
        public Stream InputStream => _context.Request.Body;

        public Encoding ContentEncoding =>
            MediaTypeHeaderValue.TryParse(_context.Request.ContentType, out var ct) && ct.Encoding != null ? ct.Encoding : Encoding.UTF8;

        public IPEndPoint RemoteEndPoint
        {
            get
            {
                var ip = _context.Connection.RemoteIpAddress ?? IPAddress.Loopback;
                return new IPEndPoint(ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip, _context.Connection.RemotePort);
            }
        }

        private static NameValueCollection ToCollection(IEnumerable<KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>> values)
        {
            var c = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in values)
                foreach (var v in kv.Value)
                    c.Add(kv.Key, v);
            return c;
        }
    }

    /// <summary>
    /// Writes straight to Kestrel's response; the server allows synchronous writes for the
    /// streaming handlers. Close (and Dispose) ends the response.
    /// </summary>
    public class KestrelHttpResponse : IHttpResponse
    {
        private readonly HttpContext _context;
        private int _closed;

        public KestrelHttpResponse(HttpContext context) => _context = context;

        public int StatusCode { get => _context.Response.StatusCode; set => _context.Response.StatusCode = value; }
        public string ContentType { get => _context.Response.ContentType; set => _context.Response.ContentType = value; }
        public long ContentLength64 { get => _context.Response.ContentLength ?? -1; set => _context.Response.ContentLength = value < 0 ? null : value; }
        public Stream OutputStream => _context.Response.Body;

        public void AddHeader(string name, string value) => _context.Response.Headers[name] = value;

        public void AppendHeader(string name, string value) => _context.Response.Headers.Append(name, value);

        public bool KeepAlive
        {
            get => !string.Equals(_context.Response.Headers.Connection, "close", StringComparison.OrdinalIgnoreCase);
            set
            {
                if (value)
                    _context.Response.Headers.Remove(HeaderNames.Connection);
                else
                    _context.Response.Headers.Connection = "close";
            }
        }

        public void Close()
        {
            if (Interlocked.Exchange(ref _closed, 1) == 1)
                return;
            try
            {
                _context.Response.CompleteAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException or OperationCanceledException)
            {
                // the client has gone; nothing is left to send
            }
        }

        public void Dispose() => Close();
    }
}
