/*
 * Copies one named configuration section from a source device to a destination device and returns
 * a short JSON result string. CopySection lowercases the section name and runs two switches in
 * order. The first switch handles the list-based sections (PTZ schedule, PTZ patrol, schedule
 * entries, tasks and actions) and returns early for them; it also handles the microphone field
 * sections. The second switch runs only when both devices are cameras and copies plain fields. The
 * schedule and actions sections work on the shared Statics.Schedule and Statics.Actions
 * collections, and actions copied by the actions section carry a sourceIdent that a later schedule
 * copy uses to reuse them instead of cloning again.
 */
#pragma warning disable CS8625
using AlmeLio.Objects;
using AlmeLio.Server.WebRTC;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using static AlmeLio.Statics;

namespace AlmeLio.Utilities
{
    // Copies specific configuration sections between devices (cameras and microphones).
    // Handles PTZ schedules, alert actions, motion detection, storage management, etc.
    public static class DeviceCopier
    {
        /// <summary>
        /// Returns {"actionResult":"ok"} when source and dest are the same object or for tasks, and
        /// a reload-naming result for the other list-based sections. Otherwise it returns an empty
        /// string, including after a successful field copy. section must not be null, because it is
        /// lowercased before any match. Matching ignores case, so "PTZSchedule" and "ptzschedule"
        /// pick the same branch. With merge false, the schedule and actions sections first clear
        /// the destination's own entries; with merge true they keep them and add the copies
        /// alongside.
        /// </summary>
        public static string CopySection(IAgentControl source, IAgentControl dest, string section, bool merge = false)
        {
            // Both parameters are interface-typed, so this is a reference comparison. Copying a
            // device onto itself is reported as ok without touching anything. This also stops the
            // schedule and actions branches from removing, when merge is false, the very entries
            // they are about to read from the source.
            if (source == dest)
            {
                return "{\"actionResult\":\"ok\"}";
            }

            // A null source skips both switches and ends at the empty result at the bottom of the
            // method.
            if (source != null)
            {
                // Sections handled only in this switch return from inside it. general, listen and
                // ftp use break instead, so that when both devices are cameras the camera switch
                // below can handle the same name.
                switch (section.ToLowerInvariant())
                {
                    case "ptzschedule":
                    {
                        // The PTZ schedule lives on the camera object, so both devices must be
                        // cameras. Any other pairing returns the empty string and leaves dest
                        // unchanged.
                        Camera destCamera = dest as Camera;
                        Camera sourceCamera = source as Camera;

                        if (destCamera == null || sourceCamera == null)
                        {
                            return "";
                        }

                        // ToList takes a snapshot of the source entries, so the loop below builds
                        // a separate list and never iterates the collection it later assigns.
                        List<ConfigurationData.objectsCameraPtzscheduleEntry> entries = sourceCamera.CameraObject.ptzschedule.entries.ToList();
                        List<ConfigurationData.objectsCameraPtzscheduleEntry> newEntries = new();

                        foreach (var tmp in entries)
                        {
                            // Each entry is deep-cloned so later edits on one camera do not reach
                            // the other. Each clone also gets a fresh GUID id, so no copied entry
                            // keeps the id of its source entry.
                            var newEntry = Statics.DeepClone(tmp) as ConfigurationData.objectsCameraPtzscheduleEntry;
                            newEntry.id = System.Guid.NewGuid().ToString();
                            newEntries.Add(newEntry);
                        }

                        // The destination's existing PTZ schedule is replaced as a whole rather
                        // than merged; the merge flag has no effect on this section.
                        destCamera.CameraObject.ptzschedule.entries = newEntries;

                        return "{\"actionResult\":\"reloadPTZSchedule\"}";
                    }
                    case "ptzpatrol":
                    {
                        // Same camera-only guard as the PTZ schedule branch; a non-camera on
                        // either side yields the empty string.
                        Camera destCamera = dest as Camera;
                        Camera sourceCamera = source as Camera;

                        if (destCamera == null || sourceCamera == null)
                        {
                            return "";
                        }

                        List<ConfigurationData.objectsCameraPtzpatrolEntry> entries = sourceCamera.CameraObject.ptzpatrol.entries.ToList();
                        List<ConfigurationData.objectsCameraPtzpatrolEntry> newEntries = new();

                        foreach (var tmp in entries)
                        {
                            // Unlike the PTZ schedule copy, patrol entries are deep-cloned but
                            // keep their original ids.
                            var newEntry = Statics.DeepClone(tmp) as ConfigurationData.objectsCameraPtzpatrolEntry;
                            newEntries.Add(newEntry);
                        }

                        // Replaces the destination's patrol list outright; merge is ignored here
                        // too.
                        destCamera.CameraObject.ptzpatrol.entries = newEntries;

                        return "{\"actionResult\":\"reloadPTZPatrol\"}";
                    }
                    case "schedule":
                    {
                        // Without merge, every schedule entry of dest is removed first, whatever
                        // its rule value. Only the source's rule-less entries are copied below, so
                        // dest ends up holding just the copied entries.
                        if (!merge)
                        {
                            Schedule.RemoveAll(p => p.objectid == dest.ObjectID && p.objecttypeid == dest.ObjectTypeID);
                        }

                        // Despite its name, this list holds the source's schedule entries whose
                        // rule is null or empty; entries tied to a rule are not copied.
                        var destSchedule = Schedule.Where(p => p.objectid == source.ObjectID && p.objecttypeid == source.ObjectTypeID && string.IsNullOrEmpty(p.rule)).ToList();
                        // The source's actions, used to look up the action that a run-action
                        // schedule entry refers to through its parameter.
                        var destActions = Actions.Where(p => p.objectid == source.ObjectID && p.objecttypeid == source.ObjectTypeID).ToList();

                        // The destination's current actions. They are searched by sourceIdent to
                        // find an action already copied from the source, and each new clone made
                        // in the loop is appended here as well.
                        var actions = Actions.Where(p => p.objectid == dest.ObjectID && p.objecttypeid == dest.ObjectTypeID).ToList();

                        // Maps a source action ident to the destination ident chosen for it, so
                        // several schedule entries that point at the same source action share one
                        // destination action. Example: entries A and B both run action x. A clones
                        // x under the new ident g and records x→g, and B then takes g from this
                        // map without cloning again.
                        var actionRules = new Dictionary<string, string>();

                        foreach (var s in destSchedule)
                        {
                            // The clone is moved to dest before any other checks, but it is only
                            // added to Schedule at the end of the iteration, and only if it is not
                            // skipped.
                            var tmp = (ConfigurationData.objectsScheduleEntry)Statics.DeepClone(s);
                            tmp.objectid = dest.ObjectID;
                            tmp.objecttypeid = dest.ObjectTypeID;

                            // These three entry types store an action ident in parameter. That
                            // ident belongs to the source, so it must be remapped to an action
                            // owned by dest; other entry types are copied with their parameter
                            // unchanged.
                            if (s.typeid == (int)Enums.ScheduleActionTypes.RunAction || s.typeid == (int)Enums.ScheduleActionTypes.RunSubRoutine || s.typeid == (int)Enums.ScheduleActionTypes.RunSubRoutineBlocking)
                            {
                                var action = destActions.FirstOrDefault(p => p.ident == s.parameter);
                                // An entry whose action cannot be found among the source's actions
                                // is dropped rather than copied with an ident that points nowhere.
                                if (action == null)
                                    continue;

                                // The mapping was already settled by an earlier entry in this
                                // loop, so the same destination ident is reused.
                                if (actionRules.ContainsKey(s.parameter))
                                {
                                    tmp.parameter = actionRules[s.parameter];
                                }
                                else
                                {
                                    // Looks for an action that an earlier actions-section copy
                                    // created from this source action; it is recognized by
                                    // sourceIdent holding the source ident.
                                    var newAction = actions.FirstOrDefault(p => p.sourceIdent == s.parameter);
                                    if (newAction == null)
                                    {
                                        // No prior copy exists, so the source action is
                                        // deep-cloned, moved to dest and given a new GUID ident.
                                        // It is added both to the local list and to the shared
                                        // Statics.Actions, so dest owns an action the schedule
                                        // entry can run.
                                        newAction = (ConfigurationData.objectsActionsEntry)Statics.DeepClone(action);
                                        newAction.objectid = dest.ObjectID;
                                        newAction.objecttypeid = dest.ObjectTypeID;
                                        newAction.ident = System.Guid.NewGuid().ToString();
                                        actions.Add(newAction);
                                        Statics.Actions.Add(newAction);
                                    }

                                    // The schedule entry now points at the destination's action,
                                    // and the mapping is recorded for any later entry with the
                                    // same parameter.
                                    tmp.parameter = newAction.ident;
                                    actionRules.Add(s.parameter, newAction.ident);
                                }
                            }

                            // The entry is added only when Statics.ScheduleExists reports no
                            // match. With merge, where dest's old entries were kept, this keeps an
                            // equivalent entry from being added a second time.
                            if (!Statics.ScheduleExists(tmp))
                            {
                                Schedule.Add(tmp);
                            }
                        }

                        // The destination reloads its schedule only after all copied entries and
                        // any new actions are in place.
                        dest.ReloadSchedule();

                        return "{\"actionResult\":\"reloadSchedule\"}";
                    }
                    case "tasks":
                        // ToArray gives dest a new array holding the same elements as the source's
                        // tasks, replacing whatever dest had. merge is ignored.
                        dest.Tasks = source.Tasks.ToArray();
                        return "{\"actionResult\":\"ok\"}";
                    // Both section names select the same branch.
                    case "alertactions":
                    case "actions":
                    {
                        if (!merge)
                        {
                            // Without merge, only dest's actions with no rule are removed, so
                            // actions bound to a rule survive the copy.
                            Actions.RemoveAll(p => p.objectid == dest.ObjectID && p.objecttypeid == dest.ObjectTypeID  && string.IsNullOrEmpty(p.rule));
                        }

                        // Despite its name, this holds the source's actions whose rule is null or
                        // empty.
                        var destActions = Actions.Where(p => p.objectid == source.ObjectID && p.objecttypeid == source.ObjectTypeID && string.IsNullOrEmpty(p.rule)).ToList();

                        foreach (var s in destActions)
                        {
                            // Each copy is a deep clone retargeted at dest with a new GUID ident.
                            // sourceIdent records the source ident, and that link is what lets a
                            // later schedule copy reuse this action instead of cloning another.
                            var tmp = (ConfigurationData.objectsActionsEntry)Statics.DeepClone(s);
                            tmp.objectid = dest.ObjectID;
                            tmp.objecttypeid = dest.ObjectTypeID;
                            tmp.ident = System.Guid.NewGuid().ToString();
                            tmp.sourceIdent = s.ident;
                            Statics.Actions.Add(tmp);
                        }

                        // No reload is triggered here, unlike in the schedule branch; the returned
                        // result only names the reload.
                        return "{\"actionResult\":\"reloadActions\"}";
                    }
                    case "general":
                        // Applies only when both devices are microphones with a non-null
                        // MicrophoneObject. For a camera pair the condition fails and the camera
                        // switch below handles general.
                        if (dest is Microphone destMicrophone0 && source is Microphone sourceMicrophone0 && destMicrophone0.MicrophoneObject != null && sourceMicrophone0.MicrophoneObject != null)
                        {
                            var destMicrophone = destMicrophone0.MicrophoneObject;
                            var sourceMicrophone = sourceMicrophone0.MicrophoneObject;
                            destMicrophone.locationIndex = sourceMicrophone.locationIndex;
                            destMicrophone.settings.accessgroups = sourceMicrophone.settings.accessgroups;
                            destMicrophone.settings.audiobackcolor = sourceMicrophone.settings.audiobackcolor;
                            destMicrophone.settings.displaymode = sourceMicrophone.settings.displaymode;
                            destMicrophone.settings.audioforecolor = sourceMicrophone.settings.audioforecolor;
                            destMicrophone.settings.audiolimitcolor = sourceMicrophone.settings.audiolimitcolor;
                            destMicrophone.settings.mqttpush = sourceMicrophone.settings.mqttpush;
                            destMicrophone.alerts.minimuminterval = sourceMicrophone.alerts.minimuminterval;

                            // Force the live stream layouts to be reset
                            RTCServer.ResetLiveStreamLayouts();
                        }

                        // break, not return, so control reaches the camera check. For a microphone
                        // pair that check fails and the empty string is returned.
                        break;
                    case "listen":
                        // Copies the four listen settings under the same microphone-only guard as
                        // general.
                        if (dest is Microphone destMicrophone1 && source is Microphone sourceMicrophone1 && destMicrophone1.MicrophoneObject != null && sourceMicrophone1.MicrophoneObject != null)
                        {
                            var destMicrophone = destMicrophone1.MicrophoneObject;
                            var sourceMicrophone = sourceMicrophone1.MicrophoneObject;
                            destMicrophone.listen.confidence = sourceMicrophone.listen.confidence;
                            destMicrophone.listen.enabled = sourceMicrophone.listen.enabled;
                            destMicrophone.listen.findobject = sourceMicrophone.listen.findobject;
                            destMicrophone.listen.mode = sourceMicrophone.listen.mode;
                        }
                        break;
                    case "ftp":
                        // Microphone FTP settings live on the recorder. For a camera pair this
                        // guard fails, and the camera ftp case below runs instead.
                        if (dest is Microphone destMicrophone2 && source is Microphone sourceMicrophone2 && destMicrophone2.MicrophoneObject != null && sourceMicrophone2.MicrophoneObject != null)
                        {
                            var destMicrophone = destMicrophone2.MicrophoneObject;
                            var sourceMicrophone = sourceMicrophone2.MicrophoneObject;
                            destMicrophone.recorder.ftpidentrecordings = sourceMicrophone.recorder.ftpidentrecordings;
                            destMicrophone.recorder.ftpenabled = sourceMicrophone.recorder.ftpenabled;
                            destMicrophone.recorder.ftpfilename = sourceMicrophone.recorder.ftpfilename;
                            destMicrophone.recorder.ftpcountermax = sourceMicrophone.recorder.ftpcountermax;
                        }
                        break;
                }

                // Reached for the field sections and for any section name the first switch did not
                // match. Both devices must be cameras; otherwise nothing here runs and the empty
                // string is returned.
                if (dest is Camera destCamera0 && source is Camera sourceCamera0)
                {
                    var destCamera = destCamera0.CameraObject;
                    var sourceCamera = sourceCamera0.CameraObject;

                    // The section name is lowercased again here. A name added here that also
                    // appears as an early-returning case above would never get this far.
                    switch (section.ToLowerInvariant())
                    {
                        case "general":
                            // The camera version copies only location, access groups and icon
                            // index, fewer fields than the microphone version. Both versions reset
                            // the live stream layouts afterwards.
                            destCamera.locationIndex = sourceCamera.locationIndex;
                            destCamera.settings.accessgroups = sourceCamera.settings.accessgroups;
                            destCamera.settings.iconindex = sourceCamera.settings.iconindex;

                            // Force the live stream layouts to be reset
                            RTCServer.ResetLiveStreamLayouts();
                            break;
                        case "mqtt":
                            // A single-field section; only the MQTT push setting is copied.
                            destCamera.settings.mqttpush = sourceCamera.settings.mqttpush;
                            break;
                        case "rtmp":
                            // A single-field section; only the RTMP ident is copied.
                            destCamera.settings.rtmpident = sourceCamera.settings.rtmpident;
                            break;
                        case "adjustments":
                            // Copies frame rate, resize, fill mode, spin, flip and colour
                            // together. The live stream layouts are then reset, as in the general
                            // branch.
                            destCamera.settings.maxframerate = sourceCamera.settings.maxframerate;
                            destCamera.settings.resize = sourceCamera.settings.resize;
                            destCamera.settings.fillmode = sourceCamera.settings.fillmode;
                            destCamera.spin = sourceCamera.spin;
                            destCamera.flipmode = sourceCamera.flipmode;
                            destCamera.settings.color = sourceCamera.settings.color;

                            // Force the live stream layouts to be reset
                            RTCServer.ResetLiveStreamLayouts();
                            break;
                        case "alerts":
                            // This section shares minimuminterval, debounce and resetmode with
                            // intervals, and the movement intervals and calibration delay with
                            // motiondetection. Copying any of those sections therefore also
                            // rewrites these fields on dest.
                            destCamera.alerts.mode = sourceCamera.alerts.mode;
                            destCamera.detector.movementintervalnew = sourceCamera.detector.movementintervalnew;
                            destCamera.detector.nomovementintervalnew = sourceCamera.detector.nomovementintervalnew;
                            destCamera.detector.calibrationdelay = sourceCamera.detector.calibrationdelay;
                            destCamera.settings.messaging = sourceCamera.settings.messaging;
                            destCamera.alerts.minimuminterval = sourceCamera.alerts.minimuminterval;
                            destCamera.alerts.debounce = sourceCamera.alerts.debounce;
                            destCamera.alerts.resetmode = sourceCamera.alerts.resetmode;
                            destCamera.alerts.aidescribe = sourceCamera.alerts.aidescribe;
                            destCamera.alerts.aiframes = sourceCamera.alerts.aiframes;
                            destCamera.alerts.videopreview = sourceCamera.alerts.videopreview;
                            break;
                        case "pushalerts":
                          // Copies the push flag with its template and the video and audio
                          // options, so dest sends push alerts in the same form as the source.
                          destCamera.alerts.push = sourceCamera.alerts.push;
                          destCamera.alerts.pushtemplate = sourceCamera.alerts.pushtemplate;
                          destCamera.alerts.pushvideo = sourceCamera.alerts.pushvideo;
                          destCamera.alerts.pushaudio = sourceCamera.alerts.pushaudio;
                          break;
                        case "audiooverlay":
                            destCamera.settings.audiodisplaymode = sourceCamera.settings.audiodisplaymode;
                            destCamera.settings.audiooverlaylocation = sourceCamera.settings.audiooverlaylocation;
                            destCamera.settings.audiosizex = sourceCamera.settings.audiosizex;
                            destCamera.settings.audiosizey = sourceCamera.settings.audiosizey;
                            break;
                        case "fisheyecorrection":
                            // Copies every dewarp setting, including whether correction is enabled
                            // at all.
                            destCamera.dewarp.enabled = sourceCamera.dewarp.enabled;
                            destCamera.dewarp.focallength = sourceCamera.dewarp.focallength;
                            destCamera.dewarp.limit = sourceCamera.dewarp.limit;
                            destCamera.dewarp.scale = sourceCamera.dewarp.scale;
                            destCamera.dewarp.mode = sourceCamera.dewarp.mode;
                            destCamera.dewarp.quadmodel = sourceCamera.dewarp.quadmodel;
                            break;
                        case "intervals":
                            // Overlaps the alerts section except for groupname, which only this
                            // section copies.
                            destCamera.alerts.minimuminterval = sourceCamera.alerts.minimuminterval;
                            destCamera.alerts.groupname = sourceCamera.alerts.groupname;
                            destCamera.alerts.resetmode = sourceCamera.alerts.resetmode;
                            destCamera.alerts.debounce = sourceCamera.alerts.debounce;
                            break;
                        case "cloud":
                            // The cloud provider's fields are copied one by one onto dest's
                            // existing cloudprovider object, rather than replacing that object.
                            destCamera.settings.cloudprovider.provider = sourceCamera.settings.cloudprovider.provider;
                            destCamera.settings.cloudprovider.path = sourceCamera.settings.cloudprovider.path;
                            destCamera.settings.cloudprovider.recordings = sourceCamera.settings.cloudprovider.recordings;
                            destCamera.settings.cloudprovider.images = sourceCamera.settings.cloudprovider.images;
                            break;
                        case "ftp":
                            // Copies fields from both the ftp block and the recorder's ftp
                            // settings, so one call covers both parts of the camera's FTP setup.
                            destCamera.ftp.ident = sourceCamera.ftp.ident;
                            destCamera.ftp.quality = sourceCamera.ftp.quality;
                            destCamera.ftp.text = sourceCamera.ftp.text;
                            destCamera.ftp.filename = sourceCamera.ftp.filename;
                            destCamera.ftp.countermax = sourceCamera.ftp.countermax;
                            destCamera.ftp.intervalnew = sourceCamera.ftp.intervalnew;
                            destCamera.ftp.minimumdelay = sourceCamera.ftp.minimumdelay;
                            destCamera.recorder.ftpenabled = sourceCamera.recorder.ftpenabled;
                            destCamera.recorder.ftpfilename = sourceCamera.recorder.ftpfilename;
                            destCamera.recorder.ftpcountermax = sourceCamera.recorder.ftpcountermax;
                            destCamera.ftp.invertcounter = sourceCamera.ftp.invertcounter;
                            break;
                        case "lpr":
                            // Copies the licence-plate recognition settings, including enable
                            // state, confidence, interval, overlay style and GPU use.
                            destCamera.lpr.enabled = sourceCamera.lpr.enabled;
                            destCamera.lpr.confidence = sourceCamera.lpr.confidence;
                            destCamera.lpr.interval = sourceCamera.lpr.interval;
                            destCamera.lpr.mmc = sourceCamera.lpr.mmc;
                            destCamera.lpr.mode = sourceCamera.lpr.mode;
                            destCamera.lpr.snapshots = sourceCamera.lpr.snapshots;
                            destCamera.lpr.aisnapshotslabel = sourceCamera.lpr.aisnapshotslabel;
                            destCamera.lpr.platelist = sourceCamera.lpr.platelist;
                            destCamera.lpr.reloadinterval = sourceCamera.lpr.reloadinterval;
                            destCamera.lpr.aiident = sourceCamera.lpr.aiident;
                            destCamera.lpr.overlay = sourceCamera.lpr.overlay;
                            destCamera.lpr.usesnapshoturi = sourceCamera.lpr.usesnapshoturi;
                            destCamera.lpr.ftpsnapshots = sourceCamera.lpr.ftpsnapshots;
                            destCamera.lpr.aicrop = sourceCamera.lpr.aicrop;
                            destCamera.lpr.aiident = sourceCamera.lpr.aiident;
                            destCamera.lpr.norepeatphoto = sourceCamera.lpr.norepeatphoto;
                            destCamera.lpr.color = sourceCamera.lpr.color;
                            destCamera.lpr.labelcolor = sourceCamera.lpr.labelcolor;
                            destCamera.lpr.label = sourceCamera.lpr.label;
                            destCamera.lpr.linewidth = sourceCamera.lpr.linewidth;
                            destCamera.lpr.blur = sourceCamera.lpr.blur;
                            destCamera.lpr.usegpu = sourceCamera.lpr.usegpu;
                            break;
                        case "face":
                            // Copies the face recognition settings, including whether unknown
                            // faces are saved, overlay style and GPU use.
                            destCamera.face.enabled = sourceCamera.face.enabled;
                            destCamera.face.confidence = sourceCamera.face.confidence;
                            destCamera.face.interval = sourceCamera.face.interval;
                            destCamera.face.mode = sourceCamera.face.mode;
                            destCamera.face.snapshots = sourceCamera.face.snapshots;
                            destCamera.face.aisnapshotslabel = sourceCamera.face.aisnapshotslabel;
                            destCamera.face.saveunknown = sourceCamera.face.saveunknown;
                            destCamera.face.usesnapshoturi = sourceCamera.face.usesnapshoturi;
                            destCamera.face.ftpsnapshots = sourceCamera.face.ftpsnapshots;
                            destCamera.face.aicrop = sourceCamera.face.aicrop;
                            destCamera.face.aiident = sourceCamera.face.aiident;
                            destCamera.face.norepeatphoto = sourceCamera.face.norepeatphoto;
                            destCamera.face.color = sourceCamera.face.color;
                            destCamera.face.labelcolor = sourceCamera.face.labelcolor;
                            destCamera.face.label = sourceCamera.face.label;
                            destCamera.face.linewidth = sourceCamera.face.linewidth;
                            destCamera.face.blur = sourceCamera.face.blur;
                            destCamera.face.usegpu = sourceCamera.face.usegpu;
                            break;
                        // Copies learning feedback by object id through Statics.Feedback instead
                        // of camera fields, then saves it immediately. Both devices must still be
                        // cameras for this case to run.
                        case "objectdetectlearning":
                            // Copy feedback
                            Statics.Feedback.CopyCamera(source.ObjectID, dest.ObjectID);
                            Statics.SaveFeedback(true);
                            break;
                        case "objectdetect":
                            // Copies the object detection settings, including the model endpoint,
                            // static-object handling and the objects and zone match values.
                            destCamera.objectdetect.feedback = sourceCamera.objectdetect.feedback;
                            destCamera.objectdetect.enabled = sourceCamera.objectdetect.enabled;
                            destCamera.objectdetect.findobject = sourceCamera.objectdetect.findobject;
                            destCamera.objectdetect.confidence = sourceCamera.objectdetect.confidence;
                            destCamera.objectdetect.interval = sourceCamera.objectdetect.interval;
                            destCamera.objectdetect.mode = sourceCamera.objectdetect.mode;
                            destCamera.objectdetect.snapshots = sourceCamera.objectdetect.snapshots;
                            destCamera.objectdetect.aisnapshotslabel = sourceCamera.objectdetect.aisnapshotslabel;
                            destCamera.objectdetect.norepeatphoto = sourceCamera.objectdetect.norepeatphoto;
                            destCamera.objectdetect.ftpsnapshots = sourceCamera.objectdetect.ftpsnapshots;
                            destCamera.objectdetect.aicrop = sourceCamera.objectdetect.aicrop;
                            destCamera.objectdetect.aiident = sourceCamera.objectdetect.aiident;
                            destCamera.objectdetect.usesnapshoturi = sourceCamera.objectdetect.usesnapshoturi;
                            destCamera.objectdetect.ignorestatics = sourceCamera.objectdetect.ignorestatics;
                            destCamera.objectdetect.movingonly = sourceCamera.objectdetect.movingonly;
                            destCamera.objectdetect.statictolerance = sourceCamera.objectdetect.statictolerance;
                            destCamera.objectdetect.modelEndpoint = sourceCamera.objectdetect.modelEndpoint;
                            destCamera.objectdetect.checkCorners = sourceCamera.objectdetect.checkCorners;
                            destCamera.objectdetect.motionpassthrough = sourceCamera.objectdetect.motionpassthrough;
                            destCamera.objectdetect.resizemode = sourceCamera.objectdetect.resizemode;
                            destCamera.objectdetect.objects = sourceCamera.objectdetect.objects;
                            destCamera.objectdetect.zonematch = sourceCamera.objectdetect.zonematch;
                            destCamera.objectdetect.color = sourceCamera.objectdetect.color;
                            destCamera.objectdetect.labelcolor = sourceCamera.objectdetect.labelcolor;
                            destCamera.objectdetect.label = sourceCamera.objectdetect.label;
                            destCamera.objectdetect.linewidth = sourceCamera.objectdetect.linewidth;
                            destCamera.objectdetect.blur = sourceCamera.objectdetect.blur;
                            destCamera.objectdetect.usegpu = sourceCamera.objectdetect.usegpu;
                            break;
                        case "askai":
                            // Copies the AI query settings, including the prompt and find text
                            // along with the snapshot and overlay options.
                            destCamera.openai.enabled = sourceCamera.openai.enabled;
                            destCamera.openai.interval = sourceCamera.openai.interval;
                            destCamera.openai.mode = sourceCamera.openai.mode;
                            destCamera.openai.snapshots = sourceCamera.openai.snapshots;
                            destCamera.openai.aisnapshotslabel = sourceCamera.openai.aisnapshotslabel;
                            destCamera.openai.norepeatphoto = sourceCamera.openai.norepeatphoto;
                            destCamera.openai.ftpsnapshots = sourceCamera.openai.ftpsnapshots;
                            destCamera.openai.norepeatalert= sourceCamera.openai.norepeatalert;
                            destCamera.openai.usesnapshoturi = sourceCamera.openai.usesnapshoturi;
                            destCamera.openai.motionpassthrough = sourceCamera.openai.motionpassthrough;
                            destCamera.openai.resizemode = sourceCamera.openai.resizemode;
                            destCamera.openai.find = sourceCamera.openai.find;
                            destCamera.openai.prompt = sourceCamera.openai.prompt;
                            destCamera.openai.color = sourceCamera.openai.color;
                            destCamera.openai.labelcolor = sourceCamera.openai.labelcolor;
                            break;
                        case "motiondetection":
                            // The largest field section. It copies the general detector,
                            // sensitivity and size limits, tripwires and zone maps, and the
                            // vendor-specific motion source settings.
                            destCamera.detector.autooff = sourceCamera.detector.autooff;
                            destCamera.detector.calibrationdelay = sourceCamera.detector.calibrationdelay;
                            destCamera.detector.minPixelStability = sourceCamera.detector.minPixelStability;
                            destCamera.detector.maxPixelStability = sourceCamera.detector.maxPixelStability;
                            destCamera.detector.useHistory = sourceCamera.detector.useHistory;
                            destCamera.detector.parallelProcess = sourceCamera.detector.parallelProcess;
                            destCamera.detector.color = sourceCamera.detector.color;
                            destCamera.detector.count = sourceCamera.detector.count;
                            destCamera.detector.distancex = sourceCamera.detector.distancex;
                            destCamera.detector.distancey = sourceCamera.detector.distancey;
                            destCamera.detector.enabled = sourceCamera.detector.enabled;
                            destCamera.detector.framesizeindex = sourceCamera.detector.framesizeindex;
                            destCamera.detector.gain = sourceCamera.detector.gain;
                            destCamera.detector.grayscale = sourceCamera.detector.grayscale;
                            destCamera.detector.haarcascade = sourceCamera.detector.haarcascade;
                            destCamera.detector.heatmap = sourceCamera.detector.heatmap;
                            destCamera.detector.highlight = sourceCamera.detector.highlight;
                            destCamera.detector.maxobjectheight = sourceCamera.detector.maxobjectheight;
                            destCamera.detector.maxobjectwidth = sourceCamera.detector.maxobjectwidth;
                            destCamera.detector.maxsensitivity = sourceCamera.detector.maxsensitivity;
                            destCamera.detector.minobjectheight = sourceCamera.detector.minobjectheight;
                            destCamera.detector.minobjectwidth = sourceCamera.detector.minobjectwidth;
                            destCamera.detector.minsensitivity = sourceCamera.detector.minsensitivity;
                            destCamera.detector.mintime = sourceCamera.detector.mintime;
                            destCamera.detector.mintravel = sourceCamera.detector.mintravel;
                            destCamera.detector.movementintervalnew = sourceCamera.detector.movementintervalnew;
                            destCamera.detector.nomovementintervalnew = sourceCamera.detector.nomovementintervalnew;
                            destCamera.detector.processinterval = sourceCamera.detector.processinterval;
                            destCamera.detector.speedmax = sourceCamera.detector.speedmax;
                            destCamera.detector.speedmin = sourceCamera.detector.speedmin;
                            destCamera.detector.speedunit = sourceCamera.detector.speedunit;
                            destCamera.detector.threshold = sourceCamera.detector.threshold;
                            destCamera.detector.tripwires = sourceCamera.detector.tripwires;
                            destCamera.detector.type = sourceCamera.detector.type;
                            destCamera.detector.zonemap = sourceCamera.detector.zonemap;
                            destCamera.detector.zonemapid = sourceCamera.detector.zonemapid;
                            // ToList gives dest its own list of zone map entries, though the
                            // entries in it are the same objects the source list holds.
                            destCamera.detector.zonemaps.entries = sourceCamera.detector.zonemaps.entries.ToList();
                            destCamera.detector.usegpu = sourceCamera.detector.usegpu;
                            destCamera.detector.wirealertmode = sourceCamera.detector.wirealertmode;
                            destCamera.detector.wirecountmode = sourceCamera.detector.wirecountmode;
                            destCamera.detector.motiontimeout = sourceCamera.detector.motiontimeout;
                            destCamera.detector.onvifMotionTimeout = sourceCamera.detector.onvifMotionTimeout;
                            destCamera.detector.reolinkInterval = sourceCamera.detector.reolinkInterval;
                            destCamera.detector.reolinkMode = sourceCamera.detector.reolinkMode;
                            destCamera.detector.reolinkSSL = sourceCamera.detector.reolinkSSL;
                            destCamera.detector.ftpsnapshots = sourceCamera.detector.ftpsnapshots;
                            destCamera.detector.recordmode = sourceCamera.detector.recordmode;
                            destCamera.detector.hikvisionSSL = sourceCamera.detector.hikvisionSSL;
                            destCamera.detector.hikvisionChannel = sourceCamera.detector.hikvisionChannel;
                            destCamera.detector.hikvisionPort = sourceCamera.detector.hikvisionPort;
                            destCamera.detector.hikvisionSensitivity = sourceCamera.detector.hikvisionSensitivity;
                            break;
                        case "ptz":
                            // Copies the PTZ provider selection together with its URL base, port,
                            // username and password, so dest ends up using the source's PTZ login.
                            // The PTZ schedule flags are copied, but the schedule entries are not;
                            // the ptzschedule section copies those.
                            destCamera.ptz = sourceCamera.ptz;
                            destCamera.ptzprovider = sourceCamera.ptzprovider;
                            destCamera.ptzentryindex = sourceCamera.ptzentryindex;
                            destCamera.settings.ptzautohome = sourceCamera.settings.ptzautohome;
                            destCamera.settings.ptzautohomecommand = sourceCamera.settings.ptzautohomecommand;
                            destCamera.settings.ptzautohomedelay = sourceCamera.settings.ptzautohomedelay;
                            destCamera.settings.ptzautotrack = sourceCamera.settings.ptzautotrack;
                            destCamera.settings.ptzautotrackmode = sourceCamera.settings.ptzautotrackmode;
                            destCamera.settings.ptzautotrackreverse = sourceCamera.settings.ptzautotrackreverse;
                            destCamera.settings.ptzchannel = sourceCamera.settings.ptzchannel;
                            destCamera.settings.ptzspin = sourceCamera.settings.ptzspin;
                            destCamera.settings.ptzflipmode = sourceCamera.settings.ptzflipmode;
                            destCamera.settings.ptzmaxtrackdelay = sourceCamera.settings.ptzmaxtrackdelay;
                            destCamera.settings.ptzpassword = sourceCamera.settings.ptzpassword;
                            destCamera.settings.ptzport = sourceCamera.settings.ptzport;
                            destCamera.settings.ptzurlbase = sourceCamera.settings.ptzurlbase;
                            destCamera.settings.ptzusername = sourceCamera.settings.ptzusername;
                            destCamera.ptzschedule.movementsuspend = sourceCamera.ptzschedule.movementsuspend;
                            destCamera.ptzschedule.suspend = sourceCamera.ptzschedule.suspend;
                            destCamera.ptzschedule.active = sourceCamera.ptzschedule.active;
                            break;
                        case "recording":
                            // Copies the recording mode and triggers, GPU encode and decode
                            // choices, recorder timing, buffer, quality and filename settings.
                            destCamera.detector.recordmode = sourceCamera.detector.recordmode;
                            destCamera.gpuNew.encoderMethod = sourceCamera.gpuNew.encoderMethod;
                            destCamera.gpuNew.gpuEncode = sourceCamera.gpuNew.gpuEncode;
                            destCamera.gpuNew.decodeDeviceIndex = sourceCamera.gpuNew.decodeDeviceIndex;
                            destCamera.gpuNew.encodeDeviceIndex = sourceCamera.gpuNew.encodeDeviceIndex;
                            destCamera.gpuNew.decoder = sourceCamera.gpuNew.decoder;
                            destCamera.gpuNew.decodeDevice = sourceCamera.gpuNew.decodeDevice;
                            destCamera.gpuNew.encodeDevice = sourceCamera.gpuNew.encodeDevice;
                            destCamera.recorder.filename = sourceCamera.recorder.filename;
                            destCamera.settings.maxframeraterecord = sourceCamera.settings.maxframeraterecord;
                            destCamera.recorder.maxrecordtime = sourceCamera.recorder.maxrecordtime;
                            destCamera.recorder.minrecordtime = sourceCamera.recorder.minrecordtime;
                            destCamera.recorder.inactiverecord = sourceCamera.recorder.inactiverecord;
                            destCamera.recorder.savethumbs = sourceCamera.recorder.savethumbs;
                            destCamera.recorder.buffer = sourceCamera.recorder.buffer;
                            destCamera.recorder.quality = sourceCamera.recorder.quality;
                            destCamera.detector.recordmode = sourceCamera.detector.recordmode;
                            destCamera.detector.recordonalert = sourceCamera.detector.recordonalert;
                            destCamera.detector.recordondetect = sourceCamera.detector.recordondetect;
                            destCamera.recorder.adaptiveframeratedefault = sourceCamera.recorder.adaptiveframeratedefault;
                            destCamera.recorder.applyTransformsToPlayback = sourceCamera.recorder.applyTransformsToPlayback;
                            break;
                        case "rotation":
                            // Copies both rotation fields together.
                            destCamera.rotate90 = sourceCamera.rotate90;
                            destCamera.rotateMode = sourceCamera.rotateMode;
                            break;
                        case "photos":
                            // Copies the local photo saving settings: mode, quality, text,
                            // filename, counter, interval and minimum delay.
                            destCamera.savelocal.enabled = sourceCamera.savelocal.enabled;
                            destCamera.savelocal.mode = sourceCamera.savelocal.mode;
                            destCamera.savelocal.quality = sourceCamera.savelocal.quality;
                            destCamera.savelocal.text = sourceCamera.savelocal.text;
                            destCamera.savelocal.filename = sourceCamera.savelocal.filename;
                            destCamera.savelocal.countermax = sourceCamera.savelocal.countermax;
                            destCamera.savelocal.intervalnew = sourceCamera.savelocal.intervalnew;
                            destCamera.savelocal.minimumdelay = sourceCamera.savelocal.minimumdelay;
                            break;
                        case "storagemanagement":
                            // Copies whether storage management is on, along with its size and age
                            // limits.
                            destCamera.settings.storagemanagement.enabled = sourceCamera.settings.storagemanagement.enabled;
                            destCamera.settings.storagemanagement.maxsize = sourceCamera.settings.storagemanagement.maxsize;
                            destCamera.settings.storagemanagement.maxage = sourceCamera.settings.storagemanagement.maxage;
                            break;
                        case "mask":
                            // Copies the mask zone map together with the flag that enables it.
                            destCamera.settings.maskzonemap = sourceCamera.settings.maskzonemap;
                            destCamera.settings.enablemask = sourceCamera.settings.enablemask;
                            break;
                        case "tagging":
                            // Copies the tagging score threshold and the tagging targets.
                            destCamera.tagging.minscore = sourceCamera.tagging.minscore;
                            destCamera.tagging.tagrecordings = sourceCamera.tagging.tagrecordings;
                            destCamera.tagging.tagsnapshots = sourceCamera.tagging.tagsnapshots;
                            destCamera.tagging.alerttags = sourceCamera.tagging.alerttags;
                            break;
                        case "timelapse":
                            // Copies the timelapse enable flag, frame rate, interval, frame and
                            // save settings, and filename.
                            destCamera.recorder.timelapseenabled = sourceCamera.recorder.timelapseenabled;
                            destCamera.recorder.timelapseframerate = sourceCamera.recorder.timelapseframerate;
                            destCamera.recorder.timelapse = sourceCamera.recorder.timelapse;
                            destCamera.recorder.timelapseframes = sourceCamera.recorder.timelapseframes;
                            destCamera.recorder.timelapsesave = sourceCamera.recorder.timelapsesave;
                            destCamera.recorder.timelapsefilename= sourceCamera.recorder.timelapsefilename;
                            break;
                        case "timestamp":
                            // Copies the timestamp format, colours, font, size, offset and
                            // location.
                            destCamera.settings.timestampformatter = sourceCamera.settings.timestampformatter;
                            destCamera.settings.timestampforecolor = sourceCamera.settings.timestampforecolor;
                            destCamera.settings.timestampbackcolor = sourceCamera.settings.timestampbackcolor;
                            destCamera.settings.timestampshowback = sourceCamera.settings.timestampshowback;
                            destCamera.settings.timestampfontsize = sourceCamera.settings.timestampfontsize;
                            destCamera.settings.timestampoffset = sourceCamera.settings.timestampoffset;
                            destCamera.settings.timestamplocation = sourceCamera.settings.timestamplocation;
                            destCamera.settings.fontalign = sourceCamera.settings.fontalign;
                            destCamera.settings.fontbold = sourceCamera.settings.fontbold;
                            destCamera.settings.fontitalic = sourceCamera.settings.fontitalic;
                            destCamera.settings.fontfamily = sourceCamera.settings.fontfamily;
                            destCamera.settings.timestampfontsizeauto = sourceCamera.settings.timestampfontsizeauto;
                            break;
                    }
                }
            }

            // Shared exit for a null source, every field section, and any section name or device
            // pairing that matched nothing. The result alone does not tell these cases apart.
            return "";
        }
    }
}
#pragma warning restore CS8625
