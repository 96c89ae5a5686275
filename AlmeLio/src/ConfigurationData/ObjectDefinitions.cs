/*
 * Defines the data shapes that System.Text.Json reads and writes for configuration: per-object
 * profile settings with a PTZ schedule, camera PTZ command definitions grouped by make, and a
 * manufacturer list with connection URL templates. The serializer creates each object with its
 * parameterless constructor and then sets only the properties present in the JSON. The defaults
 * assigned in constructors are therefore what an absent property leaves in place. Properties
 * without a default stay null, false or 0. Properties without JsonPropertyName are matched by
 * their C# name under the serializer options in use.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ConfigurationData
{
    /// <summary>
    /// One PTZ schedule reference; its id is a string, unlike the integer ids elsewhere here.
    /// </summary>
    public class objectsProfilesProfilePTZScheduleEntry
    {
        public string id { get; set; }
        public bool active { get; set; }
    }
    public class objectsProfilesProfileEntry
    {
        /// <summary>
        /// ptz_schedule starts as an empty list, so code can iterate it even when the JSON omits
        /// it; detector_type and action_config start empty rather than null.
        /// </summary>
        public objectsProfilesProfileEntry()
        {
            this.forced_record = false;
            this.detector_type = "";
            this.action_config = "";

            this.ptz_schedule = new List<objectsProfilesProfilePTZScheduleEntry>();

        }
        public List<objectsProfilesProfilePTZScheduleEntry> ptz_schedule { get; set; }
        public int objecttypeid { get; set; }
        public int objectid { get; set; }
        public int recordmode { get; set; }
        public bool enabled { get; set; }
        public bool photos_enabled { get; set; }
        public bool ftp_enabled { get; set; }
        public bool timelapse_enabled { get; set; }
        public bool face_enabled { get; set; }
        public bool object_enabled { get; set; }
        public bool aiscene_enabled { get; set; }
        public bool ftp_photos_enabled { get; set; }
        public bool lpr_enabled { get; set; }
        public bool detector_enabled { get; set; }
        public bool cloud_enabled { get; set; }
        public bool cloud_photos_enabled { get; set; }
        public bool plugin_enabled { get; set; }
        public bool forced_record { get; set; }
        public bool alerts_enabled { get; set; }
        public string detector_type { get; set; }
        /// <summary>
        /// Sensitivity bounds are doubles and gain is a float; nothing here checks their range or
        /// that min is below max.
        /// </summary>
        public double detector_min_sensitivity { get; set; }
        public double detector_max_sensitivity { get; set; }
        public float detector_gain { get; set; }
        public string action_config { get; set; }
        public bool push_enabled { get; set; }
        public bool messaging_enabled { get; set; }
        public int minimum_interval { get; set; }
        /// <summary>
        /// Has no default and is null when the JSON leaves it out.
        /// </summary>
        public string objectdetect_model_endpoint { get; set; }
        public int objectdetect_confidence { get; set; }

    }
    public class PTZSettings
    {

        /// <summary>
        /// Null, not an empty list, when the JSON has no Camera entry.
        /// </summary>
        public List<PTZSettingsCamera> Camera { get; set; }
    }
    public class PTZSettingsCamera
    {

        /// <summary>
        /// Defaults apply when the JSON omits them: GET method, a speed range of 0 to 1 sent as
        /// integers, and SendMode AUTO. Makes, Commands and ExtendedCommands have no default and
        /// stay null if missing.
        /// </summary>
        public PTZSettingsCamera()
        {
            this.Method = "GET";
            this.SpeedMin = 0;
            this.SpeedMax = 1;
            this.SpeedIsInteger = true;
            this.SendMode = "AUTO";
        }

        public List<PTZSettingsCameraMake> Makes { get; set; }

        public string CommandURL { get; set; }

        public int port { get; set; }

        /// <summary>
        /// portSpecified and POSTSpecified are ordinary properties here; System.Text.Json gives the
        /// Specified suffix no meaning, so they are true only if the JSON sets them.
        /// </summary>
        public bool portSpecified { get; set; }

        public bool POST { get; set; }

        public bool POSTSpecified { get; set; }

        /// <summary>
        /// Method and the POST flag are separate values; nothing in this class keeps them
        /// consistent with each other.
        /// </summary>
        public string Method { get; set; }

        public string SendMode { get; set; }

        public string Cookies { get; set; }

        public int SpeedMin { get; set; }

        public int SpeedMax { get; set; }

        public bool SpeedIsInteger { get; set; }

        public PTZSettingsCameraCommands Commands { get; set; }

        public List<PTZSettingsCameraExtendedCommandsCommand> ExtendedCommands { get; set; }
        public int id { get; set; }
        public string AppendAuth { get; set; }
    }
    public class PTZSettingsCameraMake
    {
        /// <summary>
        /// Empty strings rather than null, so comparisons on Name and Model need no null check.
        /// </summary>
        public PTZSettingsCameraMake()
        {
            this.Name = "";
            this.Model = "";
        }

        public string Name { get; set; }

        public string Model { get; set; }
    }

    public class PTZSettingsCameraCommands
    {
        /// <summary>
        /// Every command starts as an empty string, so a direction missing from the JSON reads as
        /// empty rather than null.
        /// </summary>
        public PTZSettingsCameraCommands()
        {
            Center = "";
            Left = "";
            LeftUp = "";
            Right = "";
            RightUp = "";
            Up = "";
            Down = "";
            LeftDown = "";
            RightDown = "";
            Stop = "";
            ZoomIn = "";
            ZoomOut = "";
            ZoomInStop = "";
            ZoomOutStop = "";
        }

        public string Center { get; set; }

        public string Left { get; set; }

        public string LeftUp { get; set; }

        public string Right { get; set; }

        public string RightUp { get; set; }

        public string Up { get; set; }

        public string Down { get; set; }

        public string LeftDown { get; set; }

        public string RightDown { get; set; }

        public string Stop { get; set; }

        public string ZoomIn { get; set; }

        public string ZoomOut { get; set; }

        public string ZoomInStop { get; set; }

        public string ZoomOutStop { get; set; }
    }

    public class PTZSettingsCameraExtendedCommandsCommand
    {
        public PTZSettingsCameraExtendedCommandsCommand()
        {
            this.Name = "";
            this.Value = "";
        }

        public string Name { get; set; }

        /// <summary>
        /// Maps Value to a JSON key literally named "#text", so the command text sits beside Name
        /// in the same object.
        /// </summary>
        [JsonPropertyName("#text")]
        public string Value { get; set; }
    }

    public class Manufacturers
    {
        /// <summary>
        /// The JSON key is lowercase "manufacturers", while the property is the singular
        /// Manufacturer.
        /// </summary>
        [JsonPropertyName("manufacturers")]
        public List<ManufacturersManufacturer> Manufacturer { get; set; }
    }

    public class ManufacturersManufacturer
    {
        /// <summary>
        /// name and aliases get defaults, but url has none and is null when the JSON has no urls
        /// array.
        /// </summary>
        public ManufacturersManufacturer()
        {
            this.name = "";
            this.aliases = new List<string>();
        }
        /// <summary>
        /// The JSON key "urls" maps to the singular property url.
        /// </summary>
        [JsonPropertyName("urls")]
        public List<ManufacturersManufacturerUrl> url { get; set; }
        [JsonPropertyName("name")]
        public string name { get; set; }
        [JsonPropertyName("aliases")]
        public List<string> aliases { get; set; }
        [JsonPropertyName("lastUpdated")]
        public string lastUpdated { get; set; }

    }

    public class ManufacturersManufacturerUrl
    {
        /// <summary>
        /// Every string starts empty; port and id default to 0 when absent.
        /// </summary>
        public ManufacturersManufacturerUrl()
        {
            this.Cookies = "";
            this.version = "";
            this.prefix = "";
            this.Source = "";
            this.url = "";
            this.flags = "";
            this.AudioModel = "";
        }
        [JsonPropertyName("version")]
        public string version { get; set; }
        [JsonPropertyName("prefix")]
        public string prefix { get; set; }

        [JsonPropertyName("source")]
        public string Source { get; set; }
        [JsonPropertyName("url")]
        public string url { get; set; }
        [JsonPropertyName("flags")]
        public string flags { get; set; }
        [JsonPropertyName("port")]
        public int port { get; set; }
        [JsonPropertyName("AudioModel")]
        public string AudioModel { get; set; }
        [JsonPropertyName("cookies")]
        public string Cookies { get; set; }
        /// <summary>
        /// Has no JsonPropertyName, so it is matched by its C# name.
        /// </summary>
        public int id { get; set; }
    }
}
