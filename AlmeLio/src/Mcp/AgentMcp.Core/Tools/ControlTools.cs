using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AgentMcp.Core.Services;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace AgentMcp.Core.Tools;

/// <summary>Tools that change something on the Agent: its commands, and Analytics' counters, alerts and sales figures.</summary>
[McpServerToolType]
public sealed class ControlTools : AgentTools
{
    public ControlTools(IAgentServiceProvider provider) : base(provider)
    {
    }

    [McpServerTool(Name = "control_api", Destructive = false)]
    [Description("Runs one read or control command of list_api_commands (arm, record, alerton, setsensitivity, setgroups, scheduleon...), on a device where it takes ot,oid. Configure commands have tools of their own.")]
    public async Task<CallToolResult> ControlApi(
        [Description("The command's name, as list_api_commands gives it")] string command,
        [Description("Device name or ot:oid, for commands that take ot,oid")] string device = "",
        [Description("The command's other arguments by name, e.g. {\"what\":\"motion\",\"level\":\"lower\"}")] Dictionary<string, string> args = null,
        [Description("The JSON body, for commands whose arguments are body:{...}")] string body = "",
        CancellationToken ct = default)
    {
        command = (command ?? "").Trim().ToLowerInvariant();
        var caps = await Agent.QueryAsync("getcapabilities", null, null, null, ct).ConfigureAwait(false);
        if (!caps.Success) return Fail(caps.ErrorMessage);
        var info = (caps.Value["relayapi"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .FirstOrDefault(c => string.Equals(c["cmd"]?.ToString(), command, StringComparison.OrdinalIgnoreCase));
        if (info == null) return Fail("No command '" + command + "'; list_api_commands lists them");
        var tier = info["tier"]?.ToString();
        if (tier != "read" && tier != "control") return Fail("'" + command + "' is a " + tier + " command: use its own tool (create_rule, create_analytics_counter...)");

        var (d, error) = await DeviceAsync(device, false, ct).ConfigureAwait(false);
        if (error != null) return Fail(error);
        return From(await Agent.QueryAsync(command, d, args, string.IsNullOrWhiteSpace(body) ? null : body, ct).ConfigureAwait(false));
    }

    [McpServerTool(Name = "create_analytics_counter")]
    [Description("Creates an occupancy counter: {name, lines:[{camera (cameraIdent), line (the line's key from get_analytics_setup), in: right|left}], labels:[], capacity, reset: HH:mm, opentext, fulltext}. Crossing a line the 'in' way adds one, the other way takes one away.")]
    public Task<CallToolResult> CreateAnalyticsCounter([Description("The counter as a JSON object")] string counter, CancellationToken ct = default)
        => Post("analyticscounteradd", counter, "counter", ct);

    [McpServerTool(Name = "create_analytics_speed_measurement")]
    [Description("Creates a speed measurement from two counting lines a known distance apart: {name, camera (cameraIdent), first, second (line keys), distance (metres)}. Ask the user for the distance; never guess it.")]
    public Task<CallToolResult> CreateAnalyticsSpeedMeasurement([Description("The measurement as a JSON object")] string measurement, CancellationToken ct = default)
        => Post("analyticsspeedadd", measurement, "measurement", ct);

    [McpServerTool(Name = "create_analytics_alert")]
    [Description("Creates an analytics alert: {name, type (zonecount | queue | dwell | line | tailgating | occupancy | speed), camera, source or counter, direction (line: in | out | any), when (atleast | atmost), value, hold, cooldown (seconds), from, to (HH:mm, both empty = all day), labels:[], actions:[{type: notify} | {type: email, to} | {type: url, url}]}.")]
    public Task<CallToolResult> CreateAnalyticsAlert([Description("The alert as a JSON object")] string alert, CancellationToken ct = default)
        => Post("analyticsalertadd", alert, "alert", ct);

    [McpServerTool(Name = "update_analytics_counter")]
    [Description("Changes an occupancy counter found by its name: only the fields given change (for example the 'in' way of a line that counts the wrong way).")]
    public Task<CallToolResult> UpdateAnalyticsCounter(
        [Description("The counter's name")] string name,
        [Description("The fields to change, as a JSON object")] string changes,
        CancellationToken ct = default)
        => Update("analyticscounters", "counters", "analyticscounterupdate", name, changes, ct);

    [McpServerTool(Name = "update_analytics_speed_measurement")]
    [Description("Changes a speed measurement found by its name: only the fields given change.")]
    public Task<CallToolResult> UpdateAnalyticsSpeedMeasurement(
        [Description("The measurement's name")] string name,
        [Description("The fields to change, as a JSON object")] string changes,
        CancellationToken ct = default)
        => Update("analyticscounters", "traps", "analyticscounterupdate", name, changes, ct);

    [McpServerTool(Name = "update_analytics_alert")]
    [Description("Changes an analytics alert found by its name: only the fields given change ('8 instead of 5' = value 8, 'switch it off for now' = enabled false).")]
    public Task<CallToolResult> UpdateAnalyticsAlert(
        [Description("The alert's name")] string name,
        [Description("The fields to change, as a JSON object")] string changes,
        CancellationToken ct = default)
        => Update("analyticsalerts", "alerts", "analyticsalertupdate", name, changes, ct);

    [McpServerTool(Name = "delete_analytics_counter", Destructive = true)]
    [Description("Deletes an occupancy counter or speed measurement found by its name. Only when the user asks.")]
    public async Task<CallToolResult> DeleteAnalyticsCounter([Description("The counter's or measurement's name")] string name, CancellationToken ct = default)
    {
        var list = await Agent.QueryAsync("analyticscounters", null, null, null, ct).ConfigureAwait(false);
        if (!list.Success) return Fail(list.ErrorMessage);
        var id = IdByName(list.Value["counters"], name) ?? IdByName(list.Value["traps"], name);
        if (id == null) return Fail("No counter or speed measurement '" + name + "'");
        return From(await Agent.QueryAsync("analyticscounterdelete", null, new Dictionary<string, string> { ["id"] = id }, null, ct).ConfigureAwait(false));
    }

    [McpServerTool(Name = "delete_analytics_alert", Destructive = true)]
    [Description("Deletes an analytics alert found by its name. Only when the user asks.")]
    public async Task<CallToolResult> DeleteAnalyticsAlert([Description("The alert's name")] string name, CancellationToken ct = default)
    {
        var list = await Agent.QueryAsync("analyticsalerts", null, null, null, ct).ConfigureAwait(false);
        if (!list.Success) return Fail(list.ErrorMessage);
        var id = IdByName(list.Value["alerts"], name);
        if (id == null) return Fail("No analytics alert '" + name + "'");
        return From(await Agent.QueryAsync("analyticsalertdelete", null, new Dictionary<string, string> { ["id"] = id }, null, ct).ConfigureAwait(false));
    }

    [McpServerTool(Name = "record_analytics_sales")]
    [Description("Records sales figures for conversion: {set (the set's name), step (day | hour), unit (currency), rows:[{date, amount, transactions}]} - 'we took 2400 from 96 sales yesterday' is one row.")]
    public Task<CallToolResult> RecordAnalyticsSales([Description("The figures as a JSON object")] string sales, CancellationToken ct = default)
        => Post("analyticssalesadd", sales, "sales", ct);

    // A configure command that takes a JSON object as its body.
    private async Task<CallToolResult> Post(string command, string json, string name, CancellationToken ct)
    {
        if (!TryObject(json, name, out var obj, out var error)) return Fail(error);
        return From(await Agent.QueryAsync(command, null, null, obj.ToJsonString(), ct).ConfigureAwait(false));
    }

    // Finds an entry of a list by its name and sends the changes with its id.
    private async Task<CallToolResult> Update(string listCommand, string listName, string command, string name, string changes, CancellationToken ct)
    {
        if (!TryObject(changes, "changes", out var obj, out var error)) return Fail(error);
        var list = await Agent.QueryAsync(listCommand, null, null, null, ct).ConfigureAwait(false);
        if (!list.Success) return Fail(list.ErrorMessage);
        var id = IdByName(list.Value[listName], name);
        if (id == null) return Fail("No " + listName.TrimEnd('s') + " '" + name + "'");
        obj["id"] = id;
        return From(await Agent.QueryAsync(command, null, null, obj.ToJsonString(), ct).ConfigureAwait(false));
    }
}
