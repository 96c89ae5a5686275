using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AgentMcp.Core.Client;
using AgentMcp.Core.Services;
using ModelContextProtocol.Protocol;

namespace AgentMcp.Core.Tools;

/// <summary>What the tool classes share: the Agent they work on, times, devices and results.</summary>
public abstract class AgentTools
{
    protected AgentTools(IAgentServiceProvider provider)
    {
        Agent = provider.Service;
    }

    protected AgentService Agent { get; }

    protected static CallToolResult Text(string text) => new() { Content = [new TextContentBlock { Text = text }] };

    // Results are read as text, so characters such as '&', '<' and accented letters stay as they are.
    private static readonly JsonSerializerOptions TextOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    protected static CallToolResult Json(JsonNode node) => Text(node?.ToJsonString(TextOptions) ?? "null");

    protected static CallToolResult Fail(string message) => new() { IsError = true, Content = [new TextContentBlock { Text = message }] };

    /// <summary>The answer of a command as the tool's result, or its error.</summary>
    protected static CallToolResult From(AgentResult<JsonNode> r) => r.Success ? Json(r.Value) : Fail(r.ErrorMessage);

    protected static CallToolResult Images(string text, IEnumerable<byte[]> jpegs)
    {
        var result = Text(text);
        foreach (var jpeg in jpegs.Where(j => j is { Length: > 0 }))
            result.Content.Add(ImageContentBlock.FromBytes(jpeg, "image/jpeg"));
        return result;
    }

    protected static byte[] Base64(JsonNode node)
    {
        try
        {
            var s = node?.ToString();
            return string.IsNullOrEmpty(s) ? null : Convert.FromBase64String(s);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// A time as Unix epoch milliseconds: ISO 8601, in the server's local time when it names no
    /// offset. Empty gives null (the command's default); anything else unreadable is an error.
    /// </summary>
    protected static bool TryMs(string time, string name, out long? ms, out string error)
    {
        ms = null;
        error = null;
        if (string.IsNullOrWhiteSpace(time))
            return true;
        if (DateTimeOffset.TryParse(time.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var t))
        {
            ms = t.ToUnixTimeMilliseconds();
            return true;
        }
        error = name + " must be an ISO 8601 time such as 2025-06-01T08:00 (server local time) or 2025-06-01T07:00Z";
        return false;
    }

    /// <summary>Adds the from/to window under the names the command takes.</summary>
    protected static string Window(Dictionary<string, string> args, string from, string to, string fromName, string toName)
    {
        if (!TryMs(from, "from", out var f, out var error) || !TryMs(to, "to", out var t, out error))
            return error;
        if (f.HasValue) args[fromName] = f.Value.ToString(CultureInfo.InvariantCulture);
        if (t.HasValue) args[toName] = t.Value.ToString(CultureInfo.InvariantCulture);
        return null;
    }

    /// <summary>The device a tool names; a blank name is no device (every device) where allowed.</summary>
    protected async Task<(AgentDevice device, string error)> DeviceAsync(string device, bool required, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(device))
            return required ? (null, "Name the device (its name, or ot:oid such as 2:1)") : (null, null);
        var r = await Agent.FindDeviceAsync(device, ct).ConfigureAwait(false);
        return r.Success ? (r.Value, null) : (null, r.ErrorMessage);
    }

    /// <summary>A JSON object argument given as text.</summary>
    protected static bool TryObject(string json, string name, out JsonObject obj, out string error)
    {
        obj = null;
        error = null;
        try
        {
            obj = JsonNode.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json) as JsonObject;
        }
        catch (JsonException)
        {
        }
        if (obj == null)
            error = name + " must be a JSON object";
        return obj != null;
    }

    /// <summary>Local time of a file's creation ticks (UTC) as the files list gives them.</summary>
    protected static string LocalTime(JsonNode ticks)
    {
        return long.TryParse(ticks?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long t) && t > 0
            ? new DateTime(t, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            : "";
    }

    /// <summary>The id of the entry of a list whose name matches (any case), or of the one whose id is the name.</summary>
    protected static string IdByName(JsonNode list, string name)
    {
        var items = (list as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        var hit = items.FirstOrDefault(o => string.Equals(o["name"]?.ToString(), name?.Trim(), StringComparison.OrdinalIgnoreCase))
                  ?? items.FirstOrDefault(o => o["id"]?.ToString() == name?.Trim());
        return hit?["id"]?.ToString();
    }
}
