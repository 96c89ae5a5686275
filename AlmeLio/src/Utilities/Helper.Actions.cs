using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using AlmeLio.Objects;
using AlmeLio.Objects.Helpers;
using ConfigurationData;

namespace AlmeLio.Utilities
{
    public static partial class Helper
    {
        /// <summary>Task types whose first parameter names a file in a data folder (no paths allowed).</summary>
        public static readonly HashSet<string> WebRestrictedAlertTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "S", "ATC", "EXE" };

        /// <summary>The events (action conditions) every device raises, with their display names.</summary>
        private static readonly (string Code, string Name)[] CommonConditions =
        {
            ("alert", "Alert"), ("alertstopped", "Alert stopped"), ("manualalert", "Manual alert"),
            ("detected", "Detected"), ("detectedstopped", "Detection stopped"),
            ("disconnect", "Disconnected"), ("reconnect", "Reconnected"), ("reconnectfailed", "Reconnect failed"),
            ("recordingstarted", "Recording started"), ("recordingstopped", "Recording stopped"), ("recordingfailed", "Recording failed"),
            ("enable", "Switched on"), ("disable", "Switched off")
        };

        /// <summary>The events only cameras raise.</summary>
        private static readonly (string Code, string Name)[] CameraConditions =
        {
            ("objectfound", "Object found"), ("objectnotfound", "Object not found"),
            ("facerecognized", "Face recognized"), ("facenotrecognized", "Face not recognized"),
            ("licenseplaterecognized", "License plate recognized"), ("licenseplatenotrecognized", "License plate not recognized"),
            ("scenerecognised", "Scene recognized"), ("askairecognised", "AI question answered yes"), ("askairesult", "AI question answered"),
            ("aidescribereceived", "AI description received"), ("covered", "Camera covered"), ("loiterdetected", "Loitering detected"),
            ("timelapsestarted", "Timelapse started"), ("timelapsestopped", "Timelapse stopped"),
            ("aiup", "AI server available"), ("aidown", "AI server unavailable")
        };

        /// <summary>The events only microphones raise.</summary>
        private static readonly (string Code, string Name)[] MicrophoneConditions =
        {
            ("soundrecognized", "Sound recognized")
        };

        /// <summary>The task types, with their display names and whether they need a camera.</summary>
        private static readonly (string Code, string Name, bool Camera)[] TaskTypes =
        {
            ("E", "Send email", false), ("EMP4", "Send email with recording", false), ("PM", "Push notification", false),
            ("SMS", "Send SMS", false), ("URL", "Call URL", false), ("MQTT", "Send MQTT message", false), ("MQTTIMAGE", "Send MQTT image", true),
            ("S", "Play sound", false), ("ATC", "Play sound through camera", true), ("SP", "Speak", false), ("SPTC", "Speak through camera", true),
            ("SPBR", "Speak through browser", false), ("BA", "Browser alert", false), ("NM", "Network message", false),
            ("TRGR", "Trigger recording", false), ("STARTR", "Start recording", false), ("STOPR", "Stop recording", false),
            ("TP", "Take photo", true), ("TA", "Trigger alert", false), ("TD", "Trigger detect", false), ("TAD", "Trigger alert (device)", false),
            ("T", "Tag recording", false), ("PRESET", "PTZ preset or command", true),
            ("SOO", "Switch on", false), ("SOF", "Switch off", false), ("EAL", "Enable alerts", false), ("DAL", "Disable alerts", false),
            ("EDT", "Enable detector", false), ("DDT", "Disable detector", false), ("EOD", "Enable object detection", true), ("DOD", "Disable object detection", true),
            ("EF", "Enable face recognition", true), ("DF", "Disable face recognition", true), ("ELPR", "Enable plate recognition", true), ("DLPR", "Disable plate recognition", true),
            ("EOAI", "Enable AI", true), ("DOAI", "Disable AI", true), ("TOBJECT", "Run object detection", true), ("TFACE", "Run face recognition", true),
            ("TLPR", "Run plate recognition", true), ("TASKAI", "Ask AI", true), ("TAUDIO", "Run sound recognition", false),
            ("EPTRL", "Start PTZ patrol", true), ("DPTRL", "Stop PTZ patrol", true), ("STARTTL", "Start timelapse", true), ("STOPTL", "Stop timelapse", true),
            ("STARTRTMP", "Start RTMP stream", false), ("STOPRTMP", "Stop RTMP stream", false), ("ESR", "Enable schedule", false), ("DSR", "Disable schedule", false),
            ("AREA", "Switch detector area", true), ("UICV", "Show camera in viewer", false), ("TR", "Trigger recording (other device)", false),
            ("TM", "Trigger motion", false), ("SM", "Send message", false), ("FTP", "FTP upload", true), ("CLOUD", "Cloud upload", false), ("B", "Beep", false),
            ("SWP", "Apply profile", false), ("ARM", "Arm", false), ("DISARM", "Disarm", false), ("D", "Wait", false),
            ("LOG", "Write to log", false), ("EXE", "Run command", false)
        };

        /// <summary>True for a known task type.</summary>
        public static bool IsTaskCode(string code)
        {
            return !string.IsNullOrEmpty(code) && TaskTypes.Any(t => string.Equals(t.Code, code, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The display name of a task type in a language (its code when unknown).</summary>
        public static string TaskName(string code, string lang)
        {
            var t = TaskTypes.FirstOrDefault(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase));
            return t.Code == null ? code ?? "" : LocRm.GetString("task." + t.Code, lang, t.Name);
        }

        /// <summary>The events a device can raise: the common ones, its kind's, its plugin's and its own tasks.</summary>
        public static List<string> ConditionCodes(IAgentControl device)
        {
            var list = CommonConditions.Select(c => c.Code).ToList();
            if (device is Camera)
                list.AddRange(CameraConditions.Select(c => c.Code));
            else if (device is Microphone)
                list.AddRange(MicrophoneConditions.Select(c => c.Code));
            if (device?.PluginEvents != null)
                list.AddRange(device.PluginEvents.Where(e => !string.IsNullOrEmpty(e)));
            if (device?.Tasks != null)
                list.AddRange(device.Tasks.Where(e => !string.IsNullOrEmpty(e)));
            return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static string ConditionName(string code, string lang)
        {
            var c = CommonConditions.Concat(CameraConditions).Concat(MicrophoneConditions).FirstOrDefault(p => p.Code == code);
            return LocRm.GetString("condition." + code, lang, c.Code == null ? code : c.Name);
        }

        /// <summary>The conditions a device offers in the action editor: JSON option objects, comma separated.</summary>
        public static string AvailableConditionsJson(string lang, IAgentControl device)
        {
            return string.Join(",", ConditionCodes(device).Select(c => "{\"text\":" + JsonSerializer.Serialize(ConditionName(c, lang)) + ",\"value\":" + JsonSerializer.Serialize(c) + "}"));
        }

        /// <summary>The tasks a device offers in the action editor (camera tasks only on cameras): JSON option objects, comma separated.</summary>
        public static string AvailableTasksJson(string lang, IAgentControl device)
        {
            bool camera = device is Camera;
            return string.Join(",", TaskTypes.Where(t => camera || !t.Camera)
                .Select(t => "{\"text\":" + JsonSerializer.Serialize(TaskName(t.Code, lang)) + ",\"value\":" + JsonSerializer.Serialize(t.Code) + "}"));
        }

        /// <summary>A one-line description of an action: when it runs and what its tasks do (HTML-encoded when html).</summary>
        public static string ActionSummary(objectsActionsEntry action, string lang, IAgentControl device, bool html = true)
        {
            var sb = new StringBuilder();
            sb.Append(ConditionName(action.mode ?? "", lang));
            if (!string.IsNullOrEmpty(action.tags))
                sb.Append(" (").Append(action.tags).Append(')');
            sb.Append(": ");
            var tasks = (action.actionEntries ?? new List<objectsActionsEntryEntry>())
                .Select(e => ActionSummary(e, lang, device, false));
            sb.Append(string.Join(", ", tasks));
            if (!action.active)
                sb.Append(" [").Append(LocRm.GetString("off", lang, "off")).Append(']');
            string s = sb.ToString();
            return html ? WebUtility.HtmlEncode(s) : s;
        }

        /// <summary>A one-line description of one task of an action: the task and its first parameter (HTML-encoded when html).</summary>
        public static string ActionSummary(objectsActionsEntryEntry task, string lang, IAgentControl device, bool html = true)
        {
            string s = TaskName(task.type, lang) + (string.IsNullOrEmpty(task.param1) ? "" : " " + task.param1);
            return html ? WebUtility.HtmlEncode(s) : s;
        }

        /// <summary>The commands remote control offers: the files in the data folder's Commands folder, by name.</summary>
        public static List<string> CommandFriendlyOptions()
        {
            string dir = Path.Combine(Statics.AppDataPath, "Commands");
            if (!Directory.Exists(dir))
                return new List<string>();
            return Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Runs the command file with this index in CommandFriendlyOptions' order.</summary>
        public static Task ExecuteCommand(int id)
        {
            var commands = CommandFriendlyOptions();
            if (id < 0 || id >= commands.Count)
                throw new ArgumentOutOfRangeException(nameof(id), id, "No such command");
            string path = Path.Combine(Statics.AppDataPath, "Commands", commands[id]);
            Logger.LogMessage("Running command " + commands[id], null, nameof(ExecuteCommand));
            var psi = new ProcessStartInfo(path) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(path) };
            using (Process.Start(psi))
            {
            }
            return Task.CompletedTask;
        }
    }
}
