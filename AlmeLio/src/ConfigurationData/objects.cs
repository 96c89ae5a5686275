/*
 * Root of the stored object configuration: global text fields, per-user entries, cameras,
 * microphones and the schedule, action, location, alert-group and profile sections. Only scalar
 * fields get defaults. Every nested section and list stays null until assigned or loaded, so code
 * reading a freshly built object must allow for that. Per-user entries are keyed by userident and
 * hold their data as serialized text rather than typed objects.
 */
using System;
using System.Collections.Generic;

namespace ConfigurationData
{
    public class objects
    {
        public objects()
        {
            // Views, Plans and Layouts start as the text "[]", an empty array, so they are not
            // null on a new object; Version starts at 0.
            Version = 0;
            Views = "[]";
            Plans = "[]";
            Layouts = "[]";
        }
        public int Version { get; set; }
        public string Views { get; set; }
        public string Plans { get; set; }
        public string Layouts { get; set; }
        /// <summary>
        /// TripWiresDirected has no default and starts false.
        /// </summary>
        public bool TripWiresDirected { get; set; }
        public objectsUserSettings UserSettings { get; set; }
        public objectsUserViews UserViews { get; set; }
        public objectsUserFilters UserFilters { get; set; }
        public List<objectsCamera> cameras { get; set; }
        public List<objectsMicrophone> microphones { get; set; }
        public objectsSchedule schedule { get; set; }
        public objectsActions actions { get; set; }
        public objectsLocations locations { get; set; }
        public objectsAlertGroups alertGroups { get; set; }
        public objectsProfiles profiles { get; set; }
    }

    public class objectsUserSettings
    {
        /// <summary>
        /// entries is null until assigned, as in the user-views and user-filters wrappers below.
        /// </summary>
        public List<objectsUserSettingsEntry> entries { get; set; }
    }
    /// <summary>
    /// One user's settings. All five strings start non-null, and the four data fields start as
    /// "[]".
    /// </summary>
    public class objectsUserSettingsEntry
    {
        public objectsUserSettingsEntry()
        {
            Views = "[]";
            Plans = "[]";
            Filters = "[]";
            KeyMap = "[]";
            userident = "";
        }
        public string userident { get; set; }
        public string Views { get; set; }
        public string Plans { get; set; }
        public string Filters { get; set; }
        public string KeyMap { get; set; }
    }

    public class objectsUserViews
    {
        public List<objectsUserViewsEntry> entries { get; set; }
    }

    /// <summary>
    /// A userident and one serialized text field, JSON, defaulting to "[]"; objectsUserFiltersEntry
    /// has the same shape.
    /// </summary>
    public class objectsUserViewsEntry
    {
        public objectsUserViewsEntry()
        {
            JSON = "[]";
            userident = "";
        }
        public string userident { get; set; }
        public string JSON { get; set; }
    }

    public class objectsUserFilters
    {
        public List<objectsUserFiltersEntry> entries { get; set; }
    }

    public class objectsUserFiltersEntry
    {
        public objectsUserFiltersEntry()
        {
            JSON = "[]";
            userident = "";
        }
        public string userident { get; set; }
        public string JSON { get; set; }
    }

    /// <summary>
    /// One camera's configuration. The sub-setting objects from settings to ptzpatrol have no
    /// defaults and stay null until assigned, while most scalar fields get constructor values.
    /// </summary>
    public class objectsCamera
    {
        public objectsCamera()
        {
            rotate90 = false;
            rotateMode = "";
            // flipmode and spin start at -1 and ptzprovider at -999, distinct from the 0 that
            // unset fields get. locationIndex and alertGroupIndex start at -1, outside any valid
            // list index.
            flipmode = -1;
            spin = -1;
            ptzentryindex = 0;
            ptzprovider = -999;
            newrecordingcount = 0;
            locationIndex = -1;
            alertGroupIndex = -1;
            // Text fields, resolution included, start empty, so they are not null on a new camera.
            name = "";
            notes = "";
            description = "";
            directory = "";
            resolution = "";
        }
        public objectsCameraSettings settings { get; set; }
        public objectsCameraDewarp dewarp { get; set; }
        public objectsCameraGpu gpu { get; set; }
        public objectsCameraGpuNew gpuNew { get; set; }
        public objectsCameraFtp ftp { get; set; }
        public objectsCameraSavelocal savelocal { get; set; }
        public objectsCameraTagging tagging { get; set; }
        public objectsCameraDetector detector { get; set; }
        public objectsCameraLpr lpr { get; set; }
        public objectsCameraFace face { get; set; }
        public objectsCameraObjectdetect objectdetect { get; set; }
        public objectsCameraAnalytics analytics { get; set; }
        public objectsCameraOpenai openai { get; set; }
        public objectsCameraRecorder recorder { get; set; }
        public objectsCameraAlerts alerts { get; set; }
        public objectsCameraAlertevents alertevents { get; set; }
        public objectsCameraTasks tasks { get; set; }
        public objectsCameraPtzschedule ptzschedule { get; set; }
        public objectsCameraPtzpatrol ptzpatrol { get; set; }

        /// <summary>
        /// id, flipx, flipy, x, y, width, height and ptz get no constructor value and start at 0 or
        /// false.
        /// </summary>
        public int id { get; set; }
        public string name { get; set; }
        public string notes { get; set; }
        public string description { get; set; }
        public string directory { get; set; }
        public bool flipx { get; set; }
        public bool flipy { get; set; }
        public bool rotate90 { get; set; }
        public string rotateMode { get; set; }
        public int flipmode { get; set; }
        public int spin { get; set; }
        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }
        public string resolution { get; set; }
        public int ptzprovider { get; set; }
        public int ptz { get; set; }
        public int ptzentryindex { get; set; }
        public int newrecordingcount { get; set; }
        public int locationIndex { get; set; }
        public int alertGroupIndex { get; set; }
    }
}
