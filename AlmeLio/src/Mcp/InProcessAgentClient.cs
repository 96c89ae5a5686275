/*
 * Runs agent commands inside the local server process rather than over a remote link. Each call is
 * turned into a query string for Statics.ProcessCommand or JsonProcessor.LoadJson, and the JSON
 * reply is parsed by AgentResponseParser. CommandAsync and QueryAsync first ask
 * RelayApi.WithheldArg about the command and its argument names, and return its text as an error
 * without running anything. GetImageAsync serves camera JPEGs directly. The only state is the
 * trimmed public root that BuildPublicUrl prefixes. The Query helper builds the escaped pairs used
 * by the command, query and URL paths.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AgentMcp.Core.Client;
using AgentMcp.Core.Tools;
using AlmeLio.Imaging;
using AlmeLio.Objects;
using AlmeLio.Server;
using AlmeLio.SignalR;
using AlmeLio.Utilities;

namespace AlmeLio.Mcp;

/// <summary>IAgentClient that executes commands in-process via Statics.</summary>
public sealed class InProcessAgentClient : IAgentClient
{
    /// <summary>
    /// Kept without a trailing slash; an empty value means BuildPublicUrl cannot produce a URL.
    /// </summary>
    private readonly string _publicRoot; // e.g. "/xyz123" — how relative URLs map for humans

    /// <summary>
    /// A null root becomes empty and trailing slashes are stripped, so "/root/" and "/root" both
    /// store "/root" and BuildPublicUrl can join with a single "/".
    /// </summary>
    public InProcessAgentClient(string publicRoot) => _publicRoot = (publicRoot ?? "").TrimEnd('/');

    public string ServerId => "local";
    /// <summary>
    /// Recomputed on every read, so the local client always appears just seen.
    /// </summary>
    public DateTimeOffset? LastSeenUtc => DateTimeOffset.UtcNow;

    public async Task<AgentResult<JsonNode>> CommandAsync(string cmd, IReadOnlyDictionary<string, string> args = null, CancellationToken ct = default)
    {
        string blocked = RelayApi.WithheldArg(cmd, args?.Keys);
        if (blocked != null) return AgentResult<JsonNode>.Error(blocked);
        // Query(args) starts with "&", so cmd "status" with {a="1"} becomes "&cmd=status&a=1"; the
        // second tuple element is discarded.
        var (json, _) = await Statics.ProcessCommand($"&cmd={cmd}{Query(args)}").ConfigureAwait(false);
        // A null reply is passed on as an empty string, so the parser decides what error, if any,
        // results.
        return AgentResponseParser.Parse(json ?? "", cmd);
    }

    public async Task<AgentResult<JsonNode>> QueryAsync(string cmd, int oid = 0, int ot = 0, IReadOnlyDictionary<string, string> args = null, string body = null, CancellationToken ct = default)
    {
        string blocked = RelayApi.WithheldArg(cmd, args?.Keys);
        if (blocked != null) return AgentResult<JsonNode>.Error(blocked);
        // Some commands resolve the object from oid (list_videos, get_source_settings…), so oid/ot are passed along.
        string idq = oid > 0 ? $"&oid={oid.ToString(CultureInfo.InvariantCulture)}&ot={ot.ToString(CultureInfo.InvariantCulture)}" : "";
        // Unlike CommandAsync, cmd is passed both on its own and at the head of the query, e.g.
        // cmd "list_videos", oid 5, ot 2 gives "list_videos&oid=5&ot=2"; the language is fixed to
        // "en".
        var json = await JsonProcessor.LoadJson(oid, ot, "en", cmd, cmd + idq + Query(args), body ?? "", null).ConfigureAwait(false);
        return AgentResponseParser.Parse(json ?? "", cmd);
    }

    public Task<AgentResult<byte[]>> GetImageAsync(string kind, IReadOnlyDictionary<string, string> args = null, CancellationToken ct = default)
    {
        int oid = 0;
        // A missing or unparseable oid leaves 0, and GetControl is still asked for it; only a
        // Camera result continues.
        if (args != null && args.TryGetValue("oid", out var o)) int.TryParse(o, NumberStyles.Integer, CultureInfo.InvariantCulture, out oid);
        var c = Statics.GetControl(2, oid) as Camera; // thumbnails/grab only make sense for cameras
        if (c == null) return Task.FromResult(AgentResult<byte[]>.Error("Camera required."));
        byte[] data = null;
        switch (kind)
        {
            case "grab":
                // Used whenever "size" is absent or not a valid "WxH" pair.
                Size sz = new(640, 480);
                if (args != null && args.TryGetValue("size", out var s))
                {
                    var parts = s.Split('x');
                    // Each side is clamped to 10..3000, so "5000x2" becomes 3000x10.
                    if (parts.Length == 2
                        && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var w)
                        && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var h))
                        sz = new Size(Math.Clamp(w, 10, 3000), Math.Clamp(h, 10, 3000));
                }
                data = JsonProcessor.GrabLiveJpeg(c, sz);
                break;
            case "filethumb":
                // Thumbnails are read from the camera's Folder/thumbs.
                var fn = args != null && args.TryGetValue("fn", out var fnArg) ? Path.GetFileName(fnArg) : "";
                // Path.GetFileName keeps only the last segment of fn, names containing ".." are
                // refused, and the rest is resolved by ArchiveHelpers.GetSafePath against
                // Folder/thumbs; an empty name leaves data null.
                if (fn.Length > 0 && !fn.Contains(".."))
                    data = ImageHelpers.GetImageBytesFromPath(ArchiveHelpers.GetSafePath(Path.Combine(c.Folder, "thumbs"), fn));
                break;
            default:
                return Task.FromResult(AgentResult<byte[]>.Error($"Unknown image kind '{kind}'."));
        }
        // Null or zero-length bytes from either branch become the same error.
        return Task.FromResult(data == null || data.Length == 0
            ? AgentResult<byte[]>.Error("No image available.")
            : AgentResult<byte[]>.Ok(data));
    }

    /// <summary>Public URL for the human: what the MCP returns in place of the relative path.</summary>
    public string BuildPublicUrl(string path, IReadOnlyDictionary<string, string> args = null)
    {
        // Null, not a relative path, signals that no public root is configured.
        if (_publicRoot.Length == 0) return null;
        var q = Query(args);
        // The leading "&" from Query is swapped for "?", e.g. root "/r", path "/img", args {k="v"}
        // gives "/r/img?k=v".
        return _publicRoot + "/" + (path ?? "").TrimStart('/') + (q.Length > 0 ? "?" + q.Substring(1) : "");
    }

    private static string Query(IReadOnlyDictionary<string, string> args)
    {
        if (args == null || args.Count == 0) return "";
        var sb = new StringBuilder();
        // Keys and values are escaped with Uri.EscapeDataString and a null value becomes empty, so
        // {"a b"=null} yields "&a%20b="; order follows the dictionary's enumeration.
        foreach (var kv in args) sb.Append('&').Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value ?? ""));
        return sb.ToString();
    }
}
