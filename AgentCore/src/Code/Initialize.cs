using AlmeLio;
using AlmeLio.Enums;
using AlmeLio.Sources.Audio;
using AlmeLio.Utilities;
using AlmeLio.ZeroConf;
using SDL2;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace AgentCore.Code;

/// <summary>
/// Starts the recorder once the host runs: the install step, the library's callbacks, the start-up
/// of every part (Threads.StartUp) and the network advert; signals when shutdown has finished.
/// </summary>
internal static class Initialize
{
    public static event Action OnInitialized;

    /// <summary>
    /// Set once the recorder's shutdown has completed; the host stops when it is set.
    /// </summary>
    public static readonly ManualResetEvent ShutDownComplete = new(false);

    public static async Task Go()
    {
        Setup.EnsureInstall(false);

        Callbacks.Shutdown += (_, e) =>
        {
            // A restart, an update or a plugin install needs a new process once this one ends.
            if (e.Reason is ShutdownReason.Restart or ShutdownReason.InstallUpdate or ShutdownReason.InstallPlugins)
                Relaunch();
            ShutDownComplete.Set();
        };

        // ImageHelpers calls it without a null check; a headless server has no desktop to grab,
        // so no image is set and the caller gets null.
        Callbacks.RequestDesktop = (_, _) => { };

        // The server's figures, every 10 s from the main timer; sampled off its thread.
        Callbacks.GenerateUsageStats += (_, _) => _ = GenerateUsageStats();

        // The play-sound action: a file of Media/sounds played on this machine's sound output.
        Callbacks.PlaySound += (sender, e) => _ = Task.Run(() => PlaySound(e.Message, sender));

        // The binding asks for "SDL2"; Debian's library is named by its soname only.
        NativeLibrary.SetDllImportResolver(typeof(SDL).Assembly, (name, _, _) =>
            name == "SDL2" && NativeLibrary.TryLoad("libSDL2-2.0.so.0", out IntPtr sdl) ? sdl : IntPtr.Zero);

        await Threads.StartUp(false).ConfigureAwait(false);
        ZCSVC.Init();
        OnInitialized?.Invoke();
    }

    /// <summary>
    /// Fills Statics.Stats: CPU and memory from SystemMetrics, the disk figures over the drives
    /// that hold the media directories.
    /// </summary>
    private static async Task GenerateUsageStats()
    {
        try
        {
            using var metrics = new SystemMetrics();
            var snap = await metrics.GetSnapshotAsync().ConfigureAwait(false);
            var mounts = DriveInfo.GetDrives().Where(d => d.IsReady && d.TotalSize > 0).ToList();
            var drives = Statics.Conf.MediaDirectories
                .Select(m => mounts.Where(d => Helper.IsSameOrSubPath(d.RootDirectory.FullName, m.Entry)).MaxBy(d => d.RootDirectory.FullName.Length))
                .Where(d => d != null).DistinctBy(d => d.Name).ToList();
            // Used as df counts it: the space taken, out of that plus what is still available.
            static double Used(DriveInfo d) => d.TotalSize - d.TotalFreeSpace;
            double used = drives.Sum(Used);
            long free = drives.Sum(d => d.AvailableFreeSpace);
            var disks = new JsonArray();
            foreach (var d in drives)
                disks.Add(new JsonObject
                {
                    ["name"] = d.Name,
                    ["free"] = Statics.BytesToString(d.AvailableFreeSpace),
                    ["total"] = Statics.BytesToString(d.TotalSize),
                    ["p"] = (int)Math.Round(100 * Used(d) / (Used(d) + d.AvailableFreeSpace))
                });

            Statics.Stats.CPU = snap.CpuUsagePercent.ToString("F1", CultureInfo.InvariantCulture) + "%";
            Statics.Stats.CpuP = (int)Math.Round(snap.CpuUsagePercent);
            Statics.Stats.Mem = Statics.BytesToString(snap.AvailableMemoryBytes);
            Statics.Stats.RamUsed = Statics.BytesToString(snap.UsedMemoryBytes);
            Statics.Stats.RamP = snap.TotalMemoryBytes > 0 ? (int)Math.Round(100.0 * snap.UsedMemoryBytes / snap.TotalMemoryBytes) : -1;
            Statics.Stats.Space = drives.Count > 0 ? Statics.BytesToString(free) : "-";
            Statics.Stats.DiskP = drives.Count > 0 ? (int)Math.Round(100 * used / (used + free)) : -1;
            Statics.Stats.DisksJson = disks.ToJsonString();
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, null, nameof(GenerateUsageStats));
        }
    }

    /// <summary>
    /// Plays a sound file through SDL on the configured output ("Auto": the default one) and
    /// returns when it has played.
    /// </summary>
    private static void PlaySound(string file, object source)
    {
        string name = Path.GetFileName(file);
        if (!Statics.SDLInited)
        {
            Logger.LogWarning("No sound output to play " + name + " (SDL not started)", source, nameof(PlaySound));
            return;
        }
        uint device = 0;
        try
        {
            byte[] pcm = AudioSynth.Decode(file);
            if (pcm.Length == 0)
            {
                Logger.LogWarning("Nothing to play in " + name, source, nameof(PlaySound));
                return;
            }
            var spec = new SDL.SDL_AudioSpec { freq = AudioSynth.Format.SampleRate, format = SDL.AUDIO_S16SYS, channels = 1, samples = 1024 };
            string output = Statics.Conf.AudioOutDevice == "Auto" ? null : Statics.Conf.AudioOutDevice;
            device = SDL.SDL_OpenAudioDevice(output, 0, ref spec, out _, 0);
            if (device == 0)
            {
                Logger.LogError("Sound output not opened for " + name + ": " + SDL.SDL_GetError(), source, nameof(PlaySound));
                return;
            }
            unsafe
            {
                fixed (byte* p = pcm)
                    SDL.SDL_QueueAudio(device, (IntPtr)p, (uint)pcm.Length);
            }
            SDL.SDL_PauseAudioDevice(device, 0);
            while (SDL.SDL_GetQueuedAudioSize(device) > 0)
                Thread.Sleep(50);
            Logger.LogMessage("Played " + name, source, nameof(PlaySound));
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, source, nameof(PlaySound));
        }
        finally
        {
            if (device != 0)
                SDL.SDL_CloseAudioDevice(device);
        }
    }

    private static void Relaunch()
    {
        try
        {
            // Under a service manager a failing exit code makes it start the service again;
            // from a console a new process takes over.
            if (!Statics.UserInteractive)
            {
                Environment.ExitCode = 1;
                return;
            }
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory });
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, null, "Relaunch");
        }
    }
}
