/*
 * Builds and persists the process-wide configuration. The Conf getter loads config.json once under
 * a lock, retrying I/O failures and exiting the process if they persist. It then fills missing
 * sections with defaults, migrates legacy fields, checks media folders, moves license details into
 * license.json through the Identity members, and saves the result before publishing it for
 * lock-free reads. SaveConfig either flags a deferred save or serializes a snapshot under the same
 * lock and hands it to WriteConfigFile, whose sequence check stops an older snapshot overwriting a
 * newer one. ReloadConfig clears the cached configuration so the next read rebuilds it.
 */
using AlmeLio.DataConverter;
using AlmeLio.RealTime;
using AlmeLio.Utilities;
using ConfigurationData;
using AlmeLio.Enums;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio
{
    public static partial class Statics
    {
        // Set only once the configuration has been fully built, so readers outside the lock never
        // see a partly built one.
        private static volatile ConfigurationData.configuration _confLoaded;

        /// <summary>
        /// Loads configuration data from previous configurationdata class
        /// And does some sanity checks
        /// </summary>
        public static ConfigurationData.configuration Conf
        {
            get
            {
                // This check runs without the lock for speed and only sees a fully built
                // configuration. The second check inside the lock stops two threads from building
                // the configuration twice.
                var loaded = _confLoaded;
                if (loaded != null)
                    return loaded;

                // Reads of Conf made further down this build, such as Conf.RTMP and Conf.UniqueID,
                // come back through here on the same thread and get the partly built _conf from
                // the inner check below.
                using (_lock.EnterScope())
                {
                    // Check inside the lock again in case
                    // it was set while we waited
                    if (_conf != null)
                        return _conf;

                    // Turns the dotted product version into an integer by dropping the dots, so
                    // "1.2.3" gives 123. A version holding anything other than digits and dots
                    // makes Convert.ToInt32 throw out of this getter. The version-gated migrations
                    // below compare stored versions in this form.
                    int v = Convert.ToInt32(Statics.ProductVersion.Replace(".", ""));

                    // Up to three attempts, and only IOException is retried. If every attempt
                    // fails, configIoException holds the last error and the process exits below.
                    int attempts = 0;
                    Exception configIoException = null;
                    while (attempts < 3)
                    {
                        try
                        {
                            _conf = Conversions.GetConfiguration();
                            configIoException = null;
                            break;
                        }
                        catch (IOException ioex)
                        {
                            // transient I/O failure (stalled/disconnected network storage under the Media
                            // folder) - never fall through to a blank configuration (BUG-SP-0002)
                            configIoException = ioex;
                            Logger.LogException(ioex, conf: false);
                            Logger.LogMessage("Retrying...");
                            attempts++;
                            if (attempts < 3)
                            {
                                // The delay blocks this thread while it still holds _lock, so
                                // every other first reader of Conf waits too. Three failures wait
                                // twice, 3 seconds in all, with no wait after the last one.
                                Task.Delay(1500).Wait();
                            }
                        }
                        catch (Exception excep)
                        {
                            // Any other exception ends the loop at once. configIoException keeps
                            // an I/O error from an earlier attempt, so an I/O failure followed by
                            // another exception still exits below.
                            Logger.LogException(excep, "LoadConfiguration");
                            break;
                        }
                    }

                    // FailClosedConfigLoad exits the process, so nothing after this runs when the
                    // configuration could not be read for I/O reasons.
                    if (_conf == null && configIoException != null)
                    {
                        FailClosedConfigLoad("config.json", configIoException);
                    }

                    // Reached when GetConfiguration returned null or threw a non-I/O error on the
                    // first attempt; the new object is stamped with the running version.
                    if (_conf == null)
                    {
                        _conf = new ConfigurationData.configuration
                        {
                            Version = v
                        };
                    }

                    // TurnOnly is forced off on every load whatever the file holds.
                    _conf.TurnOnly = false;

                    if (_conf.MQTT == null)
                        _conf.MQTT = new configurationMQTT();

                    if (_conf.Codec == "Unset")
                    {
                        _conf.Codec = "H264";
                    }

                    // Any port below 80, including an unset 0, is replaced with 3478.
                    if (_conf.TurnServerPort < 80)
                    {
                        _conf.TurnServerPort = 3478;
                    }

                    // default font can get out of sync when moving profiles
                    if (!FontUtilities.AvailableFonts.Contains(_conf.DefaultFont))
                    {
                        // Tries these names in order and takes the first one that is installed; if
                        // none is, the next block falls back further.
                        List<string> fonts = ["Verdana", "Arial", "Helvetica", "Geneva", "DejaVu Sans", "FreeMono"];
                        foreach (string fn in fonts)
                        {
                            if (FontUtilities.AvailableFonts.Contains(fn))
                            {
                                _conf.DefaultFont = fn;
                                break;
                            }
                        }
                    }
                    if (!FontUtilities.AvailableFonts.Contains(_conf.DefaultFont))
                    {
                        try
                        {
                            // First throws when AvailableFonts is empty; the catch logs it and
                            // leaves DefaultFont at its unavailable value.
                            _conf.DefaultFont = FontUtilities.AvailableFonts.First();
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex, conf: false);
                        }
                    }

                    if (_conf.JPEGQuality == 0)
                        _conf.JPEGQuality = 75;


                    // An empty FillMode is derived from the older MaintainAR flag: true gives
                    // "center", false gives "fill".
                    if (string.IsNullOrEmpty(_conf.FillMode))
                        _conf.FillMode = _conf.MaintainAR ? "center" : "fill";

                    if (_conf.FTPServers == null)
                        _conf.FTPServers = [];

                    if (_conf.AIServers == null)
                    {
                        // Builds a one-entry AIServers list from the older single-server
                        // DeepStackAI fields, with a new random ident; without a URL the list
                        // starts empty.
                        if (!String.IsNullOrEmpty(_conf.DeepStackAIURL))
                        {
                            var cas = new configurationAIServer
                            {
                                ident = System.Guid.NewGuid().ToString(),
                                APIKey = _conf.DeepStackAIAPIKey,
                                RetryDelay = _conf.DeepStackAIRetryDelay,
                                Timeout = _conf.DeepStackTimeout,
                                URL = _conf.DeepStackAIURL
                            };
                            _conf.AIServers = [cas];
                        }
                        else
                        {
                            _conf.AIServers = [];
                        }
                    }

                    if (_conf.AIModels == null)
                        _conf.AIModels = [];

                    if (_conf.RTMPServers == null)
                    {
                        // RTMP is created here when missing because its URL is read next. The
                        // entry below copies the remaining settings through Conf, which during
                        // this build returns this same _conf.
                        if (_conf.RTMP == null)
                            _conf.RTMP = new configurationRTMP();

                        if (!String.IsNullOrEmpty(_conf.RTMP.URL))
                        {
                            var caS = new configurationRTMPServer
                            {
                                ident = System.Guid.NewGuid().ToString(),
                                URL = _conf.RTMP.URL,
                                Audio = Conf.RTMP.Audio,
                                Framerate = Conf.RTMP.Framerate,
                                UseGpu = Conf.RTMP.UseGpu,
                                MaxDuration = Conf.RTMP.MaxDuration,
                                Resolution = Conf.RTMP.Resolution,
                                Quality = Conf.RTMP.Quality,
                                StreamKey = Conf.RTMP.StreamKey
                            };
                            _conf.RTMPServers =
                            [
                                caS
                            ];
                        }
                        else
                        {
                            _conf.RTMPServers = [];
                        }
                    }

                    // An empty UniqueID, or one found in BlockUniqueIDList, gets a new GUID. Only
                    // the empty case sets EnforceLicenseCapLocally; a blocked ID is replaced
                    // without it. This runs before the user migration below, which encrypts the
                    // legacy password with UniqueID as the key and stamps users with it.
                    if (
                        string.IsNullOrEmpty(Conf.UniqueID) ||
                        BlockUniqueIDList.Contains(Conf.UniqueID)
                    )
                    {
                        if (string.IsNullOrEmpty(Conf.UniqueID))
                        {
                            // No UniqueID - generate a new one and flag for re-licensing
                            _conf.EnforceLicenseCapLocally = true;
                        }
                        _conf.UniqueID = System.Guid.NewGuid().ToString();
                    }

                    // Must run before the SaveConfig call further down. It sets License and
                    // UserIdent on _conf from license.json, so SyncIdentityFrom inside that save
                    // sees matching values instead of copying the config's values over
                    // license.json.
                    ApplyIdentity(_conf);


                    if (_conf.Cloud == null)
                        _conf.Cloud = new configurationCloud();

                    // A missing Logging section gets these defaults, with logging enabled.
                    if (_conf.Logging == null)
                        _conf.Logging = new configurationLogging() { LogWebRTCLevel = 5, LogFFMPEGLevel = -8, LogLevel = 4, Enabled = true };

                    if (_conf.OpenAI == null)
                        _conf.OpenAI = new configurationOpenAI();

                    if (_conf.DeepSeek == null)
                        _conf.DeepSeek = new configurationDeepSeek();

                    if (_conf.Claude == null)
                        _conf.Claude = new configurationClaude();

                    if (_conf.DoubleTake == null)
                        _conf.DoubleTake = new configurationDoubleTake();

                    if (_conf.Gemini == null)
                        _conf.Gemini = new configurationGemini();

                    // Together with the Version < 7900 check further down, a config saved at 7900
                    // or later ends with "v1" here. An older config's "v1beta" goes to "v1" here
                    // and back to "v1beta" there, and an older "v1" also ends as "v1beta".
                    if (_conf.Gemini.Version == "v1beta")
                    {
                        _conf.Gemini.Version = "v1";
                    }

                    // The ?. with == true skips a null Model; any model name with this prefix is
                    // replaced with the fixed name.
                    if (_conf.Gemini.Model?.StartsWith("gemini-1.5") == true)
                    {
                        _conf.Gemini.Model = "gemini-2.5-flash";
                    }

                    if (_conf.VLLM == null)
                        _conf.VLLM = new configurationVLLM();

                    if (_conf.Ollama == null)
                        _conf.Ollama = new configurationOllama();

                    if (_conf.LMStudio == null)
                        _conf.LMStudio = new configurationLMStudio();

                    if (_conf.Permissions == null)
                        _conf.Permissions = new configurationPermissions { Cloud = "all" };

                    if (string.IsNullOrEmpty(_conf.VideoBackground))
                        _conf.VideoBackground = "255,255,255";

                    // A null or empty list gets one default entry under AppDataPath, with archive
                    // management off and ID 0.
                    if (_conf.MediaDirectories == null || _conf.MediaDirectories.Count == 0)
                    {
                        _conf.MediaDirectories =
                        [
                            new configurationDirectory
                            {
                                Entry = AppDataPath + "WebServerRoot" + DS + "Media" + DS,
                                MaxAge = 168,
                                EnableManagement = false,
                                MaxSize = 1000,
                                ArchiveDirectoryNew = "",
                                ID = 0
                            }
                        ];
                    }

                    if (_conf.Sections == null)
                        _conf.Sections = new configurationSection();


                    if (!IsWindows)
                    {
                        // not accessible on Linux at all so default to an accessible directory
                        for (int i = 0; i < _conf.MediaDirectories.Count; i++)
                        {
                            var dir = _conf.MediaDirectories[i];
                            var path = dir.Entry;
                            // Empty entries, and paths that neither start with "/" nor exist, are
                            // reset to the default media folder; for example "D:\Media\" is reset.
                            // A path starting with "/" is kept even when it does not exist yet.
                            if (string.IsNullOrEmpty(path) || (!path.StartsWith("/") && !Directory.Exists(path)))
                            {
                                dir.Entry = AppDataPath + "WebServerRoot" + DS + "Media" + DS;
                                Logger.LogError($"MEDIA PATH CHANGED: {path} is not usable on this platform (imported from a Windows config?). Now recording to {dir.Entry} - your original path was: {path}. Update it in Server Settings - Storage.");
                            }
                        }
                    }
                    // Only warns, without changing anything, when running in a container and the
                    // XML configuration folder is not on a persistent mount.
                    if (IsDocker && !IsPathOnPersistentMount(AppDataPath + "XML"))
                    {
                        Logger.LogError($"STORAGE WARNING: The configuration folder {AppDataPath}XML is not on a mounted docker volume. ALL SETTINGS (cameras, users, storage paths) will be LOST when this container is updated or recreated. Map a volume to this exact path (e.g. -v /path/on/host:{AppDataPath}XML).");
                    }
                    for (int i = 0; i < _conf.MediaDirectories.Count; i++)
                    {
                        string media = _conf.MediaDirectories[i].Entry;
                        try
                        {
                            Logger.LogMessage("Check " + media);
                            // Constructing a DirectoryInfo checks only the path string, not
                            // whether the directory exists, so this catch reports empty or
                            // malformed entries.
                            var di = new DirectoryInfo(media);
                        }
                        catch
                        {
                            Logger.LogError("Couldn't access " + media + " - Check it is valid and available. Recordings on this path may fail");
                        }
                        if (IsDocker && !IsPathOnPersistentMount(media))
                        {
                            Logger.LogError($"STORAGE WARNING: Media folder {media} is not on a mounted docker volume. Recordings saved there will be PERMANENTLY DELETED when this container is updated or recreated. Map a volume to this exact path (e.g. -v /path/on/host:{media}) or change this media folder (Server Settings - Storage) to a path that is mounted.");
                        }
                    }

                    if (_conf.Users == null)
                        _conf.Users = [];

                    // The first user is built from the legacy LocalUsername and LocalPassword only
                    // when no users exist. Both legacy fields are then blanked, so this migration
                    // runs once.
                    if (!string.IsNullOrEmpty(_conf.LocalUsername) && _conf.Users.Count == 0)
                    {
                        _conf.Users =
                        [
                            new configurationUser
                            {
                                ident = System.Guid.NewGuid().ToString(),
                                username = _conf.LocalUsername,
                                password = EncDec.EncryptData(_conf.LocalPassword, _conf.UniqueID),
                                isAdmin = true,
                                uniqueID = Conf.UniqueID
                            }
                        ];
                        _conf.LocalUsername = _conf.LocalPassword = "";
                    }
                    // A single remaining user is always made an admin.
                    if (_conf.Users.Count == 1)
                    {
                        _conf.Users[0].isAdmin = true;
                    }

                    try
                    {
                        // Only the first media directory is created when missing; the others are
                        // only checked above. A failure to create it is logged and loading
                        // continues.
                        if (!Directory.Exists(_conf.MediaDirectories[0].Entry))
                        {
                            var path = _conf.MediaDirectories[0].Entry;
                            Logger.LogError("Media directory could not be found (" + path + ")");
                            Logger.LogMessage("Trying to create it..");
                            Directory.CreateDirectory(path);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("Couldn't access " + _conf.MediaDirectories[0].Entry);
                        Logger.LogException(ex);
                    }

                    // Users saved without a uniqueID take the server's UniqueID.
                    foreach (configurationUser u in _conf.Users)
                    {
                        if (string.IsNullOrEmpty(u.uniqueID))
                        {
                            u.uniqueID = _conf.UniqueID;
                        }
                    }

                    foreach (configurationDirectory dir in _conf.MediaDirectories)
                    {
                        // Only a null ArchiveDirectoryNew is migrated. An older ArchiveDirectory
                        // without a placeholder gets "{DIR}" and a separator appended, so
                        // "/mnt/archive/" becomes "/mnt/archive/{DIR}/"; with no older value it
                        // becomes empty.
                        if (dir.ArchiveDirectoryNew == null)
                        {
                            if (!string.IsNullOrEmpty(dir.ArchiveDirectory))
                            {
                                dir.ArchiveDirectoryNew = dir.ArchiveDirectory;
                                if (!dir.ArchiveDirectoryNew.Contains('{'))
                                {
                                    dir.ArchiveDirectoryNew = dir.ArchiveDirectoryNew + "{DIR}" + DS;
                                }
                            }
                            else
                            {
                                dir.ArchiveDirectoryNew = "";
                            }
                        }
                    }

                    if (String.IsNullOrEmpty(_conf.MachineName.Trim()))
                        _conf.MachineName = System.Environment.MachineName ?? "Agent DVR";

                    // Covers configs that already had RTMPServers, since the RTMP default above
                    // only runs when RTMPServers was null.
                    if (_conf.RTMP == null)
                        _conf.RTMP = new configurationRTMP() { Audio = true, MaxDuration = 900, Resolution = "480p", StreamKey = "", URL = "" };

                    try
                    {
                        Logger.LogLevel = (LogLevels)_conf.Logging.LogLevel;
                    }
                    catch
                    {
                        Logger.LogLevel = LogLevels.Info;
                    }

                    foreach (configurationDirectory dir in _conf.MediaDirectories)
                    {
                        try
                        {
                            // Each directory is tried separately, so one failing share does not
                            // stop the others.
                            CreateNetworkShare(dir);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex, conf: false);
                        }
                    }

                    // An empty culture code takes the system culture name; SetCulture below may
                    // rewrite it to the canonical form.
                    if (string.IsNullOrEmpty(_conf.CultureCode))
                    {
                        _conf.CultureCode = SystemCultureName;
                    }

                    // A LogLevel of -1 is derived from the older Enabled flag: disabled gives
                    // Quiet, enabled gives Info.
                    if (_conf.Logging.LogLevel == -1)
                    {
                        // transition from old settings
                        if (!_conf.Logging.Enabled)
                        {
                            _conf.Logging.LogLevel = (int)LogLevels.Quiet;
                        }
                        else
                        {
                            _conf.Logging.LogLevel = (int)LogLevels.Info;
                        }
                    }

                    if (!string.IsNullOrEmpty(_conf.Cloud.AmazonS3))
                    {
                        // typo in property name in previous version
                        _conf.Cloud.S3 = _conf.Cloud.AmazonS3;
                        // Cleared after copying so this move only happens once.
                        _conf.Cloud.AmazonS3 = "";
                    }
                    if (string.IsNullOrEmpty(_conf.Cloud.S3Valid))
                    {
                        // An unset S3Valid becomes "yes" when an S3 value is present and "no"
                        // otherwise.
                        _conf.Cloud.S3Valid = string.IsNullOrEmpty(_conf.Cloud.S3) ? "no" : "yes";
                    }

                    if (_conf.LDAP == null)
                        _conf.LDAP = new configurationLDAP();
                    if (_conf.LDAP.Group == null)
                        _conf.LDAP.Group = [];

                    if (_conf.OAUTH2 == null)
                        _conf.OAUTH2 = new configurationOAuth2();
                    if (_conf.OAUTH2.Group == null)
                        _conf.OAUTH2.Group = [];

                    // Any STUN entry on port 19305 of that host is rewritten to port 19302.
                    _conf.STUNServers = _conf.STUNServers.Replace("google.com:19305", "google.com:19302");

                    // Existing users saved "v1" era Gemini config before SDK v2 (which needs v1beta);
                    // only migrate when nothing newer has been saved by the current versions
                    if (_conf.Version < 7900 && _conf.Gemini?.Version == "v1")
                    {
                        _conf.Gemini.Version = "v1beta";
                    }

                    if (_conf.Version < 7600)
                    {
                        // TLS validation was skipped for every connection until version 76; preserve that for upgrades
                        _conf.LDAP.ValidateCertificate = false;
                        _conf.MQTT.ValidateCertificate = false;
                        _conf.SMTPValidateCertificate = false;

                        Logger.LogMessage("Upgrade: TLS certificate validation left disabled for LDAP, MQTT and SMTP to match previous behaviour. Enable 'Validate Certificate' in each section's settings if your servers use trusted certificates.");
                    }

                    // SetCulture reads and writes _conf, so it must run after _conf is assigned.
                    SetCulture(_conf.CultureCode);

                    _lastProfile = _conf.LastProfileID;

                    // Writes the migrated configuration at once instead of flagging a deferred
                    // save. Fields changed after this point, such as the alert texts and Version,
                    // reach config.json on a later save.
                    SaveConfig(false, _conf);
                    GotConf = true;

                    // turnports is the span between the minimum and maximum TURN ports. A span
                    // below AudioLevelHistory only logs a warning.
                    int turnports = _conf.TurnServerMaxPort - _conf.TurnServerMinPort;
                    if (turnports < AudioLevelHistory)
                    {
                        Logger.LogError($"We STRONGLY recommend setting at least a 100 port range in server settings - local server - turn server min/ max port. Currently you only have {turnports} TURN ports available.");
                    }

                    if (string.IsNullOrEmpty(_conf.MailAlertBody))
                    {
                        _conf.MailAlertBody = "{EVENT} at {DATE} {TIME}: {SERVER} {NAME} {RECORDED} {PLUGIN} {TAGS}<br/>https://www.agentvendor.example";
                    }
                    // Square-bracket placeholders become braces, so "[NAME]" becomes "{NAME}";
                    // every other literal square bracket in these texts is converted too. A null
                    // subject or SMS text becomes empty first.
                    _conf.MailAlertBody = _conf.MailAlertBody.Replace("[", "{").Replace("]", "}");
                    _conf.MailAlertSubject = (_conf.MailAlertSubject ?? "").Replace("[", "{").Replace("]", "}");
                    _conf.SMSAlert = (_conf.SMSAlert ?? "").Replace("[", "{").Replace("]", "}");

                    // {OBJECTNAME} is an older placeholder spelling and is mapped to {NAME}.
                    _conf.MailAlertBody = _conf.MailAlertBody.Replace("{OBJECTNAME}", "{NAME}");
                    _conf.MailAlertSubject = _conf.MailAlertSubject.Replace("{OBJECTNAME}", "{NAME}");
                    _conf.SMSAlert = _conf.SMSAlert.Replace("{OBJECTNAME}", "{NAME}");
                    // Stamped after the version checks above so that they still compare the
                    // version that was loaded.
                    _conf.Version = v;

                    // just in case
                    if (_conf.NotifyEndpoint == null)
                        _conf.NotifyEndpoint = "";

                    // -1 = not yet chosen; recommend a preset once
                    if (_conf.Tuning == -1)
                    {
                        _conf.Tuning = TuningRecommender.Recommend();
                    }

                    // Published last. Until here other threads are held at the lock, and when they
                    // get in the inner check returns this _conf.
                    _confLoaded = _conf;
                }

                return _conf;
            }
        }

        /// <summary>
        /// Sets the shared Culture from code. It falls back to the current culture when
        /// _conf.CultureCode is empty or code is not a valid culture name, in which case the error
        /// is logged. It then writes the chosen culture's Name back to _conf.CultureCode, so
        /// "en-us" is stored as "en-US". _conf must already be set.
        /// </summary>
        public static void SetCulture(string code)
        {
            Culture = CultureInfo.CurrentCulture;
            if (!string.IsNullOrEmpty(_conf.CultureCode))
            {
                try
                {
                    Culture = new CultureInfo(code);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, conf: false);
                }
            }
            _conf.CultureCode = Culture?.Name ?? "";
        }

        /// <summary>
        /// Loads license.json lazily, once, under _identityLock, and caches it in _identity; a
        /// missing file gives an empty IdentityFile. Null fields become empty strings, so the
        /// comparisons in ApplyIdentity, SyncIdentityFrom and SaveServerKey never meet null. A read
        /// or parse failure still caches an empty object but marks identity unusable, so later
        /// migrations and saves leave license.json alone.
        /// </summary>
        private static Statics.IdentityFile Identity
        {
            get
            {
                using (_identityLock.EnterScope())
                {
                    if (_identity != null)
                        return _identity;

                    var loaded = new IdentityFile();
                    try
                    {
                        string path = System.IO.Path.Combine(AppDataPath + "XML" + DS, IdentityFileName);
                        if (File.Exists(path))
                        {
                            loaded = JsonSerializer.Deserialize<IdentityFile>(File.ReadAllText(path)) ?? new IdentityFile();
                        }
                    }
                    catch (Exception ex)
                    {
                        // leave _identityUsable false: falling back to config.json would be shadowed by empty values in license.json
                        Logger.LogException(ex, "Identity");
                        _identityUsable = false;
                    }
                    loaded.License ??= "";
                    loaded.UserIdent ??= "";
                    loaded.ServerKey ??= "";
                    _identity = loaded;
                    return _identity;
                }
            }
        }

        /// <summary>
        /// Writes the cached identity to license.json and reports success only when a read-back
        /// matches all three fields. It returns false without writing once identity is unusable.
        /// Any failure, a mismatch included, marks it unusable, after which SaveConfig no longer
        /// applies StripIdentityResolver. _identityLock is taken here and taken again by Identity
        /// on the same thread.
        /// </summary>
        private static bool SaveIdentity()
        {
            using (_identityLock.EnterScope())
            {
                var id = Identity;
                if (!_identityUsable)
                {
                    return false;
                }
                try
                {
                    string dir = AppDataPath + "XML" + DS;
                    Directory.CreateDirectory(dir);
                    SaveFileWithPermissions(dir, IdentityFileName, JsonSerializer.Serialize(id, new JsonSerializerOptions { WriteIndented = true }));
                    // verify before the caller clears config.json's copy, and use that read for the permissions chmod
                    string path = System.IO.Path.Combine(dir, IdentityFileName);
                    var written = JsonSerializer.Deserialize<IdentityFile>(File.ReadAllText(path));
                    bool ok = written != null && written.License == id.License && written.UserIdent == id.UserIdent && written.ServerKey == id.ServerKey;
                    // On non-Windows systems the verified file is narrowed to owner read and
                    // write. A chmod failure is only logged and does not turn success into
                    // failure.
                    if (ok && !IsWindows)
                    {
                        try
                        {
                            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                        }
                        catch (Exception chmodEx)
                        {
                            Logger.LogException(chmodEx, "Identity");
                        }
                    }
                    if (!ok)
                    {
                        Logger.LogError("license.json could not be written; the license stays in config.json", conf: false);
                        _identityUsable = false;
                    }
                    return ok;
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, "Identity");
                    _identityUsable = false;
                    return false;
                }
            }
        }

        // on first run after the upgrade, move the old license/ident out of config.json into license.json and clear them from the loaded config
        private static void ApplyIdentity(ConfigurationData.configuration c)
        {
            var id = Identity;
            if (!_identityUsable)
            {
                return;
            }
            bool changed = false;
            // Config values only fill empty identity fields, so when both files hold a license the
            // license.json value wins and replaces the config's value below. For example, an empty
            // license.json License and a config License "ABC" give "ABC" in both. ServerKey is
            // never taken from config.json.
            if (string.IsNullOrEmpty(id.License) && !string.IsNullOrEmpty(c.License))
            {
                id.License = c.License;
                changed = true;
            }
            if (string.IsNullOrEmpty(id.UserIdent) && !string.IsNullOrEmpty(c.UserIdent))
            {
                id.UserIdent = c.UserIdent;
                changed = true;
            }
            if (changed)
            {
                if (!SaveIdentity())
                {
                    // leave config.json's license alone and retry the migration on the next start
                    return;
                }
                Logger.LogSystem("License and account details moved from config.json to license.json");
            }

            // strip is true when config.json still carried either value, and a config save is then
            // flagged. The config object always ends up holding license.json's values.
            bool strip = !string.IsNullOrEmpty(c.License) || !string.IsNullOrEmpty(c.UserIdent);
            c.License = id.License;
            c.UserIdent = id.UserIdent;
            if (strip)
            {
                // schedule a config save (which now strips these and writes the clean config)
                SaveConfigRequested = true;
            }
        }

        // Keep license.json in step with whatever values are currently on the config object (service writing to it, API output, web remote setup)
        private static void SyncIdentityFrom(ConfigurationData.configuration c)
        {
            // Null values count as empty. Nothing is written when both values already match, so
            // routine config saves do not rewrite license.json.
            if (!_identityUsable || c == null)
            {
                return;
            }
            var id = Identity;
            string newLicense = c.License ?? "";
            string newUserIdent = c.UserIdent ?? "";
            if (newLicense == id.License && newUserIdent == id.UserIdent)
            {
                return;
            }
            id.License = newLicense;
            id.UserIdent = newUserIdent;
            SaveIdentity();
        }

        // node identity (X25519 private key, base64), generated server-side on first global node connect
        public static string ServerKey => Identity.ServerKey;

        /// <summary>
        /// A null key is stored as empty, and surrounding whitespace is trimmed. An unchanged key
        /// writes nothing. The in-memory key is updated even when SaveIdentity fails, so ServerKey
        /// returns the new value for the rest of the run.
        /// </summary>
        public static void SaveServerKey(string key)
        {
            key = key?.Trim() ?? "";
            var id = Identity;
            if (id.ServerKey == key)
            {
                return;
            }
            id.ServerKey = key;
            if (!SaveIdentity())
            {
                Logger.LogError("Server key could not be saved; it will be re-issued on the next connection");
            }
        }

        /// <summary>
        /// With request true, the default, this only sets SaveConfigRequested and returns true;
        /// nothing is written here. Otherwise it serializes c, or Conf when c is null, and writes
        /// it to config.json.
        /// </summary>
        public static bool SaveConfig(bool request = true, ConfigurationData.configuration c = null)
        {
            if (request)
            {
                SaveConfigRequested = true;
                return true;
            }
            c ??= Conf;

            string contents;
            long seq;
            // Serializing and taking the sequence number under _lock makes the sequence order
            // match the snapshot order. The file write happens after the lock is released, so a
            // stalled disk does not hold _lock.
            using (_lock.EnterScope())
            {
                // Cleared before the snapshot is taken, so a request made after this point sets
                // the flag again and is not lost.
                SaveConfigRequested = false;
                var jso = new JsonSerializerOptions { WriteIndented = true };
                if (_identityUsable)
                {
                    // StripIdentityResolver is applied only while license.json is usable;
                    // otherwise config.json is serialized with the default resolver.
                    jso.TypeInfoResolver = StripIdentityResolver;
                }
                contents = JsonSerializer.Serialize(c, jso);
                seq = ++_configSaveSeq;
            }
            // Runs after the snapshot, so license.json follows the values on c even when they are
            // left out of config.json.
            SyncIdentityFrom(c);
            return WriteConfigFile("config.json", contents, seq, ref _configWrittenSeq);
        }

        // A config file that cannot be read for I/O reasons (transient or permanent) must never be treated as
        // "first run": carrying on with a blank configuration would let the next save overwrite the real files (BUG-SP-0002).
        internal static void FailClosedConfigLoad(string filename, Exception ex)
        {
            string msg = "Cannot read " + filename + " (I/O error) - refusing to start with a blank configuration. Check the drive holding the Media/XML folder (disconnected network drive?) and restart. Exiting so the service manager can retry."; ;
            // Writes to both the log and standard error, then exits with ExitCodeConfigUnreadable;
            // control never returns to the caller.
            Logger.LogError(msg);
            Console.Error.WriteLine("FATAL: " + msg + (ex != null ? " Last error: " + ex.Message : ""));
            // no profiles / agent cache / video manager have started yet and no save loop is waiting to be disposed;
            // a non-zero exit lets manager launches detect the crash and relaunch after the stall clears
            Environment.Exit(ExitCodeConfigUnreadable);
        }

        /// <summary>
        /// Waits at most ConfigIoTimeoutMs for _configIoLock and returns false if a previous write
        /// still holds it. writtenSeq is passed by ref so the caller's counter records the last
        /// snapshot that was written.
        /// </summary>
        private static bool WriteConfigFile(string filename, string contents, long seq, ref long writtenSeq)
        {
            // a blocked write to a disconnected network drive holds the lock; skip rather than stack up more blocked calls
            if (!_configIoLock.TryEnter(ConfigIoTimeoutMs))
            {
                Logger.LogError("Skipped saving " + filename + " - a previous configuration write has not completed (storage stalled?)");
                return false;
            }
            try
            {
                // a stalled older write finishing after a newer one has saved must not clobber it with the older snapshot
                if (seq <= writtenSeq)
                {
                    return true;
                }
                string path = AppDataPath + "XML" + DS;
                // The current file is backed up before it is overwritten.
                BackupFile(path, filename);
                SaveFileWithPermissions(path, filename, contents);
                writtenSeq = seq;
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, conf: false);
                return false;
            }
            finally
            {
                _configIoLock.Exit();
            }
        }

        /// <summary>
        /// Overload for a full file path; it does nothing when the file does not exist.
        /// </summary>
        public static void BackupFile(string filepath)
        {
            if (File.Exists(filepath))
            {
                var f = new FileInfo(filepath);
                BackupFile(f.DirectoryName, f.Name);
            }
        }

        public static void BackupFile(string path, string filename)
        {
            string f = Path.Combine(path, filename);
            if (!File.Exists(f))
            {
                return;
            }

            // The suffix is the UTC day of the year padded to three digits, so the 45th day gives
            // config.json.045.bak. A second backup on the same day overwrites it, and so does a
            // backup on the same day a year later.
            var day = DateTime.UtcNow.DayOfYear.ToString("D3");
            string f2 = filename + "." + day + ".bak";
            string fp2 = Path.Combine(path, f2);
            File.Copy(f, fp2, true);
            FilePermissions.Set(path, f2, FilePermissionsType.ReadWrite);

            // Keeps the ten most recently written backups of this file and deletes the rest,
            // ignoring any delete failures.
            foreach (var fi in Directory.GetFiles(path, filename + ".*.bak").OrderByDescending(File.GetLastWriteTimeUtc).Skip(10))
            {
                try
                {
                    File.Delete(fi);
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Writes contents to filename.tmp and flushes it to disk. It then swaps the file in with
        /// File.Replace, or with File.Move when no target exists yet, so the target is only ever
        /// replaced by a fully written file. Failures are logged, not thrown.
        /// </summary>
        public static void SaveFileWithPermissions(string path, string filename, string contents)
        {
            string tempFile = Path.Combine(path, filename + ".tmp");
            string finalFile = Path.Combine(path, filename);
            try
            {
                using (var fs = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var sw = new StreamWriter(fs, Utf8NoBom))
                {
                    sw.Write(contents);
                    sw.Flush();
                    // Flush(true) also asks the operating system to write its own buffers to the
                    // device, not only the stream's buffers.
                    fs.Flush(true);
                }
                if (File.Exists(finalFile))
                {
                    // The null argument means File.Replace keeps no copy of the old file;
                    // BackupFile covers that for config files.
                    File.Replace(tempFile, finalFile, null);
                }
                else
                {
                    File.Move(tempFile, finalFile);
                }

                FilePermissions.Set(path, filename, FilePermissionsType.ReadWrite);
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to save " + filename + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Same write-then-swap sequence for callers that write raw bytes; on failure the temporary
        /// file is deleted.
        /// </summary>
        public static void SaveFileWithPermissions(string path, string filename, Action<Stream> writeAction)
        {
            string tempFile = Path.Combine(path, filename + ".tmp");
            string finalFile = Path.Combine(path, filename);

            try
            {
                using (var fs = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    writeAction(fs);
                    fs.Flush(true);
                }
                if (File.Exists(finalFile))
                {
                    File.Replace(tempFile, finalFile, null);
                }
                else
                {
                    File.Move(tempFile, finalFile);
                }

                FilePermissions.Set(path, filename, FilePermissionsType.ReadWrite);
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to save " + filename + ": " + ex.Message);

                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
        }

        /// <summary>
        /// Same sequence for text writers. The StreamWriter is flushed before the FileStream so
        /// that writeAction's buffered text reaches the disk.
        /// </summary>
        public static void SaveFileWithPermissions(string path, string filename, Action<StreamWriter> writeAction)
        {
            string tempFile = Path.Combine(path, filename + ".tmp");
            string finalFile = Path.Combine(path, filename);

            try
            {
                using (var fs = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var sw = new StreamWriter(fs, Utf8NoBom))
                {
                    writeAction(sw);
                    sw.Flush();
                    fs.Flush(true);
                }
                if (File.Exists(finalFile))
                {
                    File.Replace(tempFile, finalFile, null);
                }
                else
                {
                    File.Move(tempFile, finalFile);
                }

                FilePermissions.Set(path, filename, FilePermissionsType.ReadWrite);
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to save " + filename + ": " + ex.Message);

                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
        }

        /// <summary>
        /// Stops every RTMP live stream first, then clears both the published and the working
        /// configuration, so the next Conf read rebuilds from disk. _confLoaded is cleared first so
        /// the fast path stops returning the old object.
        /// </summary>
        public static async Task ReloadConfig()
        {
            await RTMPLiveStreamManager.StopStream("all").ConfigureAwait(false);
            _confLoaded = null;
            _conf = null;
        }
    }
}
