using AlmeLio.Utilities;
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlmeLio.Analytics
{
    // Server-owned, customizable Analytics dashboards - one document per machine,
    // at <appdata>\XML\analytics-dashboards.json (alongside its other XML config).
    //
    // The revision stamp is the optimistic-concurrency check: Save refuses a save
    // whose rev does not match the stored one.
    // Atomic writes (temp + move); load validates shape and falls back to the
    // empty document on any problem - never crash the app.
    internal static class AnalyticsDashboards
    {
        internal const int MaxDashboards = 50;
        internal const int MaxReports = 60;
        internal const int MaxBytes = 512 * 1024;
        private const int MaxIdLength = 64;
        private const int MaxNameLength = 100;

        private static readonly object Sync = new object();
        private static JsonObject _doc; // validated cache; null = (re)load from disk

        public static string FilePath
        {
            get { return Path.Combine(Statics.AppDataPath, "XML", "analytics-dashboards.json"); }
        }

        // The whole document ({rev, dashboards:[...]}).
        public static string Load()
        {
            lock (Sync)
            {
                return Current().ToJsonString();
            }
        }

        // Save the whole document the UI holds. Rejected (never partially applied):
        // malformed (invalid), rev mismatch (conflict), oversized (toolarge), or
        // unwritable (notsaved). The stored rev is incremented and the saved
        // document returned.
        public static string Save(JsonNode incoming)
        {
            lock (Sync)
            {
                JsonObject cur = Current();
                int curRev = Rev(cur);

                JsonObject inObj = incoming as JsonObject;
                JsonArray inDash = inObj == null ? null : inObj["dashboards"] as JsonArray;
                if (inDash == null) return "{\"error\":\"invalid\"}";
                // A missing rev is treated as a conflict, even against a stored rev of 0, so a
                // client must echo the rev it loaded.
                if (inObj["rev"] == null || Rev(inObj) != curRev)
                {
                    // Echo what is actually stored.
                    JsonNode echo = (JsonNode)cur.DeepClone();
                    // The echo is a clone so the cached document never gains the error field.
                    echo["error"] = "conflict";
                    return echo.ToJsonString();
                }

                // Sanitise: ids and names must be short non-empty strings; reports
                // likewise. Other fields stay opaque.
                JsonArray dashboards = new JsonArray();
                foreach (JsonNode dn in inDash)
                {
                    // Caps truncate rather than reject: extra dashboards beyond 50 are dropped
                    // silently, in input order.
                    if (dashboards.Count >= MaxDashboards) break;
                    JsonObject d = dn as JsonObject;
                    // Invalid entries are skipped, not rejected, so a save can succeed with fewer
                    // dashboards than sent.
                    if (d == null || !Usable(d["id"], MaxIdLength) || !Usable(d["name"], MaxNameLength)) continue;
                    JsonObject dash = (JsonObject)d.DeepClone();
                    JsonArray reports = new JsonArray();
                    JsonArray inReports = d["reports"] as JsonArray;
                    if (inReports != null)
                    {
                        foreach (JsonNode rn in inReports)
                        {
                            if (reports.Count >= MaxReports) break;
                            JsonObject r = rn as JsonObject;
                            if (r == null || !Usable(r["id"], MaxIdLength) || !Usable(r["type"], MaxIdLength)) continue;
                            reports.Add(r.DeepClone());
                        }
                    }
                    // Replaces the cloned reports with the filtered list; a dashboard without a
                    // reports array gets an empty one.
                    dash["reports"] = reports;
                    dashboards.Add(dash);
                }

                JsonObject doc = new JsonObject
                {
                    ["rev"] = curRev + 1,
                    ["dashboards"] = dashboards
                };
                string json = doc.ToJsonString();
                // The limit is checked on the cleaned document in UTF-8 bytes, so 512 * 1024 =
                // 524288 bytes, not characters.
                if (Encoding.UTF8.GetByteCount(json) > MaxBytes) return "{\"error\":\"toolarge\"}";

                try
                {
                    string path = FilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    string tmp = path + ".tmp";
                    // Written without a byte-order mark; the move then swaps the file in one step,
                    // so a crash leaves the old file intact.
                    File.WriteAllText(tmp, json, new UTF8Encoding(false));
                    File.Move(tmp, path, true);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, "Analytics dashboards could not be saved");
                    return "{\"error\":\"notsaved\"}";
                }

                // The cache is updated only after the file write succeeds, so memory and disk
                // agree.
                _doc = doc;
                return json;
            }
        }

        private static bool Usable(JsonNode node, int max)
        {
            JsonValue v = node as JsonValue;
            string s;
            // Numbers or other non-string values are unusable even if they would print as text.
            if (v == null || !v.TryGetValue<string>(out s)) return false;
            return !string.IsNullOrWhiteSpace(s) && s.Length <= max;
        }

        private static int Rev(JsonObject doc)
        {
            try
            {
                JsonValue v = doc["rev"] as JsonValue;
                int n;
                // A non-integer or out-of-range rev reads as 0 rather than throwing.
                return v != null && v.TryGetValue<int>(out n) ? n : 0;
            }
            catch { return 0; }
        }

        private static JsonObject Current()
        {
            if (_doc != null) return _doc;
            JsonObject doc = null;
            try
            {
                string path = FilePath;
                if (File.Exists(path))
                {
                    JsonObject parsed = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
                    // Only the top-level shape is checked here; dashboards loaded from disk are
                    // not sanitised.
                    if (parsed != null && parsed["dashboards"] is JsonArray) doc = parsed;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Analytics dashboards could not be read - starting with none");
            }
            if (doc == null)
            {
                doc = new JsonObject { ["rev"] = 0, ["dashboards"] = new JsonArray() };
            }
            // A stored file lacking rev starts at 0, so the first save needs rev 0.
            if (doc["rev"] == null) doc["rev"] = 0;
            // Caching the fallback means a bad file is not re-read until a save replaces it.
            _doc = doc;
            return _doc;
        }
    }
}
