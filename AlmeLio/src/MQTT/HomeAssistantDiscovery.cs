using AlmeLio.Objects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AlmeLio.MQTT
{
    /// <summary>
    /// Home Assistant MQTT discovery: each camera and microphone is announced as a device whose
    /// entities read the retained state topics MQTTGateway.ProcessEvent publishes, and whose
    /// switches send commands on the commands topic. The configs are retained under
    /// Conf.MQTT.HADiscoveryPrefix.
    /// </summary>
    public static class HomeAssistantDiscovery
    {
        // Binary sensors: the state topic (as ProcessEvent names it), its name and device class.
        private static readonly (string Topic, string Name, string DeviceClass)[] Sensors =
        {
            ("motion", "Motion", "motion"),
            ("alert", "Alert", null),
            ("connected", "Connected", "connectivity"),
            ("recording", "Recording", null),
            ("timelapse", "Timelapse", null),
        };

        // Switches: the state topic and the commands that turn it on and off.
        private static readonly (string Topic, string Name, string On, string Off)[] Switches =
        {
            ("alerts", "Alerts", "alerton", "alertoff"),
            ("detector", "Detector", "detectoron", "detectoroff"),
        };

        // Config topic -> payload last sent, so a refresh sends only what changed and clears the
        // entities of devices that are gone.
        private static readonly Dictionary<string, string> _published = new Dictionary<string, string>();
        private static readonly System.Threading.Lock _lock = new System.Threading.Lock();

        /// <summary>
        /// Announces every device. With force every config is sent again (a new connection);
        /// otherwise only the changed ones. Configs of devices no longer there, or all of them
        /// once discovery is switched off, are cleared with an empty retained message.
        /// </summary>
        public static void Publish(bool force)
        {
            var current = new Dictionary<string, string>();
            if (Statics.Conf.MQTT.HADiscovery)
            {
                foreach (var ctrl in Statics.Controls.ToList())
                    AddConfigs(ctrl, current);
            }

            lock (_lock)
            {
                foreach (var gone in _published.Keys.Where(k => !current.ContainsKey(k)).ToList())
                {
                    MQTTGateway.Send(gone, "", true);
                    _published.Remove(gone);
                }
                foreach (var kv in current)
                {
                    if (!force && _published.TryGetValue(kv.Key, out var sent) && sent == kv.Value)
                        continue;
                    MQTTGateway.Send(kv.Key, kv.Value, true);
                    _published[kv.Key] = kv.Value;
                }
            }
        }

        /// <summary>
        /// Publishes each device's present state on its retained state topics, so the entities
        /// show it before the next event. The timelapse state is left to its events.
        /// </summary>
        public static void PublishStates()
        {
            if (!Statics.Conf.MQTT.HADiscovery)
                return;
            foreach (var ctrl in Statics.Controls.ToList())
            {
                var b = StateTopic(ctrl, "");
                MQTTGateway.Send(b + "motion", Value(ctrl.ActivityDetected), true);
                MQTTGateway.Send(b + "alert", Value(ctrl.Alerted), true);
                MQTTGateway.Send(b + "connected", Value(ctrl.Connected), true);
                MQTTGateway.Send(b + "recording", Value(ctrl.Recording), true);
                MQTTGateway.Send(b + "alerts", Value(ctrl.Alerts), true);
                MQTTGateway.Send(b + "detector", Value(ctrl.Detect), true);
            }
        }

        private static string Value(bool b) => b ? "true" : "false";

        // The topic ProcessEvent publishes a device's state on.
        private static string StateTopic(IAgentControl ctrl, string topic)
        {
            return MQTTGateway.SafeName + "/" + MQTTGateway.SanitizeTopicSegment(ctrl.DeviceType) + "s/" + MQTTGateway.SanitizeTopicSegment(ctrl.ObjectName) + "/" + topic;
        }

        private static void AddConfigs(IAgentControl ctrl, Dictionary<string, string> configs)
        {
            // Discovery topic ids take letters, digits, '_' and '-' only.
            var node = Regex.Replace(MQTTGateway.SafeName, "[^a-zA-Z0-9_-]", "");
            if (node.Length == 0)
                node = "Agent";
            var server = string.IsNullOrEmpty(Statics.Conf.UniqueID) ? node : Statics.Conf.UniqueID;
            var id = ctrl.ObjectTypeID + "_" + ctrl.ObjectID;
            var prefix = string.IsNullOrEmpty(Statics.Conf.MQTT.HADiscoveryPrefix) ? "homeassistant" : Statics.Conf.MQTT.HADiscoveryPrefix.TrimEnd('/');
            var device = new JsonObject
            {
                ["identifiers"] = new JsonArray(server + "_" + id),
                ["name"] = ctrl.ObjectName,
                ["model"] = ctrl.DeviceType,
                ["sw_version"] = Statics.ProductVersion
            };

            foreach (var s in Sensors)
            {
                // Only cameras write timelapses.
                if (s.Topic == "timelapse" && ctrl.ObjectTypeID != 2)
                    continue;
                var o = Entity(ctrl, server, id, s.Topic, s.Name, device);
                o["payload_on"] = "true";
                o["payload_off"] = "false";
                if (s.DeviceClass != null)
                    o["device_class"] = s.DeviceClass;
                configs[prefix + "/binary_sensor/" + node + "/" + id + "_" + s.Topic + "/config"] = o.ToJsonString();
            }

            foreach (var s in Switches)
            {
                var o = Entity(ctrl, server, id, s.Topic, s.Name, device);
                // The commands topic runs what it is sent as a command (MQTTClient).
                o["command_topic"] = MQTTGateway.SafeName + "/commands";
                o["payload_on"] = "cmd=" + s.On + "&ot=" + ctrl.ObjectTypeID + "&oid=" + ctrl.ObjectID;
                o["payload_off"] = "cmd=" + s.Off + "&ot=" + ctrl.ObjectTypeID + "&oid=" + ctrl.ObjectID;
                o["state_on"] = "true";
                o["state_off"] = "false";
                configs[prefix + "/switch/" + node + "/" + id + "_" + s.Topic + "/config"] = o.ToJsonString();
            }
        }

        private static JsonObject Entity(IAgentControl ctrl, string server, string id, string topic, string name, JsonObject device)
        {
            return new JsonObject
            {
                ["name"] = name,
                ["unique_id"] = server + "_" + id + "_" + topic,
                ["state_topic"] = StateTopic(ctrl, topic),
                // "online" and "offline" are sent on the status topic while discovery is on.
                ["availability_topic"] = MQTTGateway.SafeName + "/status",
                ["device"] = device.DeepClone()
            };
        }
    }
}
