/*
 * Reads the saved configuration, converts older layouts into the current shape, and copies the
 * result into the static lists for cameras, microphones, actions, schedules, locations, alert
 * groups, user settings and profiles. Each camera and microphone gets missing fields filled in and
 * becomes a control. Each control is then either run through its schedule or switched on. Actions
 * and cameras then pass through upgrade blocks that compare the stored version number, after which
 * the version is stamped as current. An interlocked flag stops a second load from starting while
 * one is running. Once the flag is released, MQTT discovery, connected clients and alert filtering
 * are refreshed from the new lists.
 */
using ConfigurationData;
using AlmeLio.AI.Models;
using AlmeLio.AI.ONNX;
using AlmeLio.Analyzers;
using AlmeLio.Enums;
using AlmeLio.Objects;
using AlmeLio.Objects.Helpers;
using AlmeLio.PTZController;
using AlmeLio.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio
{
    public static partial class Statics
    {
        public static async Task LoadObjects()
        { 
            // The flag moves from 0 to 1 only if it was 0, so a concurrent caller returns at once
            // without waiting or reloading. The finally block at the end clears it again even when
            // a step throws.
            if (Interlocked.CompareExchange(ref _loadingObjects, 1, 0) != 0)
                return;
            try
            {

                // Dots are removed from the version text and the digits are parsed as one integer.
                // This value is used only as the version of the empty fallback objects when
                // reading the configuration fails.
                var build = Convert.ToInt32(ProductVersion.Replace(".", ""));
                // Recomputed after the controls are enabled, from the stored version, to decide
                // how action parameters are normalised.
                var upgrade = false;

                objects objs;

                try
                {
                    // These shard calls run before the configuration is read, inside the same try,
                    // so an exception from them also falls through to the empty fallback lists.
                    ModelHelper.SnapshotShardSize();
                    ModelHelper.ResetAllShards();

                    // Any exception from here to the end of this try lands in the catch below,
                    // which logs it and replaces every static list with an empty one.
                    objs = GetObjects();

                    // str ends up as the Plans value of every user settings entry, but only when
                    // those entries are rebuilt in the block below. Otherwise it is ignored.
                    var str = objs.Plans;
                    if (objs.Plans == "[]")
                    {
                        //create map for each group
                        var s = "[";

                        // Builds nine plan entries named "0" to "8". The first is
                        // {"name":"0","image":"", "objects":[]} followed by a comma.
                        for (int i = 0; i < 9; i++)
                        {
                            s += "{\"name\":\"" + i + "\",\"image\":\"\", \"objects\":[]}" + ",";
                        }
                        // Only the trailing comma is stripped, because the string starts with "[",
                        // and the closing bracket is added afterwards.
                        s = s.Trim(',');
                        s += "]";

                        str = s;
                    }

                    // Older files have no user settings, so they are rebuilt from per-user views
                    // and filters. Those in turn are created from the legacy layout, views and
                    // filter fields when missing.
                    if (objs.UserSettings == null || objs.UserSettings.entries == null)
                    {
                        //0.8.6.0. Creation of user settings from older configuration files
                        var layout = objs.Layouts;
                        // When the views text lacks an "isLayout" marker it is in an older format.
                        // A non-empty layout list takes priority over the raw views as the source
                        // for the upgrade.
                        var views = objs.Views;

                        if (objs.UserViews == null || objs.UserViews.entries == null || objs.UserViews.entries.Count == 0)
                        {
                            //possible upgrade check
                            if (!views.Contains("isLayout"))
                            {
                                if (layout != "[]")
                                    views = UpgradeLayouts(layout);
                                else
                                    views = UpgradeViews(views, objs);//will be converted later into objects
                            }

                            // The rebuilt views form a single entry with an empty userident, which
                            // is the key the merge below matches filters on.
                            objs.UserViews = new objectsUserViews
                            {
                                entries = new List<objectsUserViewsEntry>() {
                                    new objectsUserViewsEntry() {
                                        JSON = views,
                                        userident = ""
                                    }
                                }
                            };
                        }

                        if (objs.UserFilters == null || objs.UserFilters.entries == null || objs.UserFilters.entries.Count == 0)
                        {
                            // A missing filter string is written back to the configuration as an
                            // empty JSON array, so the filter entry never holds null or empty
                            // text.
                            if (string.IsNullOrEmpty(Conf.Filters))
                                Conf.Filters = "[]";

                            var filters = Conf.Filters;

                            objs.UserFilters = new objectsUserFilters
                            {
                                entries = new List<objectsUserFiltersEntry>() {
                                    new objectsUserFiltersEntry() {
                                        JSON = filters,
                                        userident = ""
                                    }
                                }
                            };
                        }

                        // Views and filters are merged by userident into one settings entry per
                        // user. For example, views for "" and "a" plus filters for "" and "b" give
                        // three entries: "" with both, "a" with views only, and "b" with filters
                        // only.
                        objs.UserSettings = new objectsUserSettings();

                        //merge together
                        var list = new List<objectsUserSettingsEntry>();
                        foreach (var v in objs.UserViews.entries)
                            list.Add(new objectsUserSettingsEntry
                            {
                                userident = v.userident,
                                Views = v.JSON
                            });
                        foreach (var f in objs.UserFilters.entries)
                        {
                            // FirstOrDefault takes the first entry with that userident, so a
                            // duplicate views userident receives the filters on its first entry
                            // only.
                            var entry = list.FirstOrDefault(p => p.userident == f.userident);
                            if (entry == null)
                            {
                                entry = new objectsUserSettingsEntry
                                {
                                    userident = f.userident
                                };

                                entry.Filters = f.JSON;
                                list.Add(entry);
                            }
                            else
                                entry.Filters = f.JSON;

                        }

                        // Every merged entry gets the same plan text, whether it came from the
                        // stored plans or from the nine generated ones.
                        foreach (var l in list)
                            l.Plans = str;

                        objs.UserSettings.entries = list;
                    }

                    // ToList creates new lists but holds the same element objects, so edits made
                    // through these lists, such as the microphone migration, also change objs.
                    _userSettings = objs.UserSettings.entries.ToList();
                    _cameras = objs.cameras.ToList();
                    _microphones = objs.microphones.ToList();

                    //migration of retired microphone types:
                    // WASAPI (7) retired - existing configs fall back to Local Device and need the
                    // device re-picking (its old name may not exist on this machine)
                    // MP3 (8) retired - moved to Network Microphone
                    foreach (var mic in _microphones)
                    {
                        // Each microphone is checked against the two retired source types. A
                        // matching source index is replaced, and for WASAPI the device name is
                        // cleared too, because the old name cannot be reused.
                        if (mic.settings.sourceindex == (int)DeviceTypesAudio.MP3)
                        {
                            mic.settings.sourceindex = (int)DeviceTypesAudio.FFMPEG;
                            Logger.LogMessage(mic.name + ": MP3 source type retired - moved to Network Microphone");
                        }
                        else if (mic.settings.sourceindex == (int)DeviceTypesAudio.WASAPI)
                        {
                            mic.settings.sourceindex = (int)DeviceTypesAudio.Local;
                            mic.settings.sourcename = "";
                            Logger.LogError(mic.name + ": WASAPI source type retired - moved to Local Device, select the device again");
                        }
                    }
                    // Actions are read as a snapshot here. Duplicate idents and empty action
                    // objects are dealt with before any other code uses the list.
                    _actions = objs.actions.entries.ToList();

                    // A duplicated ident is replaced at every position except the last one holding
                    // it. Three actions sharing ident X: at i=0 the count is 3, so a new GUID is
                    // assigned; at i=1 the count is 2, so another new GUID; at i=2 the count is 1,
                    // so X is kept.
                    for (var i = 0; i < _actions.Count; i++)
                    {
                        if (_actions.Count(p => p.ident == _actions[i].ident) > 1)
                            _actions[i].ident = Guid.NewGuid().ToString();
                    }

                    //no actions contained? remove obj
                    _actions = _actions.Where(p => p.actionEntries == null || p.actionEntries.Count > 0).ToList();

                    //0.8.6.8 objects instead of objs
                    if (objs.locations == null)
                        objs.locations = new objectsLocations
                        {
                            entries = new List<objectsLocationsEntry>()
                        };
                    // Older files with no locations section were given an empty one just above, so
                    // this never reads a null collection.
                    _locations = objs.locations.entries.ToList();

                    //build alert group list
                    if (objs.alertGroups == null)
                    {
                        // When the file has no alert groups, they are derived from the camera
                        // group names. Matching ignores case, and the first camera with a name
                        // supplies that group's minimum interval. Cameras "Front", "front" and
                        // "Back" produce groups [Front, Back] with indices 0, 0 and 1.
                        objs.alertGroups = new objectsAlertGroups
                        {
                            entries = new List<objectsAlertGroupsEntry>()
                        };

                        // Working copy of the new empty list. It is assigned back to objs once
                        // every camera has been indexed.
                        var groups = objs.alertGroups.entries.ToList();

                        foreach (var cam in _cameras)
                        {
                            // Cameras with a blank group name keep whatever alertGroupIndex they
                            // were loaded with.
                            if (!string.IsNullOrEmpty(cam.alerts.groupname.Trim()))
                            {
                                //case where there are duplicates - only merge those identified in alert group list
                                var group = groups.FirstOrDefault(p => p.name.ToLower() == cam.alerts.groupname.ToLower());

                                if (group == null)
                                {
                                    group = new objectsAlertGroupsEntry();
                                    group.name = cam.alerts.groupname;
                                    group.minimumInterval = cam.alerts.minimuminterval;
                                    // The last alert time starts one hour in the past rather than
                                    // at the current time.
                                    group.lastAlert = DateTime.UtcNow.AddHours(-1);
                                    groups.Add(group);
                                }
                                // The index is the group's position in this list, so it stays
                                // valid only while the stored alert group order is unchanged.
                                cam.alertGroupIndex = groups.IndexOf(group);

                            }
                        }


                        objs.alertGroups.entries = groups;

                    }

                    _alertGroups = objs.alertGroups.entries.ToList();

                    _schedule = objs.schedule.entries.ToList();

                    // Profile fixes have their own try so that a failure here is only logged. The
                    // assignment after the catch still reads objs.profiles as it stands.
                    try
                    {
                        // A file without profiles gets four empty ones in this order: Home, Away,
                        // Night, Disabled.
                        if (objs.profiles == null || objs.profiles.entries == null || objs.profiles.entries.Count == 0)
                        {
                            //first run - new profiles 5811
                            objs.profiles = new objectsProfiles()
                            {
                                entries = new List<objectsProfilesProfile>()
                                 {
                                     new objectsProfilesProfile()
                                     {
                                         name = "Home",
                                         entry = new List<objectsProfilesProfileEntry>()
                                     },
                                     new objectsProfilesProfile()
                                     {
                                         name = "Away",
                                         entry = new List<objectsProfilesProfileEntry>()
                                     },
                                     new objectsProfilesProfile()
                                     {
                                         name = "Night",
                                         entry = new List<objectsProfilesProfileEntry>()
                                     },
                                     new objectsProfilesProfile()
                                     {
                                         name = "Disabled",
                                         entry = new List<objectsProfilesProfileEntry>()
                                     }
                                 }
                            };
                        }

                        // A file with exactly three profiles is from before Disabled existed, so
                        // Disabled is added as the fourth. Files with any other count are left
                        // unchanged.
                        if (objs.profiles.entries.Count == 3)
                        {
                            //previous version - upgrade
                            var list = new List<objectsProfilesProfile>{
                                new objectsProfilesProfile()
                                {
                                    name = "Disabled",
                                    entry = new List<objectsProfilesProfileEntry>()
                                 }
                            };

                            objs.profiles.entries = objs.profiles.entries.Concat(list).ToList();
                        }

                        // Null entry lists and null PTZ schedules become empty lists, so later
                        // code can iterate them without null checks.
                        foreach (var profile in objs.profiles.entries)
                        {
                            if (profile.entry == null)
                                profile.entry = [];

                            foreach (var entry in profile.entry)
                            {
                                if (entry.ptz_schedule == null)
                                    entry.ptz_schedule = new List<objectsProfilesProfilePTZScheduleEntry>();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(e);
                    }

                    _profiles = objs.profiles.entries.ToList();
                }
                catch (Exception e)
                {
                    // The fallback leaves a working but empty system. objs carries the build
                    // number from the product version, so the version-gated upgrades below compare
                    // against that number.
                    Logger.LogException(e);

                    objs = new objects
                    {
                        Version = build
                    };

                    _cameras = new List<objectsCamera>();
                    _microphones = new List<objectsMicrophone>();
                    _actions = new List<objectsActionsEntry>();
                    _schedule = new List<objectsScheduleEntry>();
                    _userSettings = new List<objectsUserSettingsEntry>();
                    _locations = new List<objectsLocationsEntry>();
                    _alertGroups = new List<objectsAlertGroupsEntry>();
                    _profiles = new List<objectsProfilesProfile>();
                }

                // Holds the camera controls first and then the microphone controls, in list order.
                // The same sequence is used for image path replacement and for enabling.
                var ids = new List<IAgentControl>();

                foreach (var cam in _cameras)
                {
                    // Each block from here fills in a camera section missing from older files, or
                    // converts an old field. All of this happens before the Camera control is
                    // built from the settings.
                    if (cam.dewarp == null)
                        cam.dewarp = new objectsCameraDewarp();

                    // A missing plate reading section is created disabled, running after alerts
                    // with an interval of 3 and snapshots on.
                    if (cam.lpr == null)
                        cam.lpr = new objectsCameraLpr()
                        {
                            enabled = false,
                            confidence = MinMotionNotificationIntervalSeconds,
                            mmc = false,
                            mode = (int)GeminiMode.AfterAlert, //after alert
                            interval = 3,
                            snapshots = true
                        };

                    // -999 marks a camera whose provider was never set. A negative legacy ptz
                    // value is copied as the provider, and any value of zero or above means Onvif.
                    if (cam.ptzprovider == -999) //only for upgrades after update
                    {
                        if (cam.ptz < 0)
                            cam.ptzprovider = cam.ptz;
                        else
                            cam.ptzprovider = (int)PTZ.PTZProvider.Onvif;
                    }

                    // Cameras without their own plate list take the global one. The global list is
                    // cleared after this loop, so only this load copies it into cameras.
                    if (string.IsNullOrEmpty(cam.lpr.platelist))
                        cam.lpr.platelist = Conf.PlateRecognizerPlateList;

                    // Runs before the AI server padding below, so a camera with no AI ident and a
                    // configured token ends up with PLATERECOGNIZER rather than the first AI
                    // server.
                    if (string.IsNullOrEmpty(cam.lpr.aiident) && !string.IsNullOrEmpty(Conf.PlateRecognizerToken))
                    {
                        //patch up old style plate recognizer
                        cam.lpr.aiident = "PLATERECOGNIZER";
                        cam.lpr.normalize = Conf.PlateRecognizerNormalize;
                        cam.lpr.reloadinterval = Conf.PlateRecognizerPlateReloadInterval;
                    }

                    // Face and object detection sections get the same defaults as plate reading,
                    // except that object detection snapshots start off.
                    if (cam.face == null)
                        cam.face = new objectsCameraFace()
                        {
                            enabled = false,
                            confidence = MinMotionNotificationIntervalSeconds,
                            mode = (int)GeminiMode.AfterAlert, //after alert
                            interval = 3,
                            snapshots = true
                        };

                    if (cam.objectdetect == null)
                        cam.objectdetect = new objectsCameraObjectdetect()
                        {
                            enabled = false,
                            confidence = MinMotionNotificationIntervalSeconds,
                            mode = (int)GeminiMode.AfterAlert, //after alert
                            interval = 3,
                            snapshots = false
                        };

                    if (cam.analytics == null)
                        cam.analytics = new objectsCameraAnalytics();

                    //an analytics profile may only be used by one camera - the lowest id keeps it
                    if (!string.IsNullOrEmpty(cam.analytics.ident) && _cameras.Any(o => o != cam && o.analytics != null && o.analytics.ident == cam.analytics.ident && o.id < cam.id))
                        cam.analytics.ident = "";

                    //pad old configurations
                    if (Conf.AIServers.Count > 0)
                    {
                        // The first configured AI server fills any blank AI ident for object
                        // detection, plate reading and face. Idents already set are kept.
                        var first = Conf.AIServers.First().ident;
                        if (string.IsNullOrEmpty(cam.objectdetect.aiident))
                            cam.objectdetect.aiident = first;
                        if (string.IsNullOrEmpty(cam.lpr.aiident))
                            cam.lpr.aiident = first;
                        if (string.IsNullOrEmpty(cam.face.aiident))
                            cam.face.aiident = first;
                    }

                    if (cam.openai == null)
                        cam.openai = new objectsCameraOpenai();

                    if (string.IsNullOrEmpty(cam.objectdetect.findobject))
                        cam.objectdetect.findobject = ModelsResponse.DefaultFindObjects;

                    // "unset" marks a camera whose new RTSP mode has never been derived. It is
                    // mapped from the old numeric mode, and the prefer_tcp upgrade further down
                    // depends on this value.
                    if (cam.settings.rtspmodenew == "unset")
                        cam.settings.rtspmodenew = Helper.RTSPMode(cam.settings.rtspmode);

                    if (string.IsNullOrEmpty(cam.settings.vlcoptions))
                        cam.settings.vlcoptions = DefaultVLCOptionsCamera;

                    // Any analyse duration above 30 goes back to 0. Values from 0 to 30 are kept.
                    if (cam.settings.analyseduration > 30)
                        cam.settings.analyseduration = 0;

                    // A mask map of any length other than 3072 characters is treated as invalid
                    // and replaced with ZeroMap.
                    if (string.IsNullOrEmpty(cam.settings.maskzonemap) || cam.settings.maskzonemap.Length != 3072)
                        cam.settings.maskzonemap = ZeroMap;

                    if (string.IsNullOrEmpty(cam.detector.zonemap))
                        cam.detector.zonemap = OneMap;

                    if (string.IsNullOrEmpty(cam.detector.color))
                        cam.detector.color = "#26c9ff";

                    //convert to new map format
                    if (cam.detector.zonemap.Length == 192)
                    {
                        // An old 192-character zone map is expanded 16-fold to 3072 characters,
                        // the length the mask check above requires. Character i fills positions
                        // i*16 to i*16+15, so character 2 covers 32 to 47.
                        var sb = new char[3072];
                        for (var i = 0; i < cam.detector.zonemap.Length; i++)
                        {
                            var b = cam.detector.zonemap[i];
                            for (var j = 0; j < 16; j++)
                            {
                                sb[(i * 16) + j] = b;
                            }
                        }
                        cam.detector.zonemap = new string(sb);
                    }

                    if (string.IsNullOrEmpty(cam.settings.substream))
                        cam.settings.substream = cam.settings.videosourcestring;

                    // An empty encoder method means the GPU settings have not been converted yet.
                    // gpuEncode is read before the encoder is rewritten, so "Auto" gives false,
                    // "GPU" gives true, and only "Auto" becomes GPU with Raw Record.
                    if (string.IsNullOrEmpty(cam.gpuNew.encoderMethod))
                    {
                        cam.gpuNew.gpuEncode = cam.gpuNew.encoder == "GPU";
                        if (cam.gpuNew.encoder == "Auto")
                        {
                            cam.gpuNew.encoder = "GPU";
                            cam.gpuNew.encoderMethod = "Raw Record";
                        }
                        else
                        {
                            cam.gpuNew.encoderMethod = "Encode";
                        }
                    }


                    //patch up old point data
                    if ((cam.detector?.tripwires ?? "").Contains('|'))
                    {
                        // Old tripwires are stored as "x1,y1,x2,y2" items separated by '|'. For
                        // example, "10,20,30,40|5,6,7,8" becomes
                        // [{"x":10,"y":20,"x2":30,"y2":40},{"x":5,"y":6,"x2":7,"y2":8}]. Items
                        // that do not have exactly four parts are dropped.
                        var wires = cam.detector.tripwires.Split('|');
                        cam.detector.tripwires = "[";
                        foreach (var line in wires)
                        {
                            if (line != null)
                            {
                                var parts = line.Split(',');
                                if (parts.Length == 4)
                                {
                                    var p1 = new Point(Convert.ToInt32(parts[0]), Convert.ToInt32(parts[1]));
                                    var p2 = new Point(Convert.ToInt32(parts[2]), Convert.ToInt32(parts[3]));

                                    cam.detector.tripwires += "{\"x\":" + p1.X + ",\"y\":" + p1.Y + ",\"x2\":" + p2.X + ",\"y2\":" + p2.Y + "},";
                                }
                            }
                        }
                        // Removes the comma after the last object. If no item had four parts the
                        // result is "[]".
                        cam.detector.tripwires = cam.detector.tripwires.Trim(',');

                        cam.detector.tripwires += "]";
                    }

                    // A zonemaps section that is missing or has no entries is replaced by one
                    // holding an empty list.
                    if (cam.detector.zonemaps == null || cam.detector.zonemaps.entries == null || cam.detector.zonemaps.entries.Count == 0)
                    {
                        //blank obj - fix it
                        cam.detector.zonemaps = new objectsCameraDetectorZonemaps()
                        {
                            entries = new List<objectsCameraDetectorZonemapsEntry>()
                        };
                    }

                    // -1 means the flip mode has not been converted from rotateMode yet. A
                    // rotateMode other than the four names listed leaves it at -1.
                    if (cam.flipmode == -1)
                    {
                        switch (cam.rotateMode)
                        {
                            case "None":
                                cam.flipmode = (int)ImageFlipMode.None;
                                break;
                            case "Horizontal":
                                cam.flipmode = (int)ImageFlipMode.Horizontal;
                                break;
                            case "Vertical":
                                cam.flipmode = (int)ImageFlipMode.Vertical;
                                break;
                            case "Both":
                                cam.flipmode = (int)ImageFlipMode.Both;
                                break;
                        }
                    }

                    // Spin values of -1 are taken from the old rotate-90 flags: 90 when set,
                    // otherwise 0.
                    if (cam.spin == -1)
                        cam.spin = cam.rotate90 ? 90 : 0;

                    if (cam.settings.ptzspin == -1)
                        cam.settings.ptzspin = cam.settings.ptzrotate90 ? 90 : 0;

                    // Both PTZ flip flags give Both, a single flag gives its direction, and
                    // neither gives None.
                    if (cam.settings.ptzflipmode == -1)
                    {
                        cam.settings.ptzflipmode = (int)ImageFlipMode.None;

                        if (cam.settings.ptzflipx && cam.settings.ptzflipy)
                            cam.settings.ptzflipmode = (int)ImageFlipMode.Both;
                        else
                        {
                            if (cam.settings.ptzflipx)
                                cam.settings.ptzflipmode = (int)ImageFlipMode.Horizontal;
                            if (cam.settings.ptzflipy)
                                cam.settings.ptzflipmode = (int)ImageFlipMode.Vertical;
                        }
                    }

                    //handle removal of fonts
                    if (!FontUtilities.AvailableFonts.Contains(cam.settings.fontfamily))
                        cam.settings.fontfamily = _conf.DefaultFont;

                    // "notset" means recordings have never had their own FTP target, so they use
                    // the same one as the camera.
                    if (cam.ftp.identrecordings == "notset")
                        cam.ftp.identrecordings = cam.ftp.ident;

                    //rename types for amazons3
                    if (cam.settings.cloudprovider.provider == "amazons3")
                        cam.settings.cloudprovider.provider = "s3";

                    //rename ObjName to NAME
                    cam.alerts.pushtemplate = (cam.alerts.pushtemplate ?? "").Replace("{OBJECTNAME}", "{NAME}");

                    // Compared after the {OBJECTNAME} rename, so an old default template is also
                    // recognised. {AI} is added only when AI description is on and the template is
                    // still exactly the default.
                    if (cam.alerts.aidescribe && cam.alerts.pushtemplate == "{TIME} {TAGS} {NAME}")
                        cam.alerts.pushtemplate += " {AI}";

                    // Only the exact old default prompt is replaced. Any prompt the user has
                    // edited is kept.
                    if (cam.openai.describeprompt == "Describe in a short sentence what is happening in this image")
                        cam.openai.describeprompt = "On the first line reply with KEYWORDS: followed by any of these that apply: person, vehicle, animal, package, fire, smoke, nothing. On the next line, in one short sentence, describe the activity for a security notification, focusing on any people, vehicles or animals. If it looks like a false trigger (an insect, rain, headlights or shadows) just say so briefly.";

                    // Built only after every patch above, so the control starts from the corrected
                    // settings.
                    var o = new Camera(cam);

                    ids.Add(o);
                }


                foreach (var mic in _microphones)
                {
                    // Unlike cameras, the microphone control is created before its settings are
                    // patched below.
                    var o = new Microphone(mic);

                    if (string.IsNullOrEmpty(mic.settings.vlcoptions))
                        mic.settings.vlcoptions = DefaultVLCOptionsMicrophone;

                    if (mic.settings.cloudprovider.provider == "amazons3")
                        mic.settings.cloudprovider.provider = "s3";

                    //move content of sourcename into settings
                    if (mic.settings.sourceindex == 0) //computer
                    {
                        // A local device name may carry "/opt/" followed by an index. The text
                        // before it stays as the device name, and the trimmed text after it is
                        // stored as the propindex setting. "Mic A/opt/2" gives the name "Mic A"
                        // and propindex "2".
                        var index = mic.settings.sourcename.IndexOf("/opt/");
                        if (index > -1)
                        {
                            var name = mic.settings.sourcename.Substring(0, index);
                            var propindex = mic.settings.sourcename.Substring(index + 5).Trim();
                            mic.settings.sourcename = name;
                            mic.settings.namevaluesettings = NVSet(mic.settings.namevaluesettings, "propindex", propindex);
                        }
                    }

                    ids.Add(o);

                }

                //refresh image paths
                ReplaceControls(ids);


                // A stored tick count of zero or less means no schedule tick was recorded, so null
                // is passed on to schedule application and catch-up.
                var lastTick = Conf.LastScheduleTickUtc > 0
                    ? new DateTime(Conf.LastScheduleTickUtc, DateTimeKind.Utc)
                    : (DateTime?)null;
                for (var i = 0; i < ids.Count; i++)
                {
                    var cam = ids[i];
                    // With auto scheduling on and an active schedule entry for the control, the
                    // schedule decides the state. The control is enabled directly only when
                    // ApplySchedule returns false and the control is marked enabled.
                    if (Conf.AutoSchedule && cam.ScheduleActive && Schedule.Any(cam.ScheduleActiveEntry))
                    {
                        if (!await cam.ApplySchedule(lastTick).ConfigureAwait(false) && cam.IsSetEnabled)
                            cam.Enable();
                    }
                    else
                    {
                        // Each direct enable is wrapped on its own, so one control that throws is
                        // logged and the remaining controls are still enabled.
                        try
                        {
                            if (cam.IsSetEnabled)
                                cam.Enable();
                        }
                        catch (Exception e)
                        {
                            Logger.LogException(e);
                        }
                    }
                }

                //fire any alert actions that came due while the server was off
                if (Conf.AutoSchedule)
                    ServerScheduler.CatchUp(lastTick);


                //reset for older actions - bug in tool
                upgrade = objs.Version < 7360;
                // Action values of "true" and "false", in any case, become "1" and "0" for E and
                // URL types. Every parameter is then normalised, with the upgrade flag set when
                // the stored version is below 7360.
                foreach (var a in _actions)
                {
                    if ((a.type == "E" || a.type == "URL")) //E possibly not converted
                        switch (a.param2.ToLowerInvariant())
                        {
                            case "true":
                                a.param2 = "1";
                                break;
                            case "false":
                                a.param2 = "0";
                                break;
                        }

                    a.param1 = NormaliseParam(a.param1, upgrade);
                    a.param2 = NormaliseParam(a.param2, upgrade);
                    a.param3 = NormaliseParam(a.param3, upgrade);
                    a.param4 = NormaliseParam(a.param4, upgrade);
                    a.param5 = NormaliseParam(a.param5, upgrade);
                    a.param6 = NormaliseParam(a.param6, upgrade);
                }

                // Cleared only after every camera has taken its copy in the loop above.
                Conf.PlateRecognizerPlateList = "";

                // The upgrade blocks run in order, and each compares the stored version. This
                // block sets the version to 4470, which is still below later thresholds, so those
                // blocks run as well.
                if (objs.Version < 4470)
                {
                    //upgrade any AI tagging rules to new objectdetect style
                    foreach (var cam in _cameras)
                    {
                        //move zonematch to object detection
                        cam.objectdetect.zonematch = cam.alerts.zone;
                        // The alert zone is copied to both object detection and the detector, so
                        // all three match after the upgrade.
                        cam.detector.zonematch = cam.alerts.zone; //enforce new config

                        //config for detector
                        //try to guess repeats to avoid spamming users - need ai analyser to tag each object with unqiue key
                        cam.objectdetect.norepeatalert = cam.lpr.norepeatphoto = cam.detector.ainorepeat; //guess at being called in same interval
                        cam.objectdetect.confidence = cam.detector.confidence;
                        cam.objectdetect.aicrop = cam.detector.aicrop;
                        cam.objectdetect.interval = 1;
                        cam.objectdetect.aiident = cam.detector.aiident;
                        cam.objectdetect.alertonfailure = cam.detector.aifilteronfailure;
                        cam.objectdetect.snapshots = cam.detector.aisnapshots;
                        cam.objectdetect.aisnapshotslabel = cam.detector.aisnapshotslabel;

                        // Cameras that used the old AI flag are switched to AI-triggered alerts,
                        // with object detection enabled and running always.
                        if (cam.detector.useai)
                        {
                            cam.objectdetect.enabled = true;
                            cam.alerts.mode = "aitrigger"; //AI mode
                            cam.objectdetect.mode = (int)GeminiMode.Always; //AI mode

                            if (!string.IsNullOrEmpty(cam.detector.findobject))
                                cam.objectdetect.findobject = cam.detector.findobject;
                        }
                    }
                    objs.Version = 4470;
                }

                if (objs.Version < 4500)
                {
                    foreach (var cam in _cameras)
                    {
                        // Each AI-triggered camera with object detection enabled needs a TR action
                        // in objectfound mode. One is added only when the camera has no TR action
                        // yet.
                        if (cam.alerts.mode == "aitrigger" && cam.objectdetect.enabled)
                        {
                            //if no object detection rule exists add one
                            var item = Actions.ToList().Where(p => p.objectid == cam.id && p.objecttypeid == 2).FirstOrDefault(p => p.type == "TR");
                            if (item == null)
                            {
                                //add item to do group alert
                                Actions.Add(new objectsActionsEntry
                                {
                                    ident = Guid.NewGuid().ToString(),
                                    objectid = cam.id,
                                    objecttypeid = (int)ObjectType.Camera,
                                    type = "TR",
                                    mode = "objectfound",
                                    zonematch = cam.objectdetect.zonematch,
                                    repeattimeout = 0
                                });
                            }
                        }
                    }
                    // Set to 4490, which is below 4510, so the interval and repeat timeout blocks
                    // that follow also run for these files.
                    objs.Version = 4490;
                }

                if (objs.Version < 4510)
                {
                    foreach (var cam in _cameras)
                    {
                        // Intervals above 20 are reset to 1. Intervals from 0 to 20 are kept.
                        if (cam.objectdetect.interval > 20)
                            cam.objectdetect.interval = 1;
                    }
                }

                if (objs.Version < 4530)
                {
                    foreach (var cam in _cameras)
                    {
                        // TR actions on the camera that do not block repeats get a repeat timeout
                        // of 0.
                        var obs = Actions.ToList().Where(p => p.objectid == cam.id && p.objecttypeid == 2 && p.type == "TR");
                        foreach (var ob in obs)
                        {
                            if (!ob.norepeat)
                                ob.repeattimeout = 0;
                        }
                    }
                }

                if (objs.Version < 5330)
                {
                    foreach (var cam in _cameras)
                    {
                        //backwards compatibility
                        cam.settings.prefer_tcp = cam.settings.rtspmodenew != "udp";
                    }
                }

                if (objs.Version < 5510)
                {
                    // A usehdstreamwhenmax value of anything other than false maps to Max, and
                    // false maps to Auto.
                    foreach (var cam in _cameras)
                    {
                        //backwards compatibility
                        cam.settings.usehdmode = (cam.settings.usehdstreamwhenmax != false ? (int)UseHDMode.Max : (int)UseHDMode.Auto);
                    }
                }

                // The directed migration runs once per file, after pipe-separated tripwires have
                // been turned into JSON above, and the flag prevents it from running again.
                if (!objs.TripWiresDirected)
                {
                    foreach (var cam in _cameras)
                    {
                        //backwards compatibility
                        cam.detector.tripwires = MotionTripWires.MigrateToDirected(cam.detector.tripwires);
                    }
                    objs.TripWiresDirected = true;
                }

                // Actions from before nested entries existed get one entry copied from their flat
                // fields, using the values as they are after normalisation.
                foreach (var a in Actions)
                {
                    if (a.actionEntries == null)
                        a.actionEntries = [
                            new objectsActionsEntryEntry()
                            {
                                type = a.type,
                                param1 = a.param1,
                                param2 = a.param2,
                                param3 = a.param3,
                                param4 = a.param4,
                                param5 = a.param5,
                                param6 = a.param6
                            }
                        ];
                }


                if (objs.Version < 5810)
                {
                    //nothing really necessary to do - TSCENE is now TASKAI - delayed name change
                    foreach (var a in Actions)
                    {
                        // The type is compared in upper case, so any casing of TSCENE is renamed.
                        if (a.type.ToUpper() == "TSCENE")
                        {
                            a.type = "TASKAI";
                        }
                    }
                }

                if (objs.Version < 6280)
                {
                    //upgrade T reset to T(-1,-1) so user can optionally T(x,y) PTZ coords
                    //but can still use T(X) to reset preset is the first param
                    foreach (var a in Actions)
                    {
                        // For T actions the preset moves to the second parameter and the first
                        // becomes "-1,-1". For example, param1 "3" becomes param1 "-1,-1" with
                        // param2 "3".
                        if (a.type.ToUpper() == "T")
                        {
                            a.param2 = a.param1;
                            a.param1 = "-1,-1";
                        }
                    }
                }

                // Stamps the current numeric version once every upgrade block has had its turn.
                objs.Version = ProductVersionNumeric;
            }
            finally
            {
                // Clears the guard set at the start, so a later call can load again even after an
                // exception. The refresh calls below run outside the guard.
                Interlocked.Exchange(ref _loadingObjects, 0);
            }

            // MQTT discovery is rebuilt from the (re)loaded objects
            AlmeLio.MQTT.MQTTGateway.RefreshDiscovery();
            // Discovery and states are refreshed only after the load has finished, so they reflect
            // the newly built lists and controls.
            AlmeLio.MQTT.HomeAssistantDiscovery.PublishStates();

            // push the fresh object graph to connected clients
            AlmeLio.SignalR.CommsFlow.UpdateObjects();

            try
            {
                // Alert filtering runs last, and any exception it throws is discarded so the load
                // still completes.
                await AlmeLio.SQL.AgentDatabase.Database.FilterAlertsByObjectList().ConfigureAwait(false);
            }
            catch { }
        }
    }
}
