namespace ConfigurationData
{
    /// <summary>
    /// Schedule
    /// </summary>
    public class objectsSchedule
    {
        /// <summary>
        /// Null until assigned.
        /// </summary>
        public System.Collections.Generic.List<objectsScheduleEntry> entries { get; set; }
    }
    public class objectsScheduleEntry
    {
        public objectsScheduleEntry()
        {
            // Every day by default, using the same indices as PTZ schedules.
            daysofweek = "0,1,2,3,4,5,6";
            parameter = "";
            area = "";
            maxsensitivity = 100;
            // Sensitivity bounds default to a range of 20 to 100.
            minsensitivity = 20;
            active = true;
            timetype = 0;
            offset = 0;
            // Empty means no PTZ schedule is linked. A non-empty value refers to
            // objectsCameraPtzscheduleEntry.id.
            ptzscheduleid = "";
            profile = "";
            view = "";
            rule = "";
        }

        /// <summary>
        /// An int here, while the PTZ schedule entry stores a DateTime.
        /// </summary>
        public int time { get; set; }
        public int typeid { get; set; }

        /// <summary>
        /// Schedule active days of week
        /// </summary>
        public string daysofweek { get; set; }
        public string parameter { get; set; }
        public string area { get; set; }
        public string view { get; set; }
        public double maxsensitivity { get; set; }
        public double minsensitivity { get; set; }

        /// <summary>
        /// Schedule active - toggle schedule on or off
        /// </summary>
        public bool active { get; set; }
        public int objecttypeid { get; set; }
        public int objectid { get; set; }

        /// <summary>
        /// Schedule time type
        /// </summary>
        public int timetype { get; set; }

        public int offset { get; set; }

        /// <summary>
        /// Never set in the constructor, so it defaults to DateTime.MinValue.
        /// </summary>
        public System.DateTime date { get; set; }

        /// <summary>
        /// Id of the selected ✅ Camera | PTZ | 🕑 Schedule entry (or blank for none)
        /// </summary>
        public string ptzscheduleid { get; set; }

        public string profile { get; set; }
        public string rule { get; set; }
    }

    /// <summary>
    /// ⚠️ Actions
    /// </summary>
    public class objectsActions
    {
        /// <summary>
        /// Null until assigned.
        /// </summary>
        public System.Collections.Generic.List<objectsActionsEntry> entries { get; set; }
    }

    public class objectsActionsEntryEntry
    {
        /// <summary>
        /// Carries six parameters, unlike the four on alert event entries.
        /// </summary>
        public objectsActionsEntryEntry()
        {
            param1 = "";
            param2 = "";
            param3 = "";
            param4 = "";
            param5 = "";
            param6 = "";
            type = "";
        }
        public string type { get; set; }
        public string param1 { get; set; }
        public string param2 { get; set; }
        public string param3 { get; set; }
        public string param4 { get; set; }
        public string param5 { get; set; }
        public string param6 { get; set; }
    }

    public class objectsActionsEntry
    {
        /// <summary>
        /// actionEntries is not created here and stays null.
        /// </summary>
        public objectsActionsEntry()
        {
            param1 = "";
            param2 = "";
            param3 = "";
            param4 = "";
            param5 = "";
            param6 = "";
            name = "";
            ident = "";
            sourceIdent = "";
            active = true; // 🔒 Active
            onvifstate = "";
            tags = "";
            preset = "";
            profile = "";
            contains = "";
            zonematch = "";
            // Defaults to 10.
            seconds = 10;
            repeattimeout = 0;
            // Defaults to "or".
            tagrule = "or";
            norepeat = false;
            type = "";
            mode = "";
            rule = "";
            origin = "";
            instruction = "";
            // 0 means the action never expires, per the property.
            expires = 0; // 🔒 Expires — 0 = no expiry
            // maxruns 0 means unlimited, and runcount starts at 0.
            maxruns = 0; // 🔒 Max runs (0 = unlimited)
            runcount = 0; // 🔒 Run count
            airate = 0; // AI confirmation min seconds between model calls
            // quietevent and quiettags are "|"-separated lists; blank tags match any tag.
            quietevent = ""; // 🔒 Quiet when event fires ("|" separated)
            quiettags = ""; // 🔒 ...with detected tags ("|" separated, blank = any)
            // Defaults to an empty string. quietminutes, everyminutes and created are not set and
            // start at 0.
            quietsince = "";
        }
        /// <summary>
        /// Nested entry support
        /// </summary>
        public System.Collections.Generic.List<objectsActionsEntryEntry> actionEntries { get; set; }

        public string type { get; set; }

        public int objecttypeid { get; set; }

        public int objectid { get; set; }

        /// <summary>
        /// Controls how action processing will proceed
        /// </summary>
        public string mode { get; set; }

        /// <summary>
        /// Label of the action
        /// </summary>
        public string name { get; set; }

        public string param1 { get; set; }

        public string param2 { get; set; }

        public string param3 { get; set; }

        public string param4 { get; set; }

        public string param5 { get; set; }

        public string param6 { get; set; }
        /// <summary>
        /// Defaults to an empty string.
        /// </summary>
        public string ident { get; set; }

        /// <summary>
        /// Source object ident the action is attached to
        /// </summary>
        public string sourceIdent { get; set; }
        public bool active { get; set; }
        public string onvifstate { get; set; }
        public string tags { get; set; }
        public string preset { get; set; }
        public string profile { get; set; }
        public string contains { get; set; }
        public string zonematch { get; set; }
        public int seconds { get; set; }
        public int repeattimeout { get; set; }
        public string tagrule { get; set; }
        public bool norepeat { get; set; }
        public string rule { get; set; }
        public string origin { get; set; }
        public string instruction { get; set; }
        /// <summary>
        /// 🔒 Expires. 0 = Never
        /// </summary>
        public long expires { get; set; }
        /// <summary>
        /// 🔒 Max runs (0 = unlimited)
        /// </summary>
        public int maxruns { get; set; }
        /// <summary>
        /// 🔒 Run count
        /// </summary>
        public int runcount { get; set; }

        /// <summary>
        /// AI confirmation min seconds between model calls
        /// </summary>
        public int airate { get; set; }

        /// <summary>
        /// gated and perwindow are not set and start false.
        /// </summary>
        public bool gated { get; set; }

        public bool perwindow { get; set; }

        /// <summary>
        /// 🔒 Created at
        /// </summary>
        public long created { get; set; }

        /// <summary>
        /// 🔒 Every — minutes (0=off)
        /// </summary>
        public int everyminutes { get; set; }

        /// <summary>
        /// 🔒 Quiet when event fires ("|" separated labels)
        /// </summary>
        public string quietevent { get; set; }

        /// <summary>
        /// 🔒 ...with detected tags ("|" separated, blank = any)
        /// </summary>
        public string quiettags { get; set; }

        /// <summary>
        /// 🔒 ...for N minutes
        /// </summary>
        public int quietminutes { get; set; }

        public string quietsince { get; set; }

        /// <summary>
        /// 🔒 Object target
        /// </summary>
        public string scope { get; set; }
    }

    /// <summary>
    /// Locations
    /// </summary>
    public class objectsLocationsEntry
    {
        public objectsLocationsEntry()
        {
            // All three strings default to empty.
            latlng = "";
            name = "";
            color = "";
        }
        public string name { get; set; }
        public string color { get; set; }
        public string latlng { get; set; }
    }

    public class objectsLocations
    {
        /// <summary>
        /// Null until assigned.
        /// </summary>
        public System.Collections.Generic.List<objectsLocationsEntry> entries { get; set; }
    }

    /// <summary>
    /// Alert groups
    /// </summary>
    public class objectsAlertGroupsEntry
    {
        public objectsAlertGroupsEntry()
        {
            // In seconds, so the default is one minute between actions. lastAlert starts at
            // DateTime.MinValue.
            minimumInterval = 60; // 60 second minimum interval between actions
            name = "";
        }
        /// <summary>
        /// The name of the alert group entry
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// The minimum interval between action attempts
        /// </summary>
        public int minimumInterval { get; set; }

        /// <summary>
        /// Timestamp of the last alert action
        /// </summary>
        public System.DateTime lastAlert { get; set; }
    }
    public class objectsAlertGroups
    {
        /// <summary>
        /// Null until assigned.
        /// </summary>
        public System.Collections.Generic.List<objectsAlertGroupsEntry> entries { get; set; }
    }

    public class objectsProfilesProfile
    {
        public string name { get; set; }

        public objectsProfilesProfile()
        {
            name = "";
        }
        /// <summary>
        /// Not created by the constructor and null until assigned.
        /// </summary>
        public System.Collections.Generic.List<objectsProfilesProfileEntry> entry { get; set; }
    }
    public class objectsProfiles
    {
        /// <summary>
        /// Null until assigned.
        /// </summary>
        public System.Collections.Generic.List<objectsProfilesProfile> entries { get; set; }
    }
}
