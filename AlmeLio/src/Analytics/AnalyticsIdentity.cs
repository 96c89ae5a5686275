using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace AlmeLio.Analytics
{
    /// <summary>
    /// The keys stored analytics data is joined on: a zone is "z" and its number ("all" for the
    /// whole picture of a camera with no zones drawn), a trip wire the id kept with it in the
    /// camera's tripwires JSON, so renaming, moving or renumbering a wire keeps its history.
    /// </summary>
    internal static class AnalyticsIdentity
    {
        private const string NoMap = "none";

        /// <summary>The version of a zone map: "none" when no zones are drawn, else a short hash of the grid.</summary>
        public static string MapKey(string zonemap)
        {
            if (string.IsNullOrEmpty(zonemap)) return NoMap;
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(zonemap)), 0, 6).ToLowerInvariant();
        }

        /// <summary>The key of zone number <paramref name="zone"/> in the map; "" when the map has no such zone.</summary>
        public static string ZoneKey(string zonemap, int zone)
        {
            if (zone == 0) return string.IsNullOrEmpty(zonemap) ? "all" : "";
            if (zone < 1 || zone > 9 || string.IsNullOrEmpty(zonemap)) return "";
            return zonemap.IndexOf((char)('0' + zone)) >= 0 ? "z" + zone.ToString(CultureInfo.InvariantCulture) : "";
        }

        /// <summary>The wires as [x1, y1, x2, y2] in percent of the picture; none for blank or unreadable JSON.</summary>
        public static IList<double[]> Lines(string tripwires)
        {
            var lines = new List<double[]>();
            foreach (var o in Wires(tripwires))
            {
                lines.Add(new[] { Number(o["x"]), Number(o["y"]), Number(o["x2"]), Number(o["y2"]) });
            }
            return lines;
        }

        /// <summary>The key of wire <paramref name="index"/>; "" when there is no such wire.</summary>
        public static string LineKey(string tripwires, int index)
        {
            var wires = Wires(tripwires);
            return index >= 0 && index < wires.Count ? Id(wires[index]) : "";
        }

        /// <summary>The name of the wire with this key; "" when it has none or there is no such wire.</summary>
        public static string LineName(string tripwires, string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            foreach (var o in Wires(tripwires))
            {
                if (Id(o) == key) return (Text(o["name"]) ?? "").Trim();
            }
            return "";
        }

        /// <summary>
        /// The tripwires JSON with an id on every wire. A wire without one takes the id of the
        /// stored wire at the same place, else a new one. JSON that is not an array is returned as it is.
        /// </summary>
        public static string WithLineIds(string tripwires, string stored)
        {
            if (string.IsNullOrWhiteSpace(tripwires)) return tripwires ?? "";
            JsonArray array;
            try { array = JsonNode.Parse(tripwires) as JsonArray; }
            catch { return tripwires; }
            if (array == null) return tripwires;

            var old = Wires(stored);
            var used = new HashSet<string>(StringComparer.Ordinal);
            foreach (var n in array)
            {
                if (n is not JsonObject o) continue;
                var id = Id(o);
                if (id == "" || used.Contains(id))
                {
                    id = "";
                    foreach (var p in old)
                    {
                        var pid = Id(p);
                        if (pid != "" && !used.Contains(pid) && Number(p["x"]) == Number(o["x"]) && Number(p["y"]) == Number(o["y"])
                            && Number(p["x2"]) == Number(o["x2"]) && Number(p["y2"]) == Number(o["y2"]))
                        {
                            id = pid;
                            break;
                        }
                    }
                    if (id == "") id = "l" + Convert.ToHexString(RandomNumberGenerator.GetBytes(5)).ToLowerInvariant();
                    o["id"] = id;
                }
                used.Add(id);
            }
            return array.ToJsonString();
        }

        private static List<JsonObject> Wires(string tripwires)
        {
            var wires = new List<JsonObject>();
            if (string.IsNullOrWhiteSpace(tripwires)) return wires;
            try
            {
                if (JsonNode.Parse(tripwires) is JsonArray a)
                {
                    foreach (var n in a)
                    {
                        if (n is JsonObject o) wires.Add(o);
                    }
                }
            }
            catch
            {
                // Unreadable JSON has no wires.
            }
            return wires;
        }

        private static string Id(JsonObject o) => (Text(o["id"]) ?? "").Trim();

        private static string Text(JsonNode n) => n is JsonValue v ? v.ToString() : null;

        private static double Number(JsonNode n) =>
            n is JsonValue v && double.TryParse(v.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0d;
    }
}
