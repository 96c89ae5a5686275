/*
 * Discovers plugin assemblies in subfolders of the Plugins directory, loads each into its own
 * collectible AssemblyLoadContext, and creates, configures and calls their Plugins.Main objects
 * through reflection. LoadPlugins skips folders whose SixLabors references have no matching DLL
 * and passes every other DLL to CheckPlugin, which reads the Supports string and optional events
 * into a PluginConfig. Loaded assemblies are cached by full path in _assCache, so InitPlugin
 * reuses the same assembly to build per-camera or per-microphone instances. SendCommand and
 * GetResults then call into a created instance and turn its results into alerts, tags or
 * configured actions.
 */
using AlmeLio.Server.WebRTC;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;
using AlmeLio.Objects;
using AlmeLio.Objects.Helpers;
namespace AlmeLio.Utilities
{
    /// <summary>
    /// Isolates one plugin's assembly and its dependencies; base(true) makes the context
    /// collectible so UnloadAssembly can release it.
    /// </summary>
    public class PluginLoadContext : AssemblyLoadContext
    {
        private readonly string _pluginPath;
        private readonly AssemblyDependencyResolver _resolver;
        public PluginLoadContext(FileInfo pluginPath): base(true) 
        {
            // Kept only as the plugin's folder, for the local DLL fallback and for log lines.
            _pluginPath = pluginPath.DirectoryName;
            // The resolver maps assembly names to files from the plugin's dependency manifest,
            // when one is present.
            _resolver = new AssemblyDependencyResolver(pluginPath.FullName);
        }

        /// <summary>
        /// Dependencies are looked up in order: the resolver's mapping, then a DLL of the same name
        /// in the plugin folder, then the default context; a failure at one step is logged and the
        /// next step is tried.
        /// </summary>
        protected override Assembly Load(AssemblyName assemblyName)
        {
            var assemblyPath = _resolver.ResolveAssemblyToPath(assemblyName);
            if (assemblyPath != null)
            {
                Logger.LogDebug($"{_pluginPath} using {assemblyName.Name} from {assemblyPath}");
                return LoadFromAssemblyPath(assemblyPath);
            }
            // For a reference named Foo this checks Foo.dll in the plugin folder.
            var appPath = Path.Combine(_pluginPath, assemblyName.Name + ".dll");
            if (File.Exists(appPath))
            {
                try
                {
                    Logger.LogDebug($"{_pluginPath} using {assemblyName.Name} from {appPath}");
                    return LoadFromAssemblyPath(appPath);
                }catch(Exception ex)
                {
                    Logger.LogException(ex);
                }
            }
            try
            {
                Logger.LogDebug(_pluginPath + " using " + assemblyName.Name + " from default");
                return Default.LoadFromAssemblyName(assemblyName);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            // Null tells the runtime that this context supplies no assembly for the name.
            return null;
        }
    }

    public static class PluginHelper
    {
        /// <summary>
        /// Keyed by the DLL's full path; an entry keeps its load context alive and is removed only
        /// by UnloadAssembly.
        /// </summary>
        private static ConcurrentDictionary<string, AssemblyInfo> _assCache = new ConcurrentDictionary<string, AssemblyInfo>();
        private static List<PluginConfig> _plugins;
        /// <summary>
        /// The first read triggers a full scan when nothing has been loaded yet; later reads return
        /// the last list built by LoadPlugins.
        /// </summary>
        public static List<PluginConfig> Plugins
        {
            get
            {
                if (_plugins == null)
                {
                    LoadPlugins();
                }
                return _plugins;
            }
            set => _plugins = value;
        }


        public static string SendCommand(IAgentControl ctrl, string command)
        {
            object plugin = ctrl?.Plugin;
            if (plugin == null)
            {
                return null;
            }
            try
            {
                // Looks up a public Command(string) method on each call; if the plugin has none,
                // the null-conditional yields null, and a null command is passed as an empty
                // string.
                return (string) plugin.GetType().GetMethod("Command", new Type[] { typeof(string) })?.Invoke(plugin, new object[] {command??""});
            }
            catch(Exception ex)
            {
                // Exceptions from the plugin, or a non-string return failing the cast, are logged,
                // and the method returns null.
                Logger.LogException(ex, "Plugin command: "+ command);
            }
            return null;
        }

        /// <summary>
        /// o is the plugin's type and p the instance; the Result property is checked first, and
        /// when it is non-empty GetResultJSON is not called at all.
        /// </summary>
        public static void GetResults(Type o, object p, IAgentControl ctrl)
        {
            var result = (string)o.GetProperty("Result")?.GetValue(p);
            if (!string.IsNullOrEmpty(result))
            {
                switch (result)
                {
                    // Only these two values raise an alert; any other non-empty Result is ignored.
                    case "alert":
                    case "detected":
                        ctrl.DoAlert(result);
                        return;
                }
                return;
            }

            var results = (string)o.GetMethod("GetResultJSON")?.Invoke(p, null);
            if (!string.IsNullOrEmpty(results))
            {
                // Each entry is dispatched by EventName; an entry with EventName tag and Tags car
                // only sets tags and raises no alert.
                var ri = Json.Deserialize<List<ResultInfo>>(results);

                foreach (var r in ri)
                {
                    switch (r.EventName)
                    {
                        case "alert":
                        case "detected":
                            ctrl.DoAlert(r.EventName, r.Tags, r.MSG, r.Filename);
                            break;
                        case "tag":
                            ctrl.SetTags(r.Tags);
                            break;
                        default:
                            //action
                            var op = ctrl.PluginName.Replace(".dll", "", StringComparison.OrdinalIgnoreCase) + ": " + r.EventName;
                            var al = AlertProcessor.ActionList(op, ctrl);
                            // AlertTask runs only when actions are configured for that name;
                            // otherwise the event is dropped.
                            if (al.Count > 0)
                            {
                                AlertProcessor.AlertTask(
                                    al,
                                    op,
                                    r.MSG,
                                    r.Tags,
                                    r.AIJSON,
                                    ctrl,
                                    null,
                                    r.Filename);
                            }
                            break;
                    }
                }
            }
        }

        public static void LoadPlugins()
        {
            // A fresh list is filled and assigned at the end, so readers keep seeing the previous
            // list until the scan finishes.
            var list = new List<PluginConfig>();
            // The plain concatenation expects AppPathNonDebug to end with a directory separator.
            if (Directory.Exists(Statics.AppPathNonDebug + "Plugins"))
            {
                var pl = new DirectoryInfo(Statics.AppPathNonDebug + "Plugins");

                //loop plugins to get list
                var dirs = pl.GetDirectories();
                foreach (var d in dirs)
                {
                    // A folder with a missing SixLabors dependency is skipped as a whole, and none
                    // of its DLLs are loaded.
                    if (MissingSixLaborsDependency(d, out var missing))
                    {
                        Logger.LogError(d.Name + " is incompatible (needs " + missing + ") - please reinstall it");
                        continue;
                    }
                    foreach (var dll in d.GetFiles("*.dll"))
                    {
                        // Every DLL in the folder is tried, including dependencies; only those
                        // exposing Plugins.Main end up in the list.
                        CheckPlugin(dll, ref list);
                    }
                }
            }

            _plugins = list;
        }

        /// <summary>
        /// Reads each DLL's reference table through PEReader without loading it, and returns the
        /// first referenced SixLabors.* name that has no matching DLL in the same folder.
        /// </summary>
        private static bool MissingSixLaborsDependency(DirectoryInfo d, out string missing)
        {
            missing = null;
            foreach (var dll in d.GetFiles("*.dll"))
            {
                try
                {
                    using var fs = dll.OpenRead();
                    using var pe = new PEReader(fs);
                    // Files without managed metadata, such as native DLLs, are skipped.
                    if (!pe.HasMetadata)
                    {
                        continue;
                    }
                    MetadataReader mr = pe.GetMetadataReader();
                    foreach (var ar in mr.AssemblyReferences)
                    {
                        var ara = mr.GetAssemblyReference(ar);
                        var name = mr.GetString(ara.Name);
                        if (name.StartsWith("SixLabors.", StringComparison.OrdinalIgnoreCase)
                            && !File.Exists(Path.Combine(d.FullName, name + ".dll")))
                        {
                            missing = name;
                            return true;
                        }
                    }
                }
                catch
                {
                    // unreadable assembly - let other plugins stay loaded and keep looking
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the cached entry for this path, or loads the DLL into a new PluginLoadContext
        /// and caches it.
        /// </summary>
        private static AssemblyInfo LoadAssemblyInfo(FileInfo dll)
        {            
            if(_assCache.TryGetValue(dll.FullName, out var cachedAi))
            {
                return cachedAi;
            }
            var alc = new PluginLoadContext(dll);
            try
            {
                var assembly = alc.LoadFromAssemblyPath(dll.FullName);
                var ai = new AssemblyInfo(dll.FullName, alc, assembly);
                // TryAdd does not replace an entry added concurrently; the freshly loaded info is
                // still returned.
                _assCache.TryAdd(dll.FullName, ai);
                return ai;
            }catch
            {
                // A failed load unloads the new context before rethrowing, so nothing is cached.
                alc.Unload();
                throw;
            }
        }

        /// <summary>
        /// Initialize the Plugin
        /// </summary>
        /// <param name="name">Plugin File Name</param>
        /// <param name="camera">Camera</param>
        /// <param name="microphone">Microphone</param>
        /// <param name="config">STRING Config</param>
        /// <returns></returns>
        public static object InitPlugin(string name, IAgentControl camera, IAgentControl microphone, string config, PluginConfig.Supports type, out PluginConfig cfg)
        {
            cfg = null;
            // Only plugins for the requested type or for Both are considered, and name must equal
            // the file name with extension.
            foreach (var p in Plugins.Where(p => (p.SupportedTypes == type) || p.SupportedTypes == PluginConfig.Supports.Both).ToList())
            {
                if (p.Name==name) { 
                    var ai = LoadAssemblyInfo(new FileInfo(p.Path));
                    // Each call creates a new Plugins.Main instance from the cached assembly; the
                    // type name lookup ignores case.
                    var obj = ai.LoadedAssembly.CreateInstance("Plugins.Main", true);
                    if (obj != null)
                    {
                        Type type2 = null;
                        try
                        {
                            // Reading ObjectName up front throws when both camera and microphone
                            // are null, which sends control to the catch below.
                            if (camera != null)
                            {
                                _ = camera.ObjectName;
                            }
                            else
                            {
                                _ = microphone.ObjectName;
                            }
                            type2 = obj.GetType();
                            // Optional properties are set only when the plugin declares them.
                            if (type2.GetProperty("AppDataPath") != null)
                            {
                                type2.GetProperty("AppDataPath").SetValue(obj, Statics.AppDataPath);
                            }

                            if (type2.GetProperty("AppPath") != null)
                            {
                                type2.GetProperty("AppPath").SetValue(obj, Statics.AppPath);
                            }
                            if (!string.IsNullOrEmpty(config))
                            {
                                // SetConfiguration is looked up without ?., so a plugin lacking it
                                // throws when config is non-empty, and the catch handles that.
                                type2.GetMethod("SetConfiguration").Invoke(obj, new object[] { config });
                            }
                            if (camera != null)
                            {
                                type2.GetMethod("SetCameraInfo")?.Invoke(obj, new object[] { camera.ObjectName, camera.ObjectID, Statics.LocalServer.Port });
                            }
                            if (microphone != null)
                            {
                                // The cast expects the microphone control to be a Microphone, so
                                // its sample rate and channel count can be passed.
                                var mo = microphone as Microphone;

                                type2.GetMethod("SetMicrophoneInfo")?.Invoke(obj, new object[]
                            {
                                microphone.ObjectName,
                                microphone.ObjectID,
                                Statics.LocalServer.Port,
                                mo.MicrophoneObject.settings.samples,
                                mo.MicrophoneObject.settings.channels
                            });
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex);
                            try
                            {
                                // After a failed setup the plugin is given an empty configuration;
                                // any error from that is ignored.
                                type2?.GetMethod("SetConfiguration").Invoke(obj, new object[] { "" });
                            }
                            catch
                            {
                                // ignored
                            }
                        }

                    }
                    // cfg and the instance are returned even when setup failed; obj is null only
                    // when Plugins.Main could not be created.
                    cfg = p;
                    return obj;
                }
            }
            // No plugin matched this name and type.
            return null;
        }
        private static void CheckPlugin(FileInfo dll, ref List<PluginConfig> pc)
        {
            // The outer try swallows load failures, such as non-managed files, so CheckPlugin
            // never stops the scan.
            try
            {
                var ai = LoadAssemblyInfo(dll);
                try
                {
                    var p = ai.LoadedAssembly.CreateInstance("Plugins.Main", true);
                    if (p != null)
                    {
                        var cl = p.GetType();

                        // Spaces are removed and case lowered, so Audio, Video becomes
                        // audio,video; any value other than the three handled here leaves Video.
                        var s = cl.GetProperty("Supports").GetValue(p, null).ToString().Replace(" ", "").ToLowerInvariant();
                        var supports = PluginConfig.Supports.Video;
                        var v2Audio = false;
                        switch (s)
                        {
                            case "audio":
                                supports = PluginConfig.Supports.Audio;
                                // A four-parameter ProcessAudioFrame marks the newer audio
                                // interface and sets V2Audio.
                                if(cl.GetMethod("ProcessAudioFrame").GetParameters().Length==4)
                                {
                                    //2023 build
                                    v2Audio = true;
                                }
                                break;
                            case "video,audio":
                            case "audio,video":
                                supports = PluginConfig.Supports.Both;
                                if (cl.GetMethod("ProcessAudioFrame").GetParameters().Length == 4)
                                {
                                    //2023 build
                                    v2Audio = true;
                                }
                                break;
                        }

                        List<string> pe = new List<string>();
                        // GetCustomEvents is optional; its result must be a List<string>, or the
                        // cast throws into the catch below.
                        var evs = cl.GetMethod("GetCustomEvents")?.Invoke(p,null);
                        if(evs != null)
                        {
                            pe = (List<string>)evs;
                        }
                        // The version comes from the assembly name, not from the instance.
                        pc.Add(new PluginConfig(dll, supports, ai.LoadedAssembly.GetName().Version.ToString(), pe.ToArray(), v2Audio));
                        Logger.LogSystem($"Plugin: {dll.FullName} supports:{supports}");
                    }
                }
                catch(Exception ex)
                {
                    // When inspection fails after the assembly loaded, the assembly is dropped
                    // from the cache and its context unloaded.
                    Logger.LogException(ex);
                    // The plugin is incompatible or unreadable - make sure it isn't left
                    // loaded in the cache
                    if (ai != null) { UnloadAssembly(ai); }
                }
            }
            catch
            {
                // not a loadable managed assembly
            }
        }

        private static void UnloadAssembly(AssemblyInfo assemblyInfo)
        {
            // Removed from the cache first, so a later LoadAssemblyInfo for the same path creates
            // a new context.
            _assCache.TryRemove(assemblyInfo.Path, out _);
            try
            {
                // Unload only starts collection; the assembly stays in memory while anything still
                // references its types or instances.
                assemblyInfo.Context.Unload();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        private class ProxyDomain : MarshalByRefObject
        {
            public Assembly GetAssembly(string assemblyPath)
            {
                try
                {
                    // Loads into the default context; any failure is rethrown as
                    // InvalidOperationException carrying only the message.
                    return Assembly.LoadFrom(assemblyPath);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(ex.Message);
                }
            }
        }

        /// <summary>
        /// Ties a cached assembly to the path it came from and the context that must be unloaded
        /// with it.
        /// </summary>
        private class AssemblyInfo
        {
            public string Path { get; }
            public AssemblyLoadContext Context { get; }
            /// <summary>
            /// Tells the trimmer to keep public constructors and methods, which CreateInstance and
            /// the reflection calls rely on.
            /// </summary>
            [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors | DynamicallyAccessedMemberTypes.PublicMethods)]
            public Assembly LoadedAssembly { get; }

            public AssemblyInfo(string path, AssemblyLoadContext context, Assembly assembly)
            {
                Path = path;
                Context = context;
                LoadedAssembly = assembly;
            }

        }

        /// <summary>
        /// Shape of each item in the JSON returned by a plugin's GetResultJSON.
        /// </summary>
        public struct ResultInfo
        {
            public string EventName;
            public string MSG;
            public string AIJSON;
            public string Filename;
            public string Tags;

            public ResultInfo(string eventName, string msg = "", string tags = "", string aijson = "", string filename = "")
            {
                EventName = eventName;
                MSG = msg;
                AIJSON = aijson;
                Filename = filename;
                Tags = tags;
            }
        }

        /// <summary>
        /// Describes one discovered plugin; Name is the file name with extension, such as Foo.dll,
        /// which InitPlugin matches, and FriendlyName drops the extension to Foo.
        /// </summary>
        public class PluginConfig
        {
            public enum Supports
            {
                None,
                Video,
                Audio,
                Both
            }
            public string Path;
            public string Name;
            public string FriendlyName;
            public string Version;
            public string[] PluginEvents;
            public bool V2Audio;
            public Supports SupportedTypes;
            public PluginConfig(FileInfo path, Supports supports, string version, string[] pluginEvents, bool v2Audio)
            {
                Path = path.FullName;
                SupportedTypes = supports;
                Name = path.Name;
                FriendlyName = Name;
                FriendlyName = FriendlyName.Replace(path.Extension, "");
                Version = version;
                PluginEvents = pluginEvents;
                V2Audio = v2Audio;
            }
        }
    }
}
