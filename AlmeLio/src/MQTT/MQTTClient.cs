/*
 * Keeps an MQTT connection open through MQTTnet, queues outgoing messages and sends them in order,
 * and runs each payload received on the commands topic through Statics.ProcessCommand. Init starts
 * Connect on a background task. Connect creates the client, starts a pump that drains the queue to
 * the broker and a watchdog that restarts reconnection, wires the message, connect and disconnect
 * handlers, and then runs ConnectLoopAsync. All of this work shares one CancellationTokenSource,
 * and an interlocked flag makes sure only one connect loop runs at a time. Close cancels that
 * token, waits for the background tasks and disconnects, so it should run after Init and only
 * once.
 */
using AlmeLio.Objects;
using AlmeLio.Utilities;
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace AlmeLio.MQTT
{
    class MQTTClient
    {
        /// <summary>
        /// Replaced by every Connect call and read by the pump, watchdog and handlers. Close sets
        /// it to null, after which Enqueue drops sends and the connect loop condition fails.
        /// </summary>
        IMqttClient _client;
        readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Holds 1 while a ConnectLoopAsync runs and 0 otherwise, changed only through Interlocked,
        /// so Connect, the disconnect handler and the watchdog cannot start overlapping loops.
        /// </summary>
        int _reconnecting;
        /// <summary>
        /// Reassigned each time a reconnect loop is spawned, so Close waits only on the most
        /// recently started one.
        /// </summary>
        Task _backgroundTask;
        Task _pumpTask;
        Task _watchdogTask;
        /// <summary>
        /// Static, so every instance shares it. It is set true when a connect attempt or Connect's
        /// setup throws, and false after a successful ConnectAsync.
        /// </summary>
        public static bool Failed = false;

        /// <summary>
        /// Holds up to 2000 pending messages. When it is full, the oldest queued message is
        /// discarded to make room, so Enqueue's TryWrite does not fail just because the broker is
        /// slow. SingleReader matches the single PumpAsync consumer.
        /// </summary>
        readonly Channel<Outbound> _outbound = Channel.CreateBounded<Outbound>(
            new BoundedChannelOptions(2000)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true
            });

        public async Task Close()
        {
            if (_client != null)
            {
                try
                {
                    if (_client.IsConnected)
                    {
                        // Only announce "offline" on exit when a HA discovery or a
                        // will-delay is in play.
                        if (Statics.Conf.MQTT.HADiscovery || Statics.Conf.MQTT.WillDelay > 0)
                        {
                            try
                            {
                                var statusMessage = new MqttApplicationMessageBuilder()
                                    .WithTopic($"{MQTTGateway.SafeName}/status")
                                    .WithPayload("offline")
                                    .WithRetainFlag(true)
                                    .Build();
                                // The wait is capped at 2 seconds so a stalled broker cannot hold
                                // up shutdown. A timeout throws, is logged, and shutdown carries
                                // on.
                                await _client.PublishAsync(statusMessage).WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                Logger.LogException(ex);
                            }
                        }
                    }

                    // Stop background work BEFORE disconnecting so the reconnect loop
                    // does not race the explicit DisconnectAsync below.
                    _cts.Cancel();
                    // Completing the writer ends the pump's ReadAllAsync loop, and any later
                    // Enqueue TryWrite returns false, so the message is ignored.
                    _outbound.Writer.TryComplete();

                    // Each task gets up to 5 seconds. A timeout or fault is logged, and the loop
                    // moves on to the next task rather than aborting Close.
                    foreach (var t in new[] { _backgroundTask, _pumpTask, _watchdogTask })
                    {
                        if (t != null)
                        {
                            try { await t.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
                            catch (Exception ex) { Logger.LogException(ex); }
                        }
                    }
                    // Normal disconnect - the broker does not publish the will.
                    await _client.DisconnectAsync(MqttClientDisconnectOptionsReason.NormalDisconnection, null, 0, null).ConfigureAwait(false);
                    _client.Dispose();
                    _cts.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
                // Runs even if disconnecting threw, so later Send calls become no-ops and a second
                // Close does nothing.
                _client = null;
            }
        }

        public void Init()
        {
            Logger.LogMessage("MQTT Init");
            try
            {
                // Init returns at once. Connection errors surface only through the log and the
                // Failed flag.
                _backgroundTask = Task.Run(() => Connect());
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Called on every connect attempt, so it picks up the current configuration, including a
        /// WillDelay that ConnectLoopAsync has reset to 0. An empty ClientID gets a fresh GUID on
        /// each attempt.
        /// </summary>
        MqttClientOptions BuildOptions()
        {
            var clientId = Statics.Conf.MQTT.ClientID;
            if (string.IsNullOrEmpty(clientId))
            {
                clientId = Guid.NewGuid().ToString();
            }

            var builder = new MqttClientOptionsBuilder()
                .WithClientId(clientId)
                .WithTcpServer(Statics.Conf.MQTT.Server, Statics.Conf.MQTT.Port)
                .WithCredentials(Statics.Conf.MQTT.Username, Statics.Conf.MQTT.Password)
                .WithCleanSession(true);

            // A KeepAlive of zero or less leaves MQTTnet's default keep-alive period in place.
            if (Statics.Conf.MQTT.KeepAlive > 0)
            {
                builder = builder.WithKeepAlivePeriod(TimeSpan.FromSeconds(Statics.Conf.MQTT.KeepAlive));
            }

            if (Statics.Conf.MQTT.Protocol == "TLS")
            {
                var validateCert = Statics.Conf.MQTT.ValidateCertificate;
                var tlsOptions = new MqttClientTlsOptions
                {
                    UseTls = true,
                    // Driven by the ValidateCertificate conf flag.
                    AllowUntrustedCertificates = !validateCert
                };
                if (validateCert)
                {
                    // Log a clear warning on a refused certificate so the operator
                    // knows the connection failed due to TLS, not networking.
                    tlsOptions.CertificateValidationHandler = ctx =>
                    {
                        // Only a certificate with no policy errors at all is accepted. A name
                        // mismatch or an untrusted chain is logged and refused.
                        if (ctx.SslPolicyErrors == SslPolicyErrors.None)
                        {
                            return true;
                        }
                        Logger.LogWarning(
                            $"MQTT TLS certificate validation failed for '{Statics.Conf.MQTT.Server}:{Statics.Conf.MQTT.Port}': {ctx.SslPolicyErrors}. " +
                            "Connection rejected. Install the broker's CA certificate in the host trust store, " +
                            "ensure the certificate CN/SAN matches the server address, or - only if you accept the MITM risk - " +
                            "set ValidateCertificate=false in the MQTT configuration to bypass validation.");
                        return false;
                    };
                }
                else
                {
                    // With validation turned off, every server certificate is accepted.
                    tlsOptions.CertificateValidationHandler = _ => true;
                }
                builder = builder.WithTlsOptions(tlsOptions);
            }

            // Last will: announce "offline" on the gateway-prefixed /status topic
            // when a will-delay or a discovery feature is in use.
            if (Statics.Conf.MQTT.WillDelay > 0)
            {
                // Session expiry is twice the will delay; for example, WillDelay 30 gives a will
                // sent 30 seconds after an unclean drop and a session kept for 60 seconds. The QoS
                // integer from the configuration is cast directly to the enum.
                builder = builder
                    .WithWillTopic($"{MQTTGateway.SafeName}/status")
                    .WithWillQualityOfServiceLevel((MqttQualityOfServiceLevel)Statics.Conf.MQTT.QoS)
                    .WithWillRetain(true)
                    .WithWillPayload("offline")
                    .WithWillDelayInterval((uint)Statics.Conf.MQTT.WillDelay)
                    .WithSessionExpiryInterval((uint)(Statics.Conf.MQTT.WillDelay * 2));
            }
            else if (Statics.Conf.MQTT.HADiscovery)
            {
                builder = builder
                    .WithWillTopic($"{MQTTGateway.SafeName}/status")
                    .WithWillQualityOfServiceLevel((MqttQualityOfServiceLevel)Statics.Conf.MQTT.QoS)
                    .WithWillRetain(true)
                    .WithWillPayload("offline");
            }

            // A value of zero or less leaves the library's default protocol version. Otherwise the
            // integer is cast directly to MqttProtocolVersion.
            if (Statics.Conf.MQTT.ProtocolVersion > 0)
            {
                builder = builder.WithProtocolVersion((MqttProtocolVersion)Statics.Conf.MQTT.ProtocolVersion);
            }

            return builder.Build();
        }

        async Task Connect()
        {
            try
            {
                var factory = new MqttClientFactory();
                // A new client is created on each Connect call, but the null checks below start
                // the pump and watchdog only once.
                _client = factory.CreateMqttClient();

                if (_pumpTask == null)
                {
                    _pumpTask = Task.Run(PumpAsync);
                }
                if (_watchdogTask == null)
                {
                    _watchdogTask = Task.Run(WatchdogAsync);
                }

                _client.ApplicationMessageReceivedAsync += async e =>
                {
                    try
                    {
                        // The trimmed UTF-8 payload is prefixed with "&" before processing. The
                        // first item of the result is sent to the <SafeName>/responses topic.
                        var payload = Encoding.UTF8.GetString(e.ApplicationMessage.Payload).Trim();
                        Logger.LogDebug("Processing MQTT: " + payload);

                        var response = await Statics
                            .ProcessCommand("&" + payload)
                            .ConfigureAwait(false);
                        // Always emit, even on an empty response.
                        MQTTGateway.Send(MQTTGateway.SafeName + "/responses", response.Item1, false);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex);
                    }
                };

                // The subscribe runs on every (re)connect via ConnectedAsync.
                _client.DisconnectedAsync += e =>
                {
                    Logger.LogMessage($"MQTT disconnected");
                    // Close requests cancellation before its explicit DisconnectAsync, so a
                    // deliberate disconnect does not start a new reconnect loop.
                    if (!_cts.IsCancellationRequested)
                    {
                        _backgroundTask = Task.Run(ConnectLoopAsync);
                    }
                    return Task.CompletedTask;
                };
                _client.ConnectedAsync += async e =>
                {
                    Logger.LogMessage("Connected to MQTT server");
                    // The options request a clean session, so the broker does not keep
                    // subscriptions across connections. Subscribing again here on every connect
                    // restores the commands topic.
                    var topicFilter = new MqttTopicFilterBuilder()
                        .WithTopic($"{MQTTGateway.SafeName}/commands")
                        .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)Statics.Conf.MQTT.QoS)
                        .Build();
                    await _client.SubscribeAsync(topicFilter).ConfigureAwait(false);
                    Logger.LogMessage("Subscribed to " + $"{MQTTGateway.SafeName}/commands");

                    // Announce as online only when discovery or a will-delay is in use.
                    if (Statics.Conf.MQTT.HADiscovery || Statics.Conf.MQTT.WillDelay > 0)
                    {
                        // Goes through the outbound queue, so the pump publishes it after this
                        // handler rather than inline. It is retained so that new subscribers see
                        // the current status.
                        Send($"{MQTTGateway.SafeName}/status", "online", retain: true);
                    }

                    // Called on every connect, whether or not HADiscovery is enabled.
                    HomeAssistantDiscovery.Publish(true);
                    HomeAssistantDiscovery.PublishStates();
                };

                await ConnectLoopAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Reached when client creation, handler setup or the first connect loop throws
                // something that the loop itself does not catch.
                Failed = true;
                Logger.LogException(ex);
            }
        }

        async Task ConnectLoopAsync()
        {
            // If another loop already holds the flag, this call returns immediately and leaves
            // reconnection to that loop.
            if (Interlocked.CompareExchange(ref _reconnecting, 1, 0) != 0)
            {
                return;
            }
            try
            {
                // The wait between failed attempts doubles up to a cap: 5, 10, 20, 40, 60, 60…
                // seconds.
                var delaySeconds = 5;
                while (!_cts.IsCancellationRequested && _client != null && !_client.IsConnected)
                {
                    try
                    {
                        Logger.LogMessage("Connecting MQTT");
                        await _client.ConnectAsync(BuildOptions(), _cts.Token).ConfigureAwait(false);
                        Failed = false;
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        Failed = true;
                        // When the broker rejects the will delay, WillDelay is set to 0 in the
                        // shared configuration, and the retry happens at once without a wait. This
                        // also changes the conditions in Close and ConnectedAsync for the offline
                        // and online status messages.
                        if (Statics.Conf.MQTT.WillDelay != 0 &&
                            ex.Message.Contains("willdelayinterval requires", StringComparison.OrdinalIgnoreCase)
                           )
                        {
                            Statics.Conf.MQTT.WillDelay = 0;
                            Logger.LogMessage($"Turning off willdelay and retrying");
                            continue;
                        }
                        Logger.LogException(ex,$"MQTT connect failed");
                    }

                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(delaySeconds), _cts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    delaySeconds = Math.Min(delaySeconds * 2, 60);
                }
            }
            finally
            {
                // Released in finally, so every return path, including cancellation, lets the
                // watchdog or the disconnect handler start a new loop.
                Interlocked.Exchange(ref _reconnecting, 0);
            }
        }

        /// <summary>
        /// This string overload retains by default, unlike the byte overload. A null message is
        /// sent as an empty payload.
        /// </summary>
        public void Send(string topic, string message, bool retain = true)
        {
            Enqueue(topic, Encoding.UTF8.GetBytes(message ?? string.Empty), retain);
        }

        public void Send(string topic, byte[] bytes, bool retain = false)
        {
            Enqueue(topic, bytes, retain);
        }

        void Enqueue(string topic, byte[] payload, bool retain)
        {
            // Before Connect has run, or after Close, messages are dropped instead of queued.
            if (_client == null)
            {
                return;
            }
            // QoS is read from the configuration at enqueue time, not at publish time. The bool
            // result of TryWrite is ignored.
            _outbound.Writer.TryWrite(new Outbound(topic, payload, retain, Statics.Conf.MQTT.QoS));
        }

        // Watchdog: every 30s, if we're not connected and no reconnect loop is in flight,
        // spawn one.
        async Task WatchdogAsync()
        {
            try
            {
                while (!_cts.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(30), _cts.Token).ConfigureAwait(false);
                    // Volatile.Read makes sure the flag value written by another thread's
                    // Interlocked call is seen.
                    if (_client != null && !_client.IsConnected && Volatile.Read(ref _reconnecting) == 0)
                    {
                        Logger.LogMessage("MQTT disconnected with no reconnect loop running - restarting it");
                        _backgroundTask = Task.Run(ConnectLoopAsync);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        async Task PumpAsync()
        {
            try
            {
                // Ends when Close completes the writer or cancels the token.
                await foreach (var msg in _outbound.Reader.ReadAllAsync(_cts.Token).ConfigureAwait(false))
                {
                    try
                    {
                        var c = _client;
                        // A message dequeued while the client is disconnected is discarded, not
                        // put back in the queue, so queued messages do not survive an outage.
                        if (c == null || !c.IsConnected)
                        {
                            Logger.LogDebug("MQTT not connected - dropping message for " + msg.Topic);
                            continue;
                        }

                        var application = new MqttApplicationMessageBuilder()
                            .WithTopic(msg.Topic)
                            .WithPayload(msg.Payload)
                            .WithRetainFlag(msg.Retain)
                            .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)msg.QoS)
                            .Build();

                        await c.PublishAsync(application, _cts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (_cts.IsCancellationRequested)
                    {
                        break;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// One queued publish. The payload array is queued as it is and read only when the pump
        /// builds the message.
        /// </summary>
        readonly record struct Outbound(string Topic, byte[] Payload, bool Retain, int QoS);
    }
}
