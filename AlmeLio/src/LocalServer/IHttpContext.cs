using System.Collections.Specialized;

namespace AlmeLio.LocalServer
{
    /// <summary>
    /// Abstraction over the local HTTP server so handlers do not depend on one listener.
    /// </summary>
    public interface IHttpContext
    {
        public IHttpRequest Request { get; }
        public IHttpResponse Response { get; }
        /// <summary>
        /// Signalled when the client disconnects; streaming loops should watch it.
        /// </summary>
        public CancellationToken RequestAborted { get; }

        /// <summary>
        /// Registers a background streaming task that must complete before the HTTP connection can be closed.
        /// </summary>
        void RegisterStreamTask(Task task);

        /// <summary>
        /// Returns a Task that completes when all registered streaming tasks have finished.
        /// </summary>
        Task WhenStreamingComplete();
    }

    /// <summary>
    /// Read-only view of an incoming request.
    /// </summary>
    public interface IHttpRequest
    {
        public Uri Url { get; }
        public string RawUrl { get; }
        public string HttpMethod { get; }
        public bool IsSecureConnection { get; }
        public NameValueCollection QueryString { get; }
        public NameValueCollection Headers { get; }
        public System.IO.Stream InputStream { get; }
        public System.Text.Encoding ContentEncoding { get; }
        public System.Net.IPEndPoint RemoteEndPoint { get; }
    }

    /// <summary>
    /// Response writer; set status, type and headers before writing OutputStream.
    /// </summary>
    public interface IHttpResponse : IDisposable
    {
        public int StatusCode { get; set; }
        public string ContentType { get; set; }
        public long ContentLength64 { get; set; }
        public Stream OutputStream { get; }
        public void AddHeader(string name, string value);
        /// <summary>
        /// AddHeader and AppendHeader are separate calls; use AppendHeader when a header may appear
        /// more than once.
        /// </summary>
        public void AppendHeader(string name, string value);
        public bool KeepAlive { get; set; }
        public void Close();
    }
}
