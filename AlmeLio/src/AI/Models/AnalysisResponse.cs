/*
 * Plain data classes for the JSON replies of an AI server's status, settings and module listing
 * endpoints. AnalysisResponse holds one AIStatus per module; MainModel pairs environment variables
 * with Settings; ModuleInfo lists AIModule catalogue entries with their latest release and release
 * history; SettingsResponse wraps per-module Settings2. None of them holds any logic.
 */
using System;
using System.Collections.Generic;

namespace AlmeLio.AI.Models
{
    /// <summary>
    /// success flag plus one status record per module in statuses.
    /// </summary>
    public class AnalysisResponse
    {
        public bool success { get; set; }
        public List<AIStatus> statuses { get; set; }
    }
    public class AIStatus
    {
        public string moduleId { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Nullable, so a missing or null timestamp binds without error and stays null.
        /// </summary>
        public DateTime? started { get; set; }
        public DateTime? lastSeen { get; set; }
        public string status { get; set; }
        /// <summary>
        /// Count of requests the module has handled, as reported by the server.
        /// </summary>
        public int processed { get; set; }
        public string executionProvider { get; set; }
        public string hardwareType { get; set; }
        public string startupSummary { get; set; }
        public string summary { get; set; }
    }
    /// <summary>
    /// Every entry is typed as string, including the port, device number, model size and flag-like
    /// values.
    /// </summary>
    public class EnvironmentVariables
    {
        public string CPAI_APPROOTPATH { get; set; }
        public string CPAI_PORT { get; set; }
        public string APPDIR { get; set; }
        public string CPAI_CUDA_DEVICE_NUM { get; set; }
        public string CUSTOM_MODELS_DIR { get; set; }
        public string MODELS_DIR { get; set; }
        public string MODEL_SIZE { get; set; }
        public string USE_CUDA { get; set; }
        public string YOLOV5_AUTOINSTALL { get; set; }
        public string YOLOV5_VERBOSE { get; set; }
        public string DATA_DIR { get; set; }
        public string MODE { get; set; }
        public string PROFILE { get; set; }
        public string PLATE_CONFIDENCE { get; set; }
        public string PROTOCOL_BUFFERS_PYTHON_IMPLEMENTATION { get; set; }
        public string NLTK_DATA { get; set; }

    }
    /// <summary>
    /// Internal to the assembly; combines environment variables with module Settings in one reply.
    /// </summary>
    class MainModel
    {
        public bool success { get; set; }
        public EnvironmentVariables environmentVariables { get; set; }
        public Settings settings { get; set; }
    }
    /// <summary>
    /// importance is object here, so any JSON type binds, whereas ModuleRelease.importance is a
    /// string.
    /// </summary>
    public class LatestRelease
    {
        public string moduleVersion { get; set; }
        /// <summary>
        /// List of version strings giving the server range a release supports.
        /// </summary>
        public List<string> serverVersionRange { get; set; }
        public string releaseDate { get; set; }
        public string releaseNotes { get; set; }
        public object importance { get; set; }
    }
    /// <summary>
    /// Catalogue entry for one module: install state, download count and the release history in
    /// moduleReleases.
    /// </summary>
    public class AIModule
    {
        public string downloadUrl { get; set; }
        public string status { get; set; }
        public bool isDownloadable { get; set; }
        public int downloads { get; set; }
        public string currentInstalledVersion { get; set; }
        public LatestRelease latestRelease { get; set; }
        public bool valid { get; set; }
        public string moduleId { get; set; }
        public string name { get; set; }
        public List<string> platforms { get; set; }
        public string description { get; set; }
        public string version { get; set; }
        public PublishingInfo publishingInfo { get; set; }
        public List<ModuleRelease> moduleReleases { get; set; }
        public string license { get; set; }
        public string licenseUrl { get; set; }
        public bool preInstalled { get; set; }
    }
    public class ModuleRelease
    {
        public string moduleVersion { get; set; }
        public List<string> serverVersionRange { get; set; }
        public string releaseDate { get; set; }
        public string releaseNotes { get; set; }
        public string importance { get; set; }
    }
    public class PublishingInfo
    {
        public string description { get; set; }
        public string stack { get; set; }
        public string bollocks { get; set; }
    }
    public class ModuleInfo
    {
        public bool success { get; set; }
        public List<AIModule> modules { get; set; }
    }
    /// <summary>
    /// parallelism is an int here; halfPrecision is kept as a string.
    /// </summary>
    public class Settings
    {
        public bool autostart { get; set; }
        public bool enableGPU { get; set; }
        public int parallelism { get; set; }
        public int postStartPauseSecs { get; set; }
        public string halfPrecision { get; set; }
    }

    /// <summary>
    /// Reply to a per-module settings request, using Settings2 rather than Settings.
    /// </summary>
    class SettingsResponse
    {
        public Settings2 settings { get; set; }
        public bool success { get; set; }
        public string message { get; set; }
        public string moduleId { get; set; }
        public string name { get; set; }
        public string error { get; set; }
        public string version { get; set; }
        public string currentInstalledVersion { get; set; }
        public string description { get; set; }
        public bool updateAvailable { get; set; }
        public bool installed { get; set; }
        public string status { get; set; }
    }
    class Settings2
    {
        public bool autostart { get; set; }
        public bool enableGPU { get; set; }
        /// <summary>
        /// Typed bool here, whereas Settings.parallelism is an int.
        /// </summary>
        public bool parallelism { get; set; }
        public int postStartPauseSecs { get; set; }
    }
}
