using System.Drawing;
using System.Globalization;
using System.Text.Json;
using AlmeLio.Objects;
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;
using Emgu.CV.Structure;

namespace AlmeLio.Server;

/// <summary>
/// Processes JSON commands sent by remote clients.
/// </summary>
public static partial class JsonProcessor
{
    /// <summary>
    /// Route a JSON command to the appropriate handler.
    /// </summary>
    /// <param name="lc">Language code for localized strings</param>
    /// <param name="command">Command name (e.g., "querylevel", "toggle-scheduleactive")</param>
    /// <param name="io">The object control this command targets (may be null for agent-wide commands)</param>
    /// <param name="fullcmd">Full request string containing parameters</param>
    /// <param name="session">The requesting RTC session (for stream resizing, etc.)</param>
    /// <param name="ot">Object type queried by level requests</param>
    /// <param name="oid">Object id queried by level requests</param>
    /// <returns>JSON response string to send back</returns>
    private static async Task<CommandResult> LoadLive(string command, int oid, int ot, string lc, string fullcmd, string data,
        RTCSession session, IAgentControl io)
    {
        string msg = "";
        bool save = false;
        bool broadcast = false;
        // Localized status strings are JSON-serialized so quotes or other special characters in a
        // translation cannot break the reply.
        string ok = "{\"status\":" + JsonSerializer.Serialize(LocRm.GetString("ok", lc)) + "}";
        string noobject = "{\"status\":" + JsonSerializer.Serialize(LocRm.GetString("objectnotfound", lc)) + "}";

        switch (command)
        {
            case "":
                // Empty command -- used as a heartbeat/keepalive
                msg = JsonProcessor.ok;
                break;

            case "getsessioncount":
                msg = "{\"count\":" + RTCServer.SessionCount.ToString(CultureInfo.InvariantCulture) + "}";
                break;

            case "setzonemap":
            {
                // Updates the active detector zonemap used for rendering
                if (io is Camera cam)
                {
                    string zonemap = Statics.GetVar(fullcmd, "zonemap", null);
                    // The map must be exactly 3072 characters (32 x 32 x 3); anything else,
                    // including a missing value, is rejected without touching the detector.
                    if (zonemap != null && zonemap.Length == 32 * 32 * 3)
                    {
                        cam.CameraObject.detector.zonemap = zonemap;

                        // The same map is also written into the zonemaps entry whose id matches
                        // the active zonemapid, so the stored list stays in step with the live
                        // map; if no entry matches, only the live map changes.
                        var entry = cam.CameraObject.detector.zonemaps.entries.FirstOrDefault(p =>
                            p.id == cam.CameraObject.detector.zonemapid);
                        if (entry != null)
                        {
                            entry.map = zonemap;
                        }

                        // Resources are refreshed after both assignments so rendering picks up the
                        // new map; save is set so the change is persisted.
                        cam.UpdateResources();
                        save = true;
                        msg = ok;
                    }
                    else
                    {
                        msg = "{\"error\":\"Zone map should be 3072 characters long\"}";
                    }
                }
                else
                {
                    msg = noobject;
                }
                break;
            }

            case "audiomodetoggle":
            {
                // Toggles live audio mode; optionally applies to all sessions when all=1
                bool all = (Statics.GetVar(fullcmd, "all", "0") == "1");
                RTCServer.ToggleAllAudioMode(session, all);
                break;
            }

            case "reschange":
            {
                // Viewport resize -- browser sends new dimensions,
                // the stream is fitted to the new size.
                int width = JsonProcessor.GetInt(fullcmd, "width", 0);
                int height = JsonProcessor.GetInt(fullcmd, "height", 0);
                // Zero, negative or missing dimensions stop the command before the session or
                // stream is changed.
                if (width <= 0 || height <= 0)
                {
                    msg = JsonProcessor.FormatResponse(JsonProcessor.commandError, "Invalid dimensions");
                    break;
                }

                string backColor = Statics.GetVar(fullcmd, "backColor", null);
                // The background colour is changed only when a non-empty value is supplied;
                // otherwise the session keeps its previous colour.
                if (!string.IsNullOrEmpty(backColor))
                {
                    var col = Statics.FromHtml(backColor);
                    session.BackgroundColor = new Bgr(col.B, col.G, col.R);
                }

                session.Language = lc;
                double dpr = JsonProcessor.GetDouble(fullcmd, "dpr", 1.0);
                // The requested size is fitted using the device pixel ratio (default 1.0) and the
                // session; the fitted size, not the raw one, is stored and streamed.
                Size size = Statics.Streaming.FitSize(new Size(width, height), dpr, session);
                session.ViewportSize = size;
                string resizeResult = await RTCServer.ResizeStream(session, size).ConfigureAwait(false);
                // A non-null reply from the resize is passed through as is; only a null reply
                // becomes the ok status.
                msg = resizeResult ?? ok;
                break;
            }

            case "filereschange":
            {
                // File stream resize -- resizes playback to fit viewport
                int width = JsonProcessor.GetInt(fullcmd, "width", 0);
                int height = JsonProcessor.GetInt(fullcmd, "height", 0);
                if (width <= 0 || height <= 0)
                {
                    msg = JsonProcessor.FormatResponse(JsonProcessor.commandError, "Invalid dimensions");
                    break;
                }

                double dpr = JsonProcessor.GetDouble(fullcmd, "dpr", 1.0);
                Size size = Statics.Streaming.FitSize(new Size(width, height), dpr, session);
                RTCServer.ResizeFileStream(session, size);
                msg = ok;
                break;
            }

            case "reloaddevices":
                // Re-scan hardware devices
                if (!Statics.LoadingDevices)
                {
                    FFmpegHelpers.FFMPEGParser.LoadDevices();
                    msg = ok;
                }
                else
                {
                    msg = ok; // loading in progress, not an error
                }
                break;

            case "querylevel":
            {
                // Level meters for audio/video sliders in the UI
                float level = 0f;
                // -999 is sent when no dB can be computed: no microphone, no levels, or a peak of
                // zero or less, where the logarithm is undefined.
                float db = (float)-999;
                // Only types 1 and 2 produce a reply; any other type leaves msg empty.
                switch (ot)
                {
                    case 1: // Microphone
                        var mic = (Microphone)Statics.GetControl(1, oid);
                        if (mic != null)
                        {
                            if (mic.Levels == null)
                            {
                                level = 0f;
                            }
                            else
                            {
                                // The peak of the level samples is used. For example, a peak of
                                // 0.1 gives 20 x log10(0.1) = -20 dB and a peak of 1.0 gives 0 dB.
                                level = Enumerable.Max(mic.Levels);
                                if (level > 0)
                                {
                                    db = (float)(20 * Math.Log10(level));
                                }
                            }
                        }
                        msg = "{\"level\":" + level.ToString(CultureInfo.InvariantCulture) + ",\"dB\":" +
                              db.ToString(CultureInfo.InvariantCulture) + "}";
                        break;
                    case 2: // Camera video analytics
                        var cam = (Camera)Statics.GetControl(2, oid);
                        if (cam != null)
                        {
                            level = cam.AnalyzerLevel;
                        }
                        msg = "{\"level\":" + level.ToString(CultureInfo.InvariantCulture) + "}";
                        break;
                }

                break;
            }

            case "gettasks":
            {
                // Returns the list of tasks for the dropdown
                if (io != null)
                {
                    // Task names are sorted and each one fills the option template twice, as both
                    // value and text. The trailing comma is trimmed. With no tasks the reply is an
                    // empty elements array.
                    var names = io.Tasks.OrderBy(p => p)
                        .Aggregate("",
                            (current, task) => current + String.Format(JsonProcessor.optionTemplate,
                                JsonSerializer.Serialize(task), JsonSerializer.Serialize(task)));
                    msg = "{\"elements\":[" + names.Trim(',') + "]}";
                }

                break;
            }

            case "taskdelete":
            {
                // Remove a named task from the object
                string name = Statics.GetVar(fullcmd, "value", null);
                if (io == null)
                {
                    msg = noobject;
                    break;
                }
                // Every entry equal to the name is removed, so duplicates go together; a name that
                // is absent leaves the list unchanged but still saves.
                io.Tasks = io.Tasks.Where(p => p != name).ToArray();
                msg = ok;
                save = true;
                break;
            }

            case "taskadd":
            {
                // Add a new named task to the object
                string name = Statics.GetVar(fullcmd, "name", null);
                if (io == null)
                {
                    msg = noobject;
                    break;
                }
                // Names are appended without a duplicate or null check, so the same name can be
                // added more than once.
                var tasks = io.Tasks.ToList();
                tasks.Add(name);
                io.Tasks = tasks.ToArray();
                msg = ok;
                save = true;
                break;
            }

            case "taskrun":
            {
                // Execute a named task immediately
                string name = Statics.GetVar(fullcmd, "value", null);
                if (io == null)
                {
                    msg = noobject;
                    break;
                }
                io.RunTask(name);
                msg = ok;
                break;
            }

            case "switchoff":
                // Stop/disable the object
                io?.Disable(false);
                msg = ok;
                break;

            case "switchon":
                // Start/enable the object
                io?.Enable();
                msg = ok;
                break;

            case "toggle-scheduleactive":
                // Toggle whether the object's schedule is used
                if (io == null)
                {
                    msg = noobject;
                    break;
                }
                io.ScheduleActive = !io.ScheduleActive;
                msg = ok;
                break;

            case "getobjectstatus":
                // Returns the object's current state
                if (io != null)
                {
                    msg = JsonProcessor.GetObjectData(io);
                }

                break;

            case "executecmd":
            {
                // Execute a configured command by id
                int cmdId = JsonProcessor.GetInt(fullcmd, "id", -1);
                // A missing or non-numeric id falls back to -1 and is rejected here.
                if (cmdId < 0)
                {
                    msg = JsonProcessor.FormatResponse(JsonProcessor.commandStatus, "Invalid command id");
                    break;
                }

                try
                {
                    await AlmeLio.Utilities.Helper.ExecuteCommand(cmdId).ConfigureAwait(false);
                    msg = ok;
                }
                catch (Exception e)
                {
                    // Failures are logged and the exception message is returned as the status, so
                    // a failing command never escapes to the caller.
                    Logger.LogException(e, null, "LoadSystem");
                    msg = JsonProcessor.FormatResponse(JsonProcessor.commandStatus, e.Message);
                }

                break;
            }


            // Returning Unhandled instead of Ok lets the caller try other processors for the
            // command.
            default:
                // Unknown command -- not handled by JsonProcessor
                return JsonProcessor.CommandResult.Unhandled;
        }

        // broadcast is never set in this method, so every handled reply goes out with broadcast
        // false.
        return JsonProcessor.CommandResult.Ok(msg, save, broadcast);
    }
}
