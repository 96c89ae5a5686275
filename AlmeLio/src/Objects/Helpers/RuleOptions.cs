/*
 * Builds the JSON description an assistant reads before writing automation rules, and turns the
 * tasks it then asks for into stored action entries. Json gathers server state from Statics,
 * describes each device through DeviceJson and each entry of Tasks through TaskJson, and adds the
 * Supported and Unsupported request lists. BuildTask works in the other direction: it looks the
 * requested code up in the same Tasks table with Find and normalises each parameter by its Kind
 * into a numbered slot. It appends warnings that do not block the task to a problems list the
 * caller owns. Sound files, profiles, PTZ commands and talk checks read live server state at call
 * time, so the same request can pass or warn depending on when it is made.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlmeLio.SignalR;
using AlmeLio.Utilities;
using static AlmeLio.Statics;

namespace AlmeLio.Objects.Helpers
{
    /// <summary>
    /// What an assistant may put in an automation rule, and how: the
    /// server's state, each device's detectors and events, and the tasks
    /// a rule can run with their parameters. BuildTask checks a requested
    /// task against the same list rather than trusting the assistant to
    /// have read it.
    /// </summary>
    public static class RuleOptions
    {
        /// <summary>
        /// Appended to the note of free-text parameters that expand placeholders, so the assistant
        /// sees the same token list wherever a message, URL, payload or log line is written.
        /// </summary>
        const string Tokens = "Tokens: {NAME} device, {TAGS} what matched, {AI} the AI's reply, {TIME}, {DATE}.";

        /// <summary>
        /// The device's alert mode as an assistant sees it: an AI trigger
        /// counts as actions only.
        /// </summary>
        private static string AlertMode(IAgentControl d)
        {
            // Only Camera and Microphone carry an alerts mode; any other control yields an empty
            // string here.
            string mode = d is Camera cc ? cc.CameraObject.alerts.mode : d is Microphone mc ? mc.MicrophoneObject.alerts.mode : "";
            if (mode == "aitrigger")
                return "actionsonly";

            // A null mode on a camera or microphone also becomes an empty string, so the
            // alert_mode field is never null.
            return mode ?? "";
        }

        /// <summary>
        /// The motion detector's sensitivity on the 1-100 scale
        /// setsensitivity uses: higher = more alerts. Hikvision keeps its
        /// sensitivity on the camera in a 0-100 range already on that
        /// scale. Reolink, ONVIF and MQTT detectors take the camera's own
        /// setting, so there is none to report. Null where detection is
        /// switched off outright.
        /// </summary>
        public static int? MotionSensitivity(ConfigurationData.objectsCamera c)
        {
            // The type is lower-cased and a null type is treated as empty, so "ONVIF" and "onvif"
            // take the same branch and a missing type falls through to the default.
            switch ((c.detector.type ?? "").ToLowerInvariant())
            {
                case "none":
                    return null;
                case "onvif":
                case "reolink":
                case "mqtt":
                    return null;
                case "hikvision":
                    return c.detector.hikvisionSensitivity;
                // A person detector reports the inverse of its minimum confidence: a
                // minpersonconfidence of 40 gives 60, so a higher reported sensitivity means
                // lower-confidence people are accepted.
                case "people":
                    return 100 - c.detector.minpersonconfidence;
                // Every other type inverts minsensitivity and rounds it: a minsensitivity of 20.4
                // gives 100 - 20.4 = 79.6, reported as 80. This is the same
                // higher-means-more-alerts scale that the branch above returns unchanged.
                default:
                    return (int)Math.Round(100.0 - c.detector.minsensitivity);
            }
        }

        /// <summary>
        /// Where object detection looks, in words an assistant can say to
        /// the user.
        /// </summary>
        static string RunsOn(int mode)
        {
            // Maps the stored object-detection mode number to the word used in runs_on; any value
            // outside 0-2 reads as "none".
            switch (mode)
            {
                case 0:
                    return "detected";
                case 1:
                    return "alert";
                case 2:
                    return "interval";
                default:
                    return "none";
            }
        }

        /// <summary>
        /// A supported task's definition, by its code. Used to describe
        /// the tasks and to know which slots a task's parameters fill.
        /// </summary>
        public static TaskSpec Find(string code)
        {
            // The match ignores case, so "pm" finds the PM entry. A code that is not in Tasks
            // gives null, and BuildTask then stores the task without checking its parameters.
            return Tasks.FirstOrDefault(t => string.Equals(t.Code, code, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// What the assistant may build rules from and use them for, with
        /// each supported task's parameters worked out. Without a list of
        /// devices, every enabled device is described.
        /// </summary>
        public static string Json(List<IAgentControl> devices)
        {
            // An empty list is treated like null, so a caller cannot ask for a description of no
            // devices. Disabled devices are described only when they are passed in explicitly.
            if (devices == null || devices.Count == 0)
                devices = Statics.Controls.Where(c => c.IsEnabled).ToList();

            // Read once, so local_time and day come from the same instant.
            var now = DateTimeOffset.Now;
            // ArmTarget is compared with DateTime.UtcNow below, so it is treated as a UTC time,
            // and DateTime.MinValue means no exit delay is pending. For example, if the server is
            // armed and the target is 12.3 seconds ahead, Ceiling(12.3) gives 13. Math.Max keeps a
            // pending delay from showing as 0.
            var arming = Statics.ArmTarget;

            // The tree holds server state with explanatory notes, one object per device, one per
            // supported task, a note on task syntax, and the Supported and Unsupported request
            // lists. For groups, each device's comma-separated AccessGroups is split, trimmed,
            // stripped of empty names, de-duplicated ignoring case and sorted. So "Front, Garage"
            // on one device and "front" on another yield Front and Garage.
            var root = new JsonObject
            {
                ["server"] = new JsonObject
                {
                    ["local_time"] = now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture),
                    ["day"] = now.DayOfWeek.ToString(),
                    ["timezone"] = TimeZoneInfo.Local.Id,
                    ["sun_today"] = SunToday(),
                    ["armed"] = Statics.Conf.Armed,
                    ["arming_in_seconds"] = Statics.Conf.Armed && arming > DateTime.MinValue
                        ? Math.Max(1, (int)Math.Ceiling((arming - DateTime.UtcNow).TotalSeconds))
                        : 0,
                    ["armed_note"] = "Alerts only fire while armed. After arming there is an exit delay: while arming_in_seconds is above 0 the server IS armed but alerts are held back until it runs out - say 'armed, live in N seconds', not that arming failed",
                    ["account_connected"] = CommsFlow.Connected,
                    ["ai_provider"] = AIProviders(),
                    ["ai_note"] = "What answers a rule's question about an image (gate_prompt). 'none' = nothing is set up: the user adds one in Server Settings - AI Settings (Google Gemini has a free tier, key from aistudio.google.com/apikey; OpenAI, Claude, Ollama, LM Studio and vLLM work too). An assistant cannot do that step - it is an API key. Without it, offer the rule without the question and look through the recordings yourself when the user asks",
                    ["account_note"] = "Speech (SPTC, SP) and SMS need a connected selvirel.com account",
                    ["profiles"] = Arr(Statics.Profiles.Select(p => p.name)),
                    ["groups"] = Arr(Statics.Controls.ToList().SelectMany(c => (c.AccessGroups ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(g => g)),
                    ["locations"] = Arr(Statics.Locations.Select(l => l.name)),
                    ["system_events"] = Arr(new[] { "armed", "disarmed", "profileapplied", "uiconnected", "uidisconnected", "uinosessions" }),
                    ["scopes_note"] = "A rule can cover more than listed devices: scope 'all', 'group:<name>' or 'location:<name>' follows the group - a camera added to it later is covered, and the tasks run for whichever device raised the event. scope 'system' is a rule of the server itself: it runs on a system event or at a set time ('arm at 2pm', 'tell me when the system is disarmed') and needs no device; its tasks must name any device they act on. Put a device in a group with control_api setgroups add=<name>",
                    ["sounds"] = Arr(SoundFiles()),
                    ["faces"] = Arr(FaceNames()),
                    ["faces_note"] = "Names enrolled in the built-in face recognizer. Empty with an external face server: names cannot be checked here",
                },
                ["devices"] = new JsonArray(devices.Select(DeviceJson).ToArray()),
                ["tasks"] = new JsonArray(Tasks.Select(t => (JsonNode)TaskJson(t)).ToArray()),
                ["tasks_note"] = "In createrule 'then' / create_rule 'tasks' use {\"type\":CODE, <param name>:value}. "
                    + "A device parameter takes a device name or id ('2:1'); leave it out for the device the rule is on. "
                    + "Other task types exist in the Agent's Actions editor but are not offered here; running programs is never available to a rule",
                ["also_possible"] = new JsonArray(Supported.Select(u => (JsonNode)new JsonObject
                {
                    // Each Supported pair becomes a request/how object, in the order the array
                    // lists them.
                    ["request"] = u.Request,
                    ["how"] = u.How,
                }).ToArray()),
                ["unsupported"] = new JsonArray(Unsupported.Select(u => (JsonNode)new JsonObject
                {
                    // Unsupported pairs carry their alternative under "instead" rather than "how".
                    ["request"] = u.Request,
                    ["instead"] = u.Instead,
                }).ToArray()),
            };
            // Serialised with the default options, which means compact output on one line.
            return root.ToJsonString();
        }

        /// <summary>
        /// Renders one TaskSpec. The needs and params entries are left out when empty, so ARM comes
        /// out as just its type and description. Slot numbers are not exposed: the assistant passes
        /// values by name or as paramN.
        /// </summary>
        static JsonObject TaskJson(TaskSpec t)
        {
            var o = new JsonObject { ["type"] = t.Code, ["does"] = t.Does };
            if (t.Needs.Length > 0) o["needs"] = Arr(t.Needs);
            if (t.Params.Length > 0)
                o["params"] = new JsonArray(t.Params.Select(p =>
                {
                    var item = new JsonObject
                    {
                        ["name"] = p.Name,
                        ["kind"] = p.Kind,
                        ["required"] = p.Required,
                    };
                    // A note is left out when it is empty, which is the Param constructor's
                    // default.
                    if (!string.IsNullOrEmpty(p.Note)) item["note"] = p.Note;
                    return (JsonNode)item;
                }).ToArray());
            return o;
        }

        /// <summary>
        /// Describes one device: first the fields every control has, then, for a camera, its
        /// detector, object detection, PTZ and talk details, or, for a microphone, its sound
        /// recognition. A control that is neither still gets the common fields, and its kind reads
        /// as microphone because only type 2 reads as camera.
        /// </summary>
        static JsonObject DeviceJson(IAgentControl d)
        {
            // The id is "typeID:objectID", for example "2:1", the form tasks_note says a device
            // parameter accepts; BuildTask later stores the same pair with a comma instead.
            // alert_actions lists only this device's active actions that contain a TR or TA entry.
            // A null tags value becomes an empty string, and assistant_rule is true when the
            // action carries rule text.
            var o = new JsonObject
            {
                ["id"] = d.ObjectTypeID.ToString(CultureInfo.InvariantCulture) + ":" + d.ObjectID.ToString(CultureInfo.InvariantCulture),
                ["name"] = d.ObjectName,
                ["kind"] = d.ObjectTypeID == 2 ? "camera" : "microphone",
                ["enabled"] = d.IsEnabled,
                ["alerts_on"] = d.Alerts,
                ["motion_detector_on"] = d.Detect,
                // alert_mode decides what counts as an alert at all, and the
                // alert actions fire on every matching tag, so "alert me when
                // a car arrives" and "no alerts overnight" both depend on
                // seeing them before acting.
                ["alert_mode"] = AlertMode(d),
                ["alert_actions"] = new JsonArray(Statics.Actions
                    .Where(a => a.objectid == d.ObjectID && a.objecttypeid == d.ObjectTypeID && a.active
                        && a.actionEntries.Any(e => e.type == "TR" || e.type == "TA"))
                    .Select(a => (JsonNode)new JsonObject
                    {
                        ["event"] = a.mode,
                        ["tags"] = a.tags ?? "",
                        ["assistant_rule"] = !string.IsNullOrEmpty(a.rule),
                    }).ToArray()),
                ["alert_note"] = "alert_actions are the actions that raise an alert (an empty tags list fires on any object). With alert_mode 'actionsonly' nothing else raises one. To alert only on people: control_api setalertmode mode=actionsonly, then a rule on objectfound/person with task TA - and tell the user about any untagged alert_actions, which you cannot remove",
                ["schedule_on"] = d.ScheduleActive,
                ["schedule_note"] = "Rules with a time window or a date need the schedule on (control_api scheduleon)",
                ["email_on"] = d.Messaging,
                // Sorted, so the list is the same from run to run.
                ["events"] = Arr(Helper.ConditionCodes(d).OrderBy(c => c)),
            };
            // Camera-only details; the pattern match also gives typed access to CameraObject for
            // the nested configuration.
            if (d is Camera cam)
            {
                var obj = cam.CameraObject;
                o["motion_detector"] = new JsonObject
                {
                    ["on"] = obj.detector.enabled,
                    ["type"] = obj.detector.type,
                    ["sensitivity"] = MotionSensitivity(obj),
                    ["note"] = "Object detection in 'detected' mode only runs when this fires. "
                        + "type 'None' detects nothing: control_api setdetector (Simple) switches a working one on. "
                        + "sensitivity is 1-100, higher = more alerts (a new camera starts at 80): "
                        + "control_api setsensitivity what=motion level=lower|higher|<number>",
                };
                // min_confidence is the raw stored value, while setsensitivity takes level = 100 -
                // confidence, so a confidence of 70 is level 30.
                o["object_detection"] = new JsonObject
                {
                    ["on"] = obj.objectdetect.enabled,
                    ["min_confidence"] = obj.objectdetect.confidence,
                    ["min_confidence_note"] = "0-100; detections below it are ignored. "
                        + "control_api setsensitivity what=objects level=lower|higher|<number>, where level = 100 - confidence "
                        + "(higher level = more detections)",
                    ["runs_on"] = RunsOn(obj.objectdetect.mode),
                    ["runs_on_note"] = "'detected' = each time the motion detector fires, which a rule on objectfound needs "
                        + "(control_api setaimode ai=object mode=detected). 'alert' cannot feed an actionsonly alert mode",
                    ["finds"] = Arr(obj.objectdetect.findobject.ToLowerCaseList()),
                    ["can_find"] = Arr(ModelClasses(cam)),
                    ["note"] = "objectfound tags must be in 'finds'. "
                        + "Add one from 'can_find' with control_api setaifind add=<label>. "
                        + "For anything not in 'can_find' trigger on event 'detected' (motion) with gate_prompt",
                };
                o["face_recognition_on"] = obj.face.enabled;
                o["plate_recognition_on"] = obj.lpr.enabled;
                o["ai_questions_available"] = cam.AskAIAvailable;
                // Reads "none" when the camera has no AI question service configured. A provider
                // that is backing off is still named, with a suffix saying it is failing for now.
                o["ai_provider"] = cam.AskAIConfigured ? cam.AskAIProvider + (cam.AskAIBackingOff ? " (failing at the moment, retrying shortly)" : "") : "none";
                // talk uses the same test as BuildTask's "talk" need, and ptz is the same list
                // that PRESET commands are matched against.
                o["talk"] = HasTalk(cam);
                o["ptz"] = Arr(PtzCommands(cam));
                try { o["record_mode"] = ((Enums.RecordMode)obj.detector.recordmode).ToString(); }
                catch { /* an unknown value in an old config must not take the whole answer down */ }
            }
            // A microphone reports only whether sound recognition is listening and the lower-cased
            // labels it looks for.
            if (d is Microphone mic)
                o["sound_recognition"] = new JsonObject
                {
                    ["on"] = mic.MicrophoneObject.listen.enabled,
                    ["finds"] = Arr(mic.MicrophoneObject.listen.findobject.ToLowerCaseList()),
                };
            return o;
        }

        /// <summary>
        /// Which AI services the cameras that can ask a question are set
        /// up to use - the same lookup a rule's gate_prompt question runs
        /// against. 'none' when no camera has one.
        /// </summary>
        public static string AIProviders()
        {
            // Any exception while walking the controls is reported as "none", the same answer as
            // having no provider, so the rest of the description is still produced.
            try
            {
                // Across every camera, not only the selected one.
                var names = Controls.ToList().OfType<Camera>()
                    .Where(c => c.AskAIConfigured)
                    .Select(c => c.AskAIProvider)
                    .Where(n => !string.IsNullOrEmpty(n)).Distinct().OrderBy(n => n).ToList();
                // Names are de-duplicated and sorted, so two cameras on the same service list it
                // once: providers B, A, B give "A, B".
                return names.Count == 0 ? "none" : string.Join(", ", names);
            }
            catch { return "none"; }
        }

        /// <summary>
        /// Each value is the pair ScheduleController.SunTimes returns, formatted as "first /
        /// second"; index -1 asks for the default times.
        /// </summary>
        static JsonObject SunToday()
        {
            var o = new JsonObject();
            // The default times, then one entry for each location that has
            // coordinates.
            var def = ScheduleController.SunTimes(-1);
            o["default"] = Statics.FormatTime(def.Item1) + " / " + Statics.FormatTime(def.Item2) +
                " (no coordinates: set a location's latitude and longitude for real times)";
            for (int i = 0; i < Locations.Count; i++)
            {
                // Only a latlng with exactly one comma counts as coordinates: "51.5,-0.1" passes,
                // while an empty or null value splits into one part and is skipped. The loop index
                // is passed to SunTimes, so it has to match the location's position in Locations.
                if ((Locations[i].latlng ?? "").Split(',').Length != 2) continue;
                var t = ScheduleController.SunTimes(i);
                // Keyed by location name, so a later location with the same name replaces the
                // earlier entry.
                o[Locations[i].name] = Statics.FormatTime(t.Item1) + " / " + Statics.FormatTime(t.Item2);
            }
            return o;
        }

        /// <summary>
        /// Talk needs an audio model other than "None"; null and empty count as no talk. The same
        /// test drives the talk field, BuildTask's "talk" need and TalkCameras.
        /// </summary>
        public static bool HasTalk(Camera cam)
        {
            var model = cam.CameraObject.settings.audiomodel;
            return model != "None" && !string.IsNullOrEmpty(model);
        }

        /// <summary>
        /// The camera model's own names for what it can detect, in
        /// English - when the running ObjectController has them yet.
        /// Empty otherwise: this is only a hint.
        /// </summary>
        public static List<string> ModelClasses(Camera cam)
        {
            // The list stays empty when the camera has no ObjectController, the classes text is
            // empty or not a JSON array, or parsing throws.
            var list = new List<string>();
            try
            {
                var json = cam.ObjectController?.ClassesJSON("en");
                if (!string.IsNullOrEmpty(json) && JsonNode.Parse(json) is JsonArray arr)
                    foreach (var c in arr)
                    {
                        // Each element's "original" value is lower-cased to match the lower-cased
                        // finds list; elements without that value are skipped.
                        var name = c?["original"]?.ToString();
                        if (!string.IsNullOrEmpty(name)) list.Add(name.ToLowerInvariant());
                    }
            }
            catch { /* a classes file the server cannot read is not worth failing over */ }
            return list;
        }

        public static List<string> PtzCommands(Camera cam)
        {
            try
            {
                // Names are de-duplicated case-sensitively and kept in the camera's order. A
                // camera with no PTZ or no command list gives an empty list.
                return cam.PTZ?.PTZCommands?.Select(p => p.Name).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList()
                       ?? new List<string>();
            }
            catch { return new List<string>(); }
        }

        public static List<string> FaceNames()
        {
            try
            {
                // Blank names are dropped, and duplicates are removed ignoring case, keeping the
                // first spelling met. A missing face store gives an empty list.
                return Statics.Faces?.faces?.Select(f => f.Name).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                       ?? new List<string>();
            }
            catch { return new List<string>(); }
        }

        public static List<string> SoundFiles()
        {
            try
            {
                // The folder sits under the app data path; a missing folder means there are no
                // sounds, not an error.
                var dir = Path.Combine(Statics.AppDataPath, "sounds");
                if (!Directory.Exists(dir)) return new List<string>();
                // Only bare file names are returned, filtered to .wav, .mp3 and .ogg ignoring
                // case, and sorted. BuildTask stores one of these names as a sound parameter.
                return Directory.GetFiles(dir).Select(Path.GetFileName)
                    .Where(f => f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f).ToList();
            }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// Wraps each string as a JSON string value; every list in the description goes through
        /// this.
        /// </summary>
        static JsonArray Arr(System.Collections.Generic.IEnumerable<string> items)
        {
            return new JsonArray(items.Select(i => (JsonNode)JsonValue.Create(i)).ToArray());
        }

        /// <summary>
        /// Turn one task from a createrule/updaterule request into a
        /// stored action entry.
        ///
        /// An error that makes the task unusable is returned; the other
        /// problems travel back so the response shows them, and the
        /// assistant fixes its own request rather than discovering later
        /// that a rule does nothing.
        /// </summary>
        public static string BuildTask(JsonObject t, List<IAgentControl> ruleDevices, List<string> problems, out ConfigurationData.objectsActionsEntryEntry entry)
        {
            // entry stays null on every early return, so a caller has to check the returned error
            // before using it.
            entry = null;
            // The type is trimmed and upper-cased, so " pm " becomes "PM". A missing type becomes
            // an empty string and fails the code check below.
            var type = (((JsonNode)t["type"])?.ToString() ?? "").Trim().ToUpperInvariant();
            // Helper.IsTaskCode decides which codes are accepted at all. A code it accepts that is
            // not in Tasks gets no parameter checks below.
            if (!Helper.IsTaskCode(type))
                return "Unknown task type '" + type + "'. getruleoptions lists the tasks a rule can run";

            // Slot 0 is unused, so a Param's Slot indexes the array directly. A missing paramN key
            // becomes an empty string rather than null, so the Length checks below never meet
            // null.
            var p = new string[7]; // params are numbered 1-6
            for (int n = 1; n <= 6; n++)
                p[n] = ((JsonNode)t["param" + n])?.ToString() ?? "";

            // Without a spec, the six raw strings are stored as given and no need or PTZ checks
            // run.
            var spec = Find(type);
            if (spec != null)
            {
                foreach (var par in spec.Params)
                {
                    // A parameter may be given by its name instead of as paramN.
                    if (p[par.Slot].Length == 0 && t[par.Name] != null)
                        p[par.Slot] = ((JsonNode)t[par.Name]).ToString();
                    // v is the trimmed value used for the checks. The untrimmed text stays in the
                    // slot for kinds the switch does not rewrite, such as text, url and int.
                    var v = p[par.Slot].Trim();
                    // An empty value ends the handling of this parameter. A required one fails the
                    // whole task and quotes its note, and an optional one keeps an empty slot. A
                    // device or camera slot is first set to -1,-1, so TRGR with no device stores
                    // "-1,-1" in param1.
                    if (v.Length == 0)
                    {
                        // A device parameter may always be left out: it means
                        // the device the rule is on.
                        if (par.Kind == "device" || par.Kind == "camera")
                            p[par.Slot] = "-1,-1";
                        if (!par.Required) continue;
                        return $"Task {type} needs '{par.Name}'" + (par.Note.Length > 0 ? " (" + par.Note + ")" : "");
                    }
                    // Only device, camera, sound, profile, bool and int are resolved or checked
                    // here. Other kinds are stored as given, and ptz is matched later against the
                    // camera's commands.
                    switch (par.Kind)
                    {
                        case "device":
                        case "camera":
                            // The pair -1,-1 means "the device the event happened
                            // on"; "this" is a plain-English alias for the same.
                            if (v == "-1,-1" || v.Equals("this", StringComparison.OrdinalIgnoreCase))
                            {
                                p[par.Slot] = "-1,-1"; // "this device", whatever the rule's device is
                                continue;
                            }
                            // ResolveDevice takes the colon form, so "2,1" is looked up as "2:1";
                            // a name without commas passes through unchanged.
                            var dev = AssistantRules.ResolveDevice(JsonValue.Create(v.Replace(',', ':')));
                            // An unknown device fails the whole task, whereas a missing sound or
                            // profile only adds a problem.
                            if (dev == null) return $"Task {type}: device '{v}' not found";
                            // A task that needs a camera cannot act on a microphone.
                            if (par.Kind == "camera" && !(dev is Camera))
                                return $"Task {type}: '{dev.ObjectName}' is not a camera";
                            // Stored as ids, not names: names can repeat across a server.
                            p[par.Slot] = dev.ObjectTypeID.ToString(CultureInfo.InvariantCulture) + "," + dev.ObjectID.ToString(CultureInfo.InvariantCulture);
                            break;
                        case "sound":
                            // The exact file name is tried first, then the name without its
                            // extension, so "bark" finds "bark.wav". If two files share a stem,
                            // the first in sorted order wins: with bark.mp3 and bark.wav both
                            // present, "bark" picks bark.mp3.
                            var file = SoundFiles().FirstOrDefault(f => f.Equals(v, StringComparison.OrdinalIgnoreCase))
                                       ?? SoundFiles().FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(v, StringComparison.OrdinalIgnoreCase));
                            if (file == null)
                            {
                                var have = SoundFiles();
                                problems.Add($"There is no sound file '{v}'. Available: {(have.Count > 0 ? string.Join(", ", have) : "none")}. "
                                    + "The user adds sound files to the 'sounds' folder in Agent DVR's data folder");
                                // A missing sound is only a warning: continue leaves the requested
                                // text in the slot, and the task is still stored.
                                continue;
                            }
                            // Stores the folder's own spelling, so "bark.wav" in the request is
                            // stored as "Bark.WAV" if that is the file's name.
                            p[par.Slot] = file;
                            break;
                        case "profile":
                            // Profile names match ignoring case, and an unknown name is only a
                            // warning that keeps the requested text. For SWP, a profile third in
                            // the list is stored as "2".
                            if (!Statics.Profiles.Any(pr => string.Equals(pr.name, v, StringComparison.OrdinalIgnoreCase)))
                            {
                                problems.Add($"There is no profile '" + v + "'. Profiles: " + string.Join(", ", Statics.Profiles.Select(pr => pr.name)));
                                continue;
                            }
                            // SWP stores the profile's index, which is what the rule reads back.
                            if (type == "SWP")
                                p[par.Slot] = Statics.Profiles.FindIndex(pr => string.Equals(pr.name, v, StringComparison.OrdinalIgnoreCase)).ToString(CultureInfo.InvariantCulture);
                            break;
                        case "bool":
                            // Anything other than "true" in any case, or "1", becomes "false", so
                            // "yes" is stored as "false". The stored text is always lower-case.
                            p[par.Slot] = (v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1").ToString().ToLowerInvariant();
                            break;
                        case "int":
                            // Only text that does not parse as an integer is rejected, such as
                            // "5.5" or "five"; the slot keeps the text as given.
                            if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                                return $"Task {type}: '{par.Name}' must be a whole number";
                            break;
                    }
                }

                // What the task needs to do its job at all - talk before a
                // sound plays into the air, etc. - checked against every
                // device it acts on. Warnings rather than failures: the
                // rule saves fine either way, but the response should say
                // the task will do nothing until the setting is made.
                foreach (var dev in ruleDevices)
                {
                    // Each of the task's needs is checked on every device in ruleDevices, so the
                    // problems list can hold one line per device.
                    foreach (var need in spec.Needs)
                        switch (need)
                        {
                            case "talk":
                                // A microphone always fails this check, since only a Camera with
                                // an audio model passes HasTalk. The message lists the cameras
                                // that would pass.
                                if (!(dev is Camera tcam && HasTalk(tcam)))
                                    problems.Add(dev.ObjectName + " has no talk (speaker) channel set up, so it cannot play sound or speech. "
                                        + "The user sets it under the camera's Talk settings. Cameras with talk: " + TalkCameras());
                                break;
                            case "account":
                                // This is server-wide, so with several rule devices the same line
                                // is added once for each device.
                                if (!CommsFlow.Connected)
                                    problems.Add("This server is not connected to an selvirel.com account, which speech and SMS need");
                                break;
                            case "messaging":
                                // Checked per device through its Messaging switch, the same value
                                // the description shows as email_on.
                                if (!dev.Messaging)
                                    problems.Add("Email is switched off on " + dev.ObjectName + " (the Messaging switch in its Alerts settings); the user has to turn it on, or use a push notification");
                                break;
                        }

                    // PRESET's camera comes from param1, already normalised above. Empty or -1,-1
                    // means the rule's device; otherwise the stored "type,id" pair is split and
                    // passed with dev to Helper.GetControlFromArray.
                    if (type == "PRESET")
                    {
                        var cam = (p[1].Length == 0 || p[1] == "-1,-1"
                            ? dev
                            : Helper.GetControlFromArray(p[1].Split(','), dev)) as Camera;
                        // A result that is not a Camera gives null, and the PTZ check is skipped
                        // for that device.
                        if (cam != null)
                        {
                            var cmds = RuleOptions.PtzCommands(cam);
                            // A match that ignores case is replaced by the camera's own spelling,
                            // so "home" becomes "Home"; no match is a warning that lists the
                            // camera's commands. With several rule devices and param1 -1,-1, each
                            // device's camera is checked in turn.
                            var match = cmds.FirstOrDefault(c => c.Equals(p[2], StringComparison.OrdinalIgnoreCase));
                            if (match == null)
                                problems.Add($"{cam.ObjectName} has no PTZ preset or command '{p[2]}'. It has: {(cmds.Count > 0 ? string.Join(", ", cmds) : "none - the user creates presets in the camera's PTZ settings")}");
                            else
                                p[2] = match;
                        }
                    }
                }
            }

            // Reached with or without a spec. The slots are stored whatever problems were
            // recorded, and the stored type is the upper-cased code.
            entry = new ConfigurationData.objectsActionsEntryEntry
            {
                type = type,
                param1 = p[1], param2 = p[2], param3 = p[3], param4 = p[4], param5 = p[5], param6 = p[6],
            };
            // Null means success; the caller reads any warnings from problems.
            return null;
        }

        static string TalkCameras()
        {
            // Used only in the talk warning, to name every camera that would pass HasTalk; "none"
            // when there is no such camera.
            var cams = Statics.Controls.OfType<Camera>().Where(HasTalk).Select(c => c.ObjectName).ToList();
            return cams.Count > 0 ? string.Join(", ", cams) : "none";
        }

        /// <summary>
        /// One entry of Tasks: Code is the action type Find matches, and Does is the text the
        /// assistant sees. Params and Needs default to empty arrays, so ARM and DISARM need
        /// neither, and TaskJson and BuildTask never meet null.
        /// </summary>
        public sealed class TaskSpec
        {
            public string Code;
            public string Does;
            public Param[] Params = Array.Empty<Param>();
            /// <summary>
            /// What the task needs from the server or its cameras before
            /// it can do its job: "talk" (a camera's speaker), "account"
            /// (an selvirel.com account), "messaging" (email on),
            /// "mqtt". Checked per device the rule acts on, so the
            /// assistant finds out before writing a sound rule on a camera
            /// with no speaker rather than from a rule that never plays.
            /// </summary>
            public string[] Needs = Array.Empty<string>();
        }

        public sealed class Param
        {
            public string Name;
            /// <summary>
            /// Selects which of param1 to param6 the value lands in, and indexes BuildTask's p
            /// array directly.
            /// </summary>
            public int Slot;
            /// <summary>text, bool, int, email, phone, url, voice, sound,
            /// device, camera, ptz or profile.</summary>
            public string Kind;
            /// <summary>
            /// A required parameter with an empty value fails BuildTask, although a device or
            /// camera slot is still filled with -1,-1 first.
            /// </summary>
            public bool Required;
            /// <summary>
            /// Shown to the assistant when non-empty, and quoted in the error for a missing
            /// required parameter.
            /// </summary>
            public string Note;

            /// <summary>
            /// note defaults to an empty string rather than null, which the par.Note.Length check
            /// in BuildTask needs.
            /// </summary>
            public Param(string name, int slot, string kind, bool required, string note = "")
            {
                Name = name; Slot = slot; Kind = kind; Required = required; Note = note;
            }
        }

        // What the assistant can build and how. Task types not listed
        // here are not offered to a rule.
        public static readonly TaskSpec[] Tasks = new[]
        {
            new TaskSpec { Code = "PM", Does = "Push notification to the user's phone", Params = new[]
            {
                new Param("message", 1, "text", false, "Empty = the device's push template. " + Tokens),
                new Param("image", 2, "bool", false, "Attach a frame"),
            }},
            new TaskSpec { Code = "E", Does = "Email", Needs = new[] { "messaging" }, Params = new[]
            {
                new Param("to", 1, "email", true),
                new Param("images", 2, "int", false, "Frames to attach, 0-5"),
                new Param("subject", 3, "text", false),
                new Param("message", 4, "text", false, Tokens),
            }},
            new TaskSpec { Code = "SMS", Does = "Text message (SMS)", Needs = new[] { "account" }, Params = new[]
            {
                new Param("number", 1, "phone", true, "International format"),
                new Param("message", 2, "text", false, Tokens),
            }},
            new TaskSpec { Code = "SPTC", Does = "Say a message out loud through the camera's speaker (text to speech). For a message to the person at the camera", Needs = new[] { "talk", "account" }, Params = new[]
            {
                new Param("text", 1, "text", true, "What to say. {AI} is replaced with what matched"),
                new Param("voice", 2, "voice", false, "Empty = the server's default voice"),
            }},
            new TaskSpec { Code = "ATC", Does = "Play a sound file through the camera's speaker (e.g. a dog barking, a siren)", Needs = new[] { "talk" }, Params = new[]
            {
                new Param("file", 1, "sound", true, "A file name from 'sounds'"),
            }},
            new TaskSpec { Code = "SP", Does = "Say a message through the speakers of the computer running Agent DVR", Needs = new[] { "account" }, Params = new[]
            {
                new Param("text", 1, "text", true), new Param("voice", 2, "voice", false),
            }},
            new TaskSpec { Code = "S", Does = "Play a sound file on the computer running Agent DVR", Params = new[]
            {
                new Param("file", 1, "sound", true, "A file name from 'sounds'"),
            }},
            new TaskSpec { Code = "URL", Does = "Call a URL (webhook, home automation, smart plug or light with an HTTP API)", Params = new[]
            {
                new Param("url", 1, "url", true, Tokens),
                new Param("images", 2, "int", false, "Frames to upload, 0-10"),
                new Param("authorization", 3, "text", false, "Authorization header value"),
                new Param("method", 4, "text", false, "GET (default), POST, PUT..."),
                new Param("body", 5, "text", false),
                new Param("headers", 6, "text", false, "One 'Name: value' per line"),
            }},
            new TaskSpec { Code = "MQTT", Does = "Publish an MQTT message (home automation)", Needs = new[] { "mqtt" }, Params = new[]
            {
                new Param("topic", 1, "text", true), new Param("payload", 2, "text", false, Tokens),
                new Param("retain", 3, "bool", false),
            }},
            new TaskSpec { Code = "TRGR", Does = "Record on a device for a number of seconds (this or another camera)", Params = new[]
            {
                new Param("device", 1, "device", false, "Empty = the device the rule is on"), new Param("seconds", 2, "int", false, "0 = the device's own timeout"),
            }},
            new TaskSpec { Code = "STARTR", Does = "Start recording on a device until something stops it", Params = new[]
            {
                new Param("device", 1, "device", false),
            }},
            new TaskSpec { Code = "STOPR", Does = "Stop recording on a device", Params = new[]
            {
                new Param("device", 1, "device", false),
            }},
            new TaskSpec { Code = "TP", Does = "Take a photo on a camera", Params = new[]
            {
                new Param("device", 1, "camera", false),
            }},
            new TaskSpec { Code = "TA", Does = "Raise an alert on a device (runs that device's own alert actions and alert recording)", Params = new[]
            {
                new Param("device", 1, "device", false),
            }},
            new TaskSpec { Code = "T", Does = "Tag the current recording so it can be found later", Params = new[]
            {
                new Param("tags", 1, "text", true, "Comma separated"),
                new Param("device", 2, "camera", false),
            }},
            new TaskSpec { Code = "PRESET", Does = "Move a PTZ camera to a preset or run a PTZ command", Params = new[]
            {
                new Param("device", 1, "camera", false),
                new Param("command", 2, "ptz", true, "A name from that camera's 'ptz' list"),
            }},
            new TaskSpec { Code = "SOO", Does = "Switch a device on", Params = new[]
            {
                new Param("device", 1, "device", false),
            }},
            new TaskSpec { Code = "SOF", Does = "Switch a device off (stops recording too - for 'no alerts' use DAL)", Params = new[]
            {
                new Param("device", 1, "device", false),
            }},
            new TaskSpec { Code = "EAL", Does = "Switch a device's alerts on", Params = new[]
            {
                new Param("device", 1, "device", false),
            }},
            new TaskSpec { Code = "DAL", Does = "Switch a device's alerts off (it keeps recording and detecting)", Params = new[]
            {
                new Param("device", 1, "device", false),
            }},
            new TaskSpec { Code = "EDT", Does = "Switch a device's motion detector on", Params = new[]
            {
                new Param("device", 1, "device", false),
            }},
            new TaskSpec { Code = "DDT", Does = "Switch a device's motion detector off", Params = new[]
            {
                new Param("device", 1, "device", false),
            }},
            new TaskSpec { Code = "SWP", Does = "Apply a profile", Params = new[]
            {
                new Param("profile", 1, "profile", true, "A name from 'profiles'"),
            }},
            new TaskSpec { Code = "ARM", Does = "Arm the server" },
            new TaskSpec { Code = "DISARM", Does = "Disarm the server" },
            new TaskSpec { Code = "D", Does = "Wait before the next task", Params = new[]
            {
                new Param("seconds", 1, "int", true, "0-900"),
            }},
            new TaskSpec { Code = "LOG", Does = "Write a line to the Agent DVR log", Params = new[]
            {
                new Param("message", 1, "text", true, Tokens),
            }},
        };

        // Requests a rule cannot serve, and what to offer instead.
        static readonly (string Request, string Instead)[] Unsupported = new[]
        {
            ("Something no detector can name NOT happening ('no delivery by 6pm')", "A quiet rule on the nearest thing a detector does see (nobody at the door: objectfound person), or a timed check that asks a question"),
            ("How long something stays ('a car parked for 10 minutes')", "Event loiterdetected on cameras that have loitering areas set up; otherwise a rule for each arrival"),
            ("Counting ('more than three people', 'the second time today')", "max_runs for 'the first N times'; a rule for every time and count the notifications"),
            ("Sequences across cameras ('from the gate to the back door')", "A separate rule on each camera"),
            ("'While I am away / while armed'", "A time span: hours, until, or a daily window"),
        };

        // What else the server CAN do, for when a request looks like it
        // wants any of these, and how.
        static readonly (string Request, string How)[] Supported = new[]
        {
            ("Checking a camera at a set time ('if the bins aren't out on Sunday at 8pm, message Max'; 'is the gate shut at 10pm')", "A timed rule: when.at {days, time} (create_rule at_time + days) with a YES/NO gate_prompt; act_on='no' runs the tasks when the answer is NO. One AI call per check"),
            ("Something NOT happening ('tell me if nothing has moved in the kitchen for an hour during the day', 'alert me if nobody has been seen by 9am', 'tell me if the pump goes quiet')", "A quiet rule: event = what SHOULD have happened (detected = any movement on a camera or any sound on a microphone; objectfound + tags=[person] = nobody seen; soundrecognized, facerecognized, licenseplaterecognized, alert). 'For N minutes' = create_rule quiet_minutes (2-10080), with start/end/days to limit it to the day - without a window it also fires overnight. 'By a time' = at_time (when to check) + quiet_since (when the quiet period starts, e.g. 05:00). It notifies once per quiet spell. It cannot tell a still room from an offline camera (it stays silent then) and it starts watching afresh after a restart: say both. No gate_prompt"),
            ("Doing something at a set time with no check ('take a photo of the garden every day at noon')", "A timed rule with tasks and no gate_prompt"),
            ("Every so often ('take a photo of the garden every hour', 'check the gate is shut every 15 minutes', 'every 10 minutes overnight')", "create_rule every_minutes (1-1440; at least 5 with a gate_prompt), optionally with start/end/days for a window. With a gate_prompt each run is one AI call - every 15 minutes is 4 an hour - so say the cost. Not at_time"),
            ("Attributes no detector knows ('a red car', 'carrying a parcel', 'a kangaroo')", "An event rule with a YES/NO gate_prompt; for subjects not in can_find use event 'detected' (motion)"),
            ("No alerts for a while ('no alerts overnight', 'pause the garage alerts until Monday', 'quiet hours')", "Overnight: two timed rules on the device, at 23:00 with task DAL and at 06:00 with task EAL, max_runs 0. Until a date: control_api alertoff now, plus a timed rule on that date with task EAL and max_runs 1. Never SOF - that stops recording"),
            ("Too many false alerts ('it alerts on every leaf', 'too sensitive')", "control_api setsensitivity what=motion|objects level=lower (15 below where it is now; 'higher' for the opposite), or a number 1-100 on the same scale describe_rule_options reports (higher = more alerts; low/medium/high = 25/50/75). Read the level first and say what it changed from and to. Cameras whose detector is onvif, reolink or mqtt keep their sensitivity on the camera itself"),
            ("Alert only on something specific ('only alert when there is someone there', 'stop alerting on cats')", "Four control_api steps on the camera, each only if not already so: setdetector (a working motion detector), objectdetecton + setaifind add=person, setaimode ai=object mode=detected, setalertmode mode=actionsonly; then a rule on objectfound/person with task TA (raise an alert) and max_runs 0. Tell the user about untagged alert_actions, which still fire on anything"),
        };
    }
}
