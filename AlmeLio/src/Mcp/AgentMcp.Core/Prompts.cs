using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ModelContextProtocol.Server;

namespace AgentMcp.Core.Prompts;

/// <summary>
/// Ready-made workflows: the steps an assistant takes with the tools for a common request.
/// get_workflow returns the same text for clients that do not show prompts.
/// </summary>
[McpServerPromptType]
public sealed class AgentPrompts
{
    private static readonly Dictionary<string, Func<string, string>> Workflows = new(StringComparer.OrdinalIgnoreCase)
    {
        ["morning_briefing"] = _ =>
            "Brief me on last night. 1) get_activity_summary from 18:00 yesterday to now, every device. " +
            "2) get_alerts for the same window. 3) For the busiest cameras, get_events_overview for the window to see what happened. " +
            "4) Sum up in a few lines: what was seen where and when, anything unusual, and which recordings are worth a look (name the file and camera).",
        ["door_report"] = camera =>
            "Who came to the door" + For(camera) + "? 1) get_activity_summary for that camera over the window asked about (today if none). " +
            "2) list_videos for the camera in that window. 3) get_events_overview for the camera and window, and get_event_frames for recordings that need a closer look. " +
            "4) Report each visit: the time, who or what it was (person, delivery, vehicle) and how long they stayed. Offer once to set up a rule for next time.",
        ["wildlife_report"] = camera =>
            "What animals were seen" + For(camera) + "? 1) get_activity_summary over the window asked about (the last night if none) and look at the labels. " +
            "2) get_events_overview for the window, and get_event_frames for recordings with animal labels or motion without a label. " +
            "3) List each sighting with its time and camera and what the animal is, saying how sure you are.",
        ["camera_health"] = _ =>
            "Check the cameras. 1) control_api getstatus for the device counts. 2) control_api loadobjects for each device's state: online, connected, error message, recording, alerts. " +
            "3) control_api getsystemstats for CPU, memory and disk. 4) get_snapshot of any camera that is online but quiet, to see its picture. " +
            "5) Report what is wrong and what to do about it; say plainly when all is well.",
        ["day_in_review"] = camera =>
            "Review the day" + For(camera) + ". 1) get_activity_summary for today with bucket hour. 2) get_timeline for the busiest camera (or the one asked about) across the day. " +
            "3) get_alerts for today. 4) Tell the story of the day in order: when it was busy, what happened, what stood out.",
        ["counting_report"] = _ =>
            "Report the counts. 1) get_analytics_setup for the counting lines, zones and counters. 2) get_analytics_counts for the lines (lineright = in, lineleft = out) and zones over the period asked about (today if none), step hour or day. " +
            "3) get_analytics_live for who is in view now, and get_analytics_time_in_zone for time spent where it helps. " +
            "4) Give the totals, the busiest times and how they compare; say when Analytics has nothing set up to count with.",
        ["set_up_a_rule"] = request =>
            "Set up a rule" + (string.IsNullOrWhiteSpace(request) ? "" : " for: " + request) + ". 1) describe_rule_options for the devices involved: their events, detectors, tasks and what is not supported. " +
            "2) Pick the event (or at_time / every_minutes / quiet_minutes), any tags, a gate_prompt only for what no detector can name, and the tasks. " +
            "3) create_rule with preview=true and read the warnings and problems back to the user. 4) When they agree, create_rule again without preview, and say what it will do and when it ends. " +
            "list_rules, pause_rule and delete_rule manage rules later.",
    };

    /// <summary>The names of the workflows.</summary>
    public static IEnumerable<string> Names => Workflows.Keys;

    /// <summary>A workflow's steps by its name; null for an unknown name.</summary>
    public static string Workflow(string name, string argument = "")
    {
        return Workflows.TryGetValue((name ?? "").Trim(), out var w) ? w(argument) : null;
    }

    private static string For(string camera) => string.IsNullOrWhiteSpace(camera) ? "" : " on " + camera.Trim();

    [McpServerPrompt(Name = "morning_briefing"), Description("What happened overnight, in a few lines.")]
    public static string MorningBriefing() => Workflow("morning_briefing");

    [McpServerPrompt(Name = "door_report"), Description("Who came to the door, and when.")]
    public static string DoorReport([Description("The door camera")] string camera = "") => Workflow("door_report", camera);

    [McpServerPrompt(Name = "wildlife_report"), Description("Which animals the cameras saw.")]
    public static string WildlifeReport([Description("The camera to look at; empty = every camera")] string camera = "") => Workflow("wildlife_report", camera);

    [McpServerPrompt(Name = "camera_health"), Description("Which cameras are offline or failing, and the server's load.")]
    public static string CameraHealth() => Workflow("camera_health");

    [McpServerPrompt(Name = "day_in_review"), Description("The day told in order.")]
    public static string DayInReview([Description("The camera to follow; empty = the busiest")] string camera = "") => Workflow("day_in_review", camera);

    [McpServerPrompt(Name = "counting_report"), Description("People and vehicle counts from Analytics.")]
    public static string CountingReport() => Workflow("counting_report");

    [McpServerPrompt(Name = "set_up_a_rule"), Description("Turn a request into a standing rule, with a preview first.")]
    public static string SetUpARule([Description("What the rule should do")] string request = "") => Workflow("set_up_a_rule", request);
}
