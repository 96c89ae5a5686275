/*
 * Runs one named control command against a single device or against the whole server, and returns
 * the reply text together with a flag for the caller. The device is looked up once from its type
 * and id. The command is lowercased and matched in one large switch. Branches check their query
 * values, change the camera or microphone settings objects or shared server state (armed state,
 * actions, profiles, configuration), and then reply with the shared OK/NOK/NotFound strings or a
 * small JSON object built on the spot. Most settings branches follow the same order: change the
 * settings, call SaveObjectsSchedule or SaveObjects, call SetObjectsUpdated, then serialize the
 * reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ConfigurationData;
using AlmeLio.Cloud;
using AlmeLio.Enums;
using AlmeLio.FFmpegHelpers;
using AlmeLio.Objects;
using AlmeLio.Objects.Helpers;
using AlmeLio.PTZController;
using AlmeLio.RealTime;
using AlmeLio.Server;
using AlmeLio.Server.WebRTC;
using AlmeLio.SignalR;
using AlmeLio.Utilities;
using AlmeLio.Sources.Audio;
using System.Text.Json;

namespace AlmeLio
{
    public static partial class Statics
    {
        /// <summary>
        /// The first tuple item is the reply body. The second is the restartScheduler flag, which
        /// only area, raw sensitivity, timestamp, profile and schedule branches set to true. The
        /// switch matches on a lowercased copy of cmd, so "AreaApply" and "areaapply" reach the
        /// same case. A few branches still compare the original cmd string. Commands the switch
        /// does not know, other than those starting with "broadcast", get NotFound.
        /// </summary>
        public static async Task<(string, bool)> DoCommand(string cmd, ObjectType otid, string oid, QueryTable req)
        {
            // Starts as false. Only branches whose change needs the scheduler rebuilt set it to
            // true.
            bool restartScheduler = false;
            // Starts as OK so that branches which only perform an action and break report success
            // without setting result themselves.
            string result = OK;

            // io can be null when otid/oid match no device. Every branch that needs a device
            // checks for that itself. The action branches later reassign io for each action they
            // run.
            var io = GetControl(otid, oid);
            // Lowercased with the invariant culture so that culture-specific casing rules cannot
            // change which case matches.
            string lcmd = cmd.ToLowerInvariant();
            switch (lcmd)
            {
                case "areaapply":
                    // result is rewritten step by step. A non-camera gives DeviceNotFound, a
                    // missing or unknown area name gives EntryNotFound, and only a successful
                    // SetArea reaches OK.
                    result = NOK(APIErrorType.DeviceNotFound);
                    if (io is Camera areaCam)
                    {
                        var areaName = GetVar(req, "name", "");
                        result = NOK(APIErrorType.EntryNotFound);
                        if (!string.IsNullOrEmpty(areaName))
                        {
                            // Zones are matched by exact, case-sensitive name. If several zones
                            // share a name, the first one in the zonemaps list wins.
                            var zone = areaCam.CameraObject.detector.zonemaps.entries.FirstOrDefault(z => z.name == areaName);
                            if (zone != null)
                            {
                                // SetArea takes the zone's id, not its name. The scheduler flag is
                                // raised because changing the active area affects scheduled
                                // detection.
                                areaCam.SetArea(zone.id);
                                restartScheduler = true;
                                result = OK;
                            }
                        }
                    }
                    break;

                // All three action commands share the lookup below. They differ only in the inner
                // switch: run the action now, or set its active flag.
                case "actionrun":
                case "actionon":
                case "actionoff":
                
                    var actindex = GetVar(req, "id", "");
                    var actname = GetVar(req, "name", "");
                    
                    // Both values are trimmed, so " 12 " and "12" find the same action.
                    actindex = actindex.Trim();
                    actname = actname.Trim();
                
                    var actions = new List<objectsActionsEntry>();
                    
                    if (!string.IsNullOrEmpty(actindex))
                    {
                        // The id lookup is exact and case-sensitive and adds at most one action.
                        var act = Statics.Actions.FirstOrDefault(z => z.ident == actindex);
                        if (act != null)
                            actions.Add(act);
                    }
                
                    if (!string.IsNullOrEmpty(actname))
                    {
                        // A name lookup adds every action with that exact name. One request can
                        // therefore act on several actions at once.
                        actions.AddRange(
                            Statics.Actions.Where(a => a.name == actname));
                    }
                
                    // Removes duplicates when id and name both matched the same action, keeping
                    // the first by ident compared without case. Example: id "a1" plus a name that
                    // matches a1 and b2 leaves [a1, b2].
                    actions = actions.Where(a => a != null)
                        .GroupBy(a => a.ident, StringComparer.OrdinalIgnoreCase)
                        .Select(g => g.First())
                        .ToList();
                
                    // If neither id nor name matched anything, the list is empty and the reply is
                    // ActionNotFound.
                    if (actions.Count > 0)
                    {
                        var rstr = "";
                        foreach (var action in actions)
                        {
                            // Each action belongs to its own device, so io is looked up again from
                            // the action's object type and id. Actions whose device no longer
                            // exists are skipped without an error.
                            io = GetControl(action.objecttypeid, action.objectid);
                            
                            if (io != null)
                            {
                                // The label is the action's name, or its ident when the name is
                                // empty. It is added to the debug text that is logged once after
                                // the loop.
                                var x = string.IsNullOrEmpty(action.name) ? action.ident : action.name + "\r\n";
                                rstr += $"{cmd}: {io.ObjectName}: {x}";

                                switch (cmd.ToLowerInvariant())
                                {
                                    case "actionrun":
                                        // Runs through the alert pipeline with a one-item list and
                                        // empty strings for the four text arguments. The device is
                                        // passed only if it implements IAgentControl; otherwise
                                        // the cast yields null.
                                        AlertProcessor.AlertTask(new List<objectsActionsEntry> { action }, "", "", "", "", (io as IAgentControl));
                                        break;

                                    case "actionoff":
                                        // Switching actions on or off only changes the in-memory
                                        // flag. This branch makes no save call.
                                        action.active = false;
                                        break;

                                    case "actionon":
                                        action.active = true;
                                        break;
                                }
                            }
                        }

                        if (rstr != "")
                            Utilities.Logger.LogDebug(rstr);

                        // Reports OK whenever at least one action matched, even if all of their
                        // devices were missing.
                        result = OK;
                        break;
                    }
                    result = NOK(APIErrorType.ActionNotFound);
                    break;
                


                case "purge":
                    if (io != null)
                    {
                        // The audit entry is written before the delete is started.
                        ConnectedUser.Audit("API purge requested: delete of all files on '" + io.ObjectName + "'");
                        // The returned task is discarded, so the reply is OK as soon as deletion
                        // has started, not when it has finished. Any failure inside DeleteFiles
                        // never reaches this reply.
                        _ = AlmeLio.Utilities.StorageMonitor.Instance.DeleteFiles(io, false, null, true, 5);
                        result = OK;
                        break;
                    }
                    result = NOK(APIErrorType.DeviceNotFound);
                    break;

                case "deleterecording":
                case "deletephoto":
                {
                    if (io == null)
                    {
                        result = NOK(APIErrorType.DeviceNotFound);
                        break;
                    }

                    // deletephoto only applies to cameras. deleterecording accepts any device.
                    var trashphoto = cmd.Equals("deletephoto", StringComparison.OrdinalIgnoreCase);
                    if (trashphoto && io is not Camera)
                    {
                        result = NOK(APIErrorType.DeviceTypeInvalid);
                        break;
                    }

                    // fn is a comma-separated list. Blanks are dropped and any directory part is
                    // removed, so "a.mp4, sub/b.mp4,," becomes ["a.mp4","b.mp4"] and names stay
                    // inside the device's own storage.
                    var trashfiles = GetVar(req, "fn", "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                        .Select(f => Path.GetFileName(f)).ToList();

                    if (trashfiles.Count == 0)
                    {
                        result = NOK(APIErrorType.EntryNotFound, "fn parameter required");
                        break;
                    }

                    // The audit entry lists the files that were requested, before knowing which of
                    // them actually exist.
                    ConnectedUser.AuditFileOp($"API {cmd}", false, io.ObjectName, trashfiles);

                    // This call is awaited, unlike purge, because the reply depends on how many
                    // files were removed.
                    var trash = await AlmeLio.Utilities.StorageMonitor.Instance.DeleteFiles(io, false, trashfiles, true, 0);

                    // Connected clients are told to refresh even if nothing was removed.
                    RTCServer.SendToAll("filesopcomplete", "", io);

                    // OK when at least one file was removed, even if others in the list were not
                    // found.
                    result = trash.removed > 0 ? OK : NOK(APIErrorType.EntryNotFound);
                    break;
                }

                case "tagrecording":
            
                    var tag = GetVar(req, "tag", "");

                    // With no device the tag is ignored, and the reply is still OK.
                    io?.SetTags(tag);

                    result = OK;
                    break;
                case "switchdetector":
                    if (io != null)
                    {
                        // Only the text "true" (any case) switches detection on. Any other value,
                        // including empty, switches it off.
                        var state = GetVar(req, "on", "").ToLowerInvariant() == "true";
                        io.Detect = state;
                        result = OK;
                        break;
                    }
                    result = NOK(APIErrorType.DeviceNotFound);
                    break;
                case "setaimodel":
                {
                    if (io != null)
                    {
                        var mn = GetVar(req, "name", "");
                            // default | {custom name}

                        if (io is Camera modelCam)
                        {
                            // "default" (any case) chooses the standard detection endpoint. Any
                            // other name is added after the custom-model path. An empty name
                            // therefore gives the custom path with nothing after it.
                            if (mn.ToLowerInvariant() == "default")
                                modelCam.CameraObject.objectdetect.modelEndpoint = "/v1/vision/detection";
                            else
                                modelCam.CameraObject.objectdetect.modelEndpoint = "/v1/vision/custom/" + mn;
                            
                            result = OK;
                            break;
                        }
                    }
                    result = NOK(APIErrorType.DeviceNotFound);
                    break;
                }

                case "setaifind":
                    if (io != null)
                    {
                        // Two ways to use this command. When add is present, the names are
                        // translated and merged into the current list. Otherwise the objects CSV
                        // replaces the list as it is.
                        string setof = GetVar(req, "objects", "");  // CSV list to replace the look-for list
                        string addT = GetVar(req, "add", "");       // add to it (translate)
                        if (io is Camera castetor)
                        {
                            if (!string.IsNullOrWhiteSpace(addT))
                            {
                                // The current look-for list and the requested additions are both
                                // turned into lowercase lists, so comparisons below are
                                // effectively case-insensitive.
                                var find = castetor.CameraObject.objectdetect.findobject.ToLowerCaseList();
                                var lower = addT.ToLowerCaseList();

                                string valid = "";
                                // The requested names are joined and translated to English. valid
                                // receives the names the controller accepted. With no
                                // ObjectController, valid stays empty and every name is reported
                                // as invalid.
                                castetor.ObjectController?.Translate(string.Join(",", lower), "en", out valid);

                                var validL = (valid ?? "").ToLowerCaseList();

                                // Any requested name that is missing from the accepted list is
                                // returned as invalid. Example: add "person,zzz" with only
                                // "person" accepted gives invalid ["zzz"] and result "partial".
                                var invalid = lower.Where(o => !validL.Contains(o)).ToList();

                                // Accepted names are appended to the existing list. The shown code
                                // does not check whether a name is already there.
                                foreach (var s in validL.Where(o => !string.IsNullOrEmpty(o)))
                                    find.Add(s);

                                castetor.CameraObject.objectdetect.findobject = string.Join(",", find);
                                // Only the add path saves. A plain replace at the objects line
                                // changes the setting in memory without calling
                                // SaveObjectsSchedule.
                                SaveObjectsSchedule();
                                result = JsonSerializer.Serialize(new
                                {
                                    result = invalid.Count == 0 ? "ok" : "partial",
                                    find,
                                    invalid
                                });
                                break;
                            }
                            // Whatever objects holds, including an empty string, replaces the
                            // look-for list.
                            castetor.CameraObject.objectdetect.findobject = setof;
                            result = OK;
                            break;
                        }
                    }
                    result = NOK(APIErrorType.DeviceNotFound);
                    break;

                case "setgroups":
                    if (io != null)
                    {
                        var csvSplit = StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries;
                        // groups defaults to the device's current AccessGroups, so a request with
                        // only add or remove edits the existing list. Entries are trimmed, blanks
                        // dropped and duplicates removed without regard to case.
                        var groups = GetVar(req, "groups", io.AccessGroups ?? "").Split(',', csvSplit).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                        var add = GetVar(req, "add", "").Split(',', csvSplit);
                        foreach (var a in add)
                        {
                            if (!groups.Contains(a, StringComparer.OrdinalIgnoreCase))
                                groups.Add(a);
                        }

                        var drop = GetVar(req, "remove", "").Split(',', csvSplit);
                        // Removal runs after addition, so a name given in both add and remove ends
                        // up removed. Example: current "a,b", add "c,A", remove "b" gives [a, c].
                        groups.RemoveAll(g=> drop.Contains(g, StringComparer.OrdinalIgnoreCase));

                        var csv = string.Join(",", groups);

                        // Settings are saved and clients notified only when the joined list
                        // actually differs from the current value.
                        if (csv != (io.AccessGroups ?? ""))
                        {
                            if (io is Camera groupCam)
                            {
                                // A camera's groups are also copied to its paired microphone, so
                                // both devices keep the same access groups.
                                groupCam.CameraObject.settings.accessgroups = csv;
                                if (groupCam.PairedControl is Microphone m)
                                    m.MicrophoneObject.settings.accessgroups = csv;
                            }
                            else
                            {
                                if (io is Microphone m)
                                    m.MicrophoneObject.settings.accessgroups = csv;
                            }

                            SaveObjectsSchedule();
                            SetObjectsUpdated();
                        }

                        // The final list is returned even when nothing changed, so callers can
                        // read the groups back.
                        result = JsonSerializer.Serialize(new
                        {
                            result = "ok",
                            groups
                        });
                        break;
                    }
                    result = NOK(APIErrorType.DeviceNotFound);
                    break;

                case "setalertmode":
                    if (io != null)
                    {
                        var mode = GetVar(req, "mode", "").Trim().ToLowerInvariant();
                        // "actionsonly" is the name clients use. It is stored as "aitrigger" and
                        // turned back into "actionsonly" in the reply.
                        if (mode == "actionsonly")
                            mode = "aitrigger";

                        // Any other mode, including empty, is rejected before any setting changes.
                        if (mode is not ("detected" or "notdetected" or "aitrigger"))
                        {
                            result = JsonSerializer.Serialize(new
                            {
                                result = "error",
                                error = "mode must be detected, notdetected or actionsonly"
                            });
                            break;
                        }

                        // Only cameras and microphones have an alerts block. For any other device
                        // type, the save below still runs with nothing changed.
                        if (io is Camera camera)
                            camera.CameraObject.alerts.mode = mode;
                        else if (io is Microphone microphone)
                            microphone.MicrophoneObject.alerts.mode = mode;

                        SaveObjectsSchedule();
                        SetObjectsUpdated();

                        // The reply lists every action attached to this device with its active
                        // flag, so a caller can see what will fire in the chosen mode.
                        var acts = Statics.Actions
                            .Where(a => a.objecttypeid == io.ObjectTypeID && a.objectid == io.ObjectID)
                            .Select(a => new
                            {
                                id = a.ident,
                                name = a.name,
                                active = a.active
                            })
                            .ToList();

                        result = JsonSerializer.Serialize(new
                        {
                            result = "ok",
                            mode = mode == "aitrigger" ? "actionsonly" : mode,
                            actions = acts
                        });
                        break;
                    }
                    result = NOK(APIErrorType.DeviceNotFound);
                    break;

                case "setdetector":
                    if (io is Camera sdCamera)
                    {
                        // Names are kept exactly as listed here, with mixed case, because the
                        // chosen entry is stored as the detector type.
                        var sdTypes = new[]
                        {
                            "None",
                            "objects",
                            "mqtt",
                            "onvif",
                            "people",
                            "reolink",
                            "hikvision",
                            "Simple",
                            "Speed",
                            "Tracking",
                            "TripWires"
                        };

                        string want = GetVar(req, "type", "").Trim();
                        // The match ignores case but returns the listed spelling, so "simple" is
                        // stored as "Simple".
                        string sdType = sdTypes.FirstOrDefault(t => string.Equals(t, want, StringComparison.OrdinalIgnoreCase));
                        // An empty type is allowed and handled below. A non-empty unknown type is
                        // rejected with the full list of valid types.
                        if (want.Length > 0 && sdType == null)
                        {
                            result = JsonSerializer.Serialize(new
                            {
                                result = "error",
                                error = "type must be one of " + string.Join(", ", sdTypes)
                            });
                            break;
                        }

                        // With no type given, the current detector is kept. If it was "None", it
                        // becomes "Simple", so an empty request always leaves motion detection on.
                        sdType ??= sdCamera.CameraObject.detector.type == "None" ? "Simple" : sdCamera.CameraObject.detector.type;

                        // ResetAnalyzer is called only when the type actually changes, so
                        // repeating a request does not rebuild the analyzer.
                        if (sdCamera.CameraObject.detector.type != sdType)
                        {
                            sdCamera.CameraObject.detector.type = sdType;
                            sdCamera.ResetAnalyzer();
                        }

                        // Motion detection follows the chosen type: any detector other than "None"
                        // turns Detect on.
                        sdCamera.Detect = sdType != "None";

                        SaveObjectsSchedule();
                        SetObjectsUpdated();
                        result = JsonSerializer.Serialize(new { result = "ok", detection = new { motion = sdCamera.Detect, detector = sdType } });
                        break;
                    }
                    result = NOK(APIErrorType.DeviceNotFound);
                    break;

                case "setaimode":
                    if (io is Camera amCamera)
                    {
                        // ai picks which analysis to change. mode is stored as its index in modes,
                        // so detected=0, alert=1, interval=2, none=3.
                        string which = GetVar(req, "ai", "").Trim().ToLowerInvariant();
                        string[] modes = { "detected", "alert", "interval", "none" };
                        // Array.IndexOf gives -1 for an unknown or empty mode, which is rejected
                        // before the ai value is checked.
                        int mode = Array.IndexOf(modes, GetVar(req, "mode", "").Trim().ToLowerInvariant());
                        if (mode < 0)
                        {
                            result = JsonSerializer.Serialize(new
                            {
                                result = "error",
                                error = "mode must be detected, alert, interval or none"
                            });
                            break;
                        }

                        var obj = amCamera.CameraObject;
                        var known = true;
                        // known tracks whether ai matched a section. An unknown ai changes nothing
                        // and returns an error naming the accepted values.
                        switch (which)
                        {
                            case "object":
                                obj.objectdetect.mode = mode;
                                break;
                            case "face":
                                obj.face.mode = mode;
                                break;
                            case "lpr":
                                obj.lpr.mode = mode;
                                break;
                            case "askai":
                                obj.openai.mode = mode;
                                break;
                            default:
                                known = false;
                                break;
                        }

                        if (!known)
                        {
                            result = JsonSerializer.Serialize(new
                            {
                                result = "error",
                                error = "ai must be object, face, lpr or askai"
                            });
                            break;
                        }

                        SaveObjectsSchedule();
                        SetObjectsUpdated();
                        // The stored index is turned back into its name for the reply, e.g. index
                        // 2 is reported as "interval".
                        result = JsonSerializer.Serialize(new { result = "ok", ai = which, mode = modes[mode] });
                        break;
                    }
                    result = NOK(APIErrorType.DeviceNotFound);
                    break;

                case "setconfidence":
                    if (io is Camera cfCamera)
                    {
                        string which = GetVar(req, "type", "").Trim().ToLowerInvariant();
                        int value;
                        // The confidence must parse as an invariant-culture integer from 0 to 100,
                        // e.g. "75". "75.5" or "120" is rejected before the type is checked.
                        if (!int.TryParse(GetVar(req, "confidence", "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value is < 0 or > 100)
                        {
                            result = JsonSerializer.Serialize(new
                            {
                                result = "error",
                                error = "confidence must be 0-100"
                            });
                            break;
                        }

                        var obj = cfCamera.CameraObject;
                        // was holds the old value for the reply. -1 marks an unknown type, which
                        // the default case sets without changing anything.
                        int was;
                        switch (which)
                        {
                            case "object":
                                was = obj.objectdetect.confidence;
                                obj.objectdetect.confidence = value;
                                break;
                            case "face":
                                was = obj.face.confidence;
                                obj.face.confidence = value;
                                break;
                            case "lpr":
                                was = obj.lpr.confidence;
                                obj.lpr.confidence = value;
                                break;
                            default:
                                was = -1;
                                break;
                        }

                        if (was < 0)
                        {
                            result = JsonSerializer.Serialize(new
                            {
                                result = "error",
                                error = "type must be object, face or lpr"
                            });
                            break;
                        }

                        SaveObjectsSchedule();
                        SetObjectsUpdated();
                        // The reply includes the old and new values so a caller can undo the
                        // change.
                        result = JsonSerializer.Serialize(new { result = "ok", type = which, was, confidence = value });
                        break;
                    }
                    result = NOK(APIErrorType.DeviceNotFound);
                    break;                    

                case "setsensitivitylevel":
                // The when guard sends setsensitivity here only when level is present. Without
                // level it falls through to the raw min/max/gain case further down.
                case "setsensitivity" when GetVar(req, "level", "").Length > 0:
                    if (io != null)
                    {
                        string what = GetVar(req, "what", "").Trim().ToLowerInvariant();
                        string level = GetVar(req, "level", "").Trim().ToLowerInvariant();

                        // skey names the setting that will be written, was holds its stored value,
                        // and sWas holds that value on the shared 1-100 scale where higher means
                        // more alerts.
                        string skey = null;
                        double was = 0;
                        int sWas = -1;

                        // Settings stored as thresholds are turned into levels by subtracting from
                        // 100, e.g. a stored 30 reads as level 70. Math.Round uses banker's
                        // rounding, so 37.5 becomes 38.
                        Func<double, int> toLevel = v => (int)Math.Round(100 - v);

                        // Object sensitivity is the object-detection confidence, read through the
                        // inverted scale.
                        if (what == "objects" && io is Camera sCam)
                        {
                            skey = "objectdetect.confidence";
                            was = sCam.CameraObject.objectdetect.confidence;
                            sWas = toLevel(was);
                        }
                        else if (what == "motion" && io is Camera mCam)
                        {
                            var det = mCam.CameraObject.detector;
                            // The detector type decides which setting "motion" maps to. The
                            // comparison ignores case and treats a null type as empty, which falls
                            // to the default case.
                            switch ((det.type ?? "").ToLowerInvariant())
                            {
                                // With no detector there is nothing to tune. result is set, and
                                // skey stays null so the branch ends below.
                                case "none":
                                    result = JsonSerializer.Serialize(new
                                    {
                                        result = "error",
                                        error = "the camera has no motion detector - control_api setdetector first"
                                    });
                                    break;
                                // These detectors take motion events from the camera itself, so
                                // there is no local setting to change.
                                case "onvif" or "reolink" or "mqtt":
                                    result = JsonSerializer.Serialize(new
                                    {
                                        result = "error",
                                        error = "motion comes from the camera itself with the " + det.type + " detector; its sensitivity is set in the camera's own settings"
                                    });
                                    break;
                                case "hikvision":
                                    skey = "detector.hikvisionSensitivity";
                                    was = det.hikvisionSensitivity;
                                    // The Hikvision value is already on a higher-is-more-sensitive
                                    // scale, so it is used directly and not inverted.
                                    sWas = (int)was;
                                    break;
                                case "people":
                                    skey = "detector.minpersonconfidence";
                                    was = det.minpersonconfidence;
                                    sWas = toLevel(was);
                                    break;
                                default:
                                    skey = "detector.minsensitivity";
                                    was = det.minsensitivity;
                                    sWas = toLevel(was);
                                    break;
                            }

                            // This break leaves the main switch, since the inner switch has
                            // already ended. The error result set above is then returned.
                            if (skey == null)
                                break;
                        }
                        else if (what == "sound" && io is Microphone sMic)
                        {
                            skey = "detector.minsensitivity";
                            was = sMic.MicrophoneObject.detector.minsensitivity;
                            sWas = toLevel(was);
                        }
                        else
                        {
                            result = JsonSerializer.Serialize(new
                            {
                                result = "error",
                                error = "what must be motion or objects for a camera, sound for a microphone"
                            });
                            break;
                        }

                        // Named levels are fixed points. lower and higher move 15 from the current
                        // level, e.g. lower from 40 gives 25 and higher from 90 gives 105, which
                        // is then clamped.
                        int newLevel = level switch
                        {
                            "low" => 25,
                            "medium" => 50,
                            "high" => 75,
                            "lower" => sWas - 15,
                            "higher" => sWas + 15,
                            _ => -1
                        };
                        // A negative value means level was not a known word, so it is tried as an
                        // integer. A relative step below zero, e.g. lower from 10 = -5, also lands
                        // here and returns the error together with the current level.
                        if (newLevel < 0 && (level == "" || !int.TryParse(level, out newLevel)))
                        {
                            result = JsonSerializer.Serialize(new
                            {
                                result = "error",
                                error = "level must be low, medium, high, lower, higher or 1-100 (higher = more alerts)",
                                level = sWas
                            });
                            break;
                        }
                        // Clamped to 1-100, so "0" becomes 1 and "250" becomes 100.
                        newLevel = Math.Clamp(newLevel, 1, 100);

                        // The level is turned back into the stored scale. Hikvision keeps the
                        // level as it is. minsensitivity stores 100 minus the level, but never
                        // less than 1. Other settings store 100 minus the level. Example: level 75
                        // gives 75, 25 and 25.
                        double native = skey == "detector.hikvisionSensitivity" ? newLevel :
                            skey == "detector.minsensitivity" ? Math.Max(1, 100 - newLevel) : 100 - newLevel;

                        // The casts to Camera hold because only camera paths set the first three
                        // keys. The default key is shared by camera motion and microphone sound.
                        switch (skey)
                        {
                            case "objectdetect.confidence":
                                ((Camera)io).CameraObject.objectdetect.confidence = (int)native;
                                break;
                            case "detector.hikvisionSensitivity":
                                ((Camera)io).CameraObject.detector.hikvisionSensitivity = (int)native;
                                break;
                            case "detector.minpersonconfidence":
                                ((Camera)io).CameraObject.detector.minpersonconfidence = (int)native;
                                break;
                            default:
                                if (io is Camera dCam)
                                {
                                    var dm = dCam.CameraObject.detector;
                                    dm.minsensitivity = native;
                                    if (dm.maxsensitivity <= native) // never let the band collapse to a single point
                                        dm.maxsensitivity = 100;

                                    // The camera's analyzer is reset so the new minimum takes
                                    // effect. The microphone path below makes no reset call.
                                    dCam.ResetAnalyzer();
                                }
                                else if (io is Microphone dMic)
                                {
                                    var dmm = dMic.MicrophoneObject.detector;
                                    dmm.minsensitivity = native;
                                    if (dmm.maxsensitivity <= native)
                                        dmm.maxsensitivity = 100;
                                }

                                break;
                        }

                        SaveObjectsSchedule();
                        SetObjectsUpdated();
                        // The reply gives the change on both scales: was and level on 1-100,
                        // wasValue and value in the stored units.
                        result = JsonSerializer.Serialize(new
                        {
                            result = "ok",
                            what,
                            was = sWas,
                            level = newLevel,
                            property = skey,
                            wasValue = was,
                            value = native
                        });
                        break;
                    }
                    result = NOK(APIErrorType.DeviceNotFound);
                    break;

                case "playsound":
                case "say":
                    if (io is Camera spCamera)
                    {
                        // Sound can only be played on a camera with a talk channel. The error text
                        // depends on whether the camera is switched on.
                        if (!spCamera.CanTalk)
                        {
                            result = JsonSerializer.Serialize(new
                            {
                                result = "error",
                                error = spCamera.IsEnabled
                                    ? "this camera has no talk channel (Edit camera - Talk)"
                                    : "the camera is switched off"
                            });
                            break;
                        }

                        // This check uses the original cmd, not the lowercased copy, so only the
                        // exact text "say" takes the speech path.
                        if (cmd == "say")
                        {
                            string spText = GetVar(req, "text", "").Trim();
                            // The text is trimmed first, and must then be between 1 and 500
                            // characters.
                            if (spText.Length == 0 || spText.Length > 500)
                            {
                                result = JsonSerializer.Serialize(new { result = "error", error = "text is required (up to 500 characters)" });
                                break;
                            }

                            // Speech is produced remotely. A null result means no audio was
                            // returned, and that is reported instead of playing anything.
                            var spWav = await WsWrapper.GetSpeech(spText, GetVar(req, "voice", ""), "");
                            if (spWav == null)
                            {
                                result = JsonSerializer.Serialize(new { result = "error", error = "speech is unavailable: it needs a connected selvirel.com account" });
                                break;
                            }

                            AudioSynth.Play(spWav, spCamera);
                            result = JsonSerializer.Serialize(new { result = "ok", text = spText });
                            break;
                        }

                        // Only the file name part is kept. It is matched without case against the
                        // server's sound list, and the listed spelling is what gets played.
                        var spName = Path.GetFileName(GetVar(req, "file", "").Trim());
                        var spSounds = RuleOptions.SoundFiles();
                        var spPick = spSounds.FirstOrDefault(f => string.Equals(f, spName, StringComparison.OrdinalIgnoreCase));
                        if (spPick == null)
                        {
                            // On no match, the reply includes the full list of valid sound files.
                            result = JsonSerializer.Serialize(new { result = "error", error = "file must be one of the server's sound files", files = spSounds });
                            break;
                        }

                        // Sound files are read from the sounds folder under the app data path.
                        AudioSynth.Play(Path.Combine(AppDataPath, "sounds", spPick), spCamera);
                        result = JsonSerializer.Serialize(new { result = "ok", file = spPick });
                        break;
                    }
                    result = NOK(APIErrorType.DeviceNotFound);
                    break;

                case "setname":
                    if (io != null)
                    {
                        var snName = GetVar(req, "name", "").Trim();
                        // The trimmed name must be between 1 and 100 characters.
                        if (snName.Length == 0 || snName.Length > 100)
                        {
                            result = JsonSerializer.Serialize(new
                            {
                                result = "error",
                                error = "name is required (up to 100 characters)"
                            });
                            break;
                        }

                        // The old name is read through io.ObjectName before the change so it can
                        // be returned in the reply.
                        var was = io.ObjectName;

                        if (io is Camera snCamera)
                            snCamera.CameraObject.name = snName;
                        else if (io is Microphone snMic)
                            snMic.MicrophoneObject.name = snName;

                        // Renaming calls SaveObjects(true) directly, where other settings branches
                        // call SaveObjectsSchedule.
                        SaveObjects(true);
                        SetObjectsUpdated();

                        result = JsonSerializer.Serialize(new { result = "ok", name = snName, was });
                        break;
                    }
                    result = NOK(APIErrorType.DeviceNotFound);
                    break;

                case "setlocation":
                    if (io != null)
                    {
                        var slQuery = GetVar(req, "location", "").Trim();

                        int slIndex = -1;
                        // A number within range is taken as a location index. Anything else,
                        // including an out-of-range number, is looked up by name without case.
                        // Example: with three locations "2" picks index 2, while "7" is searched
                        // for as a name.
                        if (!(int.TryParse(slQuery, out slIndex) && slIndex >= 0 && slIndex < Locations.Count))
                            slIndex = Locations.FindIndex(l => l.name.Equals(slQuery, StringComparison.OrdinalIgnoreCase));

                        // On no match, the reply lists the location names that are available.
                        if (slIndex < 0)
                        {
                            result = JsonSerializer.Serialize(new
                            {
                                result = "error",
                                error = $"no location called '{slQuery}'",
                                locations = Locations.Select(l => l.name).ToList()
                            });
                            break;
                        }

                        io.LocationIndex = slIndex;
                        SaveObjectsSchedule();
                        SetObjectsUpdated();

                        result = JsonSerializer.Serialize(new { result = "ok", location = new { index = slIndex, name = Locations[slIndex].name } });
                        break;
                    }
                    result = NOK(APIErrorType.DeviceNotFound);
                    break;

                case "setinterval":
                    if (io != null)
                    {
                        var intervalT = GetVar(req, "type", "").ToLowerInvariant();

                        // value must parse as an integer. If it does not, the branch falls through
                        // to DeviceNotFound even for a valid device.
                        if (int.TryParse(GetVar(req, "value", ""), out var intervalV))
                        {
                            if (io is Camera itcam)
                            {
                                // The type chooses which interval to set. An unknown type changes
                                // nothing and still returns OK.
                                switch (intervalT)
                                {
                                    case "alerts":
                                        itcam.CameraObject.alerts.minimuminterval = intervalV;
                                        break;
                                    case "detector":
                                        itcam.CameraObject.detector.movementintervalnew = intervalV;
                                        break;
                                    case "face":
                                        itcam.CameraObject.face.interval = intervalV;
                                        break;
                                    case "ftp":
                                        itcam.CameraObject.ftp.intervalnew = intervalV;
                                        break;
                                    case "object":
                                        itcam.CameraObject.objectdetect.interval = intervalV;
                                        break;
                                    case "askai":
                                        itcam.CameraObject.openai.interval = intervalV;
                                        break;
                                    case "photos":
                                        itcam.CameraObject.savelocal.intervalnew = intervalV;
                                        break;
                                }

                                result = OK;
                                break;
                            }
                            if (io is Microphone mic)
                            {
                                // Microphones only take detector and alerts. Other types are
                                // ignored with OK.
                                switch (intervalT)
                                {
                                    case "detector":
                                        mic.MicrophoneObject.detector.soundinterval = intervalV;
                                        break;
                                    case "alerts":
                                        mic.MicrophoneObject.alerts.minimuminterval = intervalV;
                                        break;
                                }

                                result = OK;
                                break;
                            }
                        }
                    }
                    result = NOK(APIErrorType.DeviceNotFound);
                    break;

                case "ptzscheduleon":
                case "ptzscheduleoff":
                    if (io != null)
                    {
                        // This compares the original cmd, so only the exact lowercase
                        // "ptzscheduleon" turns the schedule on. Any other casing that reached
                        // this case turns it off.
                        var s = cmd == "ptzscheduleon";
                        if (io is Camera ptzCam)
                        {
                            var entryIdent = GetVar(req, "ident", "");
                            // Without an ident, the whole PTZ schedule is switched. With one, only
                            // the matching entry changes, and an unknown ident still returns OK.
                            if (string.IsNullOrEmpty(entryIdent))
                                ptzCam.CameraObject.ptzschedule.active = s;
                            else
                            {
                                var ctl = ptzCam.CameraObject.ptzschedule.entries.FirstOrDefault(c => c.id == entryIdent);
                                if (ctl != null)
                                    ctl.active = s;
                            }

                            result = OK;
                            break;
                        }
                    }
                    result = NOK(APIErrorType.DeviceNotFound);
                    break;

                case "setsensitivity":
                    if (io != null)
                    {
                        // -1 means "not given" for each value. A value is applied only if it lies
                        // in range.
                        var min = -1;
                        var max = -1;
                        var gain = -1.0f;

                        var minS = GetVar(req, "min", "-1");
                        if (minS != "-1")
                            min = Convert.ToInt32(minS, CultureInfo.InvariantCulture);

                        var maxS = GetVar(req, "max", "-1");
                        if (maxS != "-1")
                            max = Convert.ToInt32(maxS, CultureInfo.InvariantCulture);

                        var gainS = GetVar(req, "gain", "-1");
                        // The default "-1" is parsed to -1 and then ignored by the range check. A
                        // gain of "0" skips parsing and is also left unchanged.
                        if (gainS != "0")
                            gain = Convert.ToSingle(gainS, CultureInfo.InvariantCulture);

                        if (min > -1 && min <= 100)
                            io.MinSensitivity = min;

                        if (max > -1 && max <= 100)
                            io.MaxSensitivity = max;

                        // If the new values leave max below min, they are swapped. Example: min 80
                        // and max 20 become min 20 and max 80.
                        if (io.MaxSensitivity < io.MinSensitivity)
                        {
                            var ms2 = io.MaxSensitivity;
                            io.MaxSensitivity = io.MinSensitivity;
                            io.MinSensitivity = ms2;
                        }

                        if (gain > -1 && gain <= 100)
                            io.Gain = gain;

                        // The scheduler flag is raised even when no value was applied.
                        restartScheduler = true;
                        result = OK;
                        break;
                    }
                    result = NOK(APIErrorType.DeviceNotFound);
                    break;

                case "armprofile":
                    // pindex and playDelay are declared in this case, but in C# they are in scope
                    // for the whole switch block. The later arm/disarm cases reuse them and assign
                    // them through out before use.
                    int pindex;
                    if (!int.TryParse(GetVar(req, "ind", null), NumberStyles.Integer, CultureInfo.InvariantCulture, out pindex))
                        pindex = -1;

                    // The system is armed before any profile is applied, whether or not ind was
                    // valid.
                    Statics.Armed = true;

                    if (pindex > -1)
                    {
                        ApplyProfile(pindex);
                        restartScheduler = true;
                    }

                    var playDelay = 0;
                    if (!int.TryParse(GetVar(req, "disarmdelay", "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out playDelay))
                        playDelay = 0;

                    // disarmdelay queues the opposite state: after the delay the system will be
                    // disarmed again. A missing or non-numeric value means no delay.
                    if (playDelay > 0)
                        ArmTargetConfigs.Add(new ArmTargetConfig(playDelay, false));
                    result = OK;
                    break;
                case "disarmprofile":
                    if (!int.TryParse(GetVar(req, "ind", null), NumberStyles.Integer, CultureInfo.InvariantCulture, out pindex))
                        pindex = -1;

                    // Same order as armprofile: disarm, apply a profile if one was given, then
                    // queue an arm after any armdelay.
                    Statics.Armed = false;

                    if (pindex > -1)
                    {
                        ApplyProfile(pindex);
                        restartScheduler = true;
                    }
                    
                    if (!int.TryParse(GetVar(req, "armdelay", "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out playDelay))
                        playDelay = 0;

                    if (playDelay > 0)
                        ArmTargetConfigs.Add(new ArmTargetConfig(playDelay, true));

                    result = OK;
                    break;
                case "disarm":
                    // Disarms without touching profiles. armdelay, if positive, queues a later
                    // re-arm.
                    Statics.Armed = false;
                    result = OK;
                    
                    if(!int.TryParse(GetVar(req, "armdelay", "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out playDelay))
                        playDelay = 0;

                    if (playDelay > 0)
                        ArmTargetConfigs.Add(new ArmTargetConfig(playDelay, true));
                    break;
                        
                case "arm":
                    // Mirror of disarm: arm now and queue a later disarm if disarmdelay is
                    // positive.
                    Statics.Armed = true;
                    result = OK;

                    if (!int.TryParse(GetVar(req, "disarmdelay", "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out playDelay))
                        playDelay = 0;

                    if (playDelay > 0)
                        ArmTargetConfigs.Add(new ArmTargetConfig(playDelay, false));
                    break;

                case "armgroups":
                    // Arms the system as a whole and the named groups. The queued config carries
                    // the groups so the later disarm applies to the same groups.
                    Statics.Armed = true;
                    result = OK;

                    var grps = GetVar(req, "groups", "");
                    ArmGroups(grps, true);

                    if (!int.TryParse(GetVar(req, "disarmdelay", "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out playDelay))
                        playDelay = 0;

                    if (playDelay > 0)
                        ArmTargetConfigs.Add(new ArmTargetConfig(playDelay, false, grps));
                    break;

                case "disarmgroups":
                    // Disarms only the named groups and leaves the overall Armed state unchanged,
                    // unlike armgroups.
                    var grpsd = GetVar(req, "groups", "");
                    ArmGroups(grpsd, false);


                    if (!int.TryParse(GetVar(req, "armdelay", "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out playDelay))
                        playDelay = 0;

                    if (playDelay > 0)
                        ArmTargetConfigs.Add(new ArmTargetConfig(playDelay, true, grpsd));

                    result = OK;
                    break;

                case "addonvif":
                    // Query values are URL-decoded once more here. A missing uri is rejected
                    // before a camera is created.
                    var uri = System.Net.WebUtility.UrlDecode(GetVar(req, "uri", null));
                    if (string.IsNullOrEmpty(uri))
                    {
                        result = "{\"error\":\"URI not provided\"}";
                        break;
                    }

                    var sub = GetVar(req, "substream", "0");
                    var main = GetVar(req, "mainstream", "1");
                    var username = System.Net.WebUtility.UrlDecode(GetVar(req, "username", null));

                    var password = System.Net.WebUtility.UrlDecode(GetVar(req, "password", null));

                    // Each switch is on only when its value is exactly "1".
                    var alerts = GetVar(req, "alerts", null) == "1";

                    var record = GetVar(req, "record", null) == "1";
                    var resize = GetVar(req, "resize", null) == "1";

                    var raw = GetVar(req, "raw", null) == "1";

                    var fpss = GetVar(req, "fps", null);
                    // The TryParse result is ignored, so a missing or invalid fps leaves fps at 0.
                    int.TryParse(fpss, out var fps);

                    // The new camera is created as an ONVIF device. The cast assumes NewCamera
                    // returns a Camera for a video type.
                    var cam = (Camera)NewCamera(DeviceTypesVideo.ONVIF);

                    var name = System.Net.WebUtility.UrlDecode(GetVar(req, "name", null));
                    if (!string.IsNullOrEmpty(name))
                        cam.CameraObject.name = name;

                    var notes = System.Net.WebUtility.UrlDecode(GetVar(req, "notes", null));
                    if (!string.IsNullOrEmpty(notes))
                        cam.CameraObject.notes = notes;

                    cam.CameraObject.alerts.active = alerts;
                    cam.CameraObject.settings.login = username;
                    cam.CameraObject.settings.password = password;
                    cam.CameraObject.settings.rtspmodenew = "tcp";
                    // The record switch selects recordmode 0 or 2, and a detector is configured
                    // only if alerts or recording is wanted.
                    cam.CameraObject.detector.recordmode = record ? 0 : 2;
                    cam.CameraObject.detector.type = alerts | record ? "Simple" : "None";
                    cam.CameraObject.gpuNew.encoderMethod = raw ? "Raw Record" : "Encode";
                    cam.CameraObject.gpuNew.gpuEncode = true;
                    cam.CameraObject.settings.resize = resize;
                    cam.CameraObject.settings.maxframerate = fps;
                    // The ONVIF address is stored as the device identity, and the stream choices
                    // are passed through CleanSourceInput.
                    cam.CameraObject.settings.onvifident = uri;
                    cam.CameraObject.settings.substream = CleanSourceInput(sub);
                    cam.CameraObject.settings.mainstream = CleanSourceInput(main);
                    cam.CameraObject.ptzprovider = -5;
                    // The camera is enabled only after every setting has been filled in.
                    cam.Enable();

                    // The reply is built by hand from the new camera's object id and type id.
                    result = "{\"status\":\"ok\",\"oid\":" + cam.ObjectID + ",\"ot\":" + cam.ObjectTypeID + "}";
                    break;

                case "appendtimestamp":
                    if (io is Camera camera2)
                    {
                        // Replaces the text appended to the timestamp. A missing text stores null.
                        camera2.CameraObject.settings.timestampappend = GetVar(req, "text", null);
                        restartScheduler = true;
                        result = OK;
                        break;
                    }

                    result = NOK(APIErrorType.DeviceNotFound);
                    break;
                case "settimestamp":
                    if (io is Camera camera3)
                    {
                        // Sets a custom timestamp format, clears the appended text and turns off
                        // the global format, so this format is the only one used.
                        camera3.CameraObject.settings.timestampformatter = GetVar(req, "text", null);
                        camera3.CameraObject.settings.timestampappend = "";
                        camera3.CameraObject.settings.timestampuseglobal = false;
                        restartScheduler = true;
                        result = OK;
                        break;
                    }

                    result = NOK(APIErrorType.DeviceNotFound);
                    break;

                case "getsystemstats":

                    // The JSON is built by hand. The string values are quoted, while the
                    // percentages and the disks list are inserted raw and must already be valid
                    // JSON.
                    result = "{\"cpu_used\":\"" + Stats.CPU + "\",\"ram_free\":\"" + Stats.Mem + "\",\"disk_free\":\"" + Stats.Space + "\"" +
                             ",\"cpup\":" + Stats.CpuP + ",\"ramp\":" + Stats.RamP + ",\"ramu\":\"" + Stats.RamUsed + "\"" +
                             ",\"diskp\":" + Stats.DiskP + ",\"disks\":" + Stats.DisksJson + "}";
                    break;

                case "triggerrecord":
                    if (io == null)
                    {
                        result = NOK(APIErrorType.DeviceNotFound);
                        break;
                    }

                    var timeoutS = GetVar(req, "timeout", "0");
                    // A missing or non-numeric timeout becomes 0, which is passed to
                    // TriggerRecording as it is.
                    if (!int.TryParse(timeoutS, NumberStyles.Integer, CultureInfo.InvariantCulture, out var timeout))
                        timeout = 0;

                    io.TriggerRecording(timeout, "trigger");

                    result = OK;

                    break;

                case "recordrestart":

                    if (io == null)
                    {
                        result = NOK(APIErrorType.DeviceNotFound);
                        break;
                    }

                    // Recording is switched off and then on, in that order, to start a fresh
                    // recording.
                    io.RecordSwitch(false);
                    io.RecordSwitch(true);

                    result = OK;

                    break;

                case "addcamera":
                    var substreamUrl = System.Net.WebUtility.UrlDecode(GetVar(req, "substream", null));
                    var mainstreamUrl = System.Net.WebUtility.UrlDecode(GetVar(req, "mainstream", null));

                    var usr = System.Net.WebUtility.UrlDecode(GetVar(req, "username", null));

                    var pwd = System.Net.WebUtility.UrlDecode(GetVar(req, "password", null));

                    var ac = GetVar(req, "alerts", null) == "1";

                    var rec = GetVar(req, "record", null) == "1";
                    var rs = GetVar(req, "resize", null) == "1";

                    var rw = GetVar(req, "raw", null) == "1";

                    // fps and recfps default to 10 when left out. A value that does not parse
                    // still becomes 0 through the ignored TryParse.
                    var fpsv = GetVar(req, "fps", "10");
                    var recfpsv = GetVar(req, "recfps", "10");
                    int.TryParse(fpsv, out var fp);
                    int.TryParse(recfpsv, out var rfp);

                    // If the request names an existing device, that device is reconfigured instead
                    // of a new network camera being created. It must be a Camera, or the casts
                    // below throw.
                    var cam2 = io ?? NewCamera(DeviceTypesVideo.NETWORK);

                    var name2 = System.Net.WebUtility.UrlDecode(GetVar(req, "name", null));
                    if (!string.IsNullOrEmpty(name2))
                        ((Camera)cam2).CameraObject.name = name2;

                    var notes2 = System.Net.WebUtility.UrlDecode(GetVar(req, "notes", null));
                    if (!string.IsNullOrEmpty(notes2))
                        ((Camera)cam2).CameraObject.notes = notes2;

                    ((Camera)cam2).CameraObject.alerts.active = ac;
                    ((Camera)cam2).CameraObject.settings.login = usr;
                    ((Camera)cam2).CameraObject.settings.password = pwd;
                    ((Camera)cam2).CameraObject.detector.recordmode = rec ? 0 : 2;
                    ((Camera)cam2).CameraObject.detector.enabled = ac | rec;
                    ((Camera)cam2).CameraObject.detector.type = "Simple";
                    ((Camera)cam2).CameraObject.gpuNew.encoderMethod = rw ? "Raw Record" : "Encode";
                    ((Camera)cam2).CameraObject.gpuNew.gpuEncode = true;
                    ((Camera)cam2).CameraObject.settings.resize = rs;
                    ((Camera)cam2).CameraObject.settings.maxframerate = fp;
                    ((Camera)cam2).CameraObject.settings.maxframeraterecord = rfp;
                    ((Camera)cam2).CameraObject.settings.substream = CleanSourceInput(substreamUrl);
                    ((Camera)cam2).CameraObject.settings.mainstream = CleanSourceInput(mainstreamUrl);
                    

                    // Enabled after all settings are in place, as in addonvif.
                    cam2.Enable();

                    result = "{\"status\":\"ok\",\"oid\":" + cam2.ObjectID + ",\"ot\":" + cam2.ObjectTypeID + "}";
                    break;

                case "addfolder":
                    if (io == null)
                    {
                        result = NOK(APIErrorType.DeviceNotFound);
                        break;
                    }

                    // Only one folder import may run at a time. A second request gets
                    // FeatureInUse.
                    if (ImporterRunning)
                    {
                        result = NOK(APIErrorType.FeatureInUse);
                        break;
                    }

                    // The flag is set before the import task starts, so a request arriving in
                    // between is refused. The task is discarded and the reply is the initial OK.
                    ImporterRunning = true;
                    _ = ImportFolder(io);

                    break;

                case "checkremote":
                    result = "{\"status\":\"offline\"}";
                    // Reports online only while the comms link is connected at the moment of the
                    // call.
                    if (CommsFlow.Connected)
                        result = "{\"status\":\"online\"}";
                    break;

                case "addrecording":
                    if (io == null)
                    {
                        result = NOK(APIErrorType.DeviceNotFound);
                        break;
                    }

                    var filenameAfter = GetVar(req, "path", null);
                    // Source paths containing ".." are refused. This and the other input errors
                    // below are all reported as DeviceNotFound.
                    if (filenameAfter.Contains(".."))
                    {
                        result = NOK(APIErrorType.DeviceNotFound);
                        break;
                    }

                    var fileAdd = new FileInfo(filenameAfter);
                    // Only mp3, mp4 and mkv files are accepted. The extension is compared without
                    // the dot and without case.
                    var extensionAfter = fileAdd.Extension.Trim('.').ToLowerInvariant();
                    if (extensionAfter != "mp3" && extensionAfter != "mp4" && extensionAfter != "mkv")
                    {
                        result = NOK(APIErrorType.DeviceNotFound);
                        break;
                    }

                    var savenameAfter = GetVar(req, "name", "");
                    if (savenameAfter.Contains(".."))
                    {
                        result = NOK(APIErrorType.DeviceNotFound);
                        break;
                    }

                    // Only the file name part is kept. If it has no extension, the source one is
                    // added, e.g. "clip" from "x.mp4" becomes "clip.mp4".
                    savenameAfter = Path.GetFileName(savenameAfter);
                    if (savenameAfter != "" && !savenameAfter.Contains('.'))
                        savenameAfter += fileAdd.Extension;

                    var timestampS2 = GetVar(req, "timestamp", "0");
                    // By default, the local and UTC creation times of the source file are used.
                    var date1 = fileAdd.CreationTime;
                    var date2 = fileAdd.CreationTimeUtc;
                    if (timestampS2 != "0" && long.TryParse(timestampS2, out var ts2))
                    {
                        // A timestamp above JsEpochTicks is taken as .NET ticks. Smaller values
                        // are converted with Helper.NetTicks first. The result counts as UTC for
                        // date2, and date1 is that instant in local time for naming.
                        if (ts2 > Server.JsonProcessor.JsEpochTicks)
                        {
                            date1 = new DateTime(ts2);
                        }
                        else
                        {
                            date1 = new DateTime(AlmeLio.Utilities.Helper.NetTicks(ts2));
                        }

                        date2 = date1;
                        // new DateTime(ticks) has an unspecified kind, which ToLocalTime treats as
                        // UTC.
                        date1 = date1.ToLocalTime();
                    }

                    Camera c2 = io as Camera;
                    
                    // A given name is turned into a path inside the device folder. Without a name,
                    // the file name is generated from the device's recorder pattern and the local
                    // date.
                    string safenameAfter = string.IsNullOrEmpty(savenameAfter) ? ""
                        : ArchiveHelpers.GetSafePath(io.Folder, savenameAfter);
                    if (string.IsNullOrEmpty(savenameAfter))
                    {
                        if (c2 != null) safenameAfter = AlmeLio.Utilities.Helper.GenerateFilename(io, c2.CameraObject.recorder.filename, fileAdd.Extension, date1);
                        if (io is Microphone m2) safenameAfter = AlmeLio.Utilities.Helper.GenerateFilename(io, m2.MicrophoneObject.recorder.filename, fileAdd.Extension, date1);
                    }

                    var convert = GetVar(req, "convert", "false") == "true";
                    var move = GetVar(req, "move", null) == "1";
                    
                    // Converting switches the target to .mp4 for cameras and .mp3 otherwise. It
                    // refuses to overwrite, runs FFmpeg in copy mode, and checks that the output
                    // exists afterwards.
                    if (convert)
                    {
                        safenameAfter = safenameAfter.ReplaceExtension(c2 != null ? ".mp4" : ".mp3");

                        if (File.Exists(safenameAfter))
                        {
                            result = "{\"error\":\"File already exists (" + safenameAfter + ")\"}";
                            break;
                        }
                        
                        FFMPEGParser.ConvertVideo(filenameAfter, safenameAfter, "copy");

                        if (!File.Exists(safenameAfter))
                        {
                            result = "{\"error\":\"Conversion failed\"}";
                            break;
                        }
                    }
                    else if (filenameAfter != safenameAfter)
                    {
                        // Without conversion, the file is moved or copied (copy overwrites) unless
                        // the source already is the target path.
                        if (move)
                            File.Move(filenameAfter, safenameAfter);
                        else
                            File.Copy(filenameAfter, safenameAfter, true);
                    }

                    // The target file is read again so the entry below describes the file that is
                    // now in storage.
                    fileAdd = new FileInfo(safenameAfter);

                    var tagsS = GetVar(req, "tags", null);

                    var nf = GenerateAgentFile(io, fileAdd);
                    nf.Tags = tagsS;
                    // The creation time is stored from date2, the UTC value chosen above.
                    nf.CreatedDateTicksUTC = date2.Ticks;

                    // The file is analyzed before the reply is sent. The reply stays OK whatever
                    // the analysis finds.
                    await FFmpegFileAnalyzer.Analyze(io, nf);
                    break;

                case "reloadobjects":
                    // Objects are reloaded and then clients are told to reload, so they fetch the
                    // new list.
                    await LoadObjects();
                    RTCServer.SendToAll("reload", "");
                    break;

                case "reloadconfig":
                    // Configuration is loaded before objects because objects may depend on it.
                    // Clients are told last.
                    await ReloadConfig();
                    await LoadObjects();
                    RTCServer.SendToAll("reload", "");
                    break;

                case "scheduleon":
                case "scheduleoff":
                    // When CheckDevice fails, the method returns at once with the result
                    // CheckDevice left.
                    if (!CheckDevice(io, false, ref result))
                        return (result, restartScheduler);

                    await Commands.SetFlag(cmd, otid, oid, req);
                    // Schedule changes are the only flag commands that also raise the scheduler
                    // flag.
                    restartScheduler = true;
                    break;

                case "applyscheduletodevice":
                case "cloudrecordingson":
                case "cloudrecordingsoff":
                case "cloudphotoson":
                case "cloudphotosoff":

                case "objectdetecton":
                case "objectdetectoff":

                case "lproff":
                case "lpron":

                case "soundon":
                case "soundoff":

                case "switchon":
                case "switchoff":

                case "savelocalon":
                case "savelocaloff":

                case "recordonalerton":
                case "recordondetecton":
                case "recordconstant":

                case "detectoron":
                case "detectoroff":
                case "facedetecton":
                case "facedetectoff":
                case "alerton":
                case "alertoff":

                case "ftpphotoson":
                case "ftpphotosoff":

                case "resettripwires":

                case "ftprecordingson":
                case "ftprecordingsoff":
                
                case "timelapseon":
                case "timelapseoff":

                case "gpuencodeon":
                case "gpuencodeoff":
                    // All of these simple toggles check the device first and then pass the raw cmd
                    // and request to Commands.SetFlag, which does the actual work.
                    if (!CheckDevice(io, false, ref result))
                        return (result, restartScheduler);

                    await Commands.SetFlag(cmd, otid, oid, req);

                    break;

                case "snapshot":
                case "recordingoff":
                case "recordstop":
                case "record":
                case "detect":
                    // These commands go to SetFlag without a device check here.
                    await Commands.SetFlag(cmd, otid, oid, req);
                    break;

                case "stopclouduploads":
                    CloudGateway.StopAll();
                    break;

                case "applyschedule":
                    // FilterTarget(req) narrows which devices the schedule or switch command
                    // applies to.
                    Commands.ApplySchedule(FilterTarget(req));
                    break;

                case "allon":
                    Commands.SwitchObjects(true, FilterTarget(req));
                    break;

                case "alloff":
                    Commands.SwitchObjects(false, FilterTarget(req));
                    break;

                case "restart":
                    // Starts a shutdown for restart. The reply is the initial OK.
                    Threads.ShutDown(ShutdownReason.Restart);
                    break;

                case "rungc":
                    // Collects, waits for finalizers, then collects again, so memory freed by
                    // finalizers is also reclaimed.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    break;

                case "getstatus":
                    // The armed state is read from Conf.Armed, while the arm commands above set
                    // Statics.Armed.
                    bool armed = Statics.Conf.Armed;

                    // A device with no media source counts as not running.
                    result = JsonSerializer.Serialize(new
                    {
                        armed,
                        objects = Statics.Controls.Count,
                        objectsOnline = Statics.Controls.Count(c => c.IsEnabled),
                        objectsRunning = Statics.Controls.Count(c => c.MediaSource?.IsRunning == true),
                        commsConnected = CommsFlow.Connected,
                        machineid = Conf.UniqueID,
                        machinename = Conf.MachineName,
                        serverversion = ProductVersion,
                        serverstamp = ServerTimeStamp,
                    });
                    break;

                case "getcapabilities":
                    // servertime is milliseconds since the Unix epoch. servertimeoffsetminutes is
                    // the local offset now, e.g. UTC+05:30 gives 330. The mcp endpoint flag
                    // follows Conf.McpEnabled, and the other endpoint flags are fixed as true.
                    result = JsonSerializer.Serialize(new
                    {
                        serverversion = ProductVersion,
                        os = Platform.ToString(),
                        machineid = Conf.UniqueID,
                        machinename = Conf.MachineName,
                        servertime = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeMilliseconds(),
                        servertimeoffsetminutes = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes,

                        endpoints = new
                        {
                            errors = true,
                            devices = true,
                            control = true,
                            files = true,
                            archive = true,
                            video = true,
                            picture = true,
                            settings = true,
                            server = true,
                            owner = true,
                            mcp = Conf.McpEnabled,
                            ptz = true,
                            audio = true,
                            profiles = true,
                            schedule = true,
                            storage = true,
                        },

                        mcp = new
                        {
                            enabled = Conf.McpEnabled,
                            path = "/mcp"
                        },

                        relayapi = RelayApi.CatalogForJson(),

                        limits = new
                        {
                            maxalerts = 500,
                            maxalertrange = Conf.MaxAlerts,
                            maxobjects = 3000,
                            maxsensitivity = 16,
                        },

                        comms = new
                        {
                            connected = CommsFlow.Connected,
                            server = CommsFlow.Connected ? Conf.CommsServer : "",
                            connectionid = CommsFlow.ConnectionID,
                        },
                    });
                    break;

                case "getobjects":
                    result = JsonProcessor.GetObjectsJson();
                    break;

                case "getobject":
                    if (!CheckDevice(io, false, ref result))
                        return (result, restartScheduler);
                    // Returns one device's JSON after CheckDevice has confirmed it exists.
                    result = JsonProcessor.GetObjectJson(io);
                    break;

                case "setobjectstate":
                    if (!CheckDevice(io, false, ref result))
                        return (result, restartScheduler);
                    JsonProcessor.SetObjectState(io, GetVar(req, "state", null));
                    break;

                case "getprofiles":
                    // GetProfiles returns the array items without brackets, so they are wrapped
                    // here.
                    result = "{\"profiles\": [" + JsonProcessor.GetProfiles() + "]}";
                    break;

                case "setprofile":
                    int ind;
                    // If ind is not an integer, the method returns the initial OK without applying
                    // anything.
                    if (!int.TryParse(GetVar(req, "ind", null), out ind))
                        return (result, restartScheduler);

                    ApplyProfile(ind);
                    break;
                
                case "setprofilebyname":
                    // Profile names are matched by lowercasing both sides. The first profile with
                    // a matching name is applied.
                    var targetProfileName = GetVar(req, "name", "").ToLowerInvariant();
                    var targetProfileIndex =
                        Array.IndexOf(Profiles.Select(c => c.name.ToLowerInvariant()).ToArray(),
                            targetProfileName);

                    // An unknown name returns OK without changing the profile.
                    if(targetProfileIndex < 0)
                        return (result, restartScheduler);
                    
                    ApplyProfile(targetProfileIndex);
                    break;

                case "ptzpreset":
                    if (!CheckDevice(io, 2, true, ref result))
                        return (result, restartScheduler);

                    var presetCamera = io as Camera;
                    var presetName = GetVar(req, "preset", null);
                    var presetCommands = presetCamera.PTZ?.PTZCommands;
                    // An exact, case-sensitive name match is tried first. PTZCommand.Resolve is
                    // the fallback, and the resolved preset's own Name is what gets executed.
                    var preset = presetCommands?.FirstOrDefault(p => p.Name == presetName) ?? PTZCommand.Resolve(presetCommands, presetName);
                    if (preset != null)
                    {
                        presetCamera.PTZ?.Command(preset.Name, true);
                        break;
                    }

                    // The requested name is JSON-serialized inside the message, so quotes in it
                    // are escaped.
                    result = NOK(APIErrorType.EntryNotFound, "No PTZ preset matching " + JsonSerializer.Serialize(presetName));
                    break;

                case "ptzpresets":
                    if (!CheckDevice(io, 2, false, ref result))
                        return (result, restartScheduler);

                    var listCamera = io as Camera;
                    // A camera with no PTZ gives an empty preset list and a null active preset.
                    result = JsonSerializer.Serialize(new
                    {
                        presets = (listCamera.PTZ?.PTZCommands ?? new List<PTZCommand>()).Select(p => new { name = p.Name, command = p.Command }),
                        active = listCamera.PTZ?.ActivePreset
                    });
                    break;

                case "getptzpreset":
                    if (!CheckDevice(io, 2, false, ref result))
                        return (result, restartScheduler);

                    result = JsonSerializer.Serialize(new { active = (io as Camera).PTZ?.ActivePreset });
                    break;

                case "seturi":
                    if (!CheckDevice(io, false, ref result))
                        return (result, restartScheduler);

                    if (io is Camera uriCamera)
                    {
                        var uriChanged = false;
                        // "notset" marks a value that was left out, so an empty string can still
                        // be sent to clear a stream.
                        var live = GetVar(req, "live", "notset");
                        if (live != "notset" && uriCamera.CameraObject.settings.substream != live)
                        {
                            uriCamera.CameraObject.settings.substream = live;
                            uriChanged = true;
                        }

                        var recordUri = GetVar(req, "record", "notset");
                        if (recordUri != "notset" && uriCamera.CameraObject.settings.mainstream != recordUri)
                        {
                            uriCamera.CameraObject.settings.mainstream = recordUri;
                            uriChanged = true;
                        }

                        // The camera is disabled only when a stream actually changed.
                        if (uriChanged)
                            uriCamera.Disable(true);
                    }
                    break;

                case "rtmpstart":
                    var iden = GetVar(req, "ident", "");
                    ConfigurationData.configurationRTMPServer server = null;
                    // With an ident, that RTMP server is used. Without one, the first configured
                    // server is used.
                    if (iden != "")
                        server = Statics.Conf.RTMPServers.FirstOrDefault(c => c.ident == iden);
                    else
                        server = Statics.Conf.RTMPServers.FirstOrDefault();

                    // The server configuration is checked before the device, so a missing RTMP
                    // setup is reported even for an unknown device.
                    if (server == null || string.IsNullOrEmpty(server.URL))
                    {
                        result = "{\"error\":\"Configure RTMP in Settings\"}";
                        break;
                    }


                    if (!CheckDevice(io, 2, true, ref result))
                        return (result, restartScheduler);

                    await RTMPLiveStreamManager.AddStream(
                        new RtmpLiveStream(RTMPSize(server.Resolution),
                            io, server), server);
                    break;
                case "rtmpstop":
                    var ident = GetVar(req, "ident", "");
                    // An empty ident becomes "all", which is passed to StopStream.
                    if (ident == "")
                        ident = "all";

                    await RTMPLiveStreamManager.StopStream(ident);
                    break;

                case "ping":
                    result = OK;
                    break;

                case "blockexternal":
                    // Only the in-memory setting is changed here. This branch makes no save call.
                    Statics.Conf.BlockExternalAccess = true;
                    break;
                case "unblockexternal":
                    Statics.Conf.BlockExternalAccess = false;
                    break;

                case "plugincommand":
                    if (!CheckDevice(io, true, ref result))
                        return (result, restartScheduler);

                    if (io.Plugin == null)
                    {
                        result = NOK(APIErrorType.FeatureNotConfigured, "No plugin is configured on this device");
                        break;
                    }

                    var pluginResult = PluginHelper.SendCommand(io, GetVar(req, "command", null));
                    // An empty plugin reply is treated as unhandled and reported as CommandFailed.
                    result = string.IsNullOrEmpty(pluginResult)
                        ? NOK(APIErrorType.CommandFailed, "Plugin did not handle the command")
                        : pluginResult;
                    break;

                case "triggertask":
                    if (!CheckDevice(io, 2, true, ref result))
                        return (result, restartScheduler);

                    var taskName = GetVar(req, "task", null);
                    // The task name is passed as given, possibly null.
                    io.RunTask(taskName);

                    break;

                case "triggerlpr":
                    if (!CheckDevice(io, 2, true, ref result))
                        return (result, restartScheduler);

                    // Each AI trigger checks first that the provider is available (server setting)
                    // and then whether the trigger ran (device setting), and reports a different
                    // error for each.
                    if (!((Camera)io).LPRController.Available)
                    {
                        result = NOK(APIErrorType.FeatureNotConfigured, "Configure AI Server in server settings");
                        break;
                    }

                    if (!((Camera)io).TriggerLPR())
                        result = NOK(APIErrorType.FeatureNotEnabled, "Enable LPR in device settings");

                    break;

                case "triggerface":
                    if (!CheckDevice(io, 2, true, ref result))
                        return (result, restartScheduler);

                    if (!((Camera)io).FaceController.FaceProvider.Available)
                    {
                        result = NOK(APIErrorType.FeatureNotConfigured, "Configure AI Server in server settings");
                        break;
                    }

                    if (!((Camera)io).TriggerFace())
                        result = NOK(APIErrorType.FeatureNotEnabled, "Enable Facial Recognition in device settings");

                    break;

                case "triggerobject":
                    if (!CheckDevice(io, 2, true, ref result))
                        return (result, restartScheduler);

                    if (!((Camera)io).ObjectController.Available)
                    {
                        result = NOK(APIErrorType.FeatureNotConfigured, "Configure AI Server in server settings");
                        break;
                    }

                    if (!((Camera)io).TriggerObject())
                        result = NOK(APIErrorType.FeatureNotEnabled, "Enable Object Recognition in device settings");

                    break;

                case "triggeraskai":
                    if (!CheckDevice(io, 2, true, ref result))
                        return (result, restartScheduler);

                    if (!((Camera)io).AIAsker.Available)
                    {
                        result = NOK(APIErrorType.FeatureNotConfigured, "Configure OpenAI Server in server settings");
                        break;
                    }

                    if (!((Camera)io).AskAI())
                        result = NOK(APIErrorType.FeatureNotEnabled, "Enable Ask AI in device settings");

                    break;
                case "runstoragemgmt":
                    // Setting the last archive check two days back makes the storage check run
                    // now, and its result is wrapped in a result field.
                    Conf.ArchiveCheckTimeStamp = DateTime.UtcNow.AddDays(-2);
                    result = "{\"result\":" + JsonSerializer.Serialize(StorageMonitor.Instance.Check(true)) + "}";
                    break;

                case "alert":
                    if (!CheckDevice(io, true, ref result))
                        return (result, restartScheduler);
                    // Manual alerts are refused while the system is disarmed.
                    if (!Armed)
                    {
                        result = NOK(APIErrorType.SystemDisarmed, "Arm Agent to enable alerts");
                        break;
                    }
                    var camt = io as Camera;
                    if (camt != null)
                    {
                        if (!camt.CameraObject.alerts.active)
                        {
                            result = NOK(APIErrorType.FeatureNotEnabled, "Enable alerts on the device");
                        }
                        else if (!camt.AlertMergeOpen)
                        {
                            if (camt.Alerted)
                            {
                                result = NOK(APIErrorType.FeatureInUse, "Check the alert interval setting");
                            }
                            else if (!AlmeLio.Utilities.Helper.GroupAlert(camt.CameraObject.alertGroupIndex))
                            {
                                result = NOK(APIErrorType.FeatureBlocked, "Check group and interval");
                            }
                        }
                    }
                    var mict = io as Microphone;
                    if (mict != null)
                    {
                        if (!mict.MicrophoneObject.alerts.active)
                        {
                            result = NOK(APIErrorType.FeatureNotEnabled, "Enable alerts on the device");
                        }
                        else if (mict.Alerted)
                        {
                            result = NOK(APIErrorType.FeatureInUse, "Check the alert interval setting");
                        }
                        else if (!AlmeLio.Utilities.Helper.GroupAlert(mict.MicrophoneObject.alertGroupIndex))
                        {
                            result = NOK(APIErrorType.FeatureBlocked, "Check group and interval");
                        }
                    }

                    // result still equals OK only if no check above failed. Only then is the alert
                    // passed to SetFlag.
                    if (result != OK)
                    {
                        break;
                    }

                    await Commands.SetFlag(cmd, otid, oid, req);

                    break;

                case "ftpframe":
                    // A non-camera returns the initial OK without sending a frame.
                    if (!(io is Camera cameraFtpF))
                        return (result, restartScheduler);
                    cameraFtpF.FTP.FtpLiveFrame();
                    break;

                default:
                    // Any command starting with "broadcast" is sent to all clients. The text
                    // parameter wins. Otherwise the text after the first space is used with
                    // surrounding quotes removed, e.g. "broadcast 'hi'" sends "hi".
                    if (cmd.StartsWith("broadcast", StringComparison.OrdinalIgnoreCase))
                    {
                        var txt = GetVar(req, "text", null);
                        if (string.IsNullOrEmpty(txt))
                        {
                            var x = cmd.IndexOf(" ", StringComparison.Ordinal);
                            if (x > -1)
                            {
                                txt = cmd.Substring(x).Trim().Trim('\'');
                            }
                        }

                        if (!string.IsNullOrEmpty(txt))
                        {
                            RTCServer.SendToAll("broadcast", txt);
                            break;
                        }
                        result = NOK(APIErrorType.EntryNotFound, "Specify text");
                        break;
                    }
                    // Commands that match no case reach NotFound here.
                    result = NotFound;
                    break;
            
            }

            // Every path that does not return early comes here with the result and scheduler flag
            // set by its branch.
            return (result, restartScheduler);
        }


    }
}
