/*
 * Runs a background loop that keeps an ONVIF event subscription alive for the owning device and
 * sorts each incoming notification into motion, logical-state or ignored. SubscribeToEvents starts
 * ReceiveEventsAsync on the thread pool. Each pass of that loop creates a DeviceEventReceiver,
 * routes its notifications through DeviceEventReceiverOnEventReceived, and waits on a growing
 * delay from ReconnectElastic after a failure. Each notification is flattened into its topic plus
 * Source/Data SimpleItems and classified by topic and item names. If it is not structured motion,
 * it is matched against the configured detector strings. Init must supply the events URI before
 * subscribing, and UnsubscribeEvents or Close cancels the loop.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using AlmeLio.Utilities;
using AlmeLio.Onvif.Soap;
using AgentOnvif;
using AlmeLio.Objects;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Timers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Xml;


namespace AlmeLio.Onvif.Helpers
{
    internal class OnvifEvents
    {
        public event EventHandler<DeviceEvent> MotionReceived;
        public event EventHandler<DeviceEvent> EventReceived;
        public event EventHandler<DeviceEvent> LogicalStateReceived;
        public event EventHandler<DeviceEvent> ImagingEventReceived;
        public event EventHandler<ConnectionStateInfo> ConnectionStateChanged;
        /// <summary>
        /// Cancels the running ReceiveEventsAsync loop; replaced on each SubscribeToEvents and set
        /// to null by UnsubscribeEvents, so non-null means a loop was started.
        /// </summary>
        private volatile CancellationTokenSource _eventsTokenSource;
        internal string _eventsServiceUri;
        internal string _analyticsServiceUri;
        private readonly ONVIFDevice _owner;
        /// <summary>
        /// Set only while a receive session is in progress and cleared in that session's finally
        /// block, so EventStreamLive and StreamConnectedUtc read false and null between reconnect
        /// attempts.
        /// </summary>
        private volatile DeviceEventReceiver _currentReceiver;

        /// <summary>
        /// Checked in this order by Classify when the topic gives no match; the first name present
        /// in the Data items decides, e.g. an event carrying both AreaID and IsPeople is tagged
        /// AreaID.
        /// </summary>
        private static readonly string[] MotionItemNames =
        {
            "IsMotion",
            "HasMotion",
            "Motion",
            "AreaID",
            "IsVehicle",
            "IsPeople"
        };
        /// <summary>
        /// Initialized events arriving within this time after the stream connected are taken as the
        /// subscribe-time state dump.
        /// </summary>
        private static readonly TimeSpan InitializedDumpWindow = TimeSpan.FromSeconds(10);

        private enum EventKind
        {
            Unknown,
            Motion,
            LogicalState
        }

        /// <summary>
        /// One notification flattened for lookup; Source and Data keys compare case-insensitively,
        /// and a repeated Name overwrites the earlier value.
        /// </summary>
        private sealed class ParsedEvent
        {
            public string Topic;
            public string PropertyOperation;
            public readonly Dictionary<string, string> Source = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// GetAttribute yields an empty string when the attribute is absent, which counts as
            /// not Initialized.
            /// </summary>
            public bool IsInitialized =>
                "Initialized".Equals(PropertyOperation, StringComparison.OrdinalIgnoreCase);
        }

        public void Close()
        {
            // Only tears down when a loop was started, so calling Close twice or before
            // subscribing does nothing.
            if (_eventsTokenSource != null)
                UnsubscribeEvents();
        }
        /// <summary>
        /// Reconnect delays in seconds; GetReconnectDelay walks this list and stays on the last
        /// entry once the index passes its end.
        /// </summary>
        private readonly int[] ReconnectElastic = [5, 10, 20, 30, 60, 120];
        /// <summary>
        /// Position in ReconnectElastic for the next delay; reset to 0 after a session ends cleanly
        /// or had connected before failing.
        /// </summary>
        private int ReconnectIndex = 0;
        private Task _eventsTask;

        public OnvifEvents(ONVIFDevice owner)
        {
            _owner = owner;

        }


        internal void Init(string eventsServiceUri)
        {
            _eventsServiceUri = eventsServiceUri;
        }

        /// <summary>
        /// Events can be subscribed only after Init received a non-empty service URI.
        /// </summary>
        public bool HasEvents => !string.IsNullOrEmpty(_eventsServiceUri);
        public bool EventStreamLive => _currentReceiver?.EventStreamConnected ?? false;
        public DateTime? StreamConnectedUtc => _currentReceiver?.ConnectedUtc;
        /// <summary>
        /// Latches true once any event is classified as motion, including detector-string matches
        /// and suppressed Initialized dumps; nothing here resets it.
        /// </summary>
        public bool MotionEventsSeen { get; private set; }

        // Extract the event's topic plus every <Source>/<Data> SimpleItem
        // (Name/Value pair) of its message body, keyed by localname so
        // namespace prefixes don't matter.
        private static ParsedEvent ParseEvent(DeviceEvent deviceEvent)
        {
            var parsed = new ParsedEvent
            {
                Topic = deviceEvent.Topic,
                PropertyOperation = deviceEvent.Message.GetAttribute("PropertyOperation")
            };
            foreach (XmlNode node in deviceEvent.Message.ChildNodes)
            {
                // Only direct element children named Source or Data are read; other containers
                // such as Key, and text nodes, are skipped.
                if (!(node is XmlElement container))
                    continue;
                var target = container.LocalName switch
                {
                    "Source" => parsed.Source,
                    "Data" => parsed.Data,
                    _ => null
                };
                if (target == null)
                    continue;
                foreach (XmlNode child in container.ChildNodes)
                {
                    // Items without a Name are dropped; a missing Value is stored as an empty
                    // string, which TryParseBool later treats as no value.
                    if (!(child is XmlElement item) || item.LocalName != "SimpleItem")
                        continue;
                    var name = GetAttributeIgnoreCase(item, "Name");
                    if (!string.IsNullOrEmpty(name))
                        target[name] = GetAttributeIgnoreCase(item, "Value") ?? "";
                }
            }
            return parsed;
        }

        // SimpleItem Name attributes are case-insensitive in practice, so
        // don't assume the camera writes them exactly per our casing.
        private static string GetAttributeIgnoreCase(XmlElement element, string name)
        {
            foreach (XmlAttribute attr in element.Attributes)
            {
                if (attr.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return attr.Value;
            }
            return null;
        }

        /// <summary>
        /// Matches whitespace between a closing and an opening angle bracket, so indentation and
        /// line breaks in the XML do not affect substring matching.
        /// </summary>
        private static readonly Regex RemoveWS = new Regex(">\\s*<", RegexOptions.Compiled);

        /// <summary>
        /// Returns null for blank or unrecognised text so callers can tell 'not a flag' from false;
        /// e.g. " Active " gives true, "2" gives null.
        /// </summary>
        private static bool? TryParseBool(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            switch (value.Trim().ToLowerInvariant())
            {
                case "true" or "yes" or "on" or "active" or "1":
                    return true;
                case "false" or "no" or "off" or "inactive" or "0":
                    return false;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Plain substring check, so any topic containing "motion" in any casing counts, e.g.
        /// VideoSource/MotionAlarm.
        /// </summary>
        private static bool IsMotionTopic(string topic)
        {
            return topic != null && topic.IndexOf("motion", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Classify by topic + well-known SimpleItem names (case-insensitive).
        private static EventKind Classify(ParsedEvent e, out bool isActive, out string foundTag)
        {
            isActive = false;
            foundTag = null;

            // Example: a motion topic with Data State="true" returns Motion, active, tag State;
            // only when no Data item parses as a flag and no AreaID exists does it fall through to
            // the name checks below.
            if (IsMotionTopic(e.Topic))
            {
                isActive = ResolveMotionActive(e, out foundTag);
                if (foundTag != null)
                    return EventKind.Motion;
            }

            foreach (var name in MotionItemNames)
            {
                if (e.Data.TryGetValue(name, out var value))
                {
                    foundTag = name;
                    isActive = ItemIndicatesMotion(name, value);
                    return EventKind.Motion;
                }
            }

            // Reached only when no motion item name was present; a LogicalState value that does
            // not parse still counts as a logical-state event, but inactive.
            if (e.Data.TryGetValue("LogicalState", out var loStr))
            {
                foundTag = "LogicalState";
                isActive = TryParseBool(loStr) ?? false;
                return EventKind.LogicalState;
            }
            // A State item counts only when it parses as a boolean; e.g. State="1" on a non-motion
            // topic yields LogicalState active, while State="Idle" yields Unknown.
            if (e.Data.TryGetValue("State", out var stateStr) &&
                TryParseBool(stateStr) is { } stateFlag)
            {
                foundTag = "State";
                isActive = stateFlag;
                return EventKind.LogicalState;
            }
            return EventKind.Unknown;
        }

        // Prefer the conventional flag items (IsMotion/HasMotion/Motion/State),
        // then AreaID (any integer counts as motion), then any parseable
        // boolean item.
        private static bool ResolveMotionActive(ParsedEvent e, out string foundTag)
        {
            foreach (var name in new[] { "IsMotion", "HasMotion", "Motion", "State" })
            {
                if (e.Data.TryGetValue(name, out var value) &&
                    TryParseBool(value) is { } flag)
                {
                    foundTag = name;
                    return flag;
                }
            }
            if (e.Data.TryGetValue("AreaID", out var areaId))
            {
                foundTag = "AreaID";
                return ItemIndicatesMotion("AreaID", areaId);
            }
            // Last resort: the first Data item, in enumeration order, whose value parses as a
            // boolean decides both tag and state.
            foreach (var pair in e.Data)
            {
                if (TryParseBool(pair.Value) is { } flag)
                {
                    foundTag = pair.Key;
                    return flag;
                }
            }
            foundTag = null;
            return false;
        }

        /// <summary>
        /// A boolean-looking value wins; otherwise only AreaID counts, as active whenever it is an
        /// integer. E.g. AreaID="3" is active, AreaID="0" parses as false and is inactive,
        /// IsPeople="x" is inactive.
        /// </summary>
        private static bool ItemIndicatesMotion(string name, string value)
        {
            if (TryParseBool(value) is { } flag)
                return flag;
            return name.Equals("AreaID", StringComparison.OrdinalIgnoreCase) &&
                   int.TryParse(value, out _);
        }

        // ONVIF pull-point subscribers are guaranteed to get at least one
        // Initialized-state dump of every matching property right after
        // subscribing. Nothing changed physically; it's just the property's
        // current value reported back.
        private static bool IsSubscribeTimeDump(object sender, ParsedEvent e)
        {
            // Only Initialized operations can be dumps; Changed and other operations always pass
            // through.
            if (!e.IsInitialized)
                return false;
            // Without a connection time (sender not a DeviceEventReceiver, or no ConnectedUtc yet)
            // every Initialized event is treated as a dump.
            if ((sender as DeviceEventReceiver)?.ConnectedUtc is not { } connectedAt)
                return true;
            return DateTime.UtcNow - connectedAt < InitializedDumpWindow;
        }

        // Collapse whitespace between tags and map 1/0/yes/no values to
        // true/false so custom detector strings match either spelling.
        private static string NormalizeForCustomDetectors(string xml)
        {
            xml = RemoveWS.Replace(xml, "><").Trim();
            xml = xml.Replace("value=\"1\"", "value=\"true\"", StringComparison.OrdinalIgnoreCase);
            xml = xml.Replace("value=\"0\"", "value=\"false\"", StringComparison.OrdinalIgnoreCase);
            xml = xml.Replace("value=\"yes\"", "value=\"true\"", StringComparison.OrdinalIgnoreCase);
            xml = xml.Replace("value=\"no\"", "value=\"false\"", StringComparison.OrdinalIgnoreCase);
            return xml;
        }

        /// <summary>
        /// Swaps true and false in value attributes through a placeholder character, so the second
        /// replace does not turn the freshly written trues back; input must already be normalised,
        /// since only true/false spellings are swapped.
        /// </summary>
        private static string FlipBooleans(string normalizedXml)
        {
            return normalizedXml
                .Replace("value=\"true\"", "value=\"\x01\"", StringComparison.OrdinalIgnoreCase)
                .Replace("value=\"false\"", "value=\"true\"", StringComparison.OrdinalIgnoreCase)
                .Replace("value=\"\x01\"", "value=\"false\"", StringComparison.Ordinal);
        }

        /// <summary>
        /// Handler attached to each DeviceEventReceiver; for a non-null message it sets IsMotion,
        /// IsActive and FoundTag as it classifies, then raises at most one of MotionReceived or
        /// LogicalStateReceived, or logs the event as ignored.
        /// </summary>
        private void DeviceEventReceiverOnEventReceived(object sender, DeviceEvent deviceEvent)
        {

            if (deviceEvent.Message?.InnerXml == null)
            {
                Logger.LogError("ONVIF device event had a null message", _owner._camera);
                return;
            }

            if (Statics.Conf.ONVIFDetectorLogging || Statics.Conf.Logging.ONVIFDebug)
                Logger.LogMessage($"ONVIF Received: {deviceEvent.Message.InnerXml}");

            // Raised for every non-null notification before classification, so subscribers see raw
            // events even when they are later suppressed or ignored.
            EventReceived?.Invoke(sender, deviceEvent);

            var parsed = ParseEvent(deviceEvent);
            var kind = Classify(parsed, out var isActive, out var foundTag);

            if (kind == EventKind.Motion)
            {
                MotionEventsSeen = true;
                deviceEvent.IsMotion = true;
                deviceEvent.IsActive = isActive;
                deviceEvent.FoundTag = foundTag;
                // Only active Initialized dumps are dropped; an inactive dump still goes out so
                // listeners learn the current cleared state.
                if (isActive && IsSubscribeTimeDump(sender, parsed))
                {
                    if (Statics.Conf.ONVIFDetectorLogging || Statics.Conf.Logging.ONVIFDebug)
                        Logger.LogMessage($"Suppressed Initialized state-dump motion event ({foundTag})", _owner._camera);
                    return;
                }
                MotionReceived?.Invoke(sender, deviceEvent);
                return;
            }

            // Not a motion event by structured classification: try the
            // configured detector phrases (substring matching).
            var plainXml = NormalizeForCustomDetectors(deviceEvent.Message.InnerXml);
            var flippedXml = FlipBooleans(plainXml);

            // First detector that matches only the flipped payload; kept as a fallback because a
            // later detector may still match the unflipped payload and win as active.
            string matchedTag = null;
            foreach (var detector in Statics.ONVIFDetectors)
            {
                if (string.IsNullOrWhiteSpace(detector))
                    continue;
                // Detectors get the same whitespace and 1/0/yes/no normalisation as the payload,
                // so a detector written with Value="1" matches a payload sending true.
                var flippedTag = NormalizeForCustomDetectors(detector);
                if (plainXml.Contains(flippedTag, StringComparison.OrdinalIgnoreCase))
                {
                    // This config entry is the event: treat as active even if
                    // the payload itself carries no truthy boolean.
                    MotionEventsSeen = true;
                    deviceEvent.IsActive = deviceEvent.IsMotion = true;
                    deviceEvent.FoundTag = flippedTag;
                    MotionReceived?.Invoke(sender, deviceEvent);
                    return;
                }
                // A config entry matching the boolean-flipped payload marks
                // the cleared state.
                matchedTag ??= flippedXml.Contains(flippedTag, StringComparison.OrdinalIgnoreCase)
                    ? flippedTag
                    : null;
            }

            // Example: detector Name="Alarm" Value="true" against a payload item Name="Alarm"
            // Value="0": the plain text has value="false" and misses, the flipped text has
            // value="true" and hits, so an inactive motion event is raised.
            if (matchedTag != null)
            {
                deviceEvent.IsMotion = true;
                deviceEvent.IsActive = false;
                deviceEvent.FoundTag = matchedTag;
                MotionReceived?.Invoke(sender, deviceEvent);
                return;
            }

            // Logical-state events reach here only when no detector string matched either way.
            if (kind == EventKind.LogicalState)
            {
                deviceEvent.IsActive = isActive;
                deviceEvent.FoundTag = foundTag;
                LogicalStateReceived?.Invoke(sender, deviceEvent);
            }
            else
            {
                // Logged regardless of the debug logging settings.
                Logger.LogMessage($"Ignored ONVIF event (topic: {parsed.Topic ?? "none"}): {plainXml}", _owner._camera);
            }
        }

        /// <summary>
        /// Logs every state description with the camera, then raises ConnectionStateChanged with
        /// this instance as sender.
        /// </summary>
        protected virtual void OnStateChanged(ConnectionStateInfo e)
        {
            Logger.LogMessage($"Onvif event receiver state: {e?.Description ?? "none"}", _owner._camera);
            ConnectionStateChanged?.Invoke(this, e);
        }
        /// <summary>
        /// Restarts rather than adds: any running loop is asked to cancel before a new one is
        /// started. Returns false without starting when Init gave no events URI.
        /// </summary>
        public bool SubscribeToEvents()
        {
            UnsubscribeEvents();

            if (string.IsNullOrEmpty(_eventsServiceUri))
            {
                Logger.LogError("Events not supported on this Onvif device", _owner._camera);
                return false;
            }

            _eventsTokenSource = new CancellationTokenSource();
            // Passing the token to Task.Run as well means a cancel before the task starts leaves
            // it cancelled without running.
            _eventsTask = Task.Run(() => ReceiveEventsAsync(_eventsTokenSource.Token), _eventsTokenSource.Token);

            // Only faults are logged; cancellation and normal completion pass silently.
            _eventsTask.ContinueWith(t =>
            {
                if (t.Exception != null)
                    Logger.LogException(t.Exception.Flatten(), _owner._camera);
            }, TaskContinuationOptions.OnlyOnFaulted);

            return true;
        }

        /// <summary>
        /// Returns the delay for the current index and advances it; e.g. successive failures give
        /// 5, 10, 20, 30, 60, 120, 120... seconds until ReconnectIndex is reset.
        /// </summary>
        private TimeSpan GetReconnectDelay()
        {
            var fallbackSpan = TimeSpan.FromSeconds(ReconnectElastic[Math.Min(ReconnectIndex, ReconnectElastic.Length - 1)]);
            ReconnectIndex++;
            return fallbackSpan;
        }

        /// <summary>
        /// Each pass runs one stream session: connect, read until the receiver returns or throws,
        /// then wait before the next pass. Ends on cancellation, on a rethrown
        /// OutOfMemoryException, or after giving up on an endpoint that never connected.
        /// </summary>
        private async Task ReceiveEventsAsync(CancellationToken token)
        {
            // Counts failed passes since the last clean or connected session; drives the warning
            // at 3 and the give-up check.
            int consecutiveEventFailures = 0;
            // Proof of life: set once a stream session has actually connected
            // and drained without error. We only give up retrying after this
            // stays false for a sustained stretch of attempts.
            bool hasEverConnected = false;

            var connectionParameters = new ConnectionParameters(
                _owner.ServiceUri,
                _owner._credential,
                TimeSpan.FromSeconds(60));

            while (!token.IsCancellationRequested)
            {
                // While the camera has ONVIF events switched off the loop idles, polling the
                // setting every 3 seconds without opening a connection.
                if (!_owner._camera.UsesONVIFEvents())
                {
                    await Task.Delay(3000, token).ConfigureAwait(false);
                    continue;
                }

                // A fresh receiver per pass; the using declaration disposes it at the end of the
                // loop body, after the finally below has detached it.
                using var receiver = new DeviceEventReceiver(
                    connectionParameters,
                    TimeSpan.FromSeconds(60), _owner._camera);

                receiver.EventReceived += DeviceEventReceiverOnEventReceived;
                _currentReceiver = receiver;
                try
                {
                    OnStateChanged(new ConnectionStateInfo($"Connecting to {_eventsServiceUri}..."));

                    // Device time is read before every connection attempt; a failure here is
                    // handled like a stream failure.
                    await _owner.GetDeviceTime(token).ConfigureAwait(false);

                    OnStateChanged(new ConnectionStateInfo("Connecting to event stream..."));
                    await receiver.ReceiveAsync(_eventsServiceUri, _owner.AuthClock, token).ConfigureAwait(false);

                    // Stream ended normally (cancellation or natural close) - reset and reconnect after a brief pause.
                    hasEverConnected |= receiver.EventStreamConnected;
                    // A clean end also resets the backoff, so the next pass waits 1 second here
                    // plus the 5-second first entry below.
                    consecutiveEventFailures = 0;
                    ReconnectIndex = 0;
                    await Task.Delay(1000, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break; // graceful shutdown
                }
                catch (OutOfMemoryException)
                {
                    // Rethrown so the task faults and the continuation set in SubscribeToEvents
                    // logs it; no retry follows.
                    Logger.LogError("Out of memory", _owner._camera);
                    throw;
                }
                catch (Exception ex)
                {
                    // A session that connected (and possibly delivered events)
                    // before failing proves the endpoint works: keep retrying
                    // without ever giving up on it.
                    if (receiver.EventStreamConnected)
                    {
                        hasEverConnected = true;
                        ReconnectIndex = 0;
                        consecutiveEventFailures = 0;
                    }

                    // Because the reset above runs first, a session that had connected counts as
                    // failure 1 and waits 5 seconds.
                    consecutiveEventFailures++;

                    // Genuinely broken endpoint: it never once streamed events
                    // and stayed unresponsive through every retry up to the
                    // maximum backoff window. Stop event processing instead of
                    // hammering the camera forever.
                    if (!hasEverConnected && consecutiveEventFailures > ReconnectElastic.Length)
                    {
                        // Reached on the seventh straight failure of a never-connected endpoint,
                        // after waits totalling 245 seconds (5+10+20+30+60+120).
                        Logger.LogException(ex, null);
                        Logger.LogError(
                            "Device has never streamed events and stayed unresponsive after repeated retries (up to 120s apart). Disabling event processing.",
                            _owner._camera);
                        OnStateChanged(new ConnectionStateInfo($"Event processing disabled: {ex.Message}"));
                        break;
                    }

                    var failureSpan = GetReconnectDelay();

                    // Logged once per run of failures, at exactly the third; later failures only
                    // update the state text.
                    if (consecutiveEventFailures == 3)
                    {
                        Logger.LogException(ex, null);
                        Logger.LogError(
                            $"Device events failing repeatedly; will keep retrying (next in {failureSpan.TotalSeconds:0}s, backing off up to {ReconnectElastic[^1]}s) until it recovers.",
                            _owner._camera);
                    }

                    OnStateChanged(new ConnectionStateInfo($"Event stream failed: {ex.Message}. Retrying in {failureSpan.TotalSeconds:0}s..."));
                    // Cancellation during this wait, or during the post-session wait below, throws
                    // out of the loop instead of reaching the break above, so the task ends
                    // cancelled rather than faulted.
                    await Task.Delay(failureSpan, token).ConfigureAwait(false);
                    continue;
                }
                finally
                {
                    // Cleared before the using disposal so status properties stop reading this
                    // receiver, and the handler is removed so its later notifications are not
                    // processed.
                    _currentReceiver = null;
                    receiver.EventReceived -= DeviceEventReceiverOnEventReceived;
                }

                // Exponential backoff on reconnect
                var reconnectDelay = GetReconnectDelay();
                OnStateChanged(new ConnectionStateInfo($"Reconnecting in {reconnectDelay.TotalSeconds:0} seconds..."));
                await Task.Delay(reconnectDelay, token).ConfigureAwait(false);
                continue;
            }
        }

        /// <summary>
        /// Detaches the current loop without waiting for it: fields are cleared first so a new
        /// subscription can start at once, while cancel and dispose of the old token source run on
        /// the thread pool.
        /// </summary>
        public void UnsubscribeEvents()
        {
            var tokenSource = _eventsTokenSource;
            var task = _eventsTask;
            _eventsTokenSource = null;
            _eventsTask = null;

            if (tokenSource != null)
            {
                Task.Run(() =>
                {
                    try
                    {
                        tokenSource.Cancel();
                        // Do NOT dispose the receiver while the task is still running (it would cause ObjectDisposedException).
                        // Cancel is usually enough to make the await return quickly.
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex, _owner._camera);
                    }
                    finally
                    {
                        tokenSource.Dispose();
                    }
                });
            }

            // Reads the exception of an already faulted task; a task still running is left to
            // finish on its own after cancellation.
            if (task != null && task.IsFaulted)
            {
                var ex = task.Exception; // observe to prevent UnobservedTaskException
            }
        }
    }
}
