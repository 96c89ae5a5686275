using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;

namespace AlmeLio.AI.ONNX
{
    public static class ModelHelper
    {
        private const int MaxDownloadRetries = 3;

        /// <summary>
        /// Mirror used as a fallback when the primary download host is unreachable.
        /// </summary>
        private const string ModelMirrorBase =
            "https://github.com/example-org/agent-install-scripts/releases/download/rel-1/Models_";
        /// <summary>
        /// Per-model cooldown for failed downloads.
        /// </summary>
        private static readonly TimeSpan _downloadCooldown = TimeSpan.FromMinutes(10);

        private static bool _linuxLibsVerified = false;

        // Tracks last-failed-download time per model id.
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> _failedDownloads
            = new();

        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Threading.SemaphoreSlim> _downloadLocks = new();

        private static readonly Microsoft.ML.OnnxRuntime.DOrtLoggingFunction _ortLogger = (nint param, Microsoft.ML.OnnxRuntime.OrtLoggingLevel severity, string category, string logId, string codeLocation, string message) =>
        {
            // Map ONNX Runtime log levels to the application's Logger
            string msg = $"[ONNX {category}] {message}";

            switch (severity)
            {
                case Microsoft.ML.OnnxRuntime.OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR:
                case Microsoft.ML.OnnxRuntime.OrtLoggingLevel.ORT_LOGGING_LEVEL_FATAL:
                    Logger.LogError(msg);
                    break;
                case Microsoft.ML.OnnxRuntime.OrtLoggingLevel.ORT_LOGGING_LEVEL_WARNING:
                    Logger.LogWarning(msg);
                    break;
                default:
                    // Usually too noisy for production, but helpful for debugging
                    Logger.LogDebug(msg);
                    break;
            }
        };

        /// <summary>
        /// Version of the loaded ONNX Runtime managed assembly.
        /// </summary>
        public static string OrtVersion
        {
            get
            {
                var assembly = typeof(Microsoft.ML.OnnxRuntime.InferenceSession).Assembly;
                var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                if (informational != null)
                    return informational.InformationalVersion.Split('+')[0];
                // This fallback uses the assembly version's first three fields, for example 1.2.3.
                return assembly.GetName().Version.ToString(3);
            }
        }

        /// <summary>
        /// Returns a status string for UI display:
        ///   "ok"      — model file exists locally
        ///   "failed"  — download attempted recently and failed (within 10-min cooldown)
        ///   "downloading" — not local but no recent failure (will download on first use)
        /// </summary>
        public static string InstallState(ConfigurationData.configurationAIModel model)
        {
            // A null model or one with no file name is reported as "ok", because there is nothing
            // to install.
            if (model == null || string.IsNullOrEmpty(model.onnx)) return "ok";
            var fullPath = Path.Combine(ModelsPath, Path.GetFileName(model.onnx));
            if (File.Exists(fullPath)) return "ok";
            // _failedDownloads holds models whose last download failed on every URL; the entry is
            // cleared when a later download succeeds.
            if (_failedDownloads.ContainsKey(model.onnx)) return "failed";
            return "downloading";
        }

        /// <summary>
        /// Downloads a model from the given URLs, trying each in order with retries.
        /// Cleans up partial files on failure. After exhausting all attempts on a URL,
        /// moves to the next URL.
        /// </summary>
        private static async Task DownloadFileWithRetry(string[] urls, string outputPath, string modelId)
        {
            foreach (var url in urls)
            {
                for (int attempt = 1; attempt <= MaxDownloadRetries; attempt++)
                {
                    // Downloading into a separate .tmp file means a partial download never sits at
                    // outputPath, where File.Exists would treat it as installed.
                    var tempPath = outputPath + ".tmp";
                    try
                    {
                        // Clean up any prior partial file before attempt
                        if (File.Exists(tempPath))
                            File.Delete(tempPath);

                        RTCServer.SendToAll("Downloading " + modelId);
                        await OnixModelsClient.DownloadFileAsync(url, tempPath, false, null);

                        // Atomic-ish promote: rename tmp -> final only after download fully succeeds
                        if (File.Exists(outputPath))
                            File.Delete(outputPath);
                        File.Move(tempPath, outputPath);
                        _failedDownloads.TryRemove(modelId, out _);
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Always clean up the tmp file if it exists
                        try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }

                        if (attempt < MaxDownloadRetries)
                        {
                            // The back-off grows linearly: 2 s after the first failure and 4 s
                            // after the second. The last attempt on a URL does not wait before
                            // moving to the next URL.
                            var backoff = TimeSpan.FromSeconds(2 * attempt);
                            Logger.LogWarning($"[ONNX] Download attempt {attempt}/{MaxDownloadRetries} from {url} failed: {ex.Message}. Backing off {backoff.TotalSeconds}s.");
                            await Task.Delay(backoff);
                        }
                        else
                        {
                            Logger.LogWarning($"[ONNX] All {MaxDownloadRetries} attempts on {url} exhausted. Trying next fallback if available.");
                        }
                    }
                }
            }

            // This is reached only after every URL has failed all MaxDownloadRetries attempts.
            // With two URLs that is 6 attempts in total.
            _failedDownloads[modelId] = DateTime.UtcNow;
            throw new IOException($"Model download failed for {modelId} from all URLs ({string.Join(", ", urls)})");
        }

        private static bool? _isDirectMLCompatible;

        /// <summary>
        /// Checks if the current OS supports DirectML hardware acceleration.
        /// </summary>
        public static bool IsDirectMLCompatible()
        {
            // The result is computed once and cached. Concurrent first calls may each compute it,
            // but they always get the same value.
            if (!_isDirectMLCompatible.HasValue)
                _isDirectMLCompatible = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 18362);
            return _isDirectMLCompatible.Value;
        }

        static ModelHelper()
        {
            // On Windows older than build 18362 the constructor returns early. The ORT environment
            // is then never created here, and GetSessionForModel returns null.
            if (OperatingSystem.IsWindows() && !IsDirectMLCompatible())
            {
                Logger.LogWarning("OS too old for internal AI. AI features disabled.");
                return;
            }
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            {
                try
                {
                    // Must finish before OrtEnv.CreateInstance: CUDA/cuDNN DLL loading
                    // order is fixed once the native runtime initializes.
                    var accelerator = LinuxInstaller.CheckAndInstallGPULibrariesAsync("https://downloads.example/libs/").GetAwaiter().GetResult();
                    _linuxLibsVerified = true;
                    Logger.LogMessage($"[ONNX] Linux GPU library preflight completed before ORT environment initialization. Accelerator={accelerator}.");
                }
                catch (Exception ex)
                {
                    Logger.LogWarning($"[ONNX] Linux GPU library preflight failed before ORT environment initialization: {ex.Message}. GPU acceleration will not be enabled for this process.");
                    // The flag is set even on failure so the install is not retried per session.
                    // Whether GPU is then used depends on the provider files being present.
                    _linuxLibsVerified = true;
                }
            }
            try
            {
                // Initialize the ORT Environment with our custom logger
                var envOptions = new Microsoft.ML.OnnxRuntime.EnvironmentCreationOptions
                {
                    logId = "AlmeLio_AI",
                    logLevel = Microsoft.ML.OnnxRuntime.OrtLoggingLevel.ORT_LOGGING_LEVEL_INFO,
                    loggingFunction = _ortLogger
                };

                // CreateInstanceWithOptions has to run before anything else touches the ORT
                // environment, or the custom logger cannot be attached.
                Microsoft.ML.OnnxRuntime.OrtEnv.CreateInstanceWithOptions(ref envOptions);
                Logger.LogMessage("ONNX Environment initialized with custom logging.");
            }
            catch (Exception)
            {
                // Environment is likely already created elsewhere in the app.
                Logger.LogWarning("ONNX Environment already exists. Custom logging might not be attached.");
            }

            // Register OpenVINO via the plugin EP API for OpenVINO-capable hosts.
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux)
                && LinuxInstaller.CurrentAccelerator == HardwareAccelerator.OpenVino)
            {
                // The OpenVINO plugin needs the environment instance, so it is registered after
                // the environment is created.
                EnsureOpenVinoPluginRegistered();
            }
        }

        private static int modelVersion = 1;

        // Camera-affinity sharding. Everything below is keyed so that one
        // camera concentrates on the same InferenceSession as long as it has
        // room; when a session is full, the affinity map points the camera
        // at the next shard.
        private static int _maxCamerasPerSession = 5;
        private static int _shardSizeSnapshotted = 0;

        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _shardAssignments = new();
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _shardOccupancy = new();
        private static readonly System.Threading.Lock _shardAssignLock = new();

        // Sessions that were created on a GPU execution provider.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Microsoft.ML.OnnxRuntime.InferenceSession, object> _gpuSessions = new();
        private static readonly object _gpuMarker = new();
        private static int _gpuDisabled;

        private sealed class ResolvedKey
        {
            public string Key;
            public string FullPath;
            public bool UseGPU;
            public long CheckedTicks;
        }

        // Fast path: resolve file-lastwrite-based key once per 30s instead of
        // hitting File.GetLastWriteTimeUtc on every frame.
        private const int ResolvedKeyRefreshSeconds = 30;
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string modelIdent, bool useGPU, string deviceID, string cameraIdent), ResolvedKey> _resolvedKeys = new();

        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Lazy<Microsoft.ML.OnnxRuntime.InferenceSession>> _sessions = new();

        // Routes session construction through Lazy<InferenceSession> so that
        // concurrent callers for the same pool key share a single construction
        // instead of each building their own session.
        private static Microsoft.ML.OnnxRuntime.InferenceSession GetOrCreateSession(
            string key,
            string fullPath,
            bool useGPU,
            string deviceID)
        {
            // ExecutionAndPublication makes concurrent callers on the same key wait for one
            // construction. If the factory throws, the Lazy caches the exception, and every later
            // call on that key rethrows it until the entry is removed.
            return _sessions.GetOrAdd(
                key,
                _ => new Lazy<Microsoft.ML.OnnxRuntime.InferenceSession>(() =>
                {
                    var modelName = Path.GetFileName(fullPath);

                    if (useGPU)
                    {
                        Microsoft.ML.OnnxRuntime.SessionOptions gpuOptions = null;
                        try
                        {
                            gpuOptions = BuildOptions(true, deviceID);
                            var gpuSession = new Microsoft.ML.OnnxRuntime.InferenceSession(fullPath, gpuOptions);
                            // Mark before the value is published through Lazy, so any caller that
                            // observes this session also observes the marker.
                            _gpuSessions.AddOrUpdate(gpuSession, _gpuMarker);
                            return gpuSession;
                        }
                        catch (Exception gpuEx)
                        {
                            // Fallback to CPU if GPU initialization fails.
                            Logger.LogError($"GPU initialization failed for {modelName}: {gpuEx.Message}. Falling back to CPU.");
                            LogCudaDriverHintIfRelevant(gpuEx);
                        }
                        finally
                        {
                            // The options are disposed once the session is built. The GPU options
                            // are disposed even when construction fails, before the CPU attempt
                            // builds its own options.
                            gpuOptions?.Dispose();
                        }
                    }

                    // This path is reached either when the GPU was never requested or when GPU
                    // construction failed. In both cases the session lives under the same pool
                    // key, so a key containing "_True_" can hold a CPU session.
                    Microsoft.ML.OnnxRuntime.SessionOptions cpuOptions = null;
                    try
                    {
                        cpuOptions = BuildOptions(false, deviceID);
                        return new Microsoft.ML.OnnxRuntime.InferenceSession(fullPath, cpuOptions);
                    }
                    finally
                    {
                        cpuOptions?.Dispose();
                    }
                },
                System.Threading.LazyThreadSafetyMode.ExecutionAndPublication)).Value;
        }

        private static void LogCudaDriverHintIfRelevant(Exception ex)
        {
            try
            {
            }
            catch { }
        }

        private static Microsoft.ML.OnnxRuntime.SessionOptions BuildOptions(bool useGPU, string deviceID)
        {
            Microsoft.ML.OnnxRuntime.SessionOptions sessionOptions = null;
            if (useGPU)
            {
                try
                {
                    if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                    {
                        // DirectML is supported on Windows 10 1903 (build 18362) and later
                        if (IsDirectMLCompatible())
                        {
                            int deviceId = 0;
                            int.TryParse(deviceID, out deviceId);
                            sessionOptions = new Microsoft.ML.OnnxRuntime.SessionOptions();
                            // A deviceID that doesn't parse gives 0, and a negative value is
                            // clamped to 0.
                            sessionOptions.AppendExecutionProvider_DML(Math.Max(0, deviceId));
                        }
                        else
                        {
                            // The throw is caught below, logged, and rethrown, so the caller falls
                            // back to CPU.
                            throw new Exception("DirectML is not supported on this Windows version.");
                        }
                    }
                    else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                    {
                        var accelerator = LinuxInstaller.CurrentAccelerator;
                        if (accelerator == HardwareAccelerator.Cuda)
                        {
                            // Make sure the CUDA runtime is loaded in this process before
                            // ORT's CUDA execution provider looks for it.
                            LinuxInstaller.PreloadCudaRuntimeGlobal();
                            LinuxInstaller.EmitPreloadLog();

                            int cudaDeviceId = 0;
                            int.TryParse(deviceID, out cudaDeviceId);
                            cudaDeviceId = Math.Max(0, cudaDeviceId);

                            var cudaProviderOptions = new Microsoft.ML.OnnxRuntime.OrtCUDAProviderOptions();
                            var providerOptions = new Dictionary<string, string>()
                            {
                                { "device_id", cudaDeviceId.ToString() },
                                { "gpu_mem_limit", "2147483648" },
                                { "arena_extend_strategy", "kSameAsRequested" },
                                { "cudnn_conv_algo_search", "DEFAULT" },
                                { "do_copy_in_default_stream", "1" },
                                { "cudnn_conv_use_max_workspace", "1" },
                                { "cudnn_conv1d_pad_to_nc1d", "1" }
                            };
                            cudaProviderOptions.UpdateOptions(providerOptions);

                            string cudaProviderOptionsSnapshot = GetCudaProviderOptionsSnapshot(cudaProviderOptions);
                            Logger.LogMessage($"[ONNX] Creating CUDA SessionOptions via MakeSessionOptionWithCudaProvider, device_id={cudaDeviceId} (raw deviceID='{deviceID ?? "(null)"}', provider_options='{cudaProviderOptionsSnapshot}')");
                            // These session options come from the CUDA provider helper instead of
                            // new SessionOptions, so the null-coalescing step below leaves them in
                            // place.
                            sessionOptions = Microsoft.ML.OnnxRuntime.SessionOptions.MakeSessionOptionWithCudaProvider(cudaProviderOptions);
                        }
                        else if (accelerator == HardwareAccelerator.OpenVino)
                        {
                            // Prefer the OpenVINO plugin execution provider; fall back to the
                            // legacy registration when it can't be appended.
                            sessionOptions = new Microsoft.ML.OnnxRuntime.SessionOptions();
                            // The legacy AppendExecutionProvider_OpenVINO call receives the raw
                            // device hint, with null turned into an empty string.
                            if (!TryAppendOpenVinoPluginEp(sessionOptions, deviceID))
                                sessionOptions.AppendExecutionProvider_OpenVINO(deviceID ?? "");
                        }
                        else
                        {
                            // No provider is appended here. The options fall through as CPU
                            // options, but the caller still marks the resulting session as a GPU
                            // session.
                            Logger.LogWarning($"[ONNX] Hardware acceleration was requested, but Linux GPU preflight authorized {accelerator}. No execution provider was appended.");
                        }
                    }
                    else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                    {
                        sessionOptions = new Microsoft.ML.OnnxRuntime.SessionOptions();
                        sessionOptions.AppendExecutionProvider_CoreML(Microsoft.ML.OnnxRuntime.CoreMLFlags.COREML_FLAG_ENABLE_ON_SUBGRAPH);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning($"Hardware acceleration setup failed: {ex.Message}. Falling back to CPU.");
                    // The exception is rethrown so GetOrCreateSession takes its CPU fallback. The
                    // CPU path calls BuildOptions with useGPU false and so never reaches this
                    // block.
                    throw;
                }
            }

            sessionOptions ??= new Microsoft.ML.OnnxRuntime.SessionOptions();

            sessionOptions.GraphOptimizationLevel = Microsoft.ML.OnnxRuntime.GraphOptimizationLevel.ORT_ENABLE_ALL;
            // Turning off spinning stops intra-op threads from busy-waiting between runs, which
            // matters when many shared sessions sit idle between frames.
            sessionOptions.AddSessionConfigEntry("session.intra_op.allow_spinning", "0");

            return sessionOptions;
        }

        // ---------------------------------------------------------------------
        // OpenVINO path: ORT plugin execution provider.
        // ---------------------------------------------------------------------

        private const string OpenVinoRegistrationName = "openvino";
        private const string OpenVinoEpName = "OpenVINOExecutionProvider";

        private static readonly System.Threading.Lock _openVinoRegLock = new();
        private static bool? _openVinoPluginRegistered;

        /// <summary>
        /// Registers the OpenVINO provider library (libonnxruntime_providers_openvino.so) as
        /// an ORT plugin execution-provider library, exactly once per process.
        /// </summary>
        private static bool EnsureOpenVinoPluginRegistered()
        {
            // The unlocked read is the fast path. The check under the lock ensures registration
            // runs at most once. Both success and failure are cached, so a failed registration is
            // never retried in this process.
            if (_openVinoPluginRegistered.HasValue)
                return _openVinoPluginRegistered.Value;

            lock (_openVinoRegLock)
            {
                if (_openVinoPluginRegistered.HasValue)
                    return _openVinoPluginRegistered.Value;

                try
                {
                    var openVinoProvPath = Path.Combine(Statics.AppPath, "libonnxruntime_providers_openvino.so");
                    if (!File.Exists(openVinoProvPath))
                    {
                        Logger.LogWarning($"[ONNX] OpenVINO provider library not found at {openVinoProvPath}. OpenVINO acceleration unavailable.");
                        _openVinoPluginRegistered = false;
                        return false;
                    }

                    var env = Microsoft.ML.OnnxRuntime.OrtEnv.Instance();
                    env.RegisterExecutionProviderLibrary(OpenVinoRegistrationName, openVinoProvPath);
                    Logger.LogMessage("[ONNX] OpenVINO registered as a plugin execution provider library.");
                    _openVinoPluginRegistered = true;
                }
                catch (Exception ex)
                {
                    // Most common causes: HardwareLibs incomplete (soname missing → dlopen unresolved),
                    // architecture mismatch, or plugin ABI skew with the shipped ORT runtime.
                    Logger.LogWarning($"[ONNX] Failed to register OpenVINO plugin execution provider: {ex.Message}. If this mentions unresolved libopenvino sonames, the HardwareLibs package is incomplete — delete the HardwareLibs folder and restart to re-download. Falling back to CPU.");
                    _openVinoPluginRegistered = false;
                }

                return _openVinoPluginRegistered.Value;
            }
        }

        /// <summary>
        /// Picks the OpenVINO plugin EpDevice for the requested device hint. "NPU" prefers the
        /// NPU, then GPU, then CPU; "CPU" prefers the CPU, then GPU, then NPU; anything else
        /// prefers the GPU, then NPU, then CPU.
        /// </summary>
        private static bool TryAppendOpenVinoPluginEp(Microsoft.ML.OnnxRuntime.SessionOptions options, string deviceID)
        {
            try
            {
                if (!EnsureOpenVinoPluginRegistered())
                    return false;

                var env = Microsoft.ML.OnnxRuntime.OrtEnv.Instance();
                var openVinoDevices = env.GetEpDevices()
                    .Where(d => string.Equals(d.EpName, OpenVinoEpName, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (openVinoDevices.Count == 0)
                {
                    Logger.LogWarning("[ONNX] OpenVINO plugin registered but reported no usable devices.");
                    return false;
                }

                // The hint is matched by prefix, ignoring case and surrounding whitespace. For
                // example, " npu.0 " becomes "NPU.0" and selects the NPU-first order.
                var hint = (deviceID ?? "").Trim().ToUpperInvariant();
                var preferred = hint.StartsWith("NPU", StringComparison.Ordinal)
                    ? new[] { Microsoft.ML.OnnxRuntime.OrtHardwareDeviceType.NPU, Microsoft.ML.OnnxRuntime.OrtHardwareDeviceType.GPU, Microsoft.ML.OnnxRuntime.OrtHardwareDeviceType.CPU }
                    : hint.StartsWith("CPU", StringComparison.Ordinal)
                        ? new[] { Microsoft.ML.OnnxRuntime.OrtHardwareDeviceType.CPU, Microsoft.ML.OnnxRuntime.OrtHardwareDeviceType.GPU, Microsoft.ML.OnnxRuntime.OrtHardwareDeviceType.NPU }
                        : new[] { Microsoft.ML.OnnxRuntime.OrtHardwareDeviceType.GPU, Microsoft.ML.OnnxRuntime.OrtHardwareDeviceType.NPU, Microsoft.ML.OnnxRuntime.OrtHardwareDeviceType.CPU };

                Microsoft.ML.OnnxRuntime.OrtEpDevice target =
                    preferred
                        .Select(t => openVinoDevices.FirstOrDefault(d => d.HardwareDevice.Type == t))
                        .FirstOrDefault(d => d != null)
                    ?? openVinoDevices[0];

                // An empty options dictionary is passed, so the device hint only affects which
                // device is chosen, not the provider settings.
                options.AppendExecutionProvider(env, new[] { target }, new Dictionary<string, string>());
                Logger.LogMessage($"[ONNX] OpenVINO plugin EP appended (device={target.HardwareDevice.Type}, vendor='{target.HardwareDevice.Vendor}', hint='{deviceID ?? "(null)"}').");
                return true;
            }
            catch (Exception ex)
            {
                // Common causes: plugin library loaded but ORT runtime is older than the
                // plugin's expected C ABI (skew), or no usable OpenVINO devices are exposed.
                Logger.LogWarning($"[ONNX] OpenVINO plugin EP setup failed: {ex.Message}. Trying legacy registration.");
                return false;
            }
        }

        private static string GetCudaProviderOptionsSnapshot(Microsoft.ML.OnnxRuntime.OrtCUDAProviderOptions options)
        {
            try
            {
                return options.GetOptions();
            }
            catch (Exception ex)
            {
                return $"unavailable: {ex.Message}";
            }
        }

        // ONNXShardSize is the slot-fill policy: each new camera packs into the
        // first shard with <= N-1 cameras assigned, else opens a new shard
        // (sticky). Snapshotted once per process.
        public static int MaxCamerasPerSession => _maxCamerasPerSession;

        /// <summary>
        /// Call once at first use. Reads Statics.Conf?.ONNXShardSize (default 5,
        /// clamped to [1, 50]) and locks it for the lifetime of the process.
        /// Idempotent — repeated calls are no-ops after the first.
        /// </summary>
        public static void SnapshotShardSize()
        {
            // CompareExchange makes only the first caller apply the configured value. Calls after
            // that leave the snapshotted value in place, even if the configuration has changed.
            if (System.Threading.Interlocked.CompareExchange(ref _shardSizeSnapshotted, 1, 0) == 0)
                _maxCamerasPerSession = Math.Clamp(Statics.Conf?.ONNXShardSize ?? 5, 1, 50);
        }

        /// <summary>
        /// True when the session was actually created on a GPU execution provider.
        /// </summary>
        public static bool IsGpuSession(Microsoft.ML.OnnxRuntime.InferenceSession session)
        {
            // ConditionalWeakTable holds sessions weakly, so a session that has been evicted and
            // collected simply stops being reported.
            return session is not null && _gpuSessions.TryGetValue(session, out _);
        }

        /// <summary>
        /// Returns the cached shard index, or assigns a new one per the slot-fill
        /// policy. Never returns a shard whose occupancy would exceed
        /// _maxCamerasPerSession at assignment time.
        /// </summary>
        private static int GetShardForCamera(string modelKey, string cameraIdentifier, bool useGPU)
        {
            // Sharding is a GPU concept: all CPU calls land on shard 0.
            if (!useGPU) return 0;
            // Without a camera identifier every call shares shard 0.
            if (string.IsNullOrEmpty(cameraIdentifier)) return 0;

            var cameraKey = modelKey + "::cam=" + cameraIdentifier;
            // Already-assigned cameras are served by this lock-free read. The lookup is repeated
            // under the lock so two first calls for one camera don't take two slots.
            if (_shardAssignments.TryGetValue(cameraKey, out var existingShard))
                return existingShard;

            lock (_shardAssignLock)
            {
                if (_shardAssignments.TryGetValue(cameraKey, out existingShard))
                    return existingShard;

                // Slot-fill: iterate from shard 0 upward, place this camera in
                // the first shard that still has room. CompareExchange-style
                // CAS isn't necessary because we hold the assign lock for the
                // entire iteration.
                for (int candidate = 0; ; candidate++)
                {
                    var shardKey = $"{modelKey}::shard{candidate}";
                    var occupancy = _shardOccupancy.GetValueOrDefault(shardKey, 0);
                    if (occupancy < _maxCamerasPerSession)
                    {
                        // Occupancy counts only assignments. Sessions for freed or emptied shards
                        // are never removed from _sessions.
                        _shardOccupancy[shardKey] = occupancy + 1;
                        _shardAssignments[cameraKey] = candidate;
                        return candidate;
                    }
                }
            }
        }

        /// <summary>
        /// Release a camera's shard assignments when a camera is removed/disabled.
        /// Without this, removing cameras steadily erodes packing — the slot-fill
        /// policy keeps allocating new shards even when an early shard has room.
        /// </summary>
        public static void ReleaseCameraShards(string cameraIdentifier)
        {
            if (string.IsNullOrEmpty(cameraIdentifier)) return;
            lock (_shardAssignLock)
            {
                // Remove the resolved-key entries for this camera across all
                // (model, useGPU, deviceID) tuples so the next frame refreshes.
                foreach (var k in _resolvedKeys.Keys.Where(k => k.cameraIdent == cameraIdentifier).ToList())
                    _resolvedKeys.TryRemove(k, out _);

                var suffix = "::cam=" + cameraIdentifier;
                // Snapshot the matched keys then decrement occupancy.
                foreach (var cameraKey in _shardAssignments.Keys.Where(k => k.EndsWith(suffix, StringComparison.Ordinal)).ToList())
                {
                    // The entry is removed before occupancy is decremented, so a concurrent
                    // release of the same key decrements it only once.
                    if (!_shardAssignments.TryRemove(cameraKey, out var shardId)) continue;
                    // cameraKey = "<modelKey>::cam=<id>"
                    var modelKey = cameraKey.Substring(0, cameraKey.Length - suffix.Length);
                    var shardKey = modelKey + "::shard" + shardId;
                    if (_shardOccupancy.TryGetValue(shardKey, out var occ))
                        _shardOccupancy[shardKey] = Math.Max(0, occ - 1);
                }
            }
        }

        /// <summary>
        /// Drop every shard binding so the next camera starts at shard 0 again.
        /// </summary>
        public static void ResetAllShards()
        {
            lock (_shardAssignLock)
            {
                // Cached sessions are kept. Cameras reassigned from shard 0 reuse any existing
                // session for that key.
                _shardAssignments.Clear();
                _shardOccupancy.Clear();
                _resolvedKeys.Clear();
            }
        }

        public static string ModelsPath =>
            Path.Combine(Statics.AppDataPath, "Models", "ONNX");

        public static async Task<Microsoft.ML.OnnxRuntime.InferenceSession> GetSessionForModel(
            ConfigurationData.configurationAIModel model,
            bool useGPU,
            string deviceID,
            string cameraIdentifier = null)
        {
            // On Windows, internal AI needs a DirectML-capable version
            if (OperatingSystem.IsWindows() && !IsDirectMLCompatible())
                return null;

            // Once any GPU attempt fails, every later call in the process is forced onto the CPU.
            // Nothing in this class clears the flag.
            if (useGPU && Interlocked.CompareExchange(ref _gpuDisabled, 0, 0) != 0)
                useGPU = false;

            if (useGPU)
            {
                try
                {
                    return await GetOrCreateSessionFromModel(model, useGPU, deviceID, cameraIdentifier).ConfigureAwait(false);
                }
                catch (FileNotFoundException)
                {
                    throw;
                }
                catch (Exception gpuEx)
                {
                    // GPU creation failed - disable GPU process-wide and drop the cached
                    // GPU sessions for this model.
                    Interlocked.Exchange(ref _gpuDisabled, 1);
                    Logger.LogWarning($"GPU session creation failed; disabling GPU. {gpuEx}");

                    // Only this model's GPU sessions are evicted. Resolved keys are cleared for
                    // all models in GPU mode, so their next frame re-resolves and goes to the CPU.
                    var gpuKeyPrefix = model.ident + "_True_";

                    foreach (var key in _sessions.Keys.Where(k => k.StartsWith(gpuKeyPrefix, StringComparison.Ordinal)).ToList())
                        _sessions.TryRemove(key, out _);

                    foreach (var key in _resolvedKeys.Keys.Where(k => k.useGPU).ToList())
                        _resolvedKeys.TryRemove(key, out _);
                }
            }

            return await GetOrCreateSessionFromModel(model, false, deviceID, cameraIdentifier).ConfigureAwait(false);
        }

        private static async Task<Microsoft.ML.OnnxRuntime.InferenceSession> GetOrCreateSessionFromModel(
            ConfigurationData.configurationAIModel model,
            bool useGPU,
            string deviceID,
            string cameraIdentifier = null)
        {
            // Fast path: if we've resolved this model+mode+camera in the last 30s,
            // skip the File.GetLastWriteTimeUtc syscall per frame. The resolved
            // cache holds the precomputed key (which embeds the lastwrite ticks)
            // and full path, so the session lookup is O(1) without repeated
            // I/O. Cold path still validates the file and constructs the key.
            var cacheKey = (modelIdent: model.ident ?? "", useGPU, deviceID: deviceID ?? "", cameraIdent: cameraIdentifier ?? "");
            var nowTicks = System.Diagnostics.Stopwatch.GetTimestamp();
            // Stopwatch ticks are compared against Frequency times 30. For example, at a frequency
            // of 10,000,000 the entry counts as fresh while fewer than 300,000,000 ticks have
            // passed since it was checked.
            if (_resolvedKeys.TryGetValue(cacheKey, out var resolved) &&
                (nowTicks - resolved.CheckedTicks) < System.Diagnostics.Stopwatch.Frequency * ResolvedKeyRefreshSeconds)
            {
                // resolved.UseGPU is used rather than the argument, because the cold path may have
                // downgraded it to CPU on Linux.
                return GetOrCreateSession(resolved.Key, resolved.FullPath, resolved.UseGPU, deviceID);
            }

            var fileName = Path.GetFileName(model.onnx);
            var fullPath = Path.Combine(ModelsPath, fileName);

            if (!File.Exists(fullPath))
            {
                if (model.isInternal)
                {
                    // There is one semaphore per model file name. It serialises downloads so
                    // concurrent callers don't write the same .tmp file at once. The semaphores
                    // are never removed.
                    var fileLock = _downloadLocks.GetOrAdd(model.onnx, _ => new SemaphoreSlim(1, 1));
                    await fileLock.WaitAsync();
                    try
                    {
                        // This second existence check after acquiring the lock skips the download
                        // when another caller finished it while this one was waiting.
                        if (!File.Exists(fullPath) &&
                            !(_failedDownloads.TryGetValue(model.onnx, out var failedAt) && DateTime.UtcNow - failedAt < _downloadCooldown))
                        {
                            var fn = Path.GetFileName(model.onnx);
                            // Try the primary host first; fall back to the mirror if it fails.
                            string[] urls =
                            {
                                "https://downloads.example/Models/" + fn + "?v=" + modelVersion,
                                ModelMirrorBase + fn
                            };
                            await DownloadFileWithRetry(urls, fullPath, model.onnx).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        fileLock.Release();
                    }
                }

                // Non-internal models are never downloaded, so a missing file always ends in
                // FileNotFoundException.
                if (!File.Exists(fullPath))
                {
                    throw new FileNotFoundException("Model file not found", fullPath);
                }
            }

            // Key the session cache on the model file's LastWriteTimeUtc so that
            // a model update (the .onnx on disk changes) triggers a fresh session
            // creation on the next GetSessionForModel call, instead of returning
            // the stale cached InferenceSession built on the old weights.
            long lastWrite = File.GetLastWriteTimeUtc(fullPath).Ticks;
            // The key embeds the file's last-write ticks, so replacing the .onnx on disk yields a
            // new key and a fresh session, while the old entry stays in the cache.
            var modelKey = $"{model.ident}_{useGPU}_{deviceID}_{lastWrite}";
            // Shard assignment is sticky per camera and model key. A camera keeps the same shard
            // index until ReleaseCameraShards or ResetAllShards runs.
            var shard = GetShardForCamera(modelKey, cameraIdentifier, useGPU);
            var key = $"{modelKey}_shard{shard}";

            // Make sure the Linux GPU libraries are installed before creating a GPU session.
            if (useGPU && System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux) && !_linuxLibsVerified)
            {
                var fileLock = _downloadLocks.GetOrAdd("LINUX_GPU_LIBS", _ => new SemaphoreSlim(1, 1));
                await fileLock.WaitAsync();
                try
                {
                    if (!_linuxLibsVerified)
                    {
                        await LinuxInstaller.CheckAndInstallGPULibrariesAsync("https://downloads.example/libs/");
                        // The flag is set only on success. A failure here is logged and the
                        // session attempt continues, with the provider-file check below deciding
                        // between GPU and CPU.
                        _linuxLibsVerified = true;
                    }
                }
                catch (Exception libEx)
                {
                    Logger.LogError($"Failed to ensure Linux GPU libraries: {libEx.Message}");
                }
                finally
                {
                    fileLock.Release();
                }
            }

            // On Linux, only attempt the GPU session when the provider DLLs were actually installed.
            if (useGPU &&
                System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            {
                // If neither provider library is present next to the app, the call is downgraded
                // to CPU before any session is built, instead of failing inside ORT.
                var hasCudaProvider = File.Exists(Path.Combine(Statics.AppPath, "libonnxruntime_providers_cuda.so"));
                var hasOpenVinoProvider = File.Exists(Path.Combine(Statics.AppPath, "libonnxruntime_providers_openvino.so"));
                if (!hasCudaProvider && !hasOpenVinoProvider)
                {
                    useGPU = false;
                    // Rebuilding the key with useGPU false sends this call to the CPU pool and
                    // gives it shard 0. A GPU shard slot may already have been counted for the
                    // camera under the GPU model key, and that slot stays counted.
                    modelKey = $"{model.ident}_{useGPU}_{deviceID}_{lastWrite}";
                    shard = GetShardForCamera(modelKey, cameraIdentifier, useGPU);
                    key = $"{modelKey}_shard{shard}";
                }
            }

            // Cache the resolved (key + file path + gpu flag) so the next 30s of
            // frames skip the File.GetLastWriteTimeUtc syscall. ReleaseCameraShards
            // and ResetAllShards drop these entries when shard bindings change.
            _resolvedKeys[cacheKey] = new ResolvedKey
            {
                Key = key,
                FullPath = fullPath,
                UseGPU = useGPU,
                CheckedTicks = nowTicks
            };

            return GetOrCreateSession(key, fullPath, useGPU, deviceID);
        }
    }
}
