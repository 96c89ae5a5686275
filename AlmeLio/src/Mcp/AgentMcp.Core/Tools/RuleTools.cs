using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AgentMcp.Core.Services;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace AgentMcp.Core.Tools;

/// <summary>Tools for the standing rules the server runs on its own (the Agent's assistant rules).</summary>
[McpServerToolType]
public sealed class RuleTools : AgentTools
{
    public RuleTools(IAgentServiceProvider provider) : base(provider)
    {
    }

    [McpServerTool(Name = "describe_rule_options", ReadOnly = true)]
    [Description("What a rule can use on this server: local time, per device the events it raises and its detectors, enrolled faces, sound files, profiles, the tasks a rule can run with their parameters, and what is not supported with what to offer instead. Call it before create_rule.")]
    public async Task<CallToolResult> DescribeRuleOptions(
        [Description("Device names or ot:oid, comma separated; empty = every enabled device")] string devices = "",
        CancellationToken ct = default)
    {
        return From(await Agent.QueryAsync("getruleoptions", null, new Dictionary<string, string> { ["devices"] = devices ?? "" }, null, ct).ConfigureAwait(false));
    }

    [McpServerTool(Name = "list_rules", ReadOnly = true)]
    [Description("The rules: ident, instruction, summary, what/when/then, whether active, how often they ran.")]
    public async Task<CallToolResult> ListRules(CancellationToken ct = default)
    {
        return From(await Agent.QueryAsync("listrules", null, null, null, ct).ConfigureAwait(false));
    }

    [McpServerTool(Name = "create_rule")]
    [Description("Turns a sentence into a standing rule the server runs with no assistant connected: on a detector event (optionally confirmed by a question to the vision AI), at a set time (at_time), every so often (every_minutes), or on something NOT happening (quiet_minutes, or at_time with quiet_since); for devices, a group, a location or the system; running tasks such as notify, speak, record, PTZ, call a URL or apply a profile. Give preview=true to see what it would do without saving it.")]
    public async Task<CallToolResult> CreateRule(
        [Description("The user's request, in their words")] string instruction,
        [Description("The tasks as a JSON array of {\"type\":CODE, <param name>:value} (codes and parameters from describe_rule_options)")] string tasks,
        [Description("Device names or ot:oid, comma separated (or give scope)")] string devices = "",
        [Description("system, all, group:<name> or location:<name> instead of devices")] string scope = "",
        [Description("The event that triggers it (describe_rule_options lists each device's events); for a quiet rule, the event that should have happened")] string @event = "",
        [Description("Tags the event must carry, comma separated (e.g. person,car)")] string tags = "",
        [Description("or (any tag, the default) or and (all tags)")] string tag_rule = "",
        [Description("A question for the vision AI about the picture; without keywords it is answered YES or NO")] string gate_prompt = "",
        [Description("Keywords the AI's answer must contain, comma separated")] string keywords = "",
        [Description("yes (the default) or no: run the tasks when a YES/NO question is answered so")] string act_on = "",
        [Description("Run at this time of day: HH:mm, sunrise or sunset with an optional offset (sunset+30)")] string at_time = "",
        [Description("Run every this many minutes (1-1440)")] int every_minutes = 0,
        [Description("Fire when the event has not happened for this many minutes (2-10080)")] int quiet_minutes = 0,
        [Description("With at_time: fire when the event has not happened since this time (HH:mm)")] string quiet_since = "",
        [Description("Start of a daily window: HH:mm, sunrise or sunset with an optional offset")] string start = "",
        [Description("End of the daily window")] string end = "",
        [Description("Days, comma separated (mon,tue...); empty = every day")] string days = "",
        [Description("Only on this date, yyyy-MM-dd")] string date = "",
        [Description("Ends after this many hours")] double hours = 0,
        [Description("Ends at this time (ISO 8601, server local time)")] string until = "",
        [Description("Stops after this many runs; 0 = no limit")] int max_runs = 0,
        [Description("ever: the run limit is for good, not for each time the window opens")] string per = "",
        [Description("At most this many AI questions an hour")] int ai_calls_per_hour = 0,
        [Description("Describe the rule without saving it")] bool preview = false,
        CancellationToken ct = default)
    {
        JsonArray then;
        try
        {
            then = JsonNode.Parse(string.IsNullOrWhiteSpace(tasks) ? "[]" : tasks) as JsonArray;
        }
        catch (JsonException)
        {
            then = null;
        }
        if (then == null)
            return Fail("tasks must be a JSON array of tasks");

        var body = new JsonObject { ["instruction"] = instruction ?? "", ["then"] = then, ["preview"] = preview };
        if (!string.IsNullOrWhiteSpace(scope))
            body["scope"] = scope.Trim();
        else
            body["devices"] = new JsonArray(Csv(devices).Select(d => (JsonNode)d).ToArray());

        var what = new JsonObject();
        if (!string.IsNullOrWhiteSpace(@event)) what["event"] = @event.Trim();
        if (!string.IsNullOrWhiteSpace(tags)) what["tags"] = new JsonArray(Csv(tags).Select(t => (JsonNode)t).ToArray());
        if (!string.IsNullOrWhiteSpace(tag_rule)) what["tagrule"] = tag_rule.Trim();
        if (!string.IsNullOrWhiteSpace(gate_prompt))
        {
            var gate = new JsonObject { ["prompt"] = gate_prompt };
            if (!string.IsNullOrWhiteSpace(keywords)) gate["keywords"] = new JsonArray(Csv(keywords).Select(k => (JsonNode)k).ToArray());
            if (!string.IsNullOrWhiteSpace(act_on)) gate["on"] = act_on.Trim();
            what["gate"] = gate;
        }
        body["what"] = what;

        var when = new JsonObject();
        var dayList = new JsonArray(Csv(days).Select(d => (JsonNode)d).ToArray());
        if (!string.IsNullOrWhiteSpace(at_time))
            when["at"] = new JsonObject { ["time"] = at_time.Trim(), ["days"] = dayList };
        else if (!string.IsNullOrWhiteSpace(start) || !string.IsNullOrWhiteSpace(end) || dayList.Count > 0)
            when["window"] = new JsonObject { ["start"] = start ?? "", ["end"] = end ?? "", ["days"] = dayList };
        if (every_minutes > 0) when["every_minutes"] = every_minutes;
        if (quiet_minutes > 0) when["quiet_minutes"] = quiet_minutes;
        if (!string.IsNullOrWhiteSpace(quiet_since)) when["quiet_since"] = quiet_since.Trim();
        if (!string.IsNullOrWhiteSpace(date)) when["date"] = date.Trim();
        if (hours > 0) when["hours"] = hours;
        if (!string.IsNullOrWhiteSpace(until)) when["until"] = until.Trim();
        if (when.Count > 0) body["when"] = when;

        var guards = new JsonObject();
        if (max_runs > 0) guards["maxruns"] = max_runs;
        if (!string.IsNullOrWhiteSpace(per)) guards["per"] = per.Trim();
        if (ai_calls_per_hour > 0) guards["airate"] = ai_calls_per_hour;
        if (guards.Count > 0) body["guards"] = guards;

        return From(await Agent.QueryAsync("createrule", null, null, body.ToJsonString(), ct).ConfigureAwait(false));
    }

    [McpServerTool(Name = "pause_rule")]
    [Description("Pauses a rule, or with paused=false resumes it (which re-arms its run limit).")]
    public async Task<CallToolResult> PauseRule(
        [Description("The rule's ident (list_rules)")] string rule,
        [Description("true pauses, false resumes")] bool paused = true,
        CancellationToken ct = default)
    {
        return From(await Agent.QueryAsync(paused ? "pauserule" : "resumerule", null, new Dictionary<string, string> { ["ident"] = rule ?? "" }, null, ct).ConfigureAwait(false));
    }

    [McpServerTool(Name = "delete_rule", Destructive = true)]
    [Description("Deletes a rule and everything it created. Only when the user asks.")]
    public async Task<CallToolResult> DeleteRule([Description("The rule's ident (list_rules)")] string rule, CancellationToken ct = default)
    {
        return From(await Agent.QueryAsync("deleterule", null, new Dictionary<string, string> { ["ident"] = rule ?? "" }, null, ct).ConfigureAwait(false));
    }

    private static IEnumerable<string> Csv(string s) => (s ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
}
