/*
 * Publishes agent statistics and device events to MQTT through one shared client, which Init
 * builds from Statics.Conf.MQTT and Shutdown closes. Both take a one-slot semaphore, and each
 * clears the client field before awaiting Close, so publishing calls that then read a null client
 * return without sending. Event names are mapped to state topics, and every message goes out under
 * SafeName, a prefix derived from the machine name and cached until that name changes. State
 * topics are sent retained when Home Assistant discovery is on, and tripwire counts always are.
 */
using AlmeLio.Objects;
using AlmeLio.Utilities;
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio.MQTT
{
    public static class MQTTGateway
    {
        /// <summary>
        /// Null when MQTT is not configured, is disabled, or is being rebuilt; every publishing
        /// method checks it or uses ?. before sending.
        /// </summary>
        private static MQTTClient _client = null;
        /// <summary>
        /// Lets only one Init or Shutdown run at a time; publishing methods do not take it.
        /// </summary>
        private static readonly SemaphoreSlim _initLock = new SemaphoreSlim(1, 1);
        // Cache for SafeName — recomputed only when Conf.MachineName changes.
        private static SafeNameEntry _safeName = new SafeNameEntry { Machine = null, Safe = "Agent" };

        /// <summary>
        /// Tear down the current client (if any) and build a new one from <see cref="Statics.Conf"/>.
        /// </summary>
        public static async Task Init()
        {
            // Awaits the slot, so overlapping Init calls run one after another and the last one
            // decides the final client.
            await _initLock.WaitAsync().ConfigureAwait(false);
            try
            {
                var old = _client;
                // Cleared before Close is awaited, so Send calls during teardown are dropped
                // instead of reaching a closing client.
                _client = null;

                if (old != null)
                {
                    await old.Close().ConfigureAwait(false);
                }

                // Without a server, or with Enable not true, the field stays null and all
                // publishing is skipped until a later Init.
                if (string.IsNullOrEmpty(Statics.Conf.MQTT.Server) || Statics.Conf.MQTT.Enable != true)
                {
                    Logger.LogMessage("MQTT not configured or enabled");
                    return;
                }

                _client = new MQTTClient();
                _client.Init();
            }
            finally
            {
                _initLock.Release();
            }
        }

        /// <summary>
        /// Build a topic-safe prefix from Conf.MachineName by stripping '/', '_', '-', '+' and '#'.
        /// Falls back to "Agent" when nothing is left.
        /// </summary>
        public static string SafeName
        {
            get
            {
                var machine = Statics.Conf.MachineName ?? "";
                var cached = _safeName; // snapshot of the cached entry
                // The entry is read once into a local so Machine and Safe come from the same
                // object even if another thread swaps _safeName. The initial entry's null Machine
                // never equals the coalesced name, so the first read always computes.
                if (cached.Machine == machine) return cached.Safe;

                // '/', '_', '-' and the MQTT wildcards '+' and '#' are removed.
                // Example: "my-cam_1/a" becomes "mycam1a".
                var safe = machine.Replace("/", "").Replace("_", "").Replace("-", "").Replace("+", "").Replace("#", "");
                // Names made only of removed characters, such as "/-_", fall back to "Agent";
                // spaces and other characters are kept.
                if (string.IsNullOrEmpty(safe)) safe = "Agent";

                // Replaced as a new object rather than by mutating fields, so readers never see a
                // half-updated pair. The log line runs only on recompute, though two threads may
                // each recompute once.
                _safeName = new SafeNameEntry { Machine = machine, Safe = safe };
                Logger.LogMessage("Using " + safe + " as Topic for MQTT");
                return safe;
            }
        }

        public static void SendStats(string cpu, string mem, string space, bool highCPU)
        {
            // Returns early without a client; Send would also skip, but this avoids building the
            // topics.
            if (_client == null)
                return;
            Send(SafeName + "/cpu", cpu);
            Send(SafeName + "/mem", mem);
            Send(SafeName + "/space", space);

            Send(SafeName + "/highCPU", highCPU ? "true" : "false");

            // The percentage topics are published only when the value is zero or above; a negative
            // value sends nothing for that topic.
            if (Statics.Stats.CpuP >= 0)
                Send(SafeName + "/cpup", Statics.Stats.CpuP.ToString());
            if (Statics.Stats.RamP >= 0)
                Send(SafeName + "/ramp", Statics.Stats.RamP.ToString());
            if (Statics.Stats.DiskP >= 0)
                Send(SafeName + "/diskp", Statics.Stats.DiskP.ToString());
        }

        public static void ProcessEvent(IAgentControl ctrl, string topic, string json = "")
        {
            if (_client == null) return;
            var value = "";

            // These topic strings are the published MQTT schema; external automations depend on them.
            switch (topic)
            {
                case "detected":
                    topic = "motion";
                    value = "true";
                    break;
                case "detectedstopped":
                    topic = "motion";
                    value = "false";
                    break;
                case "enable":
                    topic = "connected";
                    value = "true";
                    break;
                case "disable":
                    topic = "connected";
                    value = "false";
                    break;
                case "alert":
                    topic = "alert";
                    value = "true";
                    break;
                case "alertstopped":
                    topic = "alert";
                    value = "false";
                    break;
                case "manualalert":
                    topic = "alert";
                    value = "true";
                    break;
                case "reconnectfailed":
                    topic = "connected";
                    value = "false";
                    break;
                case "reconnect":
                    topic = "connected";
                    value = "true";
                    break;
                case "recordingstarted":
                    topic = "recording";
                    value = "true";
                    break;
                case "recordingstopped":
                    topic = "recording";
                    value = "false";
                    break;
                case "recordingfailed":
                    topic = "recording_failed";
                    value = "true";
                    break;
                case "timelapsestarted":
                    topic = "timelapse";
                    value = "true";
                    break;
                case "timelapsestopped":
                    topic = "timelapse";
                    value = "false";
                    break;
                case "alertsarmed":
                    topic = "alerts";
                    value = json;
                    break;
                case "detectorenabled":
                    topic = "detector";
                    value = json;
                    break;
                // These keep their incoming name as the topic and publish json as is, which is
                // empty when no json is passed.
                case "tripwire":
                case "askairecognised":
                case "soundrecognized":
                case "objectfound":
                case "aifacerecognized":
                case "licenseplaterecognized":
                case "facerecognized":
                case "urlresponsereceived":
                    value = json;
                    break;

                default:
                    return;
            }

            // With Home Assistant discovery enabled, simple state topics are published retained.
            bool hasDiscovery = Statics.Conf.MQTT.HADiscovery == true && topic switch
            {
                "motion" or "alerts" or "alert" or "connected" or "recording" or "timelapse" or "detector" => true,
                _ => false
            };

            // Topic layout is SafeName/<device type>s/<object name>/<topic>. Example: type
            // "Camera", name " Front Door ", event "detected" and SafeName "Agent" give
            // "Agent/cameras/front door/motion" with "true".
            var leaf = MQTTGateway.SanitizeTopicSegment(ctrl.DeviceType) + "s/" + MQTTGateway.SanitizeTopicSegment(ctrl.ObjectName) + "/" + topic;
            Send(SafeName + "/" + leaf, value, hasDiscovery);
        }

        public static void SendTripWireCounts(IAgentControl ctrl, int left, int right)
        {

            if (_client == null) return;

            // Uses the same sanitized device path as ProcessEvent, so the counts sit beside the
            // event topics as tripwire_left, tripwire_right and tripwire_total.
            var nctrl = MQTTGateway.SanitizeTopicSegment(ctrl.DeviceType) + "s/" + MQTTGateway.SanitizeTopicSegment(ctrl.ObjectName);
            var tripwire = SafeName + "/" + nctrl + "/tripwire_";

            // All three are retained whatever the discovery setting and formatted with the
            // invariant culture; total is computed here, so left 3 and right 4 send 3, 4 and 7.
            Send(tripwire + "left", left.ToString(CultureInfo.InvariantCulture), true); 
            Send(tripwire + "right", right.ToString(CultureInfo.InvariantCulture), true);              
            Send(tripwire + "total", (left + right).ToString(CultureInfo.InvariantCulture), true);
        }

        /// <summary>
        /// Guard for tokens interpolated into the publish leaf: trims, lowercases and removes
        /// the topic level separator <c>/</c> and the MQTT wildcards <c>+</c> and <c>#</c>.
        /// Returns "unknown" for blank input or when nothing is left.
        /// </summary>
        internal static string SanitizeTopicSegment(string s)
        {
            // Unlike SafeName, '_' and '-' are kept, inner spaces stay and the text is lowercased.
            // Example: " +#/ " trims to "+#/" and then empties to "unknown".
            if (string.IsNullOrWhiteSpace(s)) return "unknown";
            string t = s.Trim().ToLowerInvariant().
                Replace("/", "").Replace("+", "").Replace("#", "");
            if (!string.IsNullOrEmpty(t))
            {
                return t;
            }
            return "unknown"; // empty after sanitize
        }

        public static async Task Shutdown()
        {
            // Waits at most five seconds for a running Init. If the slot is not obtained, it still
            // closes the current client and skips Release, so the count never rises above one.
            bool locked = await _initLock.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            try
            {
                var c = _client;
                _client = null;
                if (c != null)
                {
                    try
                    {
                        // Close is bounded to five seconds; a timeout surfaces as an exception
                        // that is logged, and the client field stays null either way.
                        await c.Close().WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex);
                    }
                }
            }
            finally
            {
                if (locked)
                    _initLock.Release();
            }
        }

        /// <summary>
        /// Re-publish Home Assistant discovery when a client is connected.
        /// </summary>
        public static void RefreshDiscovery()
        {
            // Only the null check uses the client; HomeAssistantDiscovery.Publish is called
            // without any reference to it.
            var client = _client;
            if (client == null)
                return;

            HomeAssistantDiscovery.Publish(false);
        }

        /// <summary>
        /// Both overloads drop the message when no client exists. Retain defaults to false, and
        /// within this class only ProcessEvent with discovery and SendTripWireCounts pass true.
        /// </summary>
        public static void Send(string topic, string message, bool retain = false)
        {
            _client?.Send(topic, message, retain);
        }

        public static void Send(string topic, byte[] data, bool retain = false)
        {
            _client?.Send(topic, data, retain);
        }

        /// <summary>
        /// Holds the machine name and its derived prefix together, so both change in one reference
        /// assignment.
        /// </summary>
        private sealed class SafeNameEntry
        {
            public string Machine;
            public string Safe;
        }
    }
}
