using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlmeLio.Server
{
    public static partial class JsonProcessor
    {
        // Form templates are put together from option lists that leave a trailing comma.
        private static readonly JsonDocumentOptions FormOptions = new() { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

        // The keys of a form entry whose text is a translation key.
        private static readonly string[] TranslatedKeys = { "text", "help", "header", "title", "placeholder" };

        /// <summary>
        /// Translates a form (a JSON template of sections and items) into the language lc. An entry
        /// marked "noTranslate":true keeps its own texts.
        /// </summary>
        internal static string Translate(string json, string lc)
        {
            var node = JsonNode.Parse(json, null, FormOptions);
            FillForm(node, null, lc);
            return node?.ToJsonString() ?? "";
        }

        /// <summary>
        /// Translates a form and gives every entry with a "bindto" path the value that path has
        /// in cfg (for example "settings.resize" on a camera); cfg may be null.
        /// </summary>
        internal static JsonNode PopulateResponse(string json, object cfg, string lc)
        {
            var node = JsonNode.Parse(json, null, FormOptions);
            FillForm(node, cfg, lc);
            return node;
        }

        /// <summary>
        /// Writes the values of a posted form onto target: each entry with a "bindto" path sets
        /// that member to its "value", converted to the member's type.
        /// </summary>
        internal static void PopulateObject(JsonNode d, object target)
        {
            if (d == null || target == null)
                return;
            if (d is JsonArray a)
            {
                foreach (var n in a)
                    PopulateObject(n, target);
                return;
            }
            if (d is not JsonObject o)
                return;
            if (o["bindto"] is JsonValue b && b.TryGetValue(out string path) && path != "" && o.ContainsKey("value"))
                SetBound(target, path, o["value"], o["converter"]?.ToString());
            foreach (var kv in o.ToList())
            {
                if (kv.Value is JsonObject || kv.Value is JsonArray)
                    PopulateObject(kv.Value, target);
            }
        }

        private static void FillForm(JsonNode node, object cfg, string lc)
        {
            switch (node)
            {
                case JsonArray a:
                    foreach (var n in a.ToList())
                        FillForm(n, cfg, lc);
                    break;
                case JsonObject o:
                    if (cfg != null && o["bindto"] is JsonValue b && b.TryGetValue(out string path) && path != "")
                    {
                        if (TryGetBound(cfg, path, out object v))
                            o["value"] = ToFormValue(v, o["converter"]?.ToString());
                    }
                    bool noTranslate = o["noTranslate"] is JsonValue nt && nt.TryGetValue(out bool ntv) && ntv;
                    if (!noTranslate && lc != null)
                    {
                        foreach (var key in TranslatedKeys)
                        {
                            if (o[key] is JsonValue tv && tv.TryGetValue(out string text) && text != "")
                                o[key] = LocRm.GetString(text, lc);
                        }
                    }
                    foreach (var kv in o.ToList())
                    {
                        if (kv.Value is JsonObject || kv.Value is JsonArray)
                            FillForm(kv.Value, cfg, lc);
                    }
                    break;
            }
        }

        private static JsonNode ToFormValue(object v, string converter)
        {
            if (v == null)
                return null;
            if (converter == "bool" && v is string s)
                return JsonValue.Create(s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1");
            if (v is Enum)
                return JsonValue.Create(Convert.ToInt32(v, CultureInfo.InvariantCulture));
            return JsonSerializer.SerializeToNode(v, v.GetType());
        }

        // Finds the member a dotted path names, matching each part regardless of case.
        private static MemberInfo FindMember(Type t, string name)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
            return (MemberInfo)t.GetProperty(name, flags) ?? t.GetField(name, flags);
        }

        private static bool TryGetBound(object cfg, string path, out object value)
        {
            value = null;
            object cur = cfg;
            foreach (var part in path.Split('.'))
            {
                if (cur == null)
                    return false;
                var m = FindMember(cur.GetType(), part);
                if (m == null)
                    return false;
                cur = m is PropertyInfo p ? (p.GetIndexParameters().Length == 0 ? p.GetValue(cur) : null) : ((FieldInfo)m).GetValue(cur);
            }
            value = cur;
            return true;
        }

        private static void SetBound(object target, string path, JsonNode value, string converter)
        {
            var parts = path.Split('.');
            object cur = target;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                var m = FindMember(cur.GetType(), parts[i]);
                if (m == null)
                    return;
                var next = m is PropertyInfo p ? p.GetValue(cur) : ((FieldInfo)m).GetValue(cur);
                if (next == null)
                {
                    // A missing section is created, so a form can fill a part of the config that is
                    // still empty.
                    var type = m is PropertyInfo pp ? pp.PropertyType : ((FieldInfo)m).FieldType;
                    if (type == typeof(string) || type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null)
                        return;
                    next = Activator.CreateInstance(type);
                    SetMember(m, cur, next);
                }
                cur = next;
            }
            var last = FindMember(cur.GetType(), parts[^1]);
            if (last == null)
                return;
            var t = last is PropertyInfo lp ? lp.PropertyType : ((FieldInfo)last).FieldType;
            if (last is PropertyInfo wp && !wp.CanWrite)
                return;
            SetMember(last, cur, ConvertFormValue(value, t, converter));
        }

        private static void SetMember(MemberInfo m, object target, object value)
        {
            if (m is PropertyInfo p)
                p.SetValue(target, value);
            else
                ((FieldInfo)m).SetValue(target, value);
        }

        private static object ConvertFormValue(JsonNode value, Type t, string converter)
        {
            var u = Nullable.GetUnderlyingType(t);
            if (value == null)
                return t.IsValueType && u == null ? Activator.CreateInstance(t) : null;
            t = u ?? t;
            string s = value is JsonValue jv && jv.TryGetValue(out string str) ? str : value.ToJsonString();
            if (t == typeof(string))
            {
                if (converter == "bool" || value.GetValueKind() is JsonValueKind.True or JsonValueKind.False)
                    return s.ToLowerInvariant();
                return s;
            }
            if (t == typeof(bool))
                return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1";
            if (t.IsEnum)
                return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int ei) ? Enum.ToObject(t, ei) : Enum.Parse(t, s, true);
            if (t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte))
            {
                // Numbers can come as text or with a fraction from a slider.
                if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double dn))
                    dn = 0;
                return Convert.ChangeType(Math.Round(dn), t, CultureInfo.InvariantCulture);
            }
            if (t == typeof(double) || t == typeof(float) || t == typeof(decimal))
            {
                if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double dn))
                    dn = 0;
                return Convert.ChangeType(dn, t, CultureInfo.InvariantCulture);
            }
            if (value is JsonValue && typeof(IEnumerable).IsAssignableFrom(t) && t != typeof(string))
            {
                // A list can come as comma separated text.
                value = new JsonArray(s.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => (JsonNode)JsonValue.Create(x.Trim())).ToArray());
            }
            return value.Deserialize(t);
        }
    }
}
