using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio.Sources.Video;

/// <summary>
/// One HTTP GET of a camera resource (a snapshot URL) with the camera's credentials (basic or
/// digest, as the camera asks), cookies, extra headers ("Name: value", comma or line
/// separated), user agent, HTTP/1.0 when set, a timeout and, when asked, any certificate.
/// </summary>
internal class ConnectionOptions
{
    public string source;
    public string cookies;
    public string headers;
    public string userAgent;
    public string username;
    public string password;
    public bool useHttp10;
    public int requestTimeout;
    public bool trustAllCertificates;

    /// <summary>
    /// Length the server gave for the body, when it gave one.
    /// </summary>
    public long? ContentLength { get; private set; }

    /// <summary>
    /// The response body; disposing it ends the request.
    /// </summary>
    public async Task<Stream> GetStreamAsync(CancellationToken cancellationToken)
    {
        var handler = new SocketsHttpHandler { UseCookies = false, AllowAutoRedirect = true };
        if (!string.IsNullOrEmpty(username))
            handler.Credentials = new NetworkCredential(username, password);
        if (trustAllCertificates)
            handler.SslOptions.RemoteCertificateValidationCallback = (_, _, _, _) => true;
        var client = new HttpClient(handler, true);
        if (requestTimeout > 0)
            client.Timeout = TimeSpan.FromMilliseconds(requestTimeout);

        HttpResponseMessage response = null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, source);
            if (useHttp10)
            {
                request.Version = HttpVersion.Version10;
                request.VersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
            }
            if (!string.IsNullOrEmpty(userAgent))
                request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            if (!string.IsNullOrEmpty(cookies))
                request.Headers.TryAddWithoutValidation("Cookie", cookies);
            foreach (var line in (headers ?? "").Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                    request.Headers.TryAddWithoutValidation(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
            }

            response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            ContentLength = response.Content.Headers.ContentLength;
            var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            return new ResponseStream(stream, response, client);
        }
        catch
        {
            response?.Dispose();
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The body stream, which takes the response and its client with it when disposed.
    /// </summary>
    private sealed class ResponseStream(Stream inner, HttpResponseMessage response, HttpClient client) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            inner.ReadAsync(buffer, offset, count, cancellationToken);
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            inner.ReadAsync(buffer, cancellationToken);
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
                response.Dispose();
                client.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
