/*
 * Builds the JSON editing forms for alert actions and their task entries, applies the edits, and
 * handles the alert list, location, alert group, feedback and on/off commands that come through
 * the JSON API. LoadActions is one switch keyed on the command name. Most form cases load a JSON
 * template from resources and fill placeholder tokens with option rows, localized text and lists
 * drawn from the shared Statics collections. The mutating cases change shared state such as
 * Statics.Actions, Statics.Schedule, Statics.Locations and Statics.AlertGroups, and set a cleanup
 * flag that is returned to the caller. Alert queries go to AgentDatabase.Database and are awaited.
 */
using AlmeLio.Objects;
using AlmeLio.Objects.Helpers;
using AlmeLio.SQL;
using AlmeLio.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Web;
using static AlmeLio.Statics;

namespace AlmeLio.Server
{
    public static partial class JsonProcessor
    {
        /// <summary>
        /// Dispatches one command and returns CommandResult.Ok with the JSON text, or
        /// CommandResult.Unhandled for any name not listed. oid and ot are the object id and object
        /// type from the request, lc is the language code for LocRm lookups, fullcmd is the raw
        /// command text that Statics.GetVar reads named values from, and io is the target object.
        /// Several cases dereference io without a null check, so those commands need a resolved
        /// object.
        /// </summary>
        private static async Task<CommandResult> LoadActions(string command, int oid, int ot, string lc, string fullcmd, string body, WebRTC.RTCSession session, IAgentControl io)
        {
            var result = "";
            // Nothing in this method sets handled, so every Ok result carries false here.
            var handled = false;
            // Becomes true only in the commands that add, remove or edit actions, locations or
            // alert groups, and is passed out in the CommandResult.
            var cleanup = false;
            // Built once and shared by the simple commands. The localized "ok" text is serialized
            // so that quotes in a translation stay valid JSON; if LocRm returns ok, the text is
            // {"status":"ok"}.
            var okStatus = "{\"status\":" + JsonSerializer.Serialize(LocRm.GetString("ok", lc)) + "}";
            // A null command is treated as an empty string, which matches no case and falls to
            // default.
            switch (command ?? "")
            {
                case "triggertask":
                    {
                        // With no target object there is nothing to run the task on, so an
                        // objectnotfound status is returned in place of okStatus.
                        if (io != null)
                        {
                            // The task value is passed to RunTask as read, with null as the
                            // default when it is missing.
                            var task = Statics.GetVar(fullcmd, "task", null);
                            io.RunTask(task);
                            result = okStatus;
                        }
                        else
                            result= "{\"status\":" + JsonSerializer.Serialize(LocRm.GetString("objectnotfound", lc)) + "}";
                        break;
                    }
                // Both names produce the same form. The one that opens depends only on whether an
                // ind value is present, not on which of the two names was sent.
                case "editactiontask":
                case "loadactiontask":
                    {
                        // The template holds the "TASKS" and { "PARAMS": "" } tokens that are
                        // replaced below, and later a {TAGSLIST} token.
                        result= Helper.GetResourceText("api/actiontask.json");

                        string type;
                        // A fresh entry whose type comes from "typ" and defaults to "S". It is
                        // kept only when no ind is given, so a new task form shows the requested
                        // type with empty parameters.
                        var beo = new ConfigurationData.objectsActionsEntryEntry
                        {
                            type = Statics.GetVar(fullcmd, "typ", "S")
                        };
                       
                        // The six locals hold the values shown in the form fields. They stay empty
                        // for a new entry and are copied from the stored entry when one is loaded.
                        var param1 = "";
                        var param2 = "";
                        var param3 = "";
                        var param4 = "";
                        var param5 = "";
                        var param6 = "";

                        // "-1" means a new entry. Any other value is parsed as a position in the
                        // action's actionEntries list.
                        var ind = Statics.GetVar(fullcmd, "ind", "-1");
                        if (ind != "-1")
                        {
                            string ident = Statics.GetVar(fullcmd, "ident", "");
                            // Expects ident to match an action in Statics.Actions and ind to be a
                            // valid index into its entries. A missing action makes the dereference
                            // throw, and Convert.ToInt32 throws on text that is not a number.
                            beo= Statics.Actions.FirstOrDefault(p => p.ident == ident).actionEntries[(Convert.ToInt32(ind))];
                            param1 = beo.param1;
                            param2 = beo.param2;
                            param3 = beo.param3;
                            param4 = beo.param4;
                            param5 = beo.param5;
                            param6 = beo.param6;
                            type = beo.type;
                        }

                        // Every form gets the task list, whatever the entry type.
                        result = result.Replace("\"TASKS\"", "[" + Helper.AvailableTasksJson(lc, io) + "]");

                        string data = "";
                        // The template for one form field. Doubled braces are literal braces in
                        // string.Format, and {1} and {4} are inserted as raw JSON, so callers pass
                        // serialized values or JSON literals. For example, D with param1 "5" gives
                        // {"text":"Delay
                        // (s)","value":"5","type":"Int32","bindto":"param1","min":0,"max":900,"noTranslate":true},
                        // including a trailing comma that is trimmed when the rows are merged.
                        string optionsLine = "{{\"text\":{0},\"value\":{1},\"type\":\"{2}\",\"bindto\":\"{3}\"{4},\"noTranslate\":true}},";

                        // The fields are chosen from beo.type, which is the stored entry's type
                        // when one was loaded and the "typ" value otherwise. A type not listed
                        // adds no fields.
                        switch (beo.type)
                        {
                            // GetProfilesList is concatenated directly after "options":, so it
                            // must return a whole JSON array.
                            case "SWP":
                                {
                                    data+= string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("profile",lc)), JsonSerializer.Serialize(param1), "Select", "param1", ",\"options\":" + GetProfilesList());
                                    break;
                                }
                            // Object values are written as "type,id". Entries from
                            // Statics.Microphones use type 1, entries from Statics.Cameras use
                            // type 2, and "-1,-1" stands for the object the action belongs to.
                            case "ESR":
                            case "DSR":
                                {
                                    // Each microphone becomes one option object with a trailing
                                    // comma. The commas are trimmed when the list is wrapped in
                                    // brackets.
                                    var microphoneList = Statics.Microphones.Aggregate("", (current, c) => current + "{\"text\":" + JsonSerializer.Serialize(c.name) + ",\"value\":\"1," +
                                                                                                                 c.id + "\", \"noTranslate\":true},");
                                    // The "this device" choice is added only when the action's own
                                    // object is type 1, the type used here for microphones.
                                    if (io.ObjectTypeID == 1)
                                        microphoneList = "{\"text\":" + JsonSerializer.Serialize(LocRm.GetString("thisdevice", lc)) + ",\"value\":\"-1,-1\", \"noTranslate\":true}," + microphoneList;

                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("Object",lc)), JsonSerializer.Serialize(param1), "Select", "param1", ", \"options\":[" + microphoneList.Trim(',') + "]");
                                    break;
                                }
                            // These types accept either a camera or a microphone as target. "This
                            // device" is always offered first, whatever io's type.
                            case "SOF":
                            case "SOO":
                            case "EAL":
                            case "DAL":
                            case "EDT":
                            case "DDT":
                            case "TA":
                            case "TD":
                            case "STARTR":
                                {
                                    var cameraList = Statics.Cameras.Aggregate("", (current, c) => current + "{\"text\":" + JsonSerializer.Serialize(c.name) + ",\"value\":\"2," +
                                                                                                               c.id + "\", \"noTranslate\":true},");

                                    // Aggregate starts from the camera list, so microphones are
                                    // appended after the cameras in one combined list.
                                    cameraList = Statics.Microphones.Aggregate(cameraList, (current, c) => current + "{\"text\":" + JsonSerializer.Serialize(c.name) + ",\"value\":\"1," +
                                                                                                              c.id + "\", \"noTranslate\":true},");

                                    // Prepended rather than appended, so "this device" is the
                                    // first option.
                                    cameraList = "{\"text\":" + JsonSerializer.Serialize(LocRm.GetString("thisdevice",lc)) + ",\"value\":\"-1,-1\", \"noTranslate\":true}," + cameraList;

                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("object",lc)), JsonSerializer.Serialize(param1), "Select", "param1", ", \"options\":[" + cameraList.Trim(',') + "]");
                                    break;
                                }
                            // The area form has two linked selects. The object select carries the
                            // reloadarealist command and the area select has the id arealist.
                            case "AREA":
                                {
                                    //historical
                                    if (!param1.Contains(','))
                                    {
                                        // A param1 without a comma is an area value from before
                                        // the object field existed. For example, param1 "3"
                                        // becomes param2 "3" with param1 "-1,-1", so the old value
                                        // is shown as the area of this device.
                                        param2 = param1;
                                        param1 = "-1,-1";
                                    }

                                    // The split "type,id" pair picks the camera whose areas are
                                    // listed. The as-cast yields null if the resolved object is
                                    // not a Camera.
                                    var tobject = Helper.GetControlFromArray(param1.Split(','),io) as Camera;

                                    var cameraList = Statics.Cameras.Aggregate("", (current, c) => current + "{\"text\":" + JsonSerializer.Serialize(c.name) + ",\"value\":\"2," +
                                                                                                               c.id + "\", \"noTranslate\":true},");

                                    cameraList = "{\"text\":" + JsonSerializer.Serialize(LocRm.GetString("thisdevice",lc)) + ",\"value\":\"-1,-1\", \"noTranslate\":true}," + cameraList;

                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("object",lc)), JsonSerializer.Serialize(param1), "Select", "param1",
                                        ",\"command\": \"reloadarealist\", \"options\":[" + cameraList.Trim(',') + "]");

                                    // GetAreaList's output goes between brackets, so it must be a
                                    // comma-separated list of option objects.
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("area",lc)), JsonSerializer.Serialize(param2), "Select", "param2", ",\"id\":\"arealist\"," +
                                        "\"options\":[" + GetAreaList(tobject) + "],\"help\":" + JsonSerializer.Serialize(LocRm.GetString("areahelp",lc)));
                                    break;
                                }
                            // A single free-text field bound to param1, with help text.
                            case "UICV":
                                {
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("json.changeview",lc)), JsonSerializer.Serialize(param1), "String", "param1",
                                        ", \"help\":" + JsonSerializer.Serialize(LocRm.GetString("json.changeview.help",lc)));
                                    break;
                                }
                            // The defaults are written onto beo, not onto the locals, and beo is
                            // what PopulateResponse receives at the end. The fields themselves are
                            // built with an empty value here.
                            case "EMP4":
                                {
                                    // Each default is applied only when the loaded value is null
                                    // or empty. A new entry therefore starts with the configured
                                    // address, a preview of 4, audio off, and the configured
                                    // subject and body.
                                    if (string.IsNullOrEmpty(param1)) beo.param1 = Statics.EmailAddress;
                                    if (string.IsNullOrEmpty(param2)) beo.param2 = "4";
                                    if (string.IsNullOrEmpty(param3)) beo.param3 = "false";
                                    if (string.IsNullOrEmpty(param4)) beo.param4 = Statics.Conf.MailAlertSubject;
                                    if (string.IsNullOrEmpty(param5)) beo.param5 = Statics.Conf.MailAlertBody;

                                    // The subject and message fields bind to param4 and param5,
                                    // while param2 and param3 hold the preview length and the
                                    // audio flag.
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("emailaddress",lc)), "\"\"", "String", "param1", ",\"help\":" + JsonSerializer.Serialize(LocRm.GetString("configuresmtp",lc)));
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("json.subject",lc)), "\"\"", "String", "param4", "");
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("json.message",lc)), "\"\"", "String", "param5", "");

                                    // The cast requires io to be a Camera. The cap is the camera's
                                    // preview duration limited to 30; a camera set to 45 seconds
                                    // gives 30. The value appears only in the help text, and the
                                    // slider range stays 0 to 10.
                                    int maxVideoDuration = Math.Min(((io as Camera).CameraObject).settings.previewDurationSeconds, 30);
                                    string vidDurationMax = maxVideoDuration.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                    // The "{SECONDS}" token in the localized help text is replaced
                                    // with the capped duration.
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("previewduration", lc)), "\"0\"", "Slider", "param2", ",\"min\":0,\"max\":10,\"range\":false,\"converter\":\"int\",\"help\":" + JsonSerializer.Serialize(LocRm.GetString("PreviewDurationHelp", lc).Replace("{SECONDS}", vidDurationMax)));
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("json.includeaudio",lc)), "true", "Boolean", "param3", ",\"converter\":\"bool\"");
                                    break;
                                }
                            // The plain email form. Compared with EMP4, subject and message move
                            // to param3 and param4, and param2 becomes an image count slider.
                            case "E":
                                {
                                    // As in EMP4, the defaults go onto beo and take effect only
                                    // where the loaded value is empty.
                                    if (string.IsNullOrEmpty(param1)) beo.param1 = Statics.EmailAddress;
                                    if (string.IsNullOrEmpty(param2)) beo.param2 = "0";
                                    if (string.IsNullOrEmpty(param3)) beo.param3 = Statics.Conf.MailAlertSubject;
                                    if (string.IsNullOrEmpty(param4)) beo.param4 = Statics.Conf.MailAlertBody;
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("emailaddress",lc)), "\"\"", "String", "param1", ",\"help\":" + JsonSerializer.Serialize(LocRm.GetString("configuresmtp",lc)));
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("json.subject",lc)), "\"\"", "String", "param3", "");
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("json.message",lc)), "\"\"", "String", "param4", "");

                                    // This only changes the local param2, which none of the rows
                                    // below uses.
                                    if (string.IsNullOrEmpty(param2)) param2 = "0";

                                    // A slider from 0 to 5. The converter turns the slider value
                                    // into an integer.
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("includeimage",lc)), "\"0\"", "Slider", "param2", ",\"min\":0,\"max\":5,\"range\":false,\"converter\":\"int\"");

                                    break;
                                }
                            case "D":
                                {
                                    // A delay in seconds from 0 to 900. The "(s)" suffix is added
                                    // after localization, so it is not translated.
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(string.Concat(LocRm.GetString("json.delay",lc), " (s)")), JsonSerializer.Serialize(param1), "Int32", "param1", ",\"min\":0,\"max\":900");
                                    break;
                                }
                            // The PTZ command list depends on which camera is chosen, so the
                            // object select carries the reloadtaskptzlist command and the command
                            // select has the id taskptzlist.
                            case "PRESET":
                                {
                                    var cameraList = Statics.Cameras.Aggregate("", (current, c) => current + "{\"text\":" + JsonSerializer.Serialize(c.name) + ",\"value\":\"2," +
                                                                                                               c.id + "\", \"noTranslate\":true},");
                                    cameraList = "{\"text\":" + JsonSerializer.Serialize(LocRm.GetString("thisdevice",lc)) + ",\"value\":\"-1,-1\", \"noTranslate\":true}," + cameraList;

                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("object",lc)), JsonSerializer.Serialize(param1), "Select", "param1", ",\"command\": \"reloadtaskptzlist\", \"options\":[" + cameraList.Trim(',') + "]");

                                    // The options are left as the JSON string "PTZCOMMANDS". That
                                    // token is in the data passed to MergePTZCommands below,
                                    // together with the chosen camera.
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("json.ptzcommand",lc)), JsonSerializer.Serialize(param2), "Select", "param2", ",\"id\":\"taskptzlist\"," +
                                        "\"help\":" + JsonSerializer.Serialize(LocRm.GetString("json.ptzcommand.help",lc)) + ",\"options\": \"PTZCOMMANDS\"");

                                    // Defaults to the action's own object, which covers the "this
                                    // device" value "-1,-1".
                                    var ptzl = io;
                                    var params1 = param1.Split(',');
                                    var index = -1;
                                    // Only the id after the comma is used, and the object is
                                    // always looked up as type 2. For example, "2,7" looks up
                                    // control 7 and "-1,-1" fails the index > -1 test and keeps
                                    // io.
                                    if (params1.Length == 2 && int.TryParse(params1[1],out index) && index > -1 )
                                    {
                                        // An id that matches no control falls back to io, so the
                                        // list never depends on a null lookup here.
                                        ptzl = Statics.GetControl(2, index) ?? io;
                                    }

                                    // If the chosen object is not a Camera, the as-cast passes
                                    // null.
                                    data = Statics.MergePTZCommands(data, ptzl as Camera, "");
                                    break;
                                }
                            // These types can target only cameras, so the microphone list is left
                            // out.
                            case "EOD":
                            case "DOD":
                            case "TAD":
                            case "TP":
                            case "EF":
                            case "DF":
                            case "TLPR":
                            case "ELPR":
                            case "DLPR":
                            case "EOAI":
                            case "DOAI":
                            case "TFACE":
                            case "EPTRL":
                            case "DPTRL":
                            case "TASKAI":
                            case "STOPTL":
                            case "STARTTL":
                            case "TOBJECT":
                                {
                                    var cameraList = Statics.Cameras.Aggregate("", (current, c) => current + "{\"text\":" + JsonSerializer.Serialize(c.name) + ",\"value\":\"2," +
                                                                                                               c.id + "\", \"noTranslate\":true},");

                                    // "This device" is offered only when the action's own object
                                    // is type 2, the type used here for cameras.
                                    if (io.ObjectTypeID == 2)
                                        cameraList = "{\"text\":" + JsonSerializer.Serialize(LocRm.GetString("thisdevice",lc)) + ",\"value\":\"-1,-1\", \"noTranslate\":true}," + cameraList;

                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("object",lc)), JsonSerializer.Serialize(param1), "Select", "param1", ", \"options\":[" + cameraList.Trim(',') + "]");

                                    // TASKAI shares the camera select with the others and adds a
                                    // prompt text area and a keywords field.
                                    if (beo.type == "TASKAI")
                                    {
                                        data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("json.prompt",lc)), JsonSerializer.Serialize(param2), "TextArea", "param2", ",\"help\":" + JsonSerializer.Serialize(LocRm.GetString("json.askaitaskprompt.help",lc)));

                                        data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("json.keywords",lc)), JsonSerializer.Serialize(param3), "String", "param3", "");
                                    }
                                    break;
                                }
                            // Sound file choices come from the "sounds" folder under the app data
                            // path. The pipe-separated text is the list of allowed extensions.
                            case "ATC":
                            case "BA":
                            case "S":
                                {
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("file",lc)), JsonSerializer.Serialize(param1), "Select", "param1", ",\"options\":[" + GetFileOptionsList(Statics.AppDataPath, "sounds", ".wav|.mp3|.ogg", lc) + "],\"help\":" +
                                        JsonSerializer.Serialize(LocRm.GetString("addsounds2",lc)));
                                    break;
                                }
                            // TR has no parameters, so no rows are added and the PARAMS token is
                            // replaced with an empty string.
                            case "TR":
                                {
                                    break;
                                }
                            // TM adds no fields and only writes an error to the log, so the form
                            // opens without parameters.
                            case "TM":
                                {
                                    Logger.LogError("Twitter direct messages have been removed", null, false, "LoadAlertsActions");
                                    break;
                                }
                            // The webhook form uses param1 for the URL, param2 for the number of
                            // images, param3 for the authorization header, param4 for the HTTP
                            // method, param6 for the headers and param5 for the body.
                            case "URL":
                                {
                                    if (string.IsNullOrEmpty(param2)) param2 = "0";

                                    data += string.Format(optionsLine, JsonSerializer.Serialize("URL"), JsonSerializer.Serialize(param1), "String", "param1", "");
                                    // A value that is not a number leaves iparam2 at 0, so the
                                    // slider starts at 0 rather than failing.
                                    int.TryParse(param2, out int iparam2);
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("uploadimage",lc)), JsonSerializer.Serialize(iparam2), "Slider", "param2", ",\"min\":0,\"max\":10,\"range\":false,\"converter\":\"int\"");
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("authorizationheader",lc)), JsonSerializer.Serialize(param3), "String", "param3", ",\"help\":\"eg: Token SOME_API_TOKEN\"");
                                    // Only a null param4 falls back to GET. An empty string is
                                    // shown as empty.
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("method",lc)), JsonSerializer.Serialize(param4 ?? "GET"), "Select", "param4", ",\"options\":[" + GetHTTPVerbsList() + "]");
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("headers",lc)), JsonSerializer.Serialize(param6 ?? ""), "TextArea", "param6", ",\"help\":" + JsonSerializer.Serialize(LocRm.GetString("headers.help",lc)));
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("body",lc)), JsonSerializer.Serialize(param5 ?? ""), "TextArea", "param5", "");

                                    break;
                                }
                            // A network message form with fields for protocol, address, port and
                            // message text.
                            case "NM":
                                {
                                    // The type select is always shown with the value TCP, whatever
                                    // param1 holds.
                                    type = "TCP";
                                    if (string.IsNullOrEmpty(param3)) beo.param3 = "1010";

                                    // The protocol choices are written inline as TCP and UDP.
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("type",lc)), JsonSerializer.Serialize(type), "Select", "param1", ", \"options\":[{\"text\":\"TCP\",\"value\":\"TCP\", \"noTranslate\":true},{\"text\":\"UDP\",\"value\":\"UDP\", \"noTranslate\":true}]");
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("ipaddress",lc)), JsonSerializer.Serialize(param2), "String", "param2", "");
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("port",lc)), JsonSerializer.Serialize(param3), "String", "param3", ",\"min\":0,\"max\":65535");
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("message",lc)), JsonSerializer.Serialize(param4), "String", "param4", "");

                                    break;
                                }
                            // A single text field bound to param1.
                            case "LOG":
                                {
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("json.message", lc)), JsonSerializer.Serialize(param1), "String", "param1", "");
                                    break;
                                }
                            case "SMS":
                                {
                                    // An empty number or message takes the configured mobile
                                    // number or the SMS alert text. As with email, the defaults go
                                    // onto beo, and the fields are built with an empty value.
                                    if (string.IsNullOrEmpty(param1)) beo.param1 = Statics.MobileNumber;
                                    if (string.IsNullOrEmpty(param2)) beo.param2 = Statics.Conf.SMSAlert;

                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("smsnumber",lc)), "\"\"", "String", "param1", ",\"help\":" + JsonSerializer.Serialize(LocRm.GetString("configuresms",lc)));
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("json.message",lc)), "\"\"", "String", "param2", "");

                                    break;
                                }
                            // Topic in param1, payload in param2 and the retain flag in param3.
                            case "MQTT":
                                {
                                    // A null or non-boolean param3 gives false.
                                    var b = (param3 != null && bool.TryParse(param3, out var parsedMqttRetain) ? parsedMqttRetain : false);
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("topic",lc)), JsonSerializer.Serialize(param1), "String", "param1", "");
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("post",lc)), JsonSerializer.Serialize(param2), "String", "param2", "");
                                    // bool.ToString gives "True" or "False", and lowercasing turns
                                    // it into the JSON literal true or false, which is inserted
                                    // raw as the field value.
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("retain",lc)), b.ToString().ToLowerInvariant(), "Boolean", "param3", ",\"converter\":\"bool\"");
                                }
                                break;
                            // Topic and retain only. The retain field here binds to param2.
                            case "MQTTIMAGE":
                                {
                                    var retainFlag = (param3 != null && bool.TryParse(param3, out var parsedMqttImageRetain) ? parsedMqttImageRetain : false);
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("topic",lc)), JsonSerializer.Serialize(param1), "String", "param1", "");
                                    // Lowercased for the same reason as in MQTT, so the value is a
                                    // valid JSON boolean.
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("retain",lc)), retainFlag.ToString().ToLowerInvariant(), "Boolean", "param2", ",\"converter\":\"bool\"");
                                    break;
                                }
                            // Push message form: message text, an include-image flag and a channel
                            // select.
                            case "PM":
                                {
                                    // An empty message takes the target object's PushTemplate, so
                                    // io must not be null.
                                    if (string.IsNullOrEmpty(param1)) beo.param1 = io.PushTemplate;
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("message",lc)), "\"\"", "String", "param1", "");
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("includeimage",lc)), "false", "Boolean", "param2", ",\"converter\":\"bool\"");

                                    //push options
                                    var pushOptions = Statics.PushChannels.Aggregate("", (current, c) => current + "{\"text\":" + JsonSerializer.Serialize(c) + ",\"value\":\"" +
                                                                                                              c + "\", \"noTranslate\":true},");
                                    // Each push channel name is used as both the label and the
                                    // value of its option.
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("json.channel",lc)), JsonSerializer.Serialize(param3), "Select", "param3", ",\"help\":" +
                                         JsonSerializer.Serialize(LocRm.GetString("pushchannel_help",lc)) + ", \"options\":[" + pushOptions.Trim(',') + "]");
                                    break;
                                }
                            // GetRTMPList is concatenated directly after "options":, so it must
                            // return a whole JSON array. STARTRTMP below builds the same field
                            // with a different label key.
                            case "STOPRTMP":
                                {
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("json.server",lc)), JsonSerializer.Serialize(param1), "Select", "param1", ",\"options\":" + GetRTMPList());
                                    break;
                                }
                            case "STARTRTMP":
                                {
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("server",lc)), JsonSerializer.Serialize(param1), "Select", "param1", ",\"options\":" + GetRTMPList());
                                    break;
                                }
                            // Stop-recording form: an object select covering cameras and
                            // microphones, plus a flag for using inactivity.
                            case "STOPR":
                                {
                                    var cameraList = Statics.Cameras.Aggregate("", (current, c) => current + "{\"text\":" + JsonSerializer.Serialize(c.name) + ",\"value\":\"2," +
                                                                                                               c.id + "\", \"noTranslate\":true},");
                                    cameraList = Statics.Microphones.Aggregate(cameraList, (current, c) => current + "{\"text\":" + JsonSerializer.Serialize(c.name) + ",\"value\":\"1," +
                                                                                                              c.id + "\", \"noTranslate\":true},");

                                    cameraList = "{\"text\":" + JsonSerializer.Serialize(LocRm.GetString("thisdevice",lc)) + ",\"value\":\"-1,-1\", \"noTranslate\":true}," + cameraList;

                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("object",lc)), JsonSerializer.Serialize(param1), "Select", "param1", ", \"options\":[" + cameraList.Trim(',') + "]");

                                    // A null or non-boolean param2 gives false, lowercased to a
                                    // JSON literal.
                                    var b = (param2 != null && bool.TryParse(param2, out var parsedUseInactivity) ? parsedUseInactivity : false);
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("useinactivity",lc)), b.ToString().ToLowerInvariant(), "Boolean", "param2", ",\"converter\":\"bool\",\"help\":" + JsonSerializer.Serialize(LocRm.GetString("useinactivityhelp",lc)));
                                    break;
                                }
                            // An object select and a seconds field from 0 to 10000.
                            case "TAUDIO":
                                {
                                    // A new or empty entry gets 20 seconds on beo.
                                    if (string.IsNullOrEmpty(param2)) beo.param2 = "20";

                                    var cameraList = Statics.Cameras.Aggregate("", (current, c) => current + "{\"text\":" + JsonSerializer.Serialize(c.name) + ",\"value\":\"2," +
                                                                                                               c.id + "\", \"noTranslate\":true},");
                                    cameraList = Statics.Microphones.Aggregate(cameraList, (current, c) => current + "{\"text\":" + JsonSerializer.Serialize(c.name) + ",\"value\":\"1," +
                                                                                                              c.id + "\", \"noTranslate\":true},");

                                    cameraList = "{\"text\":" + JsonSerializer.Serialize(LocRm.GetString("thisdevice",lc)) + ",\"value\":\"-1,-1\", \"noTranslate\":true}," + cameraList;

                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("object",lc)), JsonSerializer.Serialize(param1), "Select", "param1", ", \"options\":[" + cameraList.Trim(',') + "]");

                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("json.seconds",lc)), JsonSerializer.Serialize(param2), "String", "param2", ",\"min\":0,\"max\":10000");
                                    break;
                                }
                            // An object select and a timeout from 0 to 12000 seconds.
                            case "TRGR":
                                {
                                    var cameraList = Statics.Cameras.Aggregate("", (current, c) => current + "{\"text\":" + JsonSerializer.Serialize(c.name) + ",\"value\":\"2," +
                                                                                                               c.id + "\", \"noTranslate\":true},");

                                    cameraList = Statics.Microphones.Aggregate(cameraList, (current, c) => current + "{\"text\":" + JsonSerializer.Serialize(c.name) + ",\"value\":\"1," +
                                                                                                              c.id + "\", \"noTranslate\":true},");

                                    cameraList = "{\"text\":" + JsonSerializer.Serialize(LocRm.GetString("thisdevice",lc)) + ",\"value\":\"-1,-1\", \"noTranslate\":true}," + cameraList;

                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("Object",lc)), JsonSerializer.Serialize(param1), "Select", "param1", ", \"options\":[" + cameraList.Trim(',') + "]");

                                    // The default goes onto beo, while the field below is built
                                    // from the local param2.
                                    if (string.IsNullOrEmpty(param2)) beo.param2 = "0";

                                    // An empty or non-numeric param2 parses to 0, so the field
                                    // shows 0.
                                    int.TryParse(param2, out var iparam2);
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("json.timeout",lc) + " (s)"), JsonSerializer.Serialize(iparam2), "Int32", "param2", ",\"min\":0,\"max\":12000");

                                    break;
                                }
                            // An object select limited to cameras, plus a tags text field.
                            case "T":
                                {
                                    var cameraList = Statics.Cameras.Aggregate("", (current, c) => current + "{\"text\":" + JsonSerializer.Serialize(c.name) + ",\"value\":\"2," +
                                                                                                               c.id + "\", \"noTranslate\":true},");
                                    cameraList = "{\"text\":" + JsonSerializer.Serialize(LocRm.GetString("thisdevice", lc)) + ",\"value\":\"-1,-1\", \"noTranslate\":true}," + cameraList;

                                    // This select is bound to param2, and its value is taken from
                                    // param1.
                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("object", lc)), JsonSerializer.Serialize(param1), "Select", "param2", ", \"options\":[" + cameraList.Trim(',') + "]");

                                    data += string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("json.tags",lc)), JsonSerializer.Serialize(param1), "String", "param1", "");
                                    break;
                                }
                            // A single message field bound to param1.
                            case "SM":
                                {
                                    data+= string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("message",lc)), JsonSerializer.Serialize(param1), "String", "param1", "");
                                    break;
                                }
                            // The three speech types share a text field and a voice select.
                            case "SPBR":
                            case "SPTC":
                            case "SP":
                                {
                                    data+= string.Format(optionsLine, JsonSerializer.Serialize("Text"), JsonSerializer.Serialize(param1), "String", "param1", ",\"help\":" + JsonSerializer.Serialize(LocRm.GetString("subscribersonlyaitags",lc)));
                                    // The options are the string token "VOICES". MergeVoices is
                                    // then applied to the whole data text.
                                    data+= string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("json.voice",lc)), JsonSerializer.Serialize(param2), "Select", "param2", ", \"options\":\"VOICES\",\"help\":" + JsonSerializer.Serialize(LocRm.GetString("voicelanguagehelp",lc)));
                                    data = Statics.MergeVoices(data);
                                    break;
                                }
                            // Runs a file from the "Commands" folder under the app data path. The
                            // empty extension filter passed to GetFileOptionsList is used for this
                            // list.
                            case "EXE":
                                {                                    
                                    // The help text ends with the folder path, built by plain
                                    // concatenation of AppDataPath and "Commands".
                                    data+= string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("file",lc)), JsonSerializer.Serialize(param1), "Select", "param1", ",\"options\":[" +
                                            GetFileOptionsList(Statics.AppDataPath, "Commands", "", lc) +
                                            "],\"help\":" + JsonSerializer.Serialize(LocRm.GetString("addbatch",lc) + ": " + Statics.AppDataPath + "Commands"));

                                    data+= string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("parameters",lc)), JsonSerializer.Serialize(param2), "TextArea", "param2", "");


                                    // A null or non-boolean param3 gives false.
                                    var nowindow = (param3 != null && bool.TryParse(param3, out var parsedNoWindow) ? parsedNoWindow : false);
                                    data+= string.Format(optionsLine, JsonSerializer.Serialize(LocRm.GetString("nowindow",lc)), nowindow.ToString().ToLowerInvariant(), "Boolean", "param3", ",\"converter\":\"bool\"");

                                    break;
                                }
                            // These types add one Info row with empty text and an empty bindto.
                            case "FTP":
                            case "B":
                            case "CLOUD":
                                {
                                    data+= string.Format(optionsLine, JsonSerializer.Serialize(""), JsonSerializer.Serialize(""), "Info", "", "");
                                    break;
                                }
                        }

                        // The template token is replaced with the rows; trimming removes the
                        // trailing comma left by the last row. With no rows the token is replaced
                        // with an empty string.
                        result = result.Replace("{ \"PARAMS\": \"\" }", data != "" ? data.Trim(',') : "");


                        // PopulateResponse receives beo, not the locals, so the defaults set on
                        // beo in the cases above reach this call.
                        result = JsonSerializer.Serialize(JsonProcessor.PopulateResponse(result,beo,lc));

                        // This replacement runs on the serialized text, so TaskTagsList is
                        // inserted as is and must fit at the spot where the token sits.
                        result = result.Replace("{TAGSLIST}", AlertProcessor.TaskTagsList);

                        break;
                    }
                // Builds the action editor, and applies any id, mode or active values in the
                // command to the action.
                case "editaction":
                    {
                        var ident = Statics.GetVar(fullcmd, "ident", null);
                        // ot 2 gets the standard template. Every other object type gets the audio
                        // template.
                        if (ot == 2)
                            result = Helper.GetResourceText("api/editaction.json");
                        else
                            result = Helper.GetResourceText("api/editaction_audio.json");

                        result = result.Replace("\"CONDITIONS\"", "[" + Helper.AvailableConditionsJson(lc, io) + "]");

                        // A null or unmatched ident creates a new action with default values and
                        // adds it to Statics.Actions, so opening the editor is enough to register
                        // a new action.
                        var action = Statics.Actions.FirstOrDefault(p => p.ident == ident);
                        if (action == null)
                        {
                            action = new ConfigurationData.objectsActionsEntry
                            {
                                mode = "alert",
                                active = true, objectid = oid,
                                objecttypeid = ot,
                                type = "S",
                                actionEntries = new List<ConfigurationData.objectsActionsEntryEntry>(),
                                ident = Guid.NewGuid().ToString()
                            };
                            // ident is reassigned so that the edit buttons built below carry the
                            // new action's id.
                            ident = action.ident;
                            Statics.Actions.Add(action);
                        }

                        // The tag choices start from the recording tags in the database, sorted.
                        var tags = AgentDatabase.Database.RecordingTags.OrderBy(p => p).ToList();
                        // Microphones and cameras each add their own object-detection names,
                        // lowercased.
                        if (io is Microphone m)
                            tags.AddRange(m.MicrophoneObject.listen.findobject.ToLowerCaseList());
                        if (io is Camera c2)
                        {
                            tags.AddRange(c2.CameraObject.objectdetect.findobject.ToLowerCaseList());
                            // Only cameras get their PTZ commands merged into the template.
                            result = Statics.MergePTZCommands(result, c2, "");
                        }

                        result = Statics.MergeProfiles(result);

                        // Duplicates are removed and the list is sorted again after the additions.
                        // Each tag is serialized, so a tag containing a quote stays valid JSON.
                        var tagList = tags.Distinct().OrderBy(p => p).Aggregate("", (current, enc) => current + JsonSerializer.Serialize(enc) + ",");
                        result = result.Replace("\"FILETAGS\"", "[" + tagList.Trim(',') + "]");

                        // GetVar is called with an empty default. An empty or missing "id" keeps
                        // the current type.
                        var typ = Statics.GetVar(fullcmd, "id", "").ToUpper();
                        if (typ != "")
                            action.type = typ;

                        // A missing or empty mode leaves the stored mode unchanged.
                        var mode = Statics.GetVar(fullcmd, "mode", "");
                        if (mode != "")
                            action.mode = mode;

                        // A missing value or text that is not a boolean makes TryParse fail, so
                        // active is changed only by an explicit true or false.
                        if (bool.TryParse(Statics.GetVar(fullcmd, "active", null), out var active))
                            action.active = active;

                        // The task list is sent as an HTML table inside the JSON. An action with
                        // no entries gets a horizontal rule instead.
                        var tasksHTML = "";
                        if (action.actionEntries.Count > 0)
                        {
                            tasksHTML += "<table class=\"table table-bordered table-striped agentTable\">";
                            var tasknum = 0;
                            foreach (var a in action.actionEntries)
                            {
                                // Each row starts with a summary of the entry from
                                // Helper.ActionSummary.
                                tasksHTML += "<tr><th class=\"wordbreak\">" + Helper.ActionSummary(a, lc, io) + "</th><td>";
                                // data-arg holds the entry's position in actionEntries, and
                                // data-offset -1 or 1 moves it up or down. Only the edit button
                                // carries the action's ident, HTML-encoded because it sits inside
                                // an attribute.
                                tasksHTML += "<button type=\"button\" class=\"btn btn-secondary me-1\" data-cmd=\"actions.moveActionEntry\" data-arg=\"" + tasknum + "\" data-offset=\"-1\"><i class=\"fa fa-arrow-up\"></i></button>" +
                                             "<button type=\"button\" class=\"btn btn-secondary me-1\" data-cmd=\"actions.moveActionEntry\" data-arg=\"" + tasknum + "\" data-offset=\"1\"><i class=\"fa fa-arrow-down\"></i></button>" +
                                             "<button type=\"button\" class=\"btn btn-secondary me-1\" data-cmd=\"actions.editActionEntry\" data-arg=\"" + tasknum + "\" data-ident=\"" + WebUtility.HtmlEncode(ident) + "\"><i class=\"fa fa-edit\"></i></button>" +
                                             "<button type=\"button\" class=\"btn btn-danger\" data-cmd=\"actions.removeActionEntry\" data-arg=\"" + tasknum + "\"><i class=\"fa fa-close\"></i></button>";
                                tasksHTML += "</td></tr>";
                                tasknum++;
                            }

                            tasksHTML += "</table>";
                        }
                        else
                            tasksHTML += "<hr/>";


                        // The template holds the token as a quoted string. Replacing the quotes as
                        // well and serializing the HTML turns it into one JSON string value.
                        result = result.Replace("\"[TASKSHTML]\"", JsonSerializer.Serialize(tasksHTML));

                        // The JSON node from PopulateResponse has the action's ident added, so the
                        // client receives the id of a newly created action as well.
                        var response = JsonProcessor.PopulateResponse(result, action, lc);
                        response.AsObject()["ident"] = JsonValue.Create(action.ident);

                        // Camera targets also get the names for the zone picker.
                        if (io is Camera co)
                            AddZonePickerNames(response, co.CameraObject);

                        result = JsonSerializer.Serialize(response);
                        break;
                    }
                // Removing a location shifts the index of every later location down by one, so
                // control indexes are adjusted before the removal.
                case "deletelocation":
                    {
                        // Convert.ToInt32 turns a null string into 0 and throws on text that is
                        // not a number.
                        var ind = Convert.ToInt32(Statics.GetVar(fullcmd, "ind", null));
                        cleanup = true;
                        // An index out of range removes nothing, but the objects are still marked
                        // updated and ok is returned.
                        if (ind >= 0 && Statics.Locations.Count > ind)
                        {
                            foreach (var rio in Statics.Controls)
                            {
                                // The equality test runs before the decrement. In the opposite
                                // order, a control one past the removed index would first drop
                                // onto ind and then be cleared. For example, deleting index 1 of
                                // three locations leaves a control at 0 unchanged, sets one at 1
                                // to -1 and moves one at 2 to 1.
                                if (rio.LocationIndex == ind)
                                    rio.LocationIndex = -1;
                                if (rio.LocationIndex > ind)
                                    rio.LocationIndex--;
                            }

                            // Removed only after the controls have been renumbered.
                            Statics.Locations.RemoveAt(ind);
                        }
                        // Runs on every path through this case, whether or not a location was
                        // removed.
                        Statics.SetObjectsUpdated();
                        result = ok;
                        break;
                    }
                // Adds a location when ind is -1. Otherwise it overwrites name, color and latlng
                // of the location at ind.
                case "editlocation":
                    {
                        var ind = Convert.ToInt32(Statics.GetVar(fullcmd, "ind", null));
                        var name = Statics.GetVar(fullcmd, "name", null);
                        var color = Statics.GetVar(fullcmd, "color", null);
                        var latlng = Statics.GetVar(fullcmd, "latlng", "");

                        cleanup = true;
                        // Adding does not reload any schedules.
                        if (ind == -1)
                            Statics.Locations.Add(new ConfigurationData.objectsLocationsEntry
                            {
                                color = color,
                                name = name,
                                latlng = latlng
                            });
                        else
                        {
                            // An ind at or beyond the end changes nothing, and ok is still
                            // returned.
                            if (Statics.Locations.Count > ind)
                            {
                                var l = Statics.Locations[ind];
                                l.name = name;
                                l.color = color;
                                l.latlng = latlng;

                                // After an edit, every control reloads its schedule, not only the
                                // controls assigned to this location.
                                foreach (var rio in Statics.Controls)
                                {
                                    rio.ReloadSchedule();
                                }
                            }
                        }
                        result = ok;
                        break;
                    }
                // Same renumbering as deletelocation, applied to AlertGroupIndex. The equality
                // test must come first for the same reason.
                case "deletealertgroup":
                    {
                        var ind = Convert.ToInt32(Statics.GetVar(fullcmd, "ind", null));
                        cleanup = true;
                        // An index out of range removes nothing, and the objects are still marked
                        // updated.
                        if (ind >= 0 && Statics.AlertGroups.Count > ind)
                        {
                            foreach (var rio in Statics.Controls)
                            {
                                if (rio.AlertGroupIndex == ind)
                                    rio.AlertGroupIndex = -1;
                                if (rio.AlertGroupIndex > ind)
                                    rio.AlertGroupIndex--;
                            }

                            Statics.AlertGroups.RemoveAt(ind);
                        }
                        Statics.SetObjectsUpdated();
                        result = ok;
                        break;
                    }
                case "editalertgroup":
                    {
                        var ind = Convert.ToInt32(Statics.GetVar(fullcmd, "ind", null));
                        var name = Statics.GetVar(fullcmd, "name", null);
                        var interval = Convert.ToInt32(Statics.GetVar(fullcmd, "minimumInterval", null));

                        cleanup = true;
                        // A new group gets a lastAlert one hour in the past. Editing an existing
                        // group keeps its lastAlert.
                        if (ind == -1)
                            Statics.AlertGroups.Add(new ConfigurationData.objectsAlertGroupsEntry
                            {
                                name = name,
                                minimumInterval = interval,
                                lastAlert = DateTime.UtcNow.AddHours(-1)
                            });
                        else
                        {
                            // An index beyond the end is ignored, and ok is returned as usual.
                            if (Statics.AlertGroups.Count > ind)
                            {
                                var l = Statics.AlertGroups[ind];
                                l.name = name;
                                l.minimumInterval = interval;
                            }
                        }

                        result = ok;
                        break;
                    }
                // Lists the actions of the object given by ot and oid, then localizes the merged
                // template.
                case "showactions":
                    {
                        result = Helper.GetResourceText("api/showactions.json");

                        // The actions are merged before translation, so the merged text is
                        // translated too.
                        result = Statics.MergeActions(result, ot, oid, lc);
                        result = JsonProcessor.Translate(result, lc);

                        break;
                    }
                // Removes every action attached to io, matched by both object id and object type.
                case "clearactions":
                    {
                        // ToList takes a copy first, so the loop can remove items from
                        // Statics.Actions while it runs.
                        foreach (var a in Statics.Actions.Where(p => p.objectid == io.ObjectID && p.objecttypeid == io.ObjectTypeID).ToList())
                        {
                            // An action with a rule is removed through AssistantRules.Delete. Only
                            // actions without a rule are taken out of Schedule and Actions here.
                            if (!string.IsNullOrEmpty(a.rule))
                                AssistantRules.Delete(a.rule, false);
                            else
                            {
                                // Schedule entries point to an action through their parameter, so
                                // they are removed together with the action.
                                Statics.Schedule.RemoveAll(p => p.parameter == a.ident);
                                Statics.Actions.RemoveAll(p => p.ident == a.ident);
                            }
                        }

                        cleanup = true;
                        result = "{\"actionResult\":\"reloadActions\"}";
                        break;
                    }
                // Unlike clearactions, the action and its schedule entries are removed here even
                // when it has a rule.
                case "deleteaction":
                    {
                        var ident = Statics.GetVar(fullcmd, "ident", null);

                        // The rule is deleted only when a matching action exists and has a
                        // non-empty rule.
                        var action = Statics.Actions.FirstOrDefault(p => p.ident == ident);
                        if(action != null)
                        {
                            if (!string.IsNullOrEmpty(action.rule))
                                AssistantRules.Delete(action.rule, false);
                        }

                        // If no action has this ident, both removals match nothing and the reload
                        // result is still returned.
                        Statics.Actions.RemoveAll(p => p.ident == ident);
                        Statics.Schedule.RemoveAll(p => p.parameter == ident);                        
                        cleanup = true;
                        result = "{\"actionResult\":\"reloadActions\"}";
                        break;
                    }
                // The count is written as a bare JSON number.
                case "getalertcount":
                    {
                        int count = await AgentDatabase.Database.AlertsCount().ConfigureAwait(false);
                        result = "{\"alertCount\":" + count + "}";
                        break;
                    }
                // Returns the stored alerts as JSON, filtered by optional search text, time range
                // and limit.
                case "getalerts":
                    {
                        var desc = Statics.GetVar(fullcmd, "desc", "true");
                        var searchText = Statics.GetVar(fullcmd, "searchtext", "");
                        long fromTimestamp = 0;
                        long toTimestamp = 0;
                        // fromMs is milliseconds from the JavaScript epoch and becomes ticks by
                        // multiplying by TimeSpan.TicksPerMillisecond and adding JsEpochTicks; for
                        // example 1000 ms becomes 10,000,000 ticks past JsEpochTicks. A missing,
                        // non-numeric, zero or negative value leaves the bound at 0. toMs is
                        // handled the same way.
                        if (long.TryParse(Statics.GetVar(fullcmd, "fromMs", ""), System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out var fromMs) && fromMs > 0)
                            fromTimestamp = fromMs * TimeSpan.TicksPerMillisecond + JsEpochTicks;
                        if (long.TryParse(Statics.GetVar(fullcmd, "toMs", ""), System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out var toMs) && toMs > 0)
                            toTimestamp = toMs * TimeSpan.TicksPerMillisecond + JsEpochTicks;
                        // Negative limits are clamped to 0, which is also the value when limit is
                        // missing.
                        var limit = Math.Max(0, GetInt(fullcmd, "limit", 0));
                        // Only the exact text "true" selects descending order. Any other desc
                        // value, including "True", gives ascending.
                        result = await AgentDatabase.Database.BuildAlertJSON(desc == "true", searchText, fromTimestamp, toTimestamp, limit).ConfigureAwait(false);
                        break;
                    }
                // Returns the stored image of one alert. The id is written as a JSON string.
                case "getalertimage":
                    {
                        var id = Convert.ToInt32(Statics.GetVar(fullcmd, "id", null));
                        AgentAlert alert = await AgentDatabase.Database.GetAgentAlertAsync(id).ConfigureAwait(false);
                        // A missing alert and an alert without image data give the same reply,
                        // with an empty image string.
                        if (alert != null && !string.IsNullOrEmpty(alert.ImageData))
                            result = "{\"id\":\"" + id + "\", \"image\":" + JsonSerializer.Serialize(alert.ImageData) + "}";
                        else
                            result = "{\"id\":\"" + id + "\", \"image\":\"\"}";
                        break;
                    }
                // Convert.ToInt32 gives 0 for a null id and throws on text that is not a number.
                // The same holds for the other alert id commands.
                case "alertdelete":
                    {
                        var id = Convert.ToInt32(Statics.GetVar(fullcmd, "id", null));
                        AgentDatabase.Database.DeleteAlert(id);
                        result = ok;
                        break;
                    }
                // The session is passed to DeleteAllAlerts.
                case "clearalerts":
                    {
                        AgentDatabase.Database.DeleteAllAlerts(session);
                        result = ok;
                        break;
                    }
                // Marks one alert as read and waits for the database call before replying.
                case "markasread":
                    {
                        int id = Convert.ToInt32(Statics.GetVar(fullcmd, "id", null));
                        await AgentDatabase.Database.MarkAsRead(id).ConfigureAwait(false);
                        result = ok;
                        break;
                    }
                // Records a verdict for one alert. The id, index and verdict values are all read
                // as integers.
                case "alertfeedback":
                    {
                        int id = Convert.ToInt32(Statics.GetVar(fullcmd, "id", null));
                        int cam = Convert.ToInt32(Statics.GetVar(fullcmd, "index", null));
                        int verdict = Convert.ToInt32(Statics.GetVar(fullcmd, "verdict", null));
                        string cfg = await AgentDatabase.Database.SetAlertFeedback(id, cam, verdict).ConfigureAwait(false);
                        // cfg is inserted as raw JSON under "ai". A null result becomes a notfound
                        // error response.
                        if (cfg != null)
                            result = "{\"id\":" + id + ",\"ai\":" + cfg + "}";
                        else
                            result = JsonProcessor.FormatResponse(ResponseErrorTemplate, "notfound", lc);
                        break;
                    }
                // Clears the stored feedback for one camera and label, then saves it.
                case "clearfeedback":
                    {
                        // A Camera target uses its own id. Otherwise the cameraid value is used,
                        // with -1 as the default.
                        int camId = io is Camera ? io.ObjectID : Convert.ToInt32(Statics.GetVar(fullcmd, "cameraid", "-1"));
                        string label = Statics.GetVar(fullcmd, "label", "");
                        Statics.Feedback.Clear(camId, label);
                        // Feedback is saved right after clearing, with true passed to
                        // SaveFeedback.
                        Statics.SaveFeedback(true);
                        result = ok;
                        break;
                    }
                case "markallasread":
                    {
                        await AgentDatabase.Database.MarkAllAsRead(session).ConfigureAwait(false);
                        result = ok;
                        break;
                    }
                // Raises a manual alert with the message from msg.
                case "manualalert":
                    {
                        // The null-conditional call skips the alert when io is null, and okStatus
                        // is still returned.
                        io?.DoAlert("manualalert", "", "", Statics.GetVar(fullcmd, "msg", null), "");
                        result = okStatus;
                        break;
                    }

                // This case and the five below all write to io without a null check, so they need
                // a resolved object.
                case "toggle-alertsactive":
                    {
                        io.Alerts = !io.Alerts;
                        result = okStatus;
                        break;
                    }
                case "alertson":
                    {
                        io.Alerts = true;
                        result = okStatus;
                        break;
                    }
                case "alertsoff":
                    {
                        io.Alerts = false;
                        result = okStatus;
                        break;
                    }
                // The detector flag uses the same toggle, on and off pattern as the alert flag.
                case "toggle-detectoractive":
                    {
                        io.Detect = !io.Detect;
                        result = okStatus;
                        break;
                    }
                case "detectoron":
                    {
                        io.Detect = true;
                        result = okStatus;
                        break;
                    }
                case "detectoroff":
                    {
                        io.Detect = false;
                        result = okStatus;
                        break;
                    }
                // Returning Unhandled skips the Ok result built at the end.
                default:
                    {
                        return CommandResult.Unhandled;
                    }
            }
            // Every case that breaks out of the switch returns here with its result text and the
            // cleanup flag.
            return CommandResult.Ok(result, cleanup, handled);
        }
    }
}
