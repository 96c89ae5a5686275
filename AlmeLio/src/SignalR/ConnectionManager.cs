using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using AlmeLio.Utilities;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace AlmeLio.SignalR
{
    /// <summary>
    /// The hub connection to the comms server (Conf.CommsServer + agentHub). StartAsync is the
    /// monitor loop: it resolves the comms server, connects and reconnects with a backoff, and
    /// keeps the registration alive with CommsFlow's ping. The address the comms server's name
    /// resolved to is kept, so reconnects go back to the same server until a refresh drops it.
    /// </summary>
    public class ConnectionManager
    {
        public enum HubSendResult
        {
            Sent,
            Uncertain,
            Failed
        }

        private const string HubPath = "agentHub";
        // Hub methods: the comms server's messages to this server, and this server's messages to it.
        private const string ReceiveMethod = "MessageReceived";
        private const string SendMethod = "ProcessJson";
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);
        // pings go out every 3 to 6 minutes; no pong across more than two of them means the
        // registration is gone even if the connection still stands
        private static readonly TimeSpan PongTimeout = TimeSpan.FromMinutes(15);

        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        private HubConnection _connection;
        private IPAddress _address;
        private string _addressHost;
        private DateTime _nextAttempt = DateTime.MinValue;
        private int _failures;
        private volatile bool _dropRequested;

        public event Action<string> MessageReceived;

        /// <summary>While set, no connection is made and a standing one is closed.</summary>
        public bool ReconnectBlocked { get; set; }

        public DateTime LastPong { get; set; }

        public bool IsConnected => _connection?.State == HubConnectionState.Connected;

        /// <summary>The hub connection's id, which this server's messages name as fromConnectionID.</summary>
        public string ConnectionId => _connection?.ConnectionId;

        /// <summary>The monitor loop; it runs until Stop(true).</summary>
        public async Task StartAsync()
        {
            await Task.Yield();
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    await TickAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, "ConnectionManager");
                }
                try
                {
                    await Task.Delay(1000, _stop.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
            await DropAsync().ConfigureAwait(false);
        }

        private async Task TickAsync()
        {
            if (ReconnectBlocked || string.IsNullOrEmpty(Statics.Conf.CommsServer))
            {
                if (_connection != null)
                    await DropAsync().ConfigureAwait(false);
                return;
            }

            if (_dropRequested)
            {
                _dropRequested = false;
                await DropAsync().ConfigureAwait(false);
            }

            if (!IsConnected)
            {
                if (DateTime.UtcNow >= _nextAttempt)
                    await ConnectAsync().ConfigureAwait(false);
                return;
            }

            if (DateTime.UtcNow - LastPong > PongTimeout)
            {
                Logger.LogWarning("No answer from the comms server for " + PongTimeout.TotalMinutes + " minutes - reconnecting", null, "ConnectionManager");
                RetryConnecting(true);
                return;
            }

            if (CommsFlow.IsRegistered && DateTime.UtcNow >= Statics.NextPingTarget)
                CommsFlow.UpdateObjects();
        }

        private async Task ConnectAsync()
        {
            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                await DisposeConnectionAsync().ConfigureAwait(false);

                var uri = new Uri(Statics.Conf.CommsServer.TrimEnd('/') + "/" + HubPath);
                var address = await ResolveAsync(uri.Host).ConfigureAwait(false);

                // Every connection, the WebSocket one included, goes to the resolved address; the
                // name stays in the URL, so TLS checks the certificate against it.
                var handler = new SocketsHttpHandler
                {
                    PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                    ConnectCallback = async (ctx, ct) =>
                    {
                        var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                        try
                        {
                            await socket.ConnectAsync(new IPEndPoint(address, ctx.DnsEndPoint.Port), ct).ConfigureAwait(false);
                            return new NetworkStream(socket, true);
                        }
                        catch
                        {
                            socket.Dispose();
                            throw;
                        }
                    }
                };

                var builder = new HubConnectionBuilder().WithUrl(uri, o =>
                {
                    if (Statics.Conf.SignalRTransportType > 0)
                        o.Transports = (HttpTransportType)Statics.Conf.SignalRTransportType;
                    o.HttpMessageHandlerFactory = _ => handler;
                    o.WebSocketFactory = async (context, ct) =>
                    {
                        var ws = new ClientWebSocket();
                        try
                        {
                            await ws.ConnectAsync(context.Uri, new HttpMessageInvoker(handler, false), ct).ConfigureAwait(false);
                            return ws;
                        }
                        catch
                        {
                            ws.Dispose();
                            throw;
                        }
                    };
                });
                if (Statics.Conf.Logging.SignalR)
                {
                    builder.ConfigureLogging(l =>
                    {
                        l.AddProvider(new SignalRLoggerProvider());
                        l.SetMinimumLevel(LogLevel.Debug);
                    });
                }

                var connection = builder.Build();
                connection.On<string>(ReceiveMethod, json => MessageReceived?.Invoke(json));
                connection.Closed += ex =>
                {
                    // only a connection that drops by itself is retried from here
                    if (ReferenceEquals(connection, _connection))
                    {
                        Logger.LogWarning("Comms server connection closed" + (ex != null ? ": " + ex.Message : ""), null, "ConnectionManager");
                        Schedule(true);
                    }
                    return Task.CompletedTask;
                };

                using var cts = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                cts.CancelAfter(ConnectTimeout);
                // set first: the comms server's first message can arrive before StartAsync returns
                _connection = connection;
                try
                {
                    Logger.LogMessage("Connecting to comms server " + uri.Host + " (" + address + ")", null, "ConnectionManager");
                    await connection.StartAsync(cts.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _connection = null;
                    await connection.DisposeAsync().ConfigureAwait(false);
                    handler.Dispose();
                    Logger.LogWarning("Comms server connection failed: " + ex.Message, null, "ConnectionManager");
                    Schedule(true);
                    // a server that keeps refusing may be gone: resolve the name afresh
                    if (_failures >= 3)
                        ForceCommsServerRefresh();
                    return;
                }

                LastPong = DateTime.UtcNow;
                Logger.LogMessage("Connected to comms server", null, "ConnectionManager");
            }
            finally
            {
                _lock.Release();
            }
        }

        private async Task<IPAddress> ResolveAsync(string host)
        {
            if (_address != null && _addressHost == host)
                return _address;
            IPAddress address;
            if (!IPAddress.TryParse(host, out address))
            {
                var addresses = await Dns.GetHostAddressesAsync(host, _stop.Token).ConfigureAwait(false);
                if (addresses.Length == 0)
                    throw new SocketException((int)SocketError.HostNotFound);
                // one of the comms servers the name stands for, at random
                address = addresses[Random.Shared.Next(addresses.Length)];
            }
            _address = address;
            _addressHost = host;
            return address;
        }

        private void Schedule(bool backoff)
        {
            if (!backoff)
            {
                _nextAttempt = DateTime.UtcNow;
                return;
            }
            _failures++;
            var seconds = Math.Min(300, 5 * Math.Pow(2, Math.Min(_failures - 1, 10)));
            _nextAttempt = DateTime.UtcNow.AddSeconds(seconds + Random.Shared.Next(0, 5));
        }

        private async Task DropAsync()
        {
            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                await DisposeConnectionAsync().ConfigureAwait(false);
            }
            finally
            {
                _lock.Release();
            }
        }

        private async Task DisposeConnectionAsync()
        {
            var c = _connection;
            _connection = null;
            if (c == null)
                return;
            try
            {
                await c.StopAsync().ConfigureAwait(false);
                await c.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "ConnectionManager");
            }
        }

        /// <summary>
        /// Closes the connection and connects again: with backoff after a failure, else at once.
        /// </summary>
        public void RetryConnecting(bool backoff)
        {
            _dropRequested = true;
            Schedule(backoff);
        }

        /// <summary>Closes the connection and connects again after the delay.</summary>
        public void RetryConnecting(TimeSpan delay)
        {
            _dropRequested = true;
            _nextAttempt = DateTime.UtcNow + delay;
        }

        /// <summary>Moves to another comms server: the name is resolved afresh and connected at once.</summary>
        public void Rehome()
        {
            ForceCommsServerRefresh();
            RetryConnecting(false);
        }

        /// <summary>Closes the connection; final ends the monitor loop as well.</summary>
        public void Stop(bool final)
        {
            if (final)
            {
                _stop.Cancel();
                _ = DropAsync();
            }
            else
            {
                _dropRequested = true;
            }
        }

        public void ResetReconnect()
        {
            _failures = 0;
        }

        /// <summary>Drops the resolved address, so the next connection resolves the comms server's name again.</summary>
        public void ForceCommsServerRefresh()
        {
            _address = null;
        }

        /// <summary>
        /// Sends a message as a hub invocation. Failed: nothing went out, the relay can take it;
        /// Uncertain: it may have arrived.
        /// </summary>
        public async Task<HubSendResult> InvokeProcessJsonAsync(string json, TimeSpan timeout)
        {
            var c = _connection;
            if (c == null || c.State != HubConnectionState.Connected)
                return HubSendResult.Failed;
            using var cts = new CancellationTokenSource(timeout);
            try
            {
                await c.InvokeAsync(SendMethod, json, cts.Token).ConfigureAwait(false);
                return HubSendResult.Sent;
            }
            catch (InvalidOperationException)
            {
                // the connection closed before the message was sent
                return HubSendResult.Failed;
            }
            catch (HubException ex)
            {
                // the comms server answered with an error: it did not take the message
                Logger.LogWarning("Comms server refused a message: " + ex.Message, null, "ConnectionManager");
                return HubSendResult.Failed;
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Comms server send unconfirmed: " + ex.Message, null, "ConnectionManager");
                return HubSendResult.Uncertain;
            }
        }
    }
}
