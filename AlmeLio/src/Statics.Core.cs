using AlmeLio.Enums;
using AlmeLio.Objects;
using AlmeLio.Objects.Helpers;
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;
using ConfigurationData;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio
{
    /// <summary>
    /// The product-wide state the other Statics files read: paths and platform, the loaded
    /// configuration and objects, the licence and its perks, shutdown, and small shared helpers.
    /// </summary>
    public static partial class Statics
    {
        #region paths and platform

        /// <summary>Directory separator as a string, for path concatenation.</summary>
        public static readonly string DS = Path.DirectorySeparatorChar.ToString();

        /// <summary>The separator of the other platform, so names holding either can be refused.</summary>
        public static readonly string DSA = Path.DirectorySeparatorChar == '/' ? "\\" : "/";

        public static readonly string NL = Environment.NewLine;

        /// <summary>The folder the program runs from, ending in a separator.</summary>
        public static string AppPath
        {
            get
            {
                string p = AppContext.BaseDirectory;
                return p.EndsWith(DS, StringComparison.Ordinal) ? p : p + DS;
            }
        }

        /// <summary>The program folder outside any build output layout (the same folder when installed).</summary>
        public static string AppPathNonDebug => AppPath;

        /// <summary>The program folder, where the native libraries of an install sit.</summary>
        public static string ExePath => AppPath;

        /// <summary>The folder FFmpeg's libraries are looked up in and unpacked to.</summary>
        public static string DllPath => AppPath;

        /// <summary>
        /// The data folder: configuration (XML), logs, web root and media below it. It is the
        /// Media folder beside the program (the Media/XML folder of the config messages).
        /// </summary>
        public static string AppDataPath => AppPath + "Media" + DS;

        /// <summary>The web server's root folder (set at start-up).</summary>
        public static string ServerRoot { get; set; } = "";

        public static readonly string bashPath = "/bin/bash";

        public static bool IsWindows => OperatingSystem.IsWindows();
        public static bool IsLinux => OperatingSystem.IsLinux();
        public static bool IsOSX => OperatingSystem.IsMacOS();
        public static bool IsARM => RuntimeInformation.ProcessArchitecture is Architecture.Arm or Architecture.Arm64;

        /// <summary>Set by the program's start from the operating system and architecture.</summary>
        public static Platforms Platform { get; set; }

        /// <summary>Set by the program's start from DOTNET_RUNNING_IN_CONTAINER.</summary>
        public static bool IsDocker { get; set; }

        /// <summary>True when the program writes to a real terminal.</summary>
        public static bool UserInteractive { get; set; }

        private static string _productVersion;

        /// <summary>The program's version ("a.b.c.d"); the start sets it from the program's assembly.</summary>
        public static string ProductVersion
        {
            get => _productVersion ??= typeof(Statics).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
            set => _productVersion = value;
        }

        /// <summary>The version as stored in the config and objects files (the digits of ProductVersion).</summary>
        public static int ProductVersionNumeric => Convert.ToInt32(ProductVersion.Replace(".", ""), CultureInfo.InvariantCulture);

        /// <summary>The machine's culture name before the threads were set to the invariant culture.</summary>
        public static string SystemCultureName { get; set; } = CultureInfo.CurrentCulture.Name;

        /// <summary>The culture of the configured CultureCode (SetCulture).</summary>
        public static CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;

        /// <summary>False when hardware encoding is off for this run (safe mode after a failed start).</summary>
        public static bool GPUAvailable { get; set; } = true;

        /// <summary>False when VA-API may not be used (safe mode, or it failed to load).</summary>
        public static bool LibVAAvailable { get; set; } = true;

        #endregion

        #region configuration state

        private static ConfigurationData.configuration _conf;
        private static readonly Lock _lock = new Lock();
        private static readonly Lock _configIoLock = new Lock();
        private static long _configSaveSeq;
        private static long _configWrittenSeq;
        private const int ConfigIoTimeoutMs = 10000;

        /// <summary>Exit code when a config file cannot be read, so a service manager restarts the program.</summary>
        public const int ExitCodeConfigUnreadable = 3;

        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        private const string IdentityFileName = "license.json";
        private static IdentityFile _identity;
        private static readonly Lock _identityLock = new Lock();
        private static bool _identityUsable = true;

        /// <summary>Unique IDs known to be shared between installs (copied images); they are replaced.</summary>
        private static readonly HashSet<string> BlockUniqueIDList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The TURN port range below which a warning is logged.</summary>
        private const int AudioLevelHistory = 100;

        /// <summary>True once the configuration has been loaded (Conf) in this run.</summary>
        public static bool GotConf { get; private set; }

        public static bool SaveConfigRequested { get; set; }
        public static bool SaveFacesRequested { get; set; }
        public static bool SaveFeedbackRequested { get; set; }

        private static int _lastProfile = -1;

        /// <summary>The index of the profile applied last (saved with the configuration).</summary>
        public static int LastProfile
        {
            get => _lastProfile;
            set
            {
                _lastProfile = value;
                Conf.LastProfileID = value;
            }
        }

        /// <summary>
        /// Leaves the licence and account identifier out of config.json while license.json holds them.
        /// </summary>
        private static readonly IJsonTypeInfoResolver StripIdentityResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                ti =>
                {
                    if (ti.Type != typeof(ConfigurationData.configuration))
                        return;
                    foreach (var p in ti.Properties)
                    {
                        if (p.Name == nameof(ConfigurationData.configuration.License) || p.Name == nameof(ConfigurationData.configuration.UserIdent))
                            p.ShouldSerialize = (_, _) => false;
                    }
                }
            }
        };

        /// <summary>
        /// True when the path lies on a mount of its own (a volume) rather than on the
        /// container's root file system.
        /// </summary>
        private static bool IsPathOnPersistentMount(string path)
        {
            try
            {
                string full = Path.GetFullPath(path).TrimEnd('/');
                if (!File.Exists("/proc/self/mountinfo"))
                    return true;
                foreach (string line in File.ReadLines("/proc/self/mountinfo"))
                {
                    // fields: id parent major:minor root mountpoint ...
                    string[] f = line.Split(' ');
                    if (f.Length < 5)
                        continue;
                    string mp = f[4].Replace("\\040", " ").TrimEnd('/');
                    if (mp.Length == 0)
                        continue;
                    if (full == mp || full.StartsWith(mp + "/", StringComparison.Ordinal))
                        return true;
                }
                return false;
            }
            catch
            {
                return true;
            }
        }

        #endregion

        #region objects state

        private static int _loadingObjects;
        private static List<objectsCamera> _cameras = new List<objectsCamera>();
        private static List<objectsMicrophone> _microphones = new List<objectsMicrophone>();
        private static List<objectsActionsEntry> _actions = new List<objectsActionsEntry>();
        private static List<objectsScheduleEntry> _schedule = new List<objectsScheduleEntry>();
        private static List<objectsUserSettingsEntry> _userSettings = new List<objectsUserSettingsEntry>();
        private static List<objectsLocationsEntry> _locations = new List<objectsLocationsEntry>();
        private static List<objectsAlertGroupsEntry> _alertGroups = new List<objectsAlertGroupsEntry>();
        private static List<objectsProfilesProfile> _profiles = new List<objectsProfilesProfile>();
        private static List<layoutsLayout> _layoutConfig;
        private static DetectionFeedback _feedbackdb;
        private static Faces _faces;
        private static DateTime _saveObjectsTarget = DateTime.MinValue;

        /// <summary>The next free display order while objects load.</summary>
        public static int MaxOrderIndex;

        public static List<objectsCamera> Cameras => _cameras;
        public static List<objectsMicrophone> Microphones => _microphones;
        public static List<objectsActionsEntry> Actions => _actions;
        public static List<objectsScheduleEntry> Schedule => _schedule;
        public static List<objectsLocationsEntry> Locations => _locations;
        public static List<objectsAlertGroupsEntry> AlertGroups => _alertGroups;
        public static List<objectsProfilesProfile> Profiles => _profiles;

        /// <summary>The layouts of layouts.json, loaded on first use.</summary>
        public static List<layoutsLayout> LayoutConfigs
        {
            get
            {
                if (_layoutConfig == null)
                {
                    LoadLayouts();
                    _layoutConfig ??= new List<layoutsLayout>();
                }
                return _layoutConfig;
            }
            set => _layoutConfig = value;
        }

        /// <summary>The face database (XML/FaceDB.json), loaded on first use.</summary>
        public static Faces Faces
        {
            get
            {
                if (_faces == null)
                {
                    try
                    {
                        _faces = DataConverter.Conversions.ConvertToFaces(AppDataPath);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex, null, "Faces", logToFile: false);
                    }
                    _faces ??= new Faces();
                    _faces.faces ??= new List<Face>();
                }
                return _faces;
            }
        }

        /// <summary>The running devices (cameras and microphones).</summary>
        public static List<IAgentControl> Controls { get; private set; } = new List<IAgentControl>();

        /// <summary>A copy of the device list, safe to enumerate while devices are added.</summary>
        public static List<IAgentControl> GetControls()
        {
            return Controls.ToList();
        }

        /// <summary>
        /// Puts the devices built from a (re)load in place of the running ones; the old ones are
        /// stopped and released.
        /// </summary>
        private static void ReplaceControls(List<IAgentControl> controls)
        {
            var old = Controls;
            Controls = controls;
            foreach (var c in old)
            {
                if (controls.Contains(c))
                    continue;
                try
                {
                    c.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, c, nameof(ReplaceControls));
                }
            }
        }

        /// <summary>Set when the device list changed; the main timer then tells the web clients.</summary>
        public static bool SendObjectsUpdatedNotification { get; set; }

        /// <summary>Marks the objects changed: they are saved shortly and the clients are told.</summary>
        public static void SetObjectsUpdated()
        {
            SendObjectsUpdatedNotification = true;
            SaveObjectsSchedule();
        }

        /// <summary>The user settings (views, plans, filters, key map) of a user; created when missing.</summary>
        public static objectsUserSettingsEntry UserSettings(string userident)
        {
            userident ??= "";
            lock (_userSettings)
            {
                var us = _userSettings.FirstOrDefault(p => p.userident == userident);
                if (us == null)
                {
                    // a new user starts from the shared ("") settings
                    var shared = _userSettings.FirstOrDefault(p => p.userident == "");
                    us = new objectsUserSettingsEntry { userident = userident };
                    if (shared != null)
                    {
                        us.Views = shared.Views;
                        us.Plans = shared.Plans;
                        us.Filters = shared.Filters;
                        us.KeyMap = shared.KeyMap;
                    }
                    _userSettings.Add(us);
                }
                return us;
            }
        }

        /// <summary>
        /// Writes the objects (devices, actions, schedule, locations, alert groups, profiles,
        /// user settings) to XML/objects.json. With reset the web clients are told to reload them.
        /// </summary>
        public static void SaveObjects(bool reset)
        {
            _saveObjectsTarget = DateTime.MinValue;
            var objs = new objects
            {
                Version = ProductVersionNumeric,
                cameras = _cameras.ToList(),
                microphones = _microphones.ToList(),
                actions = new objectsActions { entries = _actions.ToList() },
                schedule = new objectsSchedule { entries = _schedule.ToList() },
                locations = new objectsLocations { entries = _locations.ToList() },
                alertGroups = new objectsAlertGroups { entries = _alertGroups.ToList() },
                profiles = new objectsProfiles { entries = _profiles.ToList() },
                UserSettings = new objectsUserSettings { entries = _userSettings.ToList() }
            };
            string path = AppDataPath + "XML" + DS;
            try
            {
                Directory.CreateDirectory(path);
                string json = Json.Serialize(objs);
                BackupFile(path, "objects.json");
                SaveFileWithPermissions(path, "objects.json", json);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, nameof(SaveObjects));
            }
            if (reset)
                SendObjectsUpdatedNotification = true;
        }

        #endregion

        #region licence

        private static bool _licenseChecked;
        private static string _licenseCheckedToken;
        private static string _licenseInfo = "";

        /// <summary>True when a signed licence bound to this install has been verified (or the account service confirmed one).</summary>
        public static bool LicenseValid { get; set; }

        /// <summary>True while the account service confirms a subscription.</summary>
        public static bool Subscribed { get; set; }

        public static bool Expired { get; set; }
        public static bool Rebrand { get; set; }
        public static string AccountName { get; set; } = "";
        public static string EmailAddress { get; set; } = "";
        public static string MobileNumber { get; set; } = "";

        /// <summary>True without a valid licence: the licensed features (AI, users, large streams) stay off.</summary>
        public static bool Restricted => !LicenseValid;

        /// <summary>The stream size the licence allows ("HD", "2K", "4K"); empty without one.</summary>
        public static string MaxRes { get; private set; } = "";

        /// <summary>The licence allows user accounts (local, LDAP, OAuth2).</summary>
        public static bool Users { get; private set; }

        /// <summary>The licence has no end date.</summary>
        public static bool HasPerpetualLicense { get; private set; }

        /// <summary>How many users the licence allows (0 without one).</summary>
        public static int MaxUsers { get; private set; }

        /// <summary>The licence includes analytics.</summary>
        public static bool Analytics { get; private set; }

        /// <summary>The licence includes RTMP streaming.</summary>
        public static bool RTMP { get; private set; }

        /// <summary>The licence does not include the remote connection through the account service.</summary>
        public static bool NoRemoteConnection { get; private set; }

        /// <summary>The identifier the server authenticates to the account service with.</summary>
        public static string Identifier => Conf.UserIdent ?? "";

        /// <summary>Clears what the licence granted.</summary>
        public static void ResetPerks()
        {
            LicenseValid = false;
            MaxRes = "";
            Users = false;
            HasPerpetualLicense = false;
            MaxUsers = 0;
            Analytics = false;
            RTMP = false;
            NoRemoteConnection = false;
        }

        /// <summary>Makes the next GetLicense verify the licence again.</summary>
        public static void ResetLicenseValidCheck()
        {
            _licenseChecked = false;
            _licenseCheckedToken = null;
        }

        /// <summary>
        /// Verifies the configured licence (a signed token bound to this install's UniqueID) and
        /// sets the perks it grants. Returns a short HTML description; failure is true when a
        /// licence is set but does not verify.
        /// </summary>
        public static string GetLicense(string lc, out bool failure)
        {
            failure = false;
            string token = (Conf.License ?? "").Trim();
            if (_licenseChecked && _licenseCheckedToken == token)
            {
                failure = token.Length > 0 && !LicenseValid;
                return _licenseInfo;
            }

            ResetPerks();
            _licenseChecked = true;
            _licenseCheckedToken = token;
            if (token.Length == 0)
            {
                _licenseInfo = WebUtility.HtmlEncode("No license");
                return _licenseInfo;
            }

            if (!SignedLicense.TryVerify(token, Conf.UniqueID, out string json, out string reason))
            {
                failure = true;
                Logger.LogError("License not accepted: " + reason, null, false, nameof(GetLicense));
                _licenseInfo = WebUtility.HtmlEncode("License not accepted: " + reason);
                return _licenseInfo;
            }

            string name = "";
            long exp = 0;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                MaxRes = ReadString(root, "maxres");
                name = ReadString(root, "name");
                Users = !root.TryGetProperty("users", out var u) || u.ValueKind != JsonValueKind.False;
                MaxUsers = root.TryGetProperty("maxusers", out var mu) && mu.TryGetInt32(out int n) ? n : 0;
                Analytics = !root.TryGetProperty("analytics", out var an) || an.ValueKind != JsonValueKind.False;
                RTMP = !root.TryGetProperty("rtmp", out var rt) || rt.ValueKind != JsonValueKind.False;
                NoRemoteConnection = root.TryGetProperty("noremote", out var nr) && nr.ValueKind == JsonValueKind.True;
                if (root.TryGetProperty("exp", out var e) && e.ValueKind == JsonValueKind.Number)
                    e.TryGetInt64(out exp);
                HasPerpetualLicense = exp == 0;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, nameof(GetLicense));
            }
            LicenseValid = true;
            Logger.LogSystem("License verified" + (name.Length > 0 ? ": " + name : ""), nameof(GetLicense));

            var sb = new StringBuilder();
            sb.Append(WebUtility.HtmlEncode(name.Length > 0 ? name : "License"));
            if (MaxRes.Length > 0)
                sb.Append("<br/>").Append(WebUtility.HtmlEncode("Max resolution: " + MaxRes));
            sb.Append("<br/>").Append(WebUtility.HtmlEncode(exp > 0
                ? "Expires: " + DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : "Perpetual"));
            _licenseInfo = sb.ToString();
            return _licenseInfo;
        }

        private static string ReadString(JsonElement root, string name)
        {
            return root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : "";
        }

        #endregion

        #region arming

        private static DateTime _armTarget = DateTime.MinValue;

        /// <summary>When a delayed arm takes effect (UTC); MinValue when none is pending.</summary>
        public static DateTime ArmTarget
        {
            get => _armTarget;
            set => _armTarget = value;
        }

        /// <summary>Pending arm/disarm changes (delayed commands).</summary>
        public static List<ArmTargetConfig> ArmTargetConfigs { get; } = new List<ArmTargetConfig>();

        /// <summary>
        /// The server's armed state (configuration Armed). Arming waits ArmDelay seconds, during
        /// which it reads false and the clients count down.
        /// </summary>
        public static bool Armed
        {
            get => Conf.Armed && (_armTarget == DateTime.MinValue || _armTarget <= DateTime.UtcNow);
            set
            {
                bool was = Conf.Armed;
                if (value && !was && Conf.ArmDelay > 0)
                    _armTarget = DateTime.UtcNow.AddSeconds(Conf.ArmDelay);
                else if (!value)
                    _armTarget = DateTime.MinValue;
                Conf.Armed = value;
                SaveConfig();
                if (was != value)
                {
                    try
                    {
                        RTCServer.SendToAll(value ? "armed" : "disarmed", "");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex, null, nameof(Armed));
                    }
                }
            }
        }

        /// <summary>Every access group named on any device.</summary>
        public static List<string> Groups
        {
            get
            {
                var groups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var c in _cameras)
                    AddGroups(groups, c.settings?.accessgroups);
                foreach (var m in _microphones)
                    AddGroups(groups, m.settings?.accessgroups);
                return groups.ToList();
            }
        }

        private static void AddGroups(HashSet<string> groups, string list)
        {
            if (string.IsNullOrEmpty(list))
                return;
            foreach (var g in list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                groups.Add(g);
        }

        /// <summary>Switches the alerts of the devices in any of the groups (comma list) on or off.</summary>
        public static void ArmGroups(string groups, bool arm)
        {
            var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddGroups(wanted, groups);
            if (wanted.Count == 0)
                return;
            foreach (var c in Controls)
            {
                var own = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                AddGroups(own, c.AccessGroups);
                if (own.Overlaps(wanted))
                    c.Alerts = arm;
            }
            SetObjectsUpdated();
        }

        #endregion

        #region shutdown

        /// <summary>True from the start of shutdown; long loops stop early.</summary>
        public static bool ShuttingDown { get; private set; }

        /// <summary>Tells the host (Callbacks.Shutdown) that shutdown happened, so it can stop or relaunch.</summary>
        public static void FireShutdownCallback(ShutdownReason reason)
        {
            try
            {
                Callbacks.Shutdown?.Invoke(null, new Callbacks.ShutDownEventArgs(reason));
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, nameof(FireShutdownCallback));
            }
        }

        /// <summary>
        /// Stops every device, saves what is pending and flushes the log, then fires the shutdown
        /// callback. Each step's failure is logged and the next step still runs.
        /// </summary>
        public static async Task DoShutDown(ShutdownReason reason)
        {
            ShuttingDown = true;
            Logger.LogSystem("Shutting down (" + reason + ")", nameof(DoShutDown));

            foreach (var c in Controls.ToList())
            {
                try
                {
                    c.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, c, nameof(DoShutDown));
                }
            }

            try
            {
                await RealTime.RTMPLiveStreamManager.StopStream("all").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, nameof(DoShutDown));
            }

            try
            {
                StorageMonitor.Instance.Close();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, nameof(DoShutDown));
            }

            try
            {
                if (GotConf)
                    SaveConfig(false);
                if (_saveObjectsTarget != DateTime.MinValue)
                    SaveObjects(false);
                if (SaveFacesRequested)
                    SaveFaces(false);
                if (SaveFeedbackRequested)
                    SaveFeedback(false);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, nameof(DoShutDown));
            }

            try
            {
                await Logger.DumpToDisk("log").ConfigureAwait(false);
            }
            catch
            {
                // nothing left to tell
            }

            FireShutdownCallback(reason);
        }

        #endregion

        /// <summary>
        /// Logs exceptions nothing caught: an unhandled one (and the log is written out, as the
        /// process may end), and faults of tasks nobody awaited (marked observed).
        /// </summary>
        public static void SetupGlobalExceptionHandlers()
        {
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                if (e.ExceptionObject is Exception ex)
                    Logger.LogException(ex, null, "Unhandled");
                else
                    Logger.LogError("Unhandled: " + e.ExceptionObject, null, false, "Unhandled");
                if (e.IsTerminating)
                {
                    try
                    {
                        Logger.DumpToDisk("log").Wait(3000);
                    }
                    catch
                    {
                        // the process ends anyway
                    }
                }
            };
            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                Logger.LogException(e.Exception, null, "UnobservedTask");
                e.SetObserved();
            };
        }

        #region accounts

        /// <summary>
        /// Removes the local logins (users and the old single login), so the server can be
        /// reached again without a password.
        /// </summary>
        public static void ResetLogins()
        {
            Conf.Users = new List<configurationUser>();
            Conf.LocalUsername = "";
            Conf.LocalPassword = "";
            Conf.APIPassword = false;
            SaveConfig(false);
        }

        /// <summary>
        /// Makes sure there is an administrator once a licence is set: when there are no users
        /// yet, the old single login (if any) becomes the first one.
        /// </summary>
        public static void CreateDefaultAccount()
        {
            Conf.Users ??= new List<configurationUser>();
            if (Conf.Users.Count > 0 || string.IsNullOrEmpty(Conf.LocalUsername))
                return;
            Conf.Users.Add(new configurationUser
            {
                ident = Guid.NewGuid().ToString(),
                username = Conf.LocalUsername,
                password = EncDec.EncryptData(Conf.LocalPassword, Conf.UniqueID),
                isAdmin = true,
                uniqueID = Conf.UniqueID
            });
            Conf.LocalUsername = Conf.LocalPassword = "";
            SaveConfig(false);
        }

        #endregion

        #region TURN

        /// <summary>
        /// The address the TURN server announces: the configured TurnServerAddress, else this
        /// machine's first non-loopback IPv4 address.
        /// </summary>
        public static async Task<string> GetTURNServerIP()
        {
            if (!string.IsNullOrWhiteSpace(Conf.TurnServerAddress))
                return Conf.TurnServerAddress.Trim();
            try
            {
                var addresses = await Dns.GetHostAddressesAsync(Dns.GetHostName()).ConfigureAwait(false);
                var ip = addresses.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
                if (ip != null)
                    return ip.ToString();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, nameof(GetTURNServerIP));
            }
            return IPAddress.Loopback.ToString();
        }

        #endregion

        #region small shared helpers

        /// <summary>
        /// The value of a query parameter of a command string ("cmd?x=1&amp;y=2"), URL-decoded;
        /// def when it is missing.
        /// </summary>
        public static string GetVar(this string fullcmd, string name, string def = "")
        {
            if (string.IsNullOrEmpty(fullcmd) || string.IsNullOrEmpty(name))
                return def;
            // the query starts after the path's "?"; a "?" inside a value (an address) is kept
            int q = fullcmd.IndexOf('?');
            int firstPair = fullcmd.IndexOfAny(new[] { '&', '=' });
            string query = q > -1 && (firstPair < 0 || q < firstPair) ? fullcmd.Substring(q + 1) : fullcmd;
            foreach (string part in query.Split('&'))
            {
                int eq = part.IndexOf('=');
                string key = eq > -1 ? part.Substring(0, eq) : part;
                if (string.Equals(WebUtility.UrlDecode(key), name, StringComparison.OrdinalIgnoreCase))
                    return eq > -1 ? WebUtility.UrlDecode(part.Substring(eq + 1)) : "";
            }
            return def;
        }

        /// <summary>A colour from "#rrggbb", "r,g,b" or a colour name; black when it cannot be read.</summary>
        public static Color FromHtml(string color)
        {
            if (string.IsNullOrWhiteSpace(color))
                return Color.Black;
            color = color.Trim();
            try
            {
                if (color.Contains(','))
                {
                    var p = color.Split(',').Select(s => int.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray();
                    return p.Length == 4 ? Color.FromArgb(p[3], p[0], p[1], p[2]) : Color.FromArgb(p[0], p[1], p[2]);
                }
                return ColorTranslator.FromHtml(color);
            }
            catch
            {
                return Color.Black;
            }
        }

        /// <summary>A byte count for display ("1.5 GB").</summary>
        public static string BytesToString(long byteCount)
        {
            string[] suf = { "B", "KB", "MB", "GB", "TB", "PB" };
            if (byteCount == 0)
                return "0 " + suf[0];
            long bytes = Math.Abs(byteCount);
            int place = Math.Min(suf.Length - 1, (int)Math.Floor(Math.Log(bytes, 1024)));
            double num = Math.Round(bytes / Math.Pow(1024, place), 1);
            return (Math.Sign(byteCount) * num).ToString(CultureInfo.InvariantCulture) + " " + suf[place];
        }

        /// <summary>A time of day for display, in the configured culture.</summary>
        public static string FormatTime(DateTime time)
        {
            return time.ToString("t", Culture);
        }

        /// <summary>Gzip of the UTF-8 text, base64 encoded.</summary>
        public static string Compress(string text)
        {
            return Convert.ToBase64String(CompressBytes(text));
        }

        /// <summary>Gzip of the UTF-8 text.</summary>
        public static byte[] CompressBytes(string text)
        {
            byte[] raw = Encoding.UTF8.GetBytes(text ?? "");
            using var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionLevel.Fastest, true))
                gz.Write(raw, 0, raw.Length);
            return ms.ToArray();
        }

        /// <summary>A copy of an object through JSON.</summary>
        public static T DeepClone<T>(T obj)
        {
            if (obj == null)
                return default;
            return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(obj));
        }

        /// <summary>Adds a tag to a comma separated tag list (no repeats, case ignored).</summary>
        public static string MergeTags(string tags, string tag)
        {
            var list = (tags ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            foreach (var t in (tag ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!list.Contains(t, StringComparer.OrdinalIgnoreCase))
                    list.Add(t);
            }
            return string.Join(",", list);
        }

        /// <summary>Removes a tag from a comma separated tag list.</summary>
        public static string UnTag(string tags, string tag)
        {
            var remove = (tag ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var list = (tags ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(t => !remove.Contains(t, StringComparer.OrdinalIgnoreCase));
            return string.Join(",", list);
        }

        /// <summary>The value of name in a "name=value,name=value" settings string; "" when missing.</summary>
        public static string NV(string settings, string name)
        {
            if (string.IsNullOrEmpty(settings))
                return "";
            foreach (var pair in settings.Split(','))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0 && string.Equals(pair.Substring(0, eq).Trim(), name, StringComparison.OrdinalIgnoreCase))
                    return pair.Substring(eq + 1).Trim();
            }
            return "";
        }

        /// <summary>Sets name=value in a "name=value,name=value" settings string.</summary>
        public static string NVSet(string settings, string name, string value)
        {
            var pairs = (settings ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Where(p => !string.Equals(p.Split('=')[0].Trim(), name, StringComparison.OrdinalIgnoreCase))
                .ToList();
            pairs.Add(name + "=" + value);
            return string.Join(",", pairs);
        }

        /// <summary>A URL with its user name and password (and an extra secret) replaced by "***".</summary>
        public static string MaskCredentials(string url, string secret = null)
        {
            if (string.IsNullOrEmpty(url))
                return url ?? "";
            string masked = url;
            int scheme = masked.IndexOf("://", StringComparison.Ordinal);
            int at = masked.LastIndexOf('@');
            if (scheme > -1 && at > scheme)
                masked = masked.Substring(0, scheme + 3) + "***" + masked.Substring(at);
            if (!string.IsNullOrEmpty(secret))
                masked = masked.Replace(secret, "***");
            return masked;
        }

        /// <summary>Source input as typed by a user: trimmed, without surrounding quotes and line breaks.</summary>
        public static string CleanSourceInput(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input ?? "";
            return input.Replace("\r", "").Replace("\n", "").Trim().Trim('"', '\'').Trim();
        }

        /// <summary>The user name and password written into a URL ("scheme://user:pass@host"), decoded.</summary>
        public static bool GetLoginInfo(string url, out string login, out string password)
        {
            login = password = "";
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.UserInfo))
                return false;
            string[] up = uri.UserInfo.Split(':', 2);
            login = Uri.UnescapeDataString(up[0]);
            password = up.Length > 1 ? Uri.UnescapeDataString(up[1]) : "";
            return true;
        }

        /// <summary>
        /// The largest centred rectangle of the target's aspect ratio inside a w x h frame (the
        /// crop that fills the target without bars).
        /// </summary>
        public static Rectangle CalculateMaxInnerRectangle(int width, int height, int targetWidth, int targetHeight)
        {
            if (width <= 0 || height <= 0 || targetWidth <= 0 || targetHeight <= 0)
                return Rectangle.Empty;
            double target = (double)targetWidth / targetHeight;
            int w = width, h = height;
            if ((double)width / height > target)
                w = (int)Math.Round(height * target);
            else
                h = (int)Math.Round(width / target);
            w -= w % 2;
            h -= h % 2;
            return new Rectangle((width - w) / 2, (height - h) / 2, w, h);
        }

        /// <summary>
        /// Where a frame of frameSize goes inside the container for a fit type; a zoom above 1
        /// enlarges it around the container's centre up to the container's size.
        /// </summary>
        public static Rectangle FitRect(Rectangle container, Size frameSize, FitType fit, double zoom = 1)
        {
            if (frameSize.Width <= 0 || frameSize.Height <= 0 || container.Width <= 0 || container.Height <= 0)
                return container;
            double w, h;
            switch (fit)
            {
                case FitType.Stretch:
                case FitType.Fill:
                    w = container.Width;
                    h = container.Height;
                    break;
                case FitType.NativeCenter:
                    w = Math.Min(frameSize.Width, container.Width);
                    h = Math.Min(frameSize.Height, container.Height);
                    break;
                default:
                    double s = Math.Min((double)container.Width / frameSize.Width, (double)container.Height / frameSize.Height);
                    w = frameSize.Width * s;
                    h = frameSize.Height * s;
                    break;
            }
            if (zoom > 1)
            {
                // a zoomed picture may fill the bars around the fitted one, never beyond the container
                w = Math.Min(w * zoom, container.Width);
                h = Math.Min(h * zoom, container.Height);
            }
            int iw = (int)Math.Round(w), ih = (int)Math.Round(h);
            return new Rectangle(container.X + (container.Width - iw) / 2, container.Y + (container.Height - ih) / 2, iw, ih);
        }

        /// <summary>The most a camera can be zoomed in.</summary>
        public const double ZFactorMax = 10;

        /// <summary>The longest pre-record buffer allowed, in seconds.</summary>
        public const int MaxBufferLimitSeconds = 60;

        /// <summary>The timestamp tokens a formatter may hold.</summary>
        public static readonly string[] FormatterKeys = { "{FPS}", "{RES}", "{NAME}", "{LEVEL}", "{REC}", "{CPU}", "{MEMORY}", "{SPACE}" };

        /// <summary>File extensions of the recordings the program writes.</summary>
        public static readonly HashSet<string> AgentVideoExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".mp4", ".mkv", ".avi", ".webm", ".mp3", ".wav", ".m4a" };

        /// <summary>The background colour of composed streams (VideoBackground setting).</summary>
        public static Emgu.CV.Structure.Bgr DefaultBackground => Drawing.GetBgr(Conf.VideoBackground);

        /// <summary>Characters not allowed in file names on any platform.</summary>
        public static readonly char[] InvalidFileNameChars = Path.GetInvalidFileNameChars().Union(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToArray();

        /// <summary>The RTMP output sizes offered.</summary>
        public static readonly List<Resolution> RTMPSizes = new List<Resolution>
        {
            new Resolution("426x240", 426, 240, 400),
            new Resolution("640x360", 640, 360, 800),
            new Resolution("854x480", 854, 480, 1200),
            new Resolution("1280x720", 1280, 720, 2500),
            new Resolution("1920x1080", 1920, 1080, 4500),
            new Resolution("2560x1440", 2560, 1440, 9000),
            new Resolution("3840x2160", 3840, 2160, 20000)
        };

        /// <summary>The RTMP size of a name ("854x480"); 854x480 when unknown.</summary>
        public static Resolution RTMPSize(string name)
        {
            return RTMPSizes.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))
                   ?? RTMPSizes.First(r => r.Name == "854x480");
        }

        /// <summary>The x264 CRF for an RTMP quality setting (1 worst - 10 best).</summary>
        public static int RTMPQuality(int quality)
        {
            quality = Math.Clamp(quality <= 0 ? 5 : quality, 1, 10);
            return 38 - quality * 2;
        }

        #endregion

        #region media, devices and environment

        /// <summary>The audio format streamed to clients and mixed (8 kHz, 16 bit, mono).</summary>
        public static readonly NAudio.Wave.WaveFormat OutFormat = new NAudio.Wave.WaveFormat(8000, 16, 1);

        /// <summary>The pixel format of frames handed to the encoders.</summary>
        public const global::FFmpeg.AutoGen.AVPixelFormat AgentPixelFormat = global::FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_YUV420P;

        /// <summary>The frame rate of live streams to the clients (StreamFPS setting).</summary>
        public static int StreamFPS => Conf.StreamFPS > 0 ? Conf.StreamFPS : 15;

        /// <summary>True while the sampled CPU use is 90% or more.</summary>
        public static bool HighCpu => Stats.CpuP >= 90;

        /// <summary>The encoder methods offered for GPU encoding (set when FFmpeg starts).</summary>
        public static readonly List<string> EncoderPlatforms = new List<string>();

        /// <summary>The hardware decoders FFmpeg offers here, by name.</summary>
        public static readonly Dictionary<string, global::FFmpeg.AutoGen.AVHWDeviceType> HWDecoders = new Dictionary<string, global::FFmpeg.AutoGen.AVHWDeviceType>();

        /// <summary>Rockchip's hardware device type when this FFmpeg has it.</summary>
        public static global::FFmpeg.AutoGen.AVHWDeviceType AV_HWDEVICE_TYPE_RKMPP { get; set; } = global::FFmpeg.AutoGen.AVHWDeviceType.AV_HWDEVICE_TYPE_NONE;

        /// <summary>The hardware H.264 encoder found at start; empty when there is none.</summary>
        public static string DefaultH264Encoder { get; set; } = "";

        /// <summary>True while the local capture devices are being listed.</summary>
        public static bool LoadingDevices { get; set; }

        /// <summary>The screens of this machine (desktop capture).</summary>
        public static readonly List<ScreenInfo> Screens = new List<ScreenInfo>();

        /// <summary>NDI state: whether the NDI library started, and its error when it did not.</summary>
        public static bool NDISupported { get; set; }
        public static string NDIError { get; set; } = "";
        public static string NDIGroups => Conf.NDIGroups ?? "";
        public static string NDIExtraIPs => Conf.NDIExtraIPs ?? "";

        /// <summary>The configured ONVIF event phrases that count as detections, one per line.</summary>
        public static List<string> ONVIFDetectors => (Conf.ONVIFDetectors ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        /// <summary>Set when SDL's audio started; local sound and talk playback need it.</summary>
        public static bool SDLInited { get; set; }

        public static bool CanTalkLocal => SDLInited;

        /// <summary>The sound outputs of this machine (through SDL).</summary>
        public static List<string> AudioOutDevices
        {
            get
            {
                var list = new List<string>();
                if (!SDLInited)
                    return list;
                try
                {
                    int n = SDL2.SDL.SDL_GetNumAudioDevices(0);
                    for (int i = 0; i < n; i++)
                    {
                        string name = SDL2.SDL.SDL_GetAudioDeviceName(i, 0);
                        if (!string.IsNullOrEmpty(name))
                            list.Add(name);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, null, nameof(AudioOutDevices));
                }
                return list;
            }
        }

        public static bool SOAPAuth { get; set; }
        public static bool P2P { get; set; }

        /// <summary>Plugins (AI assemblies) are loaded when present.</summary>
        public static bool CanUsePlugins => true;

        /// <summary>The plugin an install is waiting to finish on restart.</summary>
        public static string InstallPluginName { get; set; } = "";

        /// <summary>When the account service connection is pinged next.</summary>
        public static DateTime NextPingTarget { get; set; } = DateTime.MinValue;

        /// <summary>The newest version known (the running one until an update check says otherwise).</summary>
        public static string LatestVersion { get; set; } = ProductVersion;

        /// <summary>The push notification channels offered.</summary>
        public static readonly List<string> PushChannels = new List<string> { "Alert", "Info" };

        /// <summary>The source types for which a new working address may be offered to the shared camera list.</summary>
        public static readonly HashSet<DeviceTypesVideo> PromptAddSources = new HashSet<DeviceTypesVideo> { DeviceTypesVideo.RTSP, DeviceTypesVideo.MPEG, DeviceTypesVideo.HLS };

        /// <summary>The tuning presets (configuration Tuning).</summary>
        public static class TuningProfile
        {
            public const int Performance = TuningRecommender.Performance;
            public const int Capacity = TuningRecommender.Capacity;
            public const int Balanced = TuningRecommender.Balanced;
            /// <summary>Small devices get the Capacity preset.</summary>
            public const int LowPower = TuningRecommender.Capacity;
        }

        /// <summary>The default hardware decoder of this platform.</summary>
        public static string GetPlatformDefaultDecoder()
        {
            if (IsWindows)
                return "d3d11va";
            if (IsOSX)
                return "videotoolbox";
            return "vaapi";
        }

        /// <summary>The default hardware decode device of this platform ("" lets FFmpeg choose).</summary>
        public static string GetPlatformDefaultDevice()
        {
            return IsLinux && File.Exists("/dev/dri/renderD128") ? "/dev/dri/renderD128" : "";
        }

        /// <summary>The source type number for a source name of the camera list ("FFMPEG", "ONVIF", ...).</summary>
        public static int GetSourceType(string source)
        {
            if (Enum.TryParse<DeviceTypesVideo>(source?.Trim(), true, out var t))
                return (int)t;
            return (int)DeviceTypesVideo.MPEG;
        }

        /// <summary>A specific culture name for a language code ("de" gives "de-DE"); en-US when unknown.</summary>
        public static string FullLanguageCode(string lang)
        {
            try
            {
                var c = CultureInfo.GetCultureInfo(string.IsNullOrWhiteSpace(lang) ? "en" : lang.Trim());
                return c.IsNeutralCulture ? CultureInfo.CreateSpecificCulture(c.Name).Name : c.Name;
            }
            catch (CultureNotFoundException)
            {
                return "en-US";
            }
        }

        #endregion

        #region objects helpers

        /// <summary>A full motion zone map (every cell of the 64x48 grid on).</summary>
        public static readonly string OneMap = new string('1', 3072);

        /// <summary>An empty zone map (no cell on).</summary>
        public static readonly string ZeroMap = new string('0', 3072);

        /// <summary>The shortest interval, in seconds, between motion notifications and timelapse saves.</summary>
        public const int MinMotionNotificationIntervalSeconds = 10;

        public const string DefaultVLCOptionsCamera = ":network-caching=1000";
        public const string DefaultVLCOptionsMicrophone = ":network-caching=1000";

        /// <summary>An action parameter as stored now: never null; older files kept markup escaped.</summary>
        private static string NormaliseParam(string value, bool upgrade)
        {
            value ??= "";
            return upgrade ? WebUtility.HtmlDecode(value) : value;
        }

        /// <summary>Older layouts become views marked as layouts.</summary>
        private static string UpgradeLayouts(string layouts)
        {
            try
            {
                var arr = System.Text.Json.Nodes.JsonNode.Parse(layouts) as System.Text.Json.Nodes.JsonArray;
                if (arr == null)
                    return "[]";
                foreach (var n in arr)
                {
                    if (n is System.Text.Json.Nodes.JsonObject o)
                        o["isLayout"] = true;
                }
                return arr.ToJsonString();
            }
            catch (JsonException)
            {
                return "[]";
            }
        }

        /// <summary>Older views are kept when they are a JSON list, else dropped.</summary>
        private static string UpgradeViews(string views, objects objs)
        {
            try
            {
                return System.Text.Json.Nodes.JsonNode.Parse(views ?? "") is System.Text.Json.Nodes.JsonArray ? views : "[]";
            }
            catch (JsonException)
            {
                return "[]";
            }
        }

        /// <summary>True when the schedule already has an entry doing the same thing at the same time.</summary>
        public static bool ScheduleExists(objectsScheduleEntry e)
        {
            return _schedule.Any(p => p.objecttypeid == e.objecttypeid && p.objectid == e.objectid && p.time == e.time &&
                                     p.typeid == e.typeid && p.daysofweek == e.daysofweek && p.parameter == e.parameter);
        }

        /// <summary>Stores one kind of user setting (views, plans, filters, key map) for a user.</summary>
        public static void UserSettingsUpdate(string userident, string json, UserSettingsType type)
        {
            var us = UserSettings(userident);
            switch (type)
            {
                case UserSettingsType.Views:
                    us.Views = json;
                    break;
                case UserSettingsType.Plans:
                    us.Plans = json;
                    break;
                case UserSettingsType.Filters:
                    us.Filters = json;
                    break;
                case UserSettingsType.KeyMap:
                    us.KeyMap = json;
                    break;
            }
            SaveObjectsSchedule();
        }

        /// <summary>Applies the profile named in the configuration when it differs from the one applied last.</summary>
        public static void UpdateProfile()
        {
            if (!GotConf || _loadingObjects != 0)
                return;
            int want = Conf.LastProfileID;
            if (want != _lastProfile && want > -1 && want < _profiles.Count)
                ApplyProfile(want);
        }

        /// <summary>Starts the RTMP streams set to stream on load.</summary>
        public static async Task InitRTMPStreams()
        {
            foreach (var svr in Conf.RTMPServers ?? new List<configurationRTMPServer>())
            {
                if (!svr.StreamOnLoad || string.IsNullOrEmpty(svr.URL) || string.IsNullOrEmpty(svr.ActiveConfig))
                    continue;
                try
                {
                    await RealTime.RTMPLiveStreamManager.AddStream(new RealTime.RtmpLiveStream(RTMPSize(svr.Resolution), svr.ActiveConfig, svr), svr).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, null, nameof(InitRTMPStreams));
                }
            }
        }

        /// <summary>Runs a user command file given in a command string ("...executecmd&amp;id=N").</summary>
        public static Task ExecuteUserCommand(string command)
        {
            if (!int.TryParse(GetVar(command, "id", "-1"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                id = -1;
            return Helper.ExecuteCommand(id);
        }

        #endregion

        #region storage

        /// <summary>True for a Windows network path (\\server\share).</summary>
        public static bool IsNetworkPathWindows(string path)
        {
            return IsWindows && !string.IsNullOrEmpty(path) && path.StartsWith(@"\\", StringComparison.Ordinal);
        }

        /// <summary>Connects a media folder on a Windows network share with its credentials.</summary>
        public static void CreateNetworkShare(configurationDirectory dir)
        {
            if (dir == null || !IsNetworkPathWindows(dir.Entry) || string.IsNullOrEmpty(dir.Username))
                return;
            string share = ShareRoot(dir.Entry);
            string pass = EncDec.DecryptData(dir.Password, Conf.UniqueID) ?? dir.Password ?? "";
            RunNet("use \"" + share + "\" /user:\"" + dir.Username + "\" \"" + pass + "\" /persistent:no");
        }

        /// <summary>Disconnects a media folder's Windows network share.</summary>
        public static void DeleteNetworkShare(configurationDirectory dir)
        {
            if (dir == null || !IsNetworkPathWindows(dir.Entry))
                return;
            RunNet("use \"" + ShareRoot(dir.Entry) + "\" /delete /y");
        }

        private static string ShareRoot(string path)
        {
            var parts = path.TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length >= 2 ? @"\\" + parts[0] + @"\" + parts[1] : path;
        }

        private static void RunNet(string args)
        {
            try
            {
                using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("net", args) { UseShellExecute = false, CreateNoWindow = true });
                p?.WaitForExit(20000);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, "NetworkShare");
            }
        }

        /// <summary>
        /// The fixed folder of an archive path template: the folders before the first {token}
        /// ("" when the template starts with a token).
        /// </summary>
        public static string ArchiveCleanRoot(string template)
        {
            if (string.IsNullOrWhiteSpace(template))
                return "";
            int brace = template.IndexOf('{');
            string root = brace < 0 ? template : template.Substring(0, brace);
            int sep = Math.Max(root.LastIndexOf('/'), root.LastIndexOf('\\'));
            if (brace >= 0)
                root = sep < 0 ? "" : root.Substring(0, sep + 1);
            return root.Trim();
        }

        /// <summary>
        /// True when a storage folder can be used: an absolute path (tokens allowed when
        /// allowTemplate) whose fixed part exists or can be created.
        /// </summary>
        public static bool ValidateStorageDir(string path, bool allowTemplate)
        {
            if (string.IsNullOrWhiteSpace(path))
                return true;
            string root = allowTemplate ? ArchiveCleanRoot(path) : path;
            if (root.Length == 0 || !Path.IsPathRooted(root) || (!allowTemplate && path.Contains('{')))
                return false;
            try
            {
                Directory.CreateDirectory(root);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Storage folder " + root + " is not usable: " + ex.Message, null, nameof(ValidateStorageDir));
                return false;
            }
        }

        #endregion

        #region summary icons

        /// <summary>An on/off icon for the summary page.</summary>
        public static string EnabledDisabledIcon(bool enabled, bool showOff, string lc)
        {
            if (enabled)
                return "<i class=\"fas fa-check-circle text-success me-1\" title=\"" + WebUtility.HtmlEncode(LocRm.GetString("enabled", lc, "Enabled")) + "\"></i>";
            return showOff ? "<i class=\"fas fa-times-circle text-secondary me-1\" title=\"" + WebUtility.HtmlEncode(LocRm.GetString("disabled", lc, "Disabled")) + "\"></i>" : "";
        }

        /// <summary>The storage management icon: managed by the device, by its folder, or not at all.</summary>
        public static string StorageStatusIcon(bool deviceManaged, bool folderManaged, string lc)
        {
            if (deviceManaged)
                return EnabledDisabledIcon(true, true, lc);
            if (folderManaged)
                return "<i class=\"fas fa-folder text-success me-1\" title=\"" + WebUtility.HtmlEncode(LocRm.GetString("managedbydirectory", lc, "Managed by storage folder")) + "\"></i>";
            return EnabledDisabledIcon(false, true, lc);
        }

        #endregion

        #region camera lists

        private static List<ManufacturersManufacturer> _sources;
        private static List<PTZSettingsCamera> _ptzs;
        private static devices _networkDevices;

        /// <summary>The camera makes and their stream addresses (the embedded sources list).</summary>
        public static List<ManufacturersManufacturer> Sources
        {
            get
            {
                if (_sources == null)
                {
                    List<ManufacturersManufacturer> list = null;
                    try
                    {
                        string json = Helper.GetResourceText("sources.json");
                        if (json != null)
                            list = Json.Deserialize<Manufacturers>(json)?.Manufacturer;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex, null, nameof(Sources));
                    }
                    _sources = list ?? new List<ManufacturersManufacturer>();
                }
                return _sources;
            }
        }

        /// <summary>The PTZ command sets by camera make (the embedded PTZ list).</summary>
        public static List<PTZSettingsCamera> PTZs
        {
            get
            {
                if (_ptzs == null)
                {
                    List<PTZSettingsCamera> list = null;
                    try
                    {
                        string json = Helper.GetResourceText("PTZ.json");
                        if (json != null)
                            list = Json.Deserialize<PTZSettings>(json)?.Camera;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex, null, nameof(PTZs));
                    }
                    _ptzs = list ?? new List<PTZSettingsCamera>();
                }
                return _ptzs;
            }
        }

        /// <summary>Every make and model pair of the sources list.</summary>
        public static List<MakeModel> MakeModelsList => Sources
            .SelectMany(m => (m.url ?? new List<ManufacturersManufacturerUrl>()).Select(u => new MakeModel(m.name ?? "", u.version ?? "")))
            .GroupBy(mm => mm.Text).Select(g => g.First()).ToList();

        /// <summary>The makes of the sources list.</summary>
        public static List<string> MakesList => Sources.Select(m => m.name ?? "").Where(n => n.Length > 0).Distinct().OrderBy(n => n).ToList();

        /// <summary>The models the sources list has for a make.</summary>
        public static List<string> ModelsList(string make)
        {
            var m = Sources.FirstOrDefault(p => string.Equals(p.name, make, StringComparison.OrdinalIgnoreCase));
            return (m?.url ?? new List<ManufacturersManufacturerUrl>()).Select(u => u.version ?? "").Where(v => v.Length > 0).Distinct().OrderBy(v => v).ToList();
        }

        /// <summary>The network devices of the last scan (XML/NetworkDeviceList.json).</summary>
        public static devices NetworkDeviceList
        {
            get
            {
                if (_networkDevices == null)
                {
                    try
                    {
                        _networkDevices = DataConverter.Conversions.ConvertToNetworkDevices(AppDataPath);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex, null, nameof(NetworkDeviceList));
                    }
                    _networkDevices ??= new devices();
                    _networkDevices.device ??= new List<device>();
                }
                return _networkDevices;
            }
            set => _networkDevices = value;
        }

        #endregion

        #region form merges

        // The forms carry "PLACEHOLDER" (quoted) where a list goes; it is replaced by a JSON array.
        private static string MergeList(string json, string placeholder, IEnumerable<string> items)
        {
            if (json == null)
                return null;
            return json.Replace("\"" + placeholder + "\"", "[" + string.Join(",", items) + "]");
        }

        private static string Option(string text, string value, bool translate = false)
        {
            return "{\"text\":" + JsonSerializer.Serialize(text ?? "") + ",\"value\":" + JsonSerializer.Serialize(value ?? "") + (translate ? "" : ",\"noTranslate\":true") + "}";
        }

        /// <summary>Puts a banner (template with {0} for the text) at "KEY" in a form, or nothing when hide is set.</summary>
        public static string MergeBanner(string json, string key, string bannerTemplate, bool hide, string text)
        {
            if (json == null)
                return null;
            string banner = hide ? "" : string.Format(CultureInfo.InvariantCulture, bannerTemplate ?? "{0}", text ?? "");
            return json.Replace("\"" + key + "\"", JsonSerializer.Serialize(banner));
        }

        /// <summary>The GPUs of this machine at "GPUDEVICES".</summary>
        public static string MergeGPUDevices(string json)
        {
            var gpus = GpuDetector.Detect();
            return MergeList(json, "GPUDEVICES", gpus.Select((g, i) => Option(g.Name, i.ToString(CultureInfo.InvariantCulture))));
        }

        /// <summary>The video encoders FFmpeg offers at "GPUENCODERS" (with a default entry first when asked; only hardware ones when asked).</summary>
        public static string MergeGPUEncoders(string json, string lc, bool withDefault, bool hardwareOnly)
        {
            var items = new List<string>();
            if (withDefault)
                items.Add(Option(LocRm.GetString("default", lc, "Default"), ""));
            items.AddRange(EncoderInfo.EncoderList.Where(e => !hardwareOnly || !string.IsNullOrEmpty(e.HWName)).Select(e => Option(e.FullName, e.FullName)));
            return MergeList(json, "GPUENCODERS", items);
        }

        /// <summary>The hardware decoders at "GPUDECODERS", after a none entry.</summary>
        public static string MergeGPUDecoders(string json, string lc)
        {
            var items = new List<string> { Option(LocRm.GetString("none", lc, "None"), "") };
            items.AddRange(HWDecoders.Keys.OrderBy(k => k).Select(k => Option(k, k)));
            return MergeList(json, "GPUDECODERS", items);
        }

        /// <summary>The encoders live streams can use at "RTCENCODERS".</summary>
        public static string MergeRTCEncoders(string json)
        {
            return MergeList(json, "RTCENCODERS", EncoderInfo.EncoderList.Select(e => Option(e.FullName, e.FullName)));
        }

        /// <summary>The interface languages at "LANGUAGES".</summary>
        public static string MergeLanguages(string json)
        {
            return MergeList(json, "LANGUAGES", LocRm.AvailableLanguages.OrderBy(l => l.name).Select(l => Option(l.name, l.culturecode)));
        }

        /// <summary>The speech voices at "VOICES": only the default, as voices come with the account service.</summary>
        public static string MergeVoices(string json)
        {
            return MergeList(json, "VOICES", new[] { Option("Default", "") });
        }

        /// <summary>The installed fonts at "FONTS".</summary>
        public static string MergeFonts(string json)
        {
            return MergeList(json, "FONTS", FontUtilities.AvailableFonts.Select(f => Option(f, f)));
        }

        /// <summary>The profiles at "PROFILES" (value: the index).</summary>
        public static string MergeProfiles(string json)
        {
            return MergeList(json, "PROFILES", _profiles.Select((p, i) => Option(p.name, i.ToString(CultureInfo.InvariantCulture))));
        }

        /// <summary>The assistant's rules at "ASSISTANTRULES".</summary>
        public static string MergeAssistantRules(string json, string lc)
        {
            if (json == null)
                return null;
            var rules = System.Text.Json.Nodes.JsonNode.Parse(Objects.Helpers.AssistantRules.ListJson())?["rules"];
            return json.Replace("\"ASSISTANTRULES\"", rules?.ToJsonString() ?? "[]");
        }

        /// <summary>A device's actions at "ACTIONS": ident, summary and whether each is on.</summary>
        public static string MergeActions(string json, int ot, int oid, string lc)
        {
            var io = GetControl(ot, oid);
            var items = _actions.Where(a => a.objecttypeid == ot && a.objectid == oid)
                .Select(a => "{\"ident\":" + JsonSerializer.Serialize(a.ident) + ",\"text\":" + JsonSerializer.Serialize(Helper.ActionSummary(a, lc, io, false)) +
                             ",\"active\":" + (a.active ? "true" : "false") + "}");
            return MergeList(json, "ACTIONS", items);
        }

        /// <summary>The actions a device's schedule can switch or run at "SCHEDULEACTIONS" (its own and the deviceless ones).</summary>
        public static string MergeScheduleActions(string json, int ot, int oid, string lc)
        {
            var io = GetControl(ot, oid);
            var items = _actions.Where(a => (a.objecttypeid == ot && a.objectid == oid) || AlertProcessor.IsDeviceless(a))
                .Select(a => Option(string.IsNullOrEmpty(a.name) ? Helper.ActionSummary(a, lc, io, false) : a.name, a.ident));
            return MergeList(json, "SCHEDULEACTIONS", items);
        }

        /// <summary>A device's schedule entries at "SCHEDULE".</summary>
        public static string MergeSchedule(string json, int ot, int oid, string lc)
        {
            var items = _schedule.Where(e => e.objecttypeid == ot && e.objectid == oid).Select(e => JsonSerializer.Serialize(e));
            return MergeList(json, "SCHEDULE", items);
        }

        /// <summary>A camera's PTZ schedule entries at "PTZSCHEDULE".</summary>
        public static string MergePTZSchedule(string json, Camera cam, string lc)
        {
            var entries = cam?.CameraObject.ptzschedule?.entries ?? new List<objectsCameraPtzscheduleEntry>();
            return MergeList(json, "PTZSCHEDULE", entries.Select(e => JsonSerializer.Serialize(e)));
        }

        /// <summary>A camera's PTZ patrol steps at "PTZPATROL".</summary>
        public static string MergePTZPatrol(string json, Camera cam, string lc)
        {
            var entries = cam?.CameraObject.ptzpatrol?.entries ?? new List<objectsCameraPtzpatrolEntry>();
            return MergeList(json, "PTZPATROL", entries.Select(e => JsonSerializer.Serialize(e)));
        }

        /// <summary>A camera's PTZ commands and presets at "PTZCOMMANDS", the selected one marked.</summary>
        public static string MergePTZCommands(string json, Camera cam, string selected = "")
        {
            var names = cam == null ? new List<string>() : Objects.Helpers.RuleOptions.PtzCommands(cam);
            return MergeList(json, "PTZCOMMANDS", names.Select(n => "{\"text\":" + JsonSerializer.Serialize(n) + ",\"value\":" + JsonSerializer.Serialize(n) +
                                                                   ",\"noTranslate\":true" + (n == selected ? ",\"selected\":true" : "") + "}"));
        }

        /// <summary>A camera's PTZ commands at "PTZCOMMANDS" for the control pad (name and command).</summary>
        public static string MergePTZCommandsWithImages(string json, Camera cam)
        {
            var names = cam == null ? new List<string>() : Objects.Helpers.RuleOptions.PtzCommands(cam);
            return MergeList(json, "PTZCOMMANDS", names.Select(n => "{\"name\":" + JsonSerializer.Serialize(n) + ",\"command\":" + JsonSerializer.Serialize(n) + "}"));
        }

        #endregion

        #region account service

        /// <summary>
        /// Nest camera streams are looked up through the vendor's account service, which this
        /// server does not reach: the answer is an error object (as JSON text) saying so.
        /// </summary>
        public static Task<string> GetNestStreamUri(string url)
        {
            Logger.LogWarning("Nest streams need the account service, which is not available", null, nameof(GetNestStreamUri));
            return Task.FromResult(JsonSerializer.Serialize(new { error = "Nest streams need the account service, which is not available" }));
        }

        #endregion

        #region restarts and resets

        /// <summary>Restarts the program (after a change that needs a new process): shuts down with the Restart reason.</summary>
        public static void RestartWatcher()
        {
            Logger.LogSystem("Restarting", nameof(RestartWatcher));
            new Thread(() => Threads.ShutDown(ShutdownReason.Restart)) { IsBackground = true, Name = "Restart" }.Start();
        }

        /// <summary>Puts MJPEG size settings that are not "WxH" back to their defaults.</summary>
        public static void ResetMJPEGSizes()
        {
            if (!IsSize(Conf.MaxMJPEGSize))
                Conf.MaxMJPEGSize = "1920x1080";
            if (!IsSize(Conf.DefaultMJPEGSize))
                Conf.DefaultMJPEGSize = "320x240";
        }

        private static bool IsSize(string s)
        {
            var p = (s ?? "").Split('x');
            return p.Length == 2 && int.TryParse(p[0], out int w) && int.TryParse(p[1], out int h) && w > 0 && h > 0;
        }

        #endregion
    }
}
