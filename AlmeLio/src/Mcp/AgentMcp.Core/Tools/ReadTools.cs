using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AgentMcp.Core.Prompts;
using AgentMcp.Core.Services;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace AgentMcp.Core.Tools;

/// <summary>Tools that look at the Agent: what happened, pictures, alerts, analytics, its commands.</summary>
[McpServerToolType]
public sealed class ReadTools : AgentTools
{
    private const string TimeHelp = "ISO 8601, server local time unless it has an offset; empty = the default";

    public ReadTools(IAgentServiceProvider provider) : base(provider)
    {
    }

    [McpServerTool(Name = "get_activity_summary", ReadOnly = true)]
    [Description("Recordings and alerts per device per hour or day, with the labels found. Start here for 'what happened' questions. No camera = every device; the window defaults to the last 10 days (at most 31).")]
    public async Task<CallToolResult> GetActivitySummary(
        [Description("Device name or ot:oid; empty = every device")] string camera = "",
        [Description("Start of the window, " + TimeHelp)] string from = "",
        [Description("End of the window, " + TimeHelp)] string to = "",
        [Description("hour or day; empty picks by the window's length")] string bucket = "",
        CancellationToken ct = default)
    {
        var (device, error) = await DeviceAsync(camera, false, ct).ConfigureAwait(false);
        if (error != null) return Fail(error);
        var args = new Dictionary<string, string>();
        if ((error = Window(args, from, to, "fromMs", "toMs")) != null) return Fail(error);
        if (!string.IsNullOrEmpty(bucket)) args["bucket"] = bucket;
        return From(await Agent.QueryAsync("activitysummary", device, args, null, ct).ConfigureAwait(false));
    }

    [McpServerTool(Name = "get_events_overview", ReadOnly = true)]
    [Description("One image of the recordings in a time window: the motion-peak frame of up to 16 of them, newest first, each captioned with its camera and time, and the list of what each tile is.")]
    public async Task<CallToolResult> GetEventsOverview(
        [Description("Device name or ot:oid; empty = every camera")] string camera = "",
        [Description("Start of the window, " + TimeHelp)] string from = "",
        [Description("End of the window, " + TimeHelp)] string to = "",
        CancellationToken ct = default)
    {
        var (device, error) = await DeviceAsync(camera, false, ct).ConfigureAwait(false);
        if (error != null) return Fail(error);
        var devices = await Agent.DevicesAsync(ct).ConfigureAwait(false);
        if (!devices.Success) return Fail(devices.ErrorMessage);
        var cameras = device != null ? new List<AgentDevice> { device } : devices.Value.Where(d => d.Ot == 2).ToList();
        if (cameras.Count == 0) return Fail("There are no cameras");

        var files = await Files(cameras, from, to, 16, 0, ct).ConfigureAwait(false);
        if (files.error != null) return Fail(files.error);
        var items = files.page["items"] as JsonArray ?? new JsonArray();
        if (items.Count == 0) return Text("No recordings in that window");

        var tiles = new JsonArray();
        var list = new JsonArray();
        foreach (var item in items.OfType<JsonObject>())
        {
            var d = devices.Value.FirstOrDefault(x => x.Ot == ((int?)item["ot"] ?? 0) && x.Oid == ((int?)item["oid"] ?? 0));
            var caption = (d?.Name ?? "") + " " + LocalTime(item["c"]);
            tiles.Add(new JsonObject { ["ot"] = item["ot"]?.DeepClone(), ["oid"] = item["oid"]?.DeepClone(), ["fn"] = item["fn"]?.DeepClone(), ["caption"] = caption });
            list.Add(Describe(item, d));
        }
        var sheet = await Agent.QueryAsync("eventsheet", null, null, new JsonObject { ["tiles"] = tiles }.ToJsonString(), ct).ConfigureAwait(false);
        if (!sheet.Success) return Fail(sheet.ErrorMessage);
        var text = new JsonObject { ["total"] = files.page["total"]?.DeepClone(), ["tiles"] = list };
        return Images(text.ToJsonString(), new[] { Base64(sheet.Value["sheet"]) });
    }

    [McpServerTool(Name = "get_event_frames", ReadOnly = true)]
    [Description("Stills sampled across one recording (file name from list_videos or get_events_overview), each with its offset in seconds and how much motion it has.")]
    public async Task<CallToolResult> GetEventFrames(
        [Description("Camera name or ot:oid")] string camera,
        [Description("The recording's file name")] string file,
        [Description("How many frames, 1-16")] int count = 9,
        CancellationToken ct = default)
    {
        var (device, error) = await DeviceAsync(camera, true, ct).ConfigureAwait(false);
        if (error != null) return Fail(error);
        var args = new Dictionary<string, string>
        {
            ["fn"] = file ?? "",
            ["n"] = Math.Clamp(count, 1, 16).ToString(CultureInfo.InvariantCulture)
        };
        var r = await Agent.QueryAsync("recordingframes", device, args, null, ct).ConfigureAwait(false);
        if (!r.Success) return Fail(r.ErrorMessage);
        var frames = (r.Value["frames"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        var text = new JsonObject
        {
            ["fn"] = r.Value["fn"]?.DeepClone(),
            ["duration"] = r.Value["duration"]?.DeepClone(),
            ["frames"] = new JsonArray(frames.Select(f => (JsonNode)new JsonObject { ["offset"] = f["offset"]?.DeepClone(), ["motion"] = f["motion"]?.DeepClone() }).ToArray())
        };
        return Images(text.ToJsonString(), frames.Select(f => Base64(f["jpeg"])));
    }

    [McpServerTool(Name = "get_timeline", ReadOnly = true)]
    [Description("One image of a camera across a window (a day, a morning): a frame every (window / count) from its recordings; a blank tile means nothing was recorded then.")]
    public async Task<CallToolResult> GetTimeline(
        [Description("Camera name or ot:oid")] string camera,
        [Description("Start of the window, " + TimeHelp)] string from = "",
        [Description("End of the window, " + TimeHelp)] string to = "",
        [Description("How many tiles, 1-16")] int count = 12,
        CancellationToken ct = default)
    {
        var (device, error) = await DeviceAsync(camera, true, ct).ConfigureAwait(false);
        if (error != null) return Fail(error);
        var args = new Dictionary<string, string> { ["n"] = Math.Clamp(count, 1, 16).ToString(CultureInfo.InvariantCulture) };
        if ((error = Window(args, from, to, "fromMs", "toMs")) != null) return Fail(error);
        var r = await Agent.QueryAsync("timelinesheet", device, args, null, ct).ConfigureAwait(false);
        if (!r.Success) return Fail(r.ErrorMessage);
        var sheet = Base64(r.Value["sheet"]);
        var text = r.Value.DeepClone().AsObject();
        text.Remove("sheet");
        return Images(text.ToJsonString(), new[] { sheet });
    }

    [McpServerTool(Name = "get_snapshot", ReadOnly = true)]
    [Description("The live picture of a camera now.")]
    public async Task<CallToolResult> GetSnapshot(
        [Description("Camera name or ot:oid")] string camera,
        [Description("Width in pixels, 10-3000")] int width = 640,
        [Description("Height in pixels, 10-3000")] int height = 480,
        CancellationToken ct = default)
    {
        var (device, error) = await DeviceAsync(camera, true, ct).ConfigureAwait(false);
        if (error != null) return Fail(error);
        var r = await Agent.Client.GetImageAsync("grab", new Dictionary<string, string>
        {
            ["oid"] = device.Oid.ToString(CultureInfo.InvariantCulture),
            ["size"] = width.ToString(CultureInfo.InvariantCulture) + "x" + height.ToString(CultureInfo.InvariantCulture)
        }, ct).ConfigureAwait(false);
        return r.Success ? Images(device.Name + " at " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), new[] { r.Value }) : Fail(r.ErrorMessage);
    }

    [McpServerTool(Name = "get_alerts", ReadOnly = true)]
    [Description("The alert log, newest first, with what raised each alert and the AI's description where there is one.")]
    public async Task<CallToolResult> GetAlerts(
        [Description("Start of the window, " + TimeHelp)] string from = "",
        [Description("End of the window, " + TimeHelp)] string to = "",
        [Description("At most this many alerts")] int limit = 50,
        [Description("Only alerts whose text contains this")] string search = "",
        CancellationToken ct = default)
    {
        var args = new Dictionary<string, string>
        {
            ["limit"] = Math.Clamp(limit, 1, 500).ToString(CultureInfo.InvariantCulture),
            ["searchtext"] = search ?? "",
            ["desc"] = "true"
        };
        var error = Window(args, from, to, "fromMs", "toMs");
        if (error != null) return Fail(error);
        return From(await Agent.QueryAsync("getalerts", null, args, null, ct).ConfigureAwait(false));
    }

    [McpServerTool(Name = "list_videos", ReadOnly = true)]
    [Description("A page of a device's recordings, newest first: file name, local time, duration in seconds, tags, whether it holds an alert.")]
    public async Task<CallToolResult> ListVideos(
        [Description("Device name or ot:oid")] string camera,
        [Description("Start of the window, " + TimeHelp)] string from = "",
        [Description("End of the window, " + TimeHelp)] string to = "",
        [Description("At most this many, 1-500")] int limit = 50,
        [Description("How many to skip, for the next page")] int offset = 0,
        CancellationToken ct = default)
    {
        var (device, error) = await DeviceAsync(camera, true, ct).ConfigureAwait(false);
        if (error != null) return Fail(error);
        var files = await Files(new List<AgentDevice> { device }, from, to, Math.Clamp(limit, 1, 500), Math.Max(0, offset), ct).ConfigureAwait(false);
        if (files.error != null) return Fail(files.error);
        var items = (files.page["items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(i => (JsonNode)Describe(i, device)).ToArray();
        return Json(new JsonObject { ["total"] = files.page["total"]?.DeepClone(), ["offset"] = offset, ["items"] = new JsonArray(items) });
    }

    [McpServerTool(Name = "get_source_settings", ReadOnly = true)]
    [Description("One device's whole configuration.")]
    public async Task<CallToolResult> GetSourceSettings(
        [Description("Device name or ot:oid")] string camera,
        CancellationToken ct = default)
    {
        var (device, error) = await DeviceAsync(camera, true, ct).ConfigureAwait(false);
        if (error != null) return Fail(error);
        return From(await Agent.QueryAsync("getobject", device, null, null, ct).ConfigureAwait(false));
    }

    [McpServerTool(Name = "list_api_commands", ReadOnly = true)]
    [Description("Every API command this server offers, with its tier (read, control, configure), arguments and description. control_api runs the read and control ones.")]
    public async Task<CallToolResult> ListApiCommands(CancellationToken ct = default)
    {
        var r = await Agent.QueryAsync("getcapabilities", null, null, null, ct).ConfigureAwait(false);
        return r.Success ? Json(r.Value["relayapi"]) : Fail(r.ErrorMessage);
    }

    [McpServerTool(Name = "get_workflow", ReadOnly = true)]
    [Description("The steps of a ready-made workflow, for clients that do not show prompts: morning_briefing, door_report, wildlife_report, camera_health, day_in_review, counting_report or set_up_a_rule.")]
    public CallToolResult GetWorkflow([Description("The workflow's name")] string name)
    {
        var steps = AgentPrompts.Workflow(name);
        return steps != null ? Text(steps) : Fail("No workflow '" + name + "'. Workflows: " + string.Join(", ", AgentPrompts.Names));
    }

    [McpServerTool(Name = "get_analytics_setup", ReadOnly = true)]
    [Description("What Analytics has to count with: the cameras, their zones and counting lines as source ids (with names), the occupancy counters and speed measurements, and the sales figure sets.")]
    public async Task<CallToolResult> GetAnalyticsSetup(CancellationToken ct = default)
    {
        var sources = await Agent.QueryAsync("analyticssources", null, null, null, ct).ConfigureAwait(false);
        if (!sources.Success) return Fail(sources.ErrorMessage);
        var counters = await Agent.QueryAsync("analyticscounters", null, null, null, ct).ConfigureAwait(false);
        if (!counters.Success) return Fail(counters.ErrorMessage);
        var sales = await Agent.QueryAsync("analyticssales", null, null, null, ct).ConfigureAwait(false);
        if (!sales.Success) return Fail(sales.ErrorMessage);
        return Json(new JsonObject { ["sources"] = sources.Value.DeepClone(), ["counters"] = counters.Value.DeepClone(), ["sales"] = sales.Value.DeepClone() });
    }

    [McpServerTool(Name = "get_analytics_counts", ReadOnly = true)]
    [Description("Counts over time for analytics source ids (from get_analytics_setup): objects on a camera, zone entries and time in zones, queue length, crossings of counting lines (lineright = Inward, lineleft = Outward, linetailgating). The window defaults to the last 24 hours.")]
    public async Task<CallToolResult> GetAnalyticsCounts(
        [Description("Source ids, comma separated")] string sources,
        [Description("objects, objectseconds, objectsmax, zoneentries, zoneseconds, zonemaxcount, zonequeue, lineright, lineleft or linetailgating")] string metric,
        [Description("Start of the window, " + TimeHelp)] string from = "",
        [Description("End of the window, " + TimeHelp)] string to = "",
        [Description("hour, day or 15m")] string step = "hour",
        [Description("Object class such as person or car; empty = all")] string label = "",
        CancellationToken ct = default)
    {
        var args = new Dictionary<string, string> { ["sources"] = sources ?? "", ["metric"] = metric ?? "", ["step"] = step ?? "hour", ["label"] = label ?? "", ["tz"] = TzMinutes() };
        var error = Window(args, from, to, "from", "to");
        if (error != null) return Fail(error);
        return From(await Agent.QueryAsync("analyticstotals", null, args, null, ct).ConfigureAwait(false));
    }

    [McpServerTool(Name = "get_analytics_live", ReadOnly = true)]
    [Description("Who is in view right now on each camera with analytics: totals, per zone and class, and each occupancy counter's running count.")]
    public async Task<CallToolResult> GetAnalyticsLive(CancellationToken ct = default)
    {
        return From(await Agent.QueryAsync("analyticslive", null, null, null, ct).ConfigureAwait(false));
    }

    [McpServerTool(Name = "get_analytics_alerts", ReadOnly = true)]
    [Description("Analytics' own alert rules (too many in a zone, a queue too long, a line crossed the wrong way...) and the alerts they have raised.")]
    public async Task<CallToolResult> GetAnalyticsAlerts(CancellationToken ct = default)
    {
        return From(await Agent.QueryAsync("analyticsalerts", null, null, null, ct).ConfigureAwait(false));
    }

    [McpServerTool(Name = "get_analytics_time_in_zone", ReadOnly = true)]
    [Description("How long visits to zones lasted (zone source ids): visits, average and median seconds, and how many fell in each band.")]
    public async Task<CallToolResult> GetAnalyticsTimeInZone(
        [Description("Zone source ids, comma separated")] string sources,
        [Description("Start of the window, " + TimeHelp)] string from = "",
        [Description("End of the window, " + TimeHelp)] string to = "",
        [Description("Object class such as person; empty = all")] string label = "",
        CancellationToken ct = default)
    {
        var args = new Dictionary<string, string> { ["sources"] = sources ?? "", ["label"] = label ?? "" };
        var error = Window(args, from, to, "from", "to");
        if (error != null) return Fail(error);
        return From(await Agent.QueryAsync("analyticszonedwell", null, args, null, ct).ConfigureAwait(false));
    }

    [McpServerTool(Name = "get_analytics_speeds", ReadOnly = true)]
    [Description("The speeds timed by a speed measurement: rows of [time, metres a second, 1 = first line to second / 0 = the other way].")]
    public async Task<CallToolResult> GetAnalyticsSpeeds(
        [Description("The speed measurement's name or id (get_analytics_setup, counters.traps)")] string measurement,
        [Description("Start of the window, " + TimeHelp)] string from = "",
        [Description("End of the window, " + TimeHelp)] string to = "",
        [Description("Object class such as car; empty = all")] string label = "",
        CancellationToken ct = default)
    {
        var counters = await Agent.QueryAsync("analyticscounters", null, null, null, ct).ConfigureAwait(false);
        if (!counters.Success) return Fail(counters.ErrorMessage);
        var id = IdByName(counters.Value["traps"], measurement);
        if (id == null) return Fail("No speed measurement '" + measurement + "'");
        var args = new Dictionary<string, string> { ["id"] = id, ["label"] = label ?? "" };
        var error = Window(args, from, to, "from", "to");
        if (error != null) return Fail(error);
        return From(await Agent.QueryAsync("analyticsspeed", null, args, null, ct).ConfigureAwait(false));
    }

    [McpServerTool(Name = "get_analytics_conversion", ReadOnly = true)]
    [Description("Visitors over entrance lines set against the sales figures kept on the server: conversion rate and spend per visitor, per day or hour.")]
    public async Task<CallToolResult> GetAnalyticsConversion(
        [Description("The sales figure set's id (get_analytics_setup, sales)")] string sales,
        [Description("Entrance line source ids, comma separated")] string sources,
        [Description("Start of the window, " + TimeHelp)] string from = "",
        [Description("End of the window, " + TimeHelp)] string to = "",
        [Description("day or hour")] string step = "day",
        [Description("Object class; empty = person")] string label = "",
        CancellationToken ct = default)
    {
        var args = new Dictionary<string, string> { ["id"] = sales ?? "", ["sources"] = sources ?? "", ["step"] = step ?? "day", ["label"] = label ?? "", ["tz"] = TzMinutes() };
        var error = Window(args, from, to, "from", "to");
        if (error != null) return Fail(error);
        return From(await Agent.QueryAsync("analyticsconversion", null, args, null, ct).ConfigureAwait(false));
    }

    // The server's offset from UTC in minutes, where its days start.
    private static string TzMinutes() => ((int)TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes).ToString(CultureInfo.InvariantCulture);

    // A page of recordings of the devices in a window, newest first.
    private async Task<(JsonNode page, string error)> Files(List<AgentDevice> devices, string from, string to, int limit, int offset, CancellationToken ct)
    {
        if (!TryMs(from, "from", out var f, out var error) || !TryMs(to, "to", out var t, out error))
            return (null, error);
        var body = new JsonObject
        {
            ["objects"] = new JsonArray(devices.Select(d => (JsonNode)new JsonObject { ["ot"] = d.Ot, ["oid"] = d.Oid }).ToArray()),
            ["offset"] = offset,
            ["limit"] = limit,
            ["winFromMs"] = f ?? -1,
            ["winToMs"] = t ?? -1,
            ["asc"] = false
        };
        var r = await Agent.QueryAsync("files-window", null, null, body.ToJsonString(), ct).ConfigureAwait(false);
        return r.Success ? (r.Value, null) : (null, r.ErrorMessage);
    }

    // A recording of the files list, readable: its device, file, local time, length, tags, alert.
    private static JsonObject Describe(JsonObject item, AgentDevice device) => new()
    {
        ["camera"] = device?.Name ?? "",
        ["fn"] = item["fn"]?.DeepClone(),
        ["time"] = LocalTime(item["c"]),
        ["seconds"] = item["d"]?.DeepClone(),
        ["tags"] = item["tg"]?.DeepClone(),
        ["alert"] = (int?)item["ca"] == 1
    };
}
