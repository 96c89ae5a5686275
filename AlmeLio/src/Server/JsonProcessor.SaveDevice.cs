/*
 * Applies a device-edit command to the stored camera or microphone model selected by oid, and
 * returns the reply text with two change flags. Every branch starts by overlaying the JSON node
 * onto the model with PopulateObject, then checks the result, rolls back fields that fail, and
 * pokes the live control from Statics.GetControl so it picks up the change. The result text,
 * updated, nameUpdated and saveapp are set inside the switch and read after it. Only a successful
 * editcamera or editmicrophone sets saveapp, which makes the passed control Apply the new
 * configuration. An unknown command returns Unhandled so another handler can take it.
 */
using AlmeLio.Objects;
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;
using PuppeteerSharp;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Process = System.Diagnostics.Process;
using ThreadPriority = System.Threading.ThreadPriority;

namespace AlmeLio.Server;

public static partial class JsonProcessor
{
    /// <summary>
    /// edit* 系コマンドや ptztracking などの入力を ConfigurationData モデルに反映する。
    /// </summary>
    private static async Task<CommandResult> SaveDevice(
        string command,
        JsonNode d,
        int oid, int ot,
        string lc,
        RTCSession? session,
        AlmeLio.Objects.IAgentControl? io)
    {
        // Branches that find no device, or that finish without a reply of their own, return this
        // shared ok value.
        var result = ok;
        // The two flags go back to the caller in CommandResult.Ok. saveapp only decides whether
        // io.Apply runs after the switch.
        var updated = false;
        var nameUpdated = false;
        var saveapp = false;

        switch (command)
        {
            // Audio is disconnected before the pairing changes and reconnected after it, so the
            // camera never runs with a half-applied pair. The reply reports the pair id that was
            // finally kept, so the client can correct its own view of it.
            case "editcameramic":
                {
                    var p = Statics.Cameras.FirstOrDefault(p => p.id == oid);
                    if (p != null)
                    {
                        var camera = io as Camera;
                        camera!.DisconnectAudio();
                        // Kept so a refused pairing can be restored to exactly this value.
                        var previouspair = p.settings.micpair;
                        PopulateObject(d, p);

                        // -1 means no microphone. Clearing the pair, or leaving it unchanged,
                        // skips the checks.
                        if (p.settings.micpair != previouspair && p.settings.micpair != -1)
                        {
                            var newpair = Statics.Microphones.FirstOrDefault(p2 => p2.id == p.settings.micpair && !p2.deleted);
                            // A pair is refused if the microphone is missing or deleted, if
                            // another camera already uses it, or if its sourceindex is 4. Example:
                            // the pair was 3 and the request asks for 5, which camera 7 already
                            // uses. micpair goes back to 3 and the reply is setpairid with id 3.
                            if (newpair == null || Statics.Cameras.Any(p2 => p2.settings.micpair == newpair.id && p2.id != p.id) || newpair.settings.sourceindex == 4)
                            {
                                p.settings.micpair = previouspair;
                                RTCServer.SendToAll("broadcast", "Microphone unavailable: it is in use by another camera.");
                            }
                        }
                        camera.ConnectAudio();
                        result = "{\"actionResult\":\"setpairid\",\"id\":" + p.settings.micpair + "}";
                        Statics.SetObjectsUpdated();
                    }
                }
                break;
            // After detector settings change, the camera's analyzer is reset so it works from the
            // new values. If no live Camera exists, only the stored model changes.
            case "editdetector":
            case "editdetectoradv":
                {
                    var p = Statics.Cameras.FirstOrDefault(p => p.id == oid);
                    if (p != null)
                    {
                        PopulateObject(d, p);
                        var camera = io as Camera;
                        if (camera != null)
                        {
                            camera.ResetAnalyzer();
                        }
                    }
                }
                break;
            // Works on the device's imaging settings rather than the stored camera model. The
            // current settings are read from the device, the request is overlaid on them, and the
            // whole set is written back.
            case "editonvifimaging":
                {
                    var camera = io as Camera;
                    if (camera != null && camera.OnvifDevice != null)
                    {
                        var (settings, options) = await camera.OnvifDevice.OnvifImaging.LoadImagingSettings().ConfigureAwait(false);
                        // A null settings object means the device gave no imaging settings. The
                        // reply is a localized error and nothing is written.
                        if (settings == null)
                        {
                            result = "{\"error\":\"" + LocRm.GetString("settingsnotsupported", lc) + "\"}";
                        }
                        else
                        {
                            PopulateObject(d, settings);
                            // IrCutFilterSpecified is only set when the request's sections array
                            // has the string "ircut". If sections is absent, the null-conditional
                            // makes the comparison false. Entries that are not JSON values are
                            // skipped.
                            var hasIrCutFilter = d["sections"]?.AsArray().Any(p => p is JsonValue && p.GetValue<string>() == "ircut") == true;
                            if (hasIrCutFilter)
                                settings.IrCutFilterSpecified = true;
                            await camera.OnvifDevice.OnvifImaging.SaveImagingSettings(settings).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        // Unlike the other branches, a missing camera or ONVIF device here throws
                        // instead of returning an error reply.
                        throw new Exception("Device not available");
                    }
                }
                break;
            case "editonvif":
                {
                    var p = Statics.Cameras.FirstOrDefault(p => p.id == oid);
                    if (p != null)
                    {
                        // The presets are reloaded after the overlay so they match the ONVIF
                        // settings just stored, when a live ONVIF PTZ control exists.
                        PopulateObject(d, p);
                        var camera = io as Camera;
                        camera?.OnvifDevice?.OnvifPTZ?.PopulatePresets();
                        result = "{\"actionResult\":\"ok\"}";
                    }
                }
                break;
            // These commands only overlay the request onto the camera model. They leave updated
            // and saveapp false, so the control does not Apply anything here.
            case "editptzipcamera":
            case "editptzobsbot":
            case "dewarp":
            case "editptzvisca":
            case "editpelco":
            case "editaiphotos":
            case "editobjectdetect":
            case "edittalksource":
            case "ptztracking":
                {
                    var p = Statics.Cameras.FirstOrDefault(p => p.id == oid);
                    if (p != null)
                    {
                        PopulateObject(d, p);
                        result = "{\"actionResult\":\"ok\"}";
                    }
                }
                break;
            case "editlisten":
                {
                    var p = Statics.Microphones.FirstOrDefault(p => p.id == oid);
                    if (p != null)
                    {
                        PopulateObject(d, p);
                        // Type code 1 is used with microphones in this method. The live microphone
                        // rebuilds its find-object set from the new listen settings.
                        var mic = (Statics.GetControl(1, oid) as Microphone);
                        if (mic != null)
                        {
                            mic.UpdateFindObjectSet();
                        }
                        updated = true;
                        result = "{\"actionResult\":\"ok\"}";
                    }
                }
                break;
            case "editcamera":
                {
                    var p = Statics.Cameras.FirstOrDefault(p => p.id == oid);
                    if (p != null)
                    {
                        // directoryNew is built from the directory before the overlay, so it is
                        // the current folder path. directoryNewCheck, built later from the edited
                        // name, is the target path.
                        var (directoryOld, directoryIndexOld, directoryNew) = (p.directory, p.settings.directoryIndex, Helper.GetMediaDirectory(2, p.id) + "video" + Statics.DS + p.directory + Statics.DS);
                        // These values are captured before the overlay for two uses: rolling back
                        // failed checks and spotting display changes that need SetObjectsUpdated.
                        var (nameOld, locationOld, accessOld, formatOld, colorOld, iconOld) = (p.name, p.locationIndex, p.settings.accessgroups, p.recorder.filename, p.settings.color, p.settings.iconindex);
                        var (encoderOld, decoderOld) = (p.gpuNew.encoderMethod, p.gpuNew.decoder);
                        var activeOld = p.settings.active;
                        PopulateObject(d, p);
                        // Zone names come from the request's detector.zonemap. A null result
                        // leaves the existing names alone.
                        var waszoneedited = ReadZoneNames(d, "detector.zonemap");
                        if(waszoneedited != null)
                            p.detector.zonenames = waszoneedited;
                        // The active state is restored after the overlay, so this command cannot
                        // switch a camera on or off.
                        p.settings.active = activeOld;
                        p!.recorder.buffer = Math.Min(p.recorder.buffer, Statics.MaxBufferLimitSeconds);
                        // The buffer is capped at MaxBufferLimitSeconds, and maxrecordtime is
                        // raised to at least minrecordtime. Example: min 10 and max 5 becomes max
                        // 10.
                        p.recorder.maxrecordtime = Math.Max(p.recorder.maxrecordtime, p.recorder.minrecordtime);

                        // With no substream the camera has no source. Only the directory index is
                        // restored, and a localized error is returned. break leaves the switch
                        // before saveapp and updated are set, so Apply is not called.
                        if (string.IsNullOrEmpty(p.settings.substream))
                        {
                            p.settings.directoryIndex = directoryIndexOld;
                            result = FormatResponse(ResponseErrorTemplate, "configuresource2", lc);
                            break;
                        }
                        else if (string.IsNullOrEmpty(p.directory) || p.directory.Contains(Statics.DS) || p.directory.Contains(Statics.DSA))
                        {
                            p.directory = directoryOld;
                            p.settings.directoryIndex = directoryIndexOld;
                            result = FormatResponse(ResponseErrorTemplate, "directoryinvalid2", lc);
                            break;
                        }
                        else if (string.IsNullOrEmpty(p.recorder.filename) || p.recorder.filename.Contains(Statics.DS) || p.recorder.filename.Contains(Statics.DSA))
                        {
                            p.recorder.filename = formatOld;
                            result = FormatResponse(ResponseErrorTemplate, "filenameinvalid2", lc);
                            break;
                        }
                        else
                        {
                            var directoryNewCheck = Helper.GetMediaDirectory(2, p.id) + "video" + Statics.DS + p.directory + Statics.DS;
                            // The paths are compared without regard to case. Renaming "Cam1" to
                            // "cam1" therefore moves nothing, and the new name is still kept.
                            if (directoryNew.ToLowerInvariant() != directoryNewCheck.ToLowerInvariant())
                            {
                                if (!Helper.IsValidPath(directoryNewCheck))
                                {
                                    p.directory = directoryOld;
                                    p.settings.directoryIndex = directoryIndexOld;
                                    result = FormatResponse(ResponseErrorTemplate, "directoryinvalid2", lc);
                                    break;
                                }
                                else
                                {
                                    try
                                    {
                                        // Existing recordings are moved to the renamed folder. If
                                        // the move throws, the old directory and index come back
                                        // and the exception message is returned without
                                        // localization.
                                        Helper.MoveDirectory(directoryNew, directoryNewCheck);
                                    }
                                    catch (Exception ex)
                                    {
                                        p.directory = directoryOld;
                                        p.settings.directoryIndex = directoryIndexOld;
                                        result = FormatResponse(ResponseErrorTemplate, ex.Message);
                                        break;
                                    }
                                }
                            }
                        }
                        saveapp = true;
                        var cameraAction = Statics.GetControl(2, oid) as Camera;
                        if (cameraAction != null)
                        {
                            // The paired microphone takes the camera's access groups and directory
                            // index, so both halves of the pair are stored and shown under the
                            // same rules.
                            if (cameraAction.PairedControl is Microphone microphone)
                            {
                                microphone.MicrophoneObject.settings.accessgroups = p.settings.accessgroups;
                                microphone.MicrophoneObject.settings.directoryIndex = p.settings.directoryIndex;
                            }
                        }
                        updated = true;
                        // SetObjectsUpdated is only signalled when a field shown in object lists
                        // changes: name, location, access groups, color or icon. nameUpdated is
                        // set only for a name change.
                        if (nameOld != p.name || locationOld != p.locationIndex || accessOld != p.settings.accessgroups || colorOld != p.settings.color || iconOld != p.settings.iconindex)
                        {
                            nameUpdated = nameOld != p.name;
                            Statics.SetObjectsUpdated();
                        }
                        // When no camera control exists for this id, these calls are skipped.
                        cameraAction?.UpdateUseRawMonitor();
                        cameraAction?.ReloadSchedule();
                        // A decoder change only takes effect after a restart, so an enabled camera
                        // is disabled. The encoder snapshot plays no part in this check.
                        if (p.gpuNew.decoder != decoderOld && cameraAction?.IsEnabled == true)
                        {
                            cameraAction.Disable(true);
                        }
                        result = "{\"actionResult\":\"ok\"}";
                    }
                }
                break;
            case "editmicrophone":
                {
                    var p = Statics.Microphones.FirstOrDefault(p => p.id == oid);
                    if (p != null)
                    {
                        // As for cameras, directoryNew is the current audio folder and
                        // directoryNewCheck is the path after the edit.
                        var (directoryOld, directoryIndexOld, directoryNew) = (p.directory, p.settings.directoryIndex, Helper.GetMediaDirectory(1, p.id) + "audio" + Statics.DS + p.directory + Statics.DS);
                        var (nameOld, locationOld, accessOld, formatOld, colorOld, iconOld) = (p.name, p.locationIndex, p.settings.accessgroups, p.recorder.filename, p.settings.color, p.settings.iconindex);
                        var activeOld = p.settings.active;
                        PopulateObject(d, p);
                        p.settings.active = activeOld;
                        p!.recorder.buffer = Math.Min(p.recorder.buffer, Statics.MaxBufferLimitSeconds);
                        p.recorder.maxrecordtime = Math.Max(p.recorder.maxrecordtime, p.recorder.minrecordtime);

                        // Microphones with sourceindex 4 need no source name. Any other source
                        // type without one gets a localized error, and saveapp stays false.
                        if (p.settings.sourceindex != 4 && string.IsNullOrEmpty(p.settings.sourcename))
                        {
                            p.settings.directoryIndex = directoryIndexOld;
                            result = FormatResponse(ResponseErrorTemplate, "configuresource2", lc);
                        }
                        else
                        {
                            // Reapplies the same buffer cap, which leaves the value unchanged.
                            p.recorder.buffer = Math.Min(p.recorder.buffer, Statics.MaxBufferLimitSeconds);
                            if (string.IsNullOrEmpty(p.directory) || p.directory.Contains(Statics.DS) || p.directory.Contains(Statics.DSA))
                            {
                                p.directory = directoryOld;
                                p.settings.directoryIndex = directoryIndexOld;
                                result = FormatResponse(ResponseErrorTemplate, "directoryinvalid2", lc);
                                break;
                            }
                            else if (string.IsNullOrEmpty(p.recorder.filename) || p.recorder.filename.Contains(Statics.DS) || p.recorder.filename.Contains(Statics.DSA))
                            {
                                p.recorder.filename = formatOld;
                                result = FormatResponse(ResponseErrorTemplate, "filenameinvalid2", lc);
                                break;
                            }
                            else
                            {
                                var directoryNewCheck = Helper.GetMediaDirectory(1, p.id) + "audio" + Statics.DS + p.directory + Statics.DS;
                                // As for cameras, a rename that only changes case moves no files.
                                if (directoryNew.ToLowerInvariant() != directoryNewCheck.ToLowerInvariant())
                                {
                                    if (!Helper.IsValidPath(directoryNewCheck))
                                    {
                                        p.directory = directoryOld;
                                        p.settings.directoryIndex = directoryIndexOld;
                                        result = FormatResponse(ResponseErrorTemplate, "directoryinvalid2", lc);
                                        break;
                                    }
                                    else
                                    {
                                        try
                                        {
                                            Helper.MoveDirectory(directoryNew, directoryNewCheck);
                                        }
                                        catch (Exception ex)
                                        {
                                            p.directory = directoryOld;
                                            p.settings.directoryIndex = directoryIndexOld;
                                            result = FormatResponse(ResponseErrorTemplate, ex.Message);
                                            break;
                                        }
                                    }
                                }
                            }
                            // From here on the edit is accepted. The control is told to Apply
                            // after the switch.
                            saveapp = true;
                            // The live microphone reloads its schedule and rebuilds its
                            // find-object set. A paired camera gets only the access groups, not
                            // the directory index.
                            var micAction = Statics.GetControl(1, oid);
                            if (micAction != null)
                            {
                                micAction.ReloadSchedule();
                                if (micAction.PairedControl is Camera cameraAction2)
                                {
                                    cameraAction2.CameraObject.settings.accessgroups = p.settings.accessgroups;
                                }
                                (micAction as Microphone).UpdateFindObjectSet();
                            }
                            updated = true;
                            // These are the same display-field checks as for cameras, with the
                            // same SetObjectsUpdated signal.
                            if (nameOld != p.name || locationOld != p.locationIndex || accessOld != p.settings.accessgroups || colorOld != p.settings.color || iconOld != p.settings.iconindex)
                            {
                                nameUpdated = nameOld != p.name;
                                Statics.SetObjectsUpdated();
                            }
                            result = ok;
                        }
                    }
                }
                break;
            case "editaudiosource":
                {
                    var p = Statics.Microphones.FirstOrDefault(p => p.id == oid);
                    if (p != null)
                    {
                        PopulateObject(d, p);
                        // The source string is cleaned before credentials are pulled from it, so
                        // GetLoginInfo sees the same value that is stored.
                        p.settings.sourcename = Statics.CleanSourceInput(p.settings.sourcename);

                        // When the source text carries a login, it is copied into the username and
                        // password fields.
                        if (Statics.GetLoginInfo(p.settings.sourcename, out var login, out var password))
                        {
                            p.settings.username = login;
                            p.settings.password = password;
                        }
                        (Statics.GetControl(1, p.id) as Microphone)?.Disable(true);
                    }
                    // ok is returned even when no microphone matches oid.
                    result = ok;
                }
                break;
            case "editvideosource":
                {
                    var p = Statics.Cameras.FirstOrDefault(p => p.id == oid);
                    if (p != null)
                    {
                        // mainstream is cleared before the overlay, so a request without one
                        // leaves it empty instead of keeping the old stream. The local mainstream
                        // variable holds the old substream, which is used later to detect a source
                        // change.
                        p.settings.mainstream = "";
                        var mainstream = p.settings.substream;
                        PopulateObject(d, p);

                        p.settings.substream = Statics.CleanSourceInput(p.settings.substream);
                        p.settings.mainstream = Statics.CleanSourceInput(p.settings.mainstream);
                        p.settings.substreamoverride = Statics.CleanSourceInput(p.settings.substreamoverride);
                        p.settings.mainstreamoverride = Statics.CleanSourceInput(p.settings.mainstreamoverride);

                        // When only a main stream is given, it is also used as the substream,
                        // because the rest of the code requires a substream.
                        if (string.IsNullOrEmpty(p.settings.substream) && !string.IsNullOrEmpty(p.settings.mainstream))
                        {
                            p.settings.substream = p.settings.mainstream;
                        }

                        if (p.settings.sourceindex == (int)Enums.DeviceTypesVideo.Redirect)
                        {
                            p.ptzprovider = -5;
                        }

                        switch (p.settings.sourceindex)
                        {
                            case (int)Enums.DeviceTypesVideo.RTSP:
                            case (int)Enums.DeviceTypesVideo.HLS:
                            case (int)Enums.DeviceTypesVideo.MPEG:
                                // For these stream types a URL that is not absolute only triggers
                                // a broadcast warning. The edit is still saved.
                                if (!Uri.TryCreate(p.settings.substream, UriKind.Absolute, out Uri? _))
                                {
                                    RTCServer.SendToAll("broadcast", LocRm.GetString("urlinvalid", lc));
                                }
                                else if (!string.IsNullOrEmpty(p.settings.mainstream) && !Uri.TryCreate(p.settings.mainstream, UriKind.Absolute, out Uri? _))
                                {
                                    RTCServer.SendToAll("broadcast", LocRm.GetString("urlinvalid", lc));
                                }
                                break;
                        }
                        // Credentials found in the substream are stored in the login and password
                        // fields. This differs from the username field used for audio sources.
                        if (Statics.GetLoginInfo(p.settings.substream, out var login, out var password))
                        {
                            p.settings.login = login;
                            p.settings.password = password;
                        }
                        var cameraAction = (Camera?)Statics.GetControl(2, p.id);
                        if (cameraAction != null)
                        {
                            // The add prompt is only considered when the substream changed. It is
                            // raised if it has not been shown yet, adding to the database is
                            // enabled, and the source type is in PromptAddSources. The requesting
                            // session is recorded so the prompt can be tied to it.
                            if (p.settings.substream != mainstream)
                            {
                                cameraAction.PromptAdd = !cameraAction.PromptAddShown && Statics.Conf.AddToDatabase && Statics.PromptAddSources.Contains((Enums.DeviceTypesVideo)p.settings.sourceindex);
                                if (cameraAction.PromptAdd && session != null)
                                {
                                    cameraAction.PromptAddSession = session.SessionID;
                                }
                            }
                            // The camera is disabled after any video source edit, and its
                            // raw-monitor setting is refreshed for the new source.
                            cameraAction.Disable(true);
                            cameraAction.UpdateUseRawMonitor();
                        }
                        result = ok;
                    }
                }
                break;
            default:
                // Returning here skips Apply and the flags, so the caller can pass the command to
                // another handler.
                return CommandResult.Unhandled;
        }

        // Only a successful editcamera or editmicrophone gets here with saveapp set. Failed checks
        // break out before it is set.
        if (saveapp)
        {
            io?.Apply();
        }

        // updated and nameUpdated go back with the reply so the caller can react to the change.
        return CommandResult.Ok(result, updated, nameUpdated);
    }
}
