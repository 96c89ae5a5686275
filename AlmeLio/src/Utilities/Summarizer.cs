/*
 * Builds localized HTML fragments for a status dashboard: a system table (platform, CPU, memory,
 * disks, GPUs), a device table of cameras and microphones, and per-object schedule, action and
 * storage cards. Each public Generate method walks Statics.Controls or the configuration,
 * concatenates markup strings and, except for system and storage, falls back to NothingToDisplay
 * when nothing was produced. Shared helpers render table cells, badges and usage bars, and H
 * encodes free text. System metrics come from a five-second cached snapshot guarded by a lock.
 * Linux mount data is read once, lazily, from /proc/self/mountinfo and used to filter the disk
 * list.
 */
using AlmeLio.Objects;
using AlmeLio.Sources;
using AlmeLio.Sources.Combined.FFAsync;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace AlmeLio.Utilities
{
    /// <summary>
    /// All members are static; the only state kept between calls is the system snapshot cache and
    /// the lazily parsed Linux mount table.
    /// </summary>
    public static class Summarizer
    {
        // ── cached system snapshot ──────────────────────────────────────────
        static SystemSnapshot _cachedSnapshot;
        /// <summary>
        /// MinValue makes the age check fail on first use, so the first call always takes a fresh
        /// snapshot, as does the null check.
        /// </summary>
        static DateTime _snapshotTakenUtc = DateTime.MinValue;
        /// <summary>
        /// Serializes snapshot refreshes, so concurrent callers inside the TTL share one snapshot
        /// and only one SystemMetrics instance is alive at a time.
        /// </summary>
        static readonly Lock _snapshotLock = new Lock();
        /// <summary>
        /// Calls at t=0s and t=3s share one snapshot; a call at t=5s or later takes a new one.
        /// </summary>
        static readonly TimeSpan SnapshotTtl = TimeSpan.FromSeconds(5);

        // HTML-encode helper — use this for any free-form string (ObjectName, paths,
        // URLs, camera/source names, etc.) before interpolating into an @Html.Raw()
        // string.
        static string H(string s) => WebUtility.HtmlEncode(s ?? "");

        /// <summary>
        /// Returns the cached snapshot while it is younger than SnapshotTtl; otherwise it reads a
        /// new one while holding the lock. If the read throws, the exception propagates and the
        /// previous snapshot and timestamp stay in place.
        /// </summary>
        static SystemSnapshot GetSystemSnapshot()
        {
            lock (_snapshotLock)
            {
                if (_cachedSnapshot != null && (DateTime.UtcNow - _snapshotTakenUtc) < SnapshotTtl)
                    return _cachedSnapshot;

                var metrics = new SystemMetrics();
                try
                {
                    // The async read is waited on synchronously because a lock block cannot
                    // contain an await.
                    _cachedSnapshot = metrics.GetSnapshotAsync().GetAwaiter().GetResult();
                    // The timestamp is updated only after a successful read, so a failed read does
                    // not extend the life of the old snapshot.
                    _snapshotTakenUtc = DateTime.UtcNow;
                    return _cachedSnapshot;
                }
                finally
                {
                    // The metrics object is disposed whether or not the read succeeded; only the
                    // snapshot it produced is kept.
                    metrics.Dispose();
                }
            }
        }

        // ────────────────────────────────────────────────────────────────────
        // GenerateSystem — uses SystemMetrics for CPU, memory, GPU
        // ────────────────────────────────────────────────────────────────────
        public static string GenerateSystem(string lc)
        {
            var snap = GetSystemSnapshot();
            var summary = "<div class=\"table-responsive\"><table class=\"table table-bordered table-striped agentTable\">";

            // Docker is tested first, so a Linux host running in Docker reports "Docker" rather
            // than "Linux".
            var platform = Statics.IsDocker ? "Docker" :
                           Statics.IsWindows ? "Windows" :
                           Statics.IsOSX ? "macOS" :
                           Statics.IsLinux ? "Linux" : "Unknown";
            summary += $"<tr><th class=\"text-nowrap\">{LocRm.GetString("json.platform", lc)}</th>" +
                        $"<td class=\"w-100\">{platform}";
            // The container badge comes from the snapshot itself, independent of the platform
            // label chosen above.
            if (snap.IsContainer) summary += " " + Indicator("border-info text-info", "Container");
            summary += "</td></tr>";

            // CPU
            summary += $"<tr><th class=\"text-nowrap\">{LocRm.GetString("json.cpu", lc)}</th>" +
                        $"<td><div class=\"d-flex align-items-center flex-wrap\">" +
                        StatChip(snap.CpuUsagePercent, snap.CpuUsagePercent.ToString("F1") + "%") +
                        $"<span>({Environment.ProcessorCount} {LocRm.GetString("json.cores", lc)})</span></div></td></tr>";

            // Memory
            var memTooltip = $"{LocRm.GetString("json.used", lc)}: {Statics.BytesToString(snap.UsedMemoryBytes)} / " +
                              $"{LocRm.GetString("json.available", lc)}: {Statics.BytesToString(snap.AvailableMemoryBytes)}";
            // A total of zero yields -1, which makes StatChip draw no bar and the label read "0%".
            // Example: 4 GiB used of 16 GiB gives 25.0.
            double memPct = snap.TotalMemoryBytes > 0 ? snap.UsedMemoryBytes * 100.0 / snap.TotalMemoryBytes : -1;
            summary += $"<tr><th class=\"text-nowrap\">{LocRm.GetString("json.memory", lc)}</th>";
            summary += $"<td><div class=\"d-flex align-items-center flex-wrap\">" +
                        StatChip(memPct, (memPct >= 0 ? memPct.ToString("F1") : "0") + "%", memTooltip);
            summary += $"<span>{Statics.BytesToString(snap.UsedMemoryBytes)} / " +
                        $"{Statics.BytesToString(snap.TotalMemoryBytes)}</span></div></td></tr>";

            // Runtime
            summary += $"<tr><th class=\"text-nowrap\">{LocRm.GetString("json.runtime", lc)}</th>" +
                        $"<td>.NET 10.0.10</td></tr>";

            // Disks
            var drives = GetDisplayDrives()
                             .OrderByDescending(d => d.RootDirectory.FullName == (Statics.IsWindows ? "C:\\" : "/"))
                             .ThenBy(d => d.Name).ToList();
            // Drives are sorted with the system root (C:\ on Windows, / elsewhere) first, since
            // true sorts above false under OrderByDescending, then by name. The Disks header is
            // written only when at least one drive survived filtering.
            if (drives.Count > 0)
            {
                summary += $"<tr><th colspan=\"2\" class=\"text-center\">{LocRm.GetString("json.disks", lc)}</th></tr>";
                foreach (var drive in drives)
                {
                    // TotalSize is non-zero here because GetDisplayDrives drops zero-size drives.
                    // Example: 500 GB total with 200 GB available gives 300 GB used and 60.0%.
                    var used = drive.TotalSize - drive.AvailableFreeSpace;
                    var diskPct = (double)used / drive.TotalSize * 100.0;
                    var name = drive.Name;
                    // The volume label is appended in parentheses, and the combined name is
                    // HTML-encoded below.
                    if (!string.IsNullOrEmpty(drive.VolumeLabel)) name += " (" + drive.VolumeLabel + ")";
                    summary += $"<tr><th class=\"text-nowrap\">{H(name)}</th>" +
                               $"<td><div class=\"d-flex align-items-center flex-wrap\">" +
                               StatChip(diskPct, diskPct.ToString("F1") + "%") +
                               $"<span>{Statics.BytesToString(used)} / {Statics.BytesToString(drive.TotalSize)} " +
                               $"({Statics.BytesToString(drive.AvailableFreeSpace)} {LocRm.GetString("json.available", lc)})</span></div></td></tr>";
                }
            }

            // GPU
            var gpus = GpuDetector.Detect();
            // The GPU header and rows are written only when the detector found at least one GPU.
            if (gpus.Count > 0)
            {
                summary += $"<tr><th colspan=\"2\" class=\"text-center\">{LocRm.GetString("json.gpu", lc)}</th></tr>";
                foreach (var gpu in gpus)
                {
                    var gpuDetail = "";
                    // Each GPU metric is shown only when it is positive, so a zero reading is
                    // treated as not reported and gets no chip.
                    if (gpu.UsagePercent > 0)
                        gpuDetail += $"<span>{LocRm.GetString("json.usage", lc)}:</span>" + StatChip(gpu.UsagePercent, gpu.UsagePercent.ToString("F1") + "%");
                    if (gpu.TotalMemoryBytes > 0)
                    {
                        // Guarded by TotalMemoryBytes > 0 above. Example: 2 GB used of 8 GB gives
                        // 25.0, with the byte counts in the tooltip.
                        var memPctG = (double)gpu.UsedMemoryBytes / gpu.TotalMemoryBytes * 100.0;
                        gpuDetail += $"<span>{LocRm.GetString("json.memory", lc)}:</span>" + StatChip(memPctG, memPctG.ToString("F1") + "%",
                            Statics.BytesToString(gpu.UsedMemoryBytes) + " / " + Statics.BytesToString(gpu.TotalMemoryBytes));
                    }
                    // The temperature is passed as StatChip's percentage, so the 70/90 colour
                    // thresholds apply to degrees. Example: 75 °C draws an amber bar.
                    if (gpu.TemperatureCelsius > 0)
                        gpuDetail += $"<span>{LocRm.GetString("json.temp", lc)}:</span>" + StatChip(gpu.TemperatureCelsius, gpu.TemperatureCelsius.ToString("F0") + "°C");
                    if (!string.IsNullOrEmpty(gpu.DriverVersion))
                        gpuDetail += $" <span class=\"badge bg-secondary-subtle text-secondary-emphasis rounded-pill m-1\">v{H(gpu.DriverVersion)}</span>";
                    var name = gpu.Name;
                    // The vendor is prefixed only when the name does not already contain it.
                    // Example: vendor "Acme" and name "X200" become "Acme X200", but "Acme X200"
                    // stays unchanged.
                    if (!string.IsNullOrEmpty(gpu.Vendor) && !gpu.Name.Contains(gpu.Vendor))
                        name = $"{gpu.Vendor} {name}";
                    summary += $"<tr><th class=\"text-nowrap\">{H(name)}</th><td><div class=\"d-flex align-items-center flex-wrap\">{gpuDetail}</div></td></tr>";
                }
            }

            summary += "</table></div>";
            return summary;
        }

        /// <summary>
        /// Returns drives suitable for display, filtering out virtual/irrelevant mounts on Linux and macOS.
        /// </summary>
        static IEnumerable<DriveInfo> GetDisplayDrives()
        {
            // IsReady is checked before TotalSize, which throws for a drive that is not ready.
            // Zero-size drives are dropped before the platform filter runs.
            return DriveInfo.GetDrives().Where(d => d.IsReady && d.TotalSize > 0).Where(IsDisplayDrive);
        }

        /// <summary>
        /// Filters out macOS system/pseudo volumes and Linux pseudo file system mounts
        /// (snap, docker overlay, etc.) while showing real block device mounts.
        /// </summary>
        static bool IsDisplayDrive(DriveInfo drive)
        {
            // On macOS only the root volume and mounts under /Volumes/ are kept.
            if (Statics.IsOSX)
            {
                var mountPath = drive.RootDirectory.FullName.TrimEnd('/');
                // "/" trims to an empty string, which is how the root is recognised here.
                if (mountPath.Length == 0) return true; // root
                return mountPath.StartsWith("/Volumes/", StringComparison.Ordinal);
            }

            // Windows and any other non-Linux platform keep every ready, non-empty drive.
            if (!Statics.IsLinux) return true; // Windows shows all

            var linuxMountPath = drive.RootDirectory.FullName.TrimEnd('/');
            // The trim turns "/" into "", so it is restored before the comparisons below.
            if (linuxMountPath.Length == 0) linuxMountPath = "/";

            if (string.Equals(linuxMountPath, "/", StringComparison.Ordinal)) return true; // root is always shown

            // Exclude virtual/pseudo paths unconditionally — these are never real user storage:
            //   /dev/   = device entries
            //   /proc/  = procfs pseudo-filesystem (e.g. /proc/acpi, /proc/asound)
            //   /run/   = runtime tmpfs (snap-dmx, snapd-desktop, user bus sockets)
            //   /snap/  = snapd squashfs
            //   /sys/   = sysfs pseudo-filesystem (e.g. /sys/fs/cgroup)
            //   /var/lib/docker/ = Docker internal storage and overlays
            if (linuxMountPath.StartsWith("/dev/", StringComparison.Ordinal)
                || linuxMountPath.StartsWith("/proc/", StringComparison.Ordinal)
                || linuxMountPath.StartsWith("/run/", StringComparison.Ordinal)
                || linuxMountPath.StartsWith("/snap/", StringComparison.Ordinal)
                || linuxMountPath.StartsWith("/sys/", StringComparison.Ordinal)
                || linuxMountPath.StartsWith("/var/lib/docker/", StringComparison.Ordinal))
            {
                return false;
            }

            // Reading LinuxMounts.Value parses mountinfo on first use. The lookup uses the exact
            // decoded mount point, and the first entry wins when a path appears more than once.
            var mountInfo = LinuxMounts.Value.FirstOrDefault(m => m.MountPoint == linuxMountPath);
            // Without mountinfo data, for example when the file is unreadable, the list is empty
            // and every drive that passed the path checks is kept.
            if (mountInfo is null) return true; // no mount entry found — keep the drive

            // A pseudo or memory-backed file system type excludes the mount even when its path
            // looks ordinary, such as a tmpfs mounted at /tmp.
            if (ExcludedLinuxFileSystemTypes.Contains(mountInfo.FileSystemType)) return false;

            // Keep: real block device (/dev/...) or the root "/" mount point
            return mountInfo.Source.StartsWith("/dev/", StringComparison.Ordinal)
                   || string.Equals(linuxMountPath, "/", StringComparison.Ordinal);
        }

        /// <summary>
        /// One parsed mountinfo line. The properties default to empty strings, so StartsWith and
        /// set lookups never see null.
        /// </summary>
        sealed class LinuxMountInfo
        {
            public string MountPoint { get; init; } = "";
            public string FileSystemType { get; init; } = "";
            public string Source { get; init; } = "";
        }

        /// <summary>
        /// Ordinal comparison matches the lowercase type names exactly as the kernel writes them.
        /// </summary>
        static readonly HashSet<string> ExcludedLinuxFileSystemTypes = new HashSet<string>(StringComparer.Ordinal)
        {
            "autofs", "binfmt_misc", "bpf", "cgroup", "cgroup2", "configfs", "debugfs", "devpts", "devtmpfs",
            "efivarfs", "fusectl", "hugetlbfs", "mqueue", "nsfs", "overlay", "proc", "pstore", "ramfs", "securityfs",
            "squashfs", "sysfs", "tmpfs", "tracefs"
        };

        /// <summary>
        /// The mount list is parsed at most once and kept for the life of the process, so mounts
        /// added later are not seen by IsDisplayDrive.
        /// </summary>
        static readonly Lazy<List<LinuxMountInfo>> LinuxMounts = new(ReadLinuxMounts);

        static List<LinuxMountInfo> ReadLinuxMounts()
        {
            // Returns an empty list, rather than throwing, when the file does not exist.
            if (!File.Exists("/proc/self/mountinfo")) return new List<LinuxMountInfo>();

            var result = new List<LinuxMountInfo>();
            foreach (var line in File.ReadLines("/proc/self/mountinfo"))
            {
                // Format: id parentId major:minor root mountPoint options... - fsType source superOptions
                var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // The "-" separator follows a variable number of optional fields, so the type and
                // source are found relative to it rather than at fixed indices. Example: "25 1 8:1
                // / / rw,relatime shared:1 - ext4 /dev/sda1 rw" gives mount point "/" from field
                // 4, a separator at index 7, the type "ext4" and the source "/dev/sda1".
                var separator = Array.IndexOf(fields, "-");
                // Lines with no separator, with nothing after it, or with too few leading fields
                // are skipped.
                if (separator < 0 || separator + 2 >= fields.Length || fields.Length < 5) continue;
                result.Add(new LinuxMountInfo
                {
                    MountPoint = DecodeMountInfoPath(fields[4]),
                    FileSystemType = fields[separator + 1],
                    Source = fields[separator + 2],
                });
            }
            return result;
        }

        /// <summary>
        /// mountinfo writes space, tab, newline and backslash as octal escapes, which is why
        /// splitting on spaces above is possible. Backslash is decoded last, so "\134040" becomes
        /// the literal text "\040" rather than a space. Example: "/mnt/My\040Disk" becomes "/mnt/My
        /// Disk".
        /// </summary>
        static string DecodeMountInfoPath(string value)
        {
            return value
                .Replace("\\040", " ", StringComparison.Ordinal)
                .Replace("\\011", "\t", StringComparison.Ordinal)
                .Replace("\\012", "\n", StringComparison.Ordinal)
                .Replace("\\134", "\\", StringComparison.Ordinal);
        }

        // ────────────────────────────────────────────────────────────────────
        // GenerateDevices — only actual camera and microphone devices
        // ────────────────────────────────────────────────────────────────────
        public static string GenerateDevices(string lc)
        {
            // Two passes over the controls list cameras first and microphones after, each group in
            // control order.
            var str = "";
            foreach (var control in Statics.Controls)
                if (control is Camera)
                    str += SummarizeRow(control, lc);
            foreach (var control in Statics.Controls)
                if (control is Microphone)
                    str += SummarizeRow(control, lc);
            // The header is added only when there are rows; otherwise the localized empty message
            // replaces the table.
            if (str != "")
            {
                str = "<div class=\"table-responsive\"><table class=\"table table-bordered table-striped agentTable\"><thead><tr>" +
                       "<th class=\"w-auto text-nowrap\"></th>" +
                       $"<th>{LocRm.GetString("json.source", lc)}</th>" +
                       $"<th>{LocRm.GetString("json.motiondetector", lc)}</th>" +
                       $"<th>{LocRm.GetString("json.alerts", lc)}</th>" +
                       $"<th>{LocRm.GetString("json.schedule", lc)}</th>" +
                       $"<th>{LocRm.GetString("json.recording", lc)}</th>" +
                       $"<th>{LocRm.GetString("json.media", lc)}</th>" +
                       $"<th>GPU</th>" +
                       $"<th>{LocRm.GetString("json.ai", lc)}</th>" +
                       $"</tr></thead><tbody>" +
                       str + "</tbody></table></div>";
            }
            else
            {
                str = NothingToDisplay(lc);
            }
            return str;
        }

        // ────────────────────────────────────────────────────────────────────
        // GenerateSchedule
        // ────────────────────────────────────────────────────────────────────
        public static string GenerateSchedule(string lc)
        {
            var summary = "";
            foreach (var obj in Statics.Controls)
            {
                // Only controls with at least one schedule entry get a card, headed by their
                // schedule-active icon and encoded name.
                if (obj.Schedule.Count > 0)
                {
                    summary += $"<div class=\"card mb-2\"><div class=\"card-header\">{Statics.EnabledDisabledIcon(obj.ScheduleActive, true, lc)}{H(obj.ObjectName)}</div><div class=\"card-body\"><div class=\"card-text\">";
                    foreach (var e in obj.Schedule)
                        summary += "<div>" + Objects.Helpers.ScheduleController.SummariseScheduleEntry(e, obj, lc) + "</div>";
                    summary += "</div></div></div>";
                }
            }
            if (string.IsNullOrEmpty(summary)) summary = NothingToDisplay(lc);
            return summary;
        }

        public static string NothingToDisplay(string lc)
        {
            return "<div class=\"p-4 text-center\">" + LocRm.GetString("nothingtodisplay", lc) + "</div>";
        }

        // ────────────────────────────────────────────────────────────────────
        // GenerateActions
        // ────────────────────────────────────────────────────────────────────
        public static string GenerateActions(string lc)
        {
            var summary = "";
            foreach (var ioctrl in Statics.Controls)
            {
                // Actions are matched on both ObjectID and ObjectTypeID, so objects of different
                // types that share an ID number do not pick up each other's actions.
                var list = Statics.Actions.Where(p => p.objectid == ioctrl.ObjectID && p.objecttypeid == ioctrl.ObjectTypeID).ToList();
                // A card is written once any action matches, but only actions with entries add a
                // line, so a card can be empty.
                if (list.Count > 0)
                {
                    summary += $"<div class=\"card mb-2\"><div class=\"card-header\">{H(ioctrl.ObjectName)}</div><div class=\"card-body\"><div class=\"card-text\">";
                    foreach (var e in list)
                        if (e.actionEntries.Count > 0)
                            summary += "<div>" + Helper.ActionSummary(e, lc, ioctrl, false) + "</div>";
                    summary += "</div></div></div>";
                }
            }
            if (string.IsNullOrEmpty(summary)) summary = NothingToDisplay(lc);
            return summary;
        }

        // ────────────────────────────────────────────────────────────────────
        // GenerateStorage
        // ────────────────────────────────────────────────────────────────────
        public static string GenerateStorage(string lc)
        {
            var summary = "";
            var storageMonitor = StorageMonitor.Instance;
            // count and index decide whether a directory is followed by a divider or by the
            // footnote.
            int count = Statics.Conf.MediaDirectories.Count, index = 0;

            foreach (var dir in Statics.Conf.MediaDirectories)
            {
                summary += "<div class=\"table-responsive\"><table class=\"table table-bordered table-striped agentTable\">";
                summary += $"<tr><th class=\"text-nowrap\">{LocRm.GetString("json.folder", lc)}</th><td class=\"w-100\" style=\"white-space: normal !important; word-break: break-all\">{H(dir.Entry)}</td></tr>";
                summary += $"<tr><th class=\"text-nowrap\">{LocRm.GetString("json.default", lc)}</th>{GenFlag(dir.Default, "", lc)}</tr>";
                // MaxSize is in megabytes (times 1048576) and MaxAge is in hours. Example: MaxSize
                // 1024 and MaxAge 24 describe 1,073,741,824 bytes and 24h.
                var text = Statics.BytesToString(dir.MaxSize * 1048576) + "/ " + dir.MaxAge.ToString() + "h ";
                if (dir.EnableManagement)
                {
                    if (dir.UsedBytes > 0)
                    {
                        var usedStr = Statics.BytesToString(dir.UsedBytes);
                        var usedCls = "border-success text-success";
                        // Example with MaxSize 100: 85 MB used is over 80% and turns amber, while
                        // 120 MB is over the limit and turns red. A MaxSize of 0 leaves the badge
                        // green.
                        if (dir.MaxSize > 0)
                        {
                            var maxBytes = (double)dir.MaxSize * 1048576;
                            if (dir.UsedBytes > maxBytes) usedCls = "border-danger text-danger";
                            else if (dir.UsedBytes > maxBytes * 0.8) usedCls = "border-warning text-warning";
                        }
                        text += Indicator(usedCls, usedStr + " " + LocRm.GetString("json.used", lc));
                    }
                }
                summary += $"<tr><th class=\"text-nowrap\">{LocRm.GetString("json.management", lc)}*</th>{GenFlagInfo(dir.EnableManagement, text, lc)}</tr>";
                // The recycle-bin option is listed only on Windows.
                if (Statics.IsWindows)
                    summary += $"<tr><th class=\"text-nowrap\">{LocRm.GetString("json.deletetorecyclebin", lc)}</th>{GenFlag(dir.DeleteToRecycleBin, "", lc)}</tr>";
                // Archiving counts as enabled when an archive path is set, and that path is shown
                // encoded.
                summary += $"<tr><th class=\"text-nowrap\">{LocRm.GetString("json.archive", lc)}</th>{GenFlagInfo(!string.IsNullOrEmpty(dir.ArchiveDirectoryNew), H(dir.ArchiveDirectoryNew), lc)}</tr>";
                summary += $"<tr><th class=\"text-nowrap\">{LocRm.GetString("json.archiveexpires", lc)}</th><td>{dir.ArchiveExpires.ToString()}d</td></tr>";
                summary += $"<tr><th class=\"text-nowrap\">{LocRm.GetString("json.displayarchivefiles", lc)}</th>{GenFlag(dir.ArchiveInDatabase, "", lc)}</tr>";
                summary += $"<tr><th>{LocRm.GetString("json.lastreport", lc)}</th><td style=\"white-space: normal !important; word-break: break-all\">{H(dir.LastReport)}</td></tr>";
                summary += $"<tr><th colspan=\"2\" class=\"text-center\">{LocRm.GetString("json.devices", lc)}*</th></tr>";
                foreach (var serverControl in Statics.Controls)
                {
                    // Lists the controls whose Dir equals this directory entry.
                    if (serverControl.Dir == dir)
                    {
                        // A control that has a PairedControl is skipped unless its ObjectTypeID is
                        // 2.
                        if (serverControl.PairedControl != null && serverControl.ObjectTypeID != 2)
                            continue;
                        text = "";
                        if (serverControl.StorageManagement)
                            text = Statics.BytesToString(serverControl.MaxSize * 1048576) + "/" + serverControl.MaxAge.ToString() + "h ";
                        var usedBytes = serverControl.UsedBytes;
                        var usedStr = Statics.BytesToString(usedBytes);
                        var usedCls = "border-success text-success";
                        // The badge colour is graded when either the directory or the control has
                        // management enabled. The badge itself is appended only under per-control
                        // management.
                        if (serverControl.MaxSize > 0 && (serverControl.Dir.EnableManagement || serverControl.StorageManagement))
                        {
                            var maxBytes = (double)serverControl.MaxSize * 1048576;
                            if (serverControl.UsedBytes > maxBytes) usedCls = "border-danger text-danger";
                            else if (serverControl.UsedBytes > maxBytes * 0.8) usedCls = "border-warning text-warning";
                        }
                        if (serverControl.StorageManagement)
                            text += Indicator(usedCls, usedStr + " " + LocRm.GetString("json.used", lc));
                        var info = GenStorageFlagInfo(serverControl.StorageManagement, serverControl.Dir.EnableManagement, text, lc);
                        summary += $"<tr><th class=\"text-nowrap text-truncate\">{H(serverControl.ObjectName)}</th>{info}</tr>";
                    }
                }
                summary += "</table></div>";
                index++;
                // Directories are separated by a rule, and the footnote that explains the
                // asterisks follows the last one. With no media directories the result is an empty
                // string.
                if (index < count) summary += "<hr/>";
                else summary += $"<p>* {LocRm.GetString("asoflaststoragerun", lc)}</p>";
            }
            return summary;
        }

        // ── Flag helpers ───────────────────────────────────────────────────────

        /// <summary>Generates a table cell with an enabled/disabled icon and optional label.</summary>
        static string GenFlag(bool active, string text, string lc, string extra = "")
        {
            // A non-empty text is treated as a resource key and localized, while extra is appended
            // as raw markup, for example the source line from SummarizeRow.
            var str = Statics.EnabledDisabledIcon(active, true, lc);
            if (!string.IsNullOrEmpty(text))
                str += "<span class=\"m-1\">" + LocRm.GetString(text, lc) + "</span>";
            return $"<td>{str}" + extra + "</td>";
        }

        /// <summary>Like GenFlag but wraps text in a truncated span.</summary>
        static string GenFlagInfo(bool active, string text, string lc)
        {
            // Unlike GenFlag, the text is inserted as given, so callers pass markup they built or
            // H-encoded themselves.
            var str = Statics.EnabledDisabledIcon(active, true, lc);
            if (!string.IsNullOrEmpty(text))
                str += "<span class=\"m-1\">" + text + "</span>";
            return $"<td class=\"text-nowrap\"><span class=\"text-truncate d-block\">{str}</span></td>";
        }

        /// <summary>Like GenFlag but uses storage management icon and wraps text in a truncated span.</summary>
        static string GenStorageFlagInfo(bool active, bool diractive, string text, string lc)
        {
            // The text span is written even when the text is empty.
            var str = Statics.StorageStatusIcon(active, diractive, lc);
            str += "<span class=\"m-1\">" + text + "</span>";
            return $"<td class=\"text-nowrap\"><span class=\"text-truncate d-block\">{str}</span></td>";
        }

        /// <summary>
        /// Returns an empty string for inactive features, so a cell lists only enabled ones. The
        /// token becomes the resource key "json."+token, and a time is appended only when it is
        /// positive, for example "(42 ms)".
        /// </summary>
        static string Pill(bool active, string token, string lc, int inferenceTimeMs = 0)
        {
            if (!active) return "";
            var timing = inferenceTimeMs > 0 ? $" ({inferenceTimeMs} ms)" : "";
            return $"<div class=\"badge bg-primary text-bg-primary m-1\">{LocRm.GetString("json." + token, lc)}{timing}</div>";
        }

        /// <summary>
        /// The text is inserted without encoding; callers pass numbers, localized strings or values
        /// already encoded.
        /// </summary>
        static string Indicator(string cls, string text)
        {
            return $"<div class=\"badge border {cls} rounded-pill m-1\">{text}</div>";
        }

        /// <summary>
        /// A negative pct suppresses the bar, so it is used as "no percentage". Values are capped
        /// at 100 for the bar width only; the label shows the original text. Example: 72.4 gives an
        /// amber bar 72% wide, and 150 gives a full red bar.
        /// </summary>
        static string StatChip(double pct, string text, string title = "")
        {
            var dot = "";
            if (pct >= 0)
            {
                pct = Math.Min(100, pct);
                var fillCls = pct < 70 ? "bg-success" : pct < 90 ? "bg-warning" : "bg-danger";
                dot = $"<span class=\"rounded-pill overflow-hidden\" style=\"width:40px;height:5px;background-color:rgba(128,128,128,0.3)\">" +
                      $"<span class=\"d-block h-100 {fillCls}\" style=\"width:{pct.ToString("F0", CultureInfo.InvariantCulture)}%\"></span></span>";
            }
            // The tooltip is encoded because it is placed inside an attribute.
            var tt = string.IsNullOrEmpty(title) ? "" : $" title=\"{H(title)}\"";
            return $"<span class=\"badge bg-secondary-subtle text-secondary-emphasis d-inline-flex align-items-center gap-1 m-1\"{tt}>{dot}<span>{text}</span></span>";
        }

        /// <summary>
        /// Green for success and amber otherwise; as in the other overload, the text is not
        /// encoded.
        /// </summary>
        static string Indicator(bool success, string text)
        {
            var cls = success ? "border-success text-success" : "border-warning text-warning";
            return $"<span class=\"badge border {cls} rounded-pill m-1\">{text}</span>";
        }

        /// <summary>
        /// Emits nine cells in the order of the GenerateDevices header: name, source, detector,
        /// alerts, schedule, record mode, media outputs, GPU and AI. At most one of ioc or micctrl
        /// is non-null, and each picks the type-specific parts.
        /// </summary>
        public static string SummarizeRow(IAgentControl ioctrl, string lc)
        {
            var ioc = ioctrl as Camera;
            var micctrl = ioctrl as Microphone;

            var str = "<tr>";
            str += "<td class=\"text-nowrap\">" + H(ioctrl.ObjectName) + "</td>";

            var src = "";
            if (Uri.TryCreate(ioctrl.MediaURL, UriKind.Absolute, out var uri))
            {
                if (uri.IsFile)
                {
                    var name = Path.GetFileName(uri.AbsolutePath);
                    src = "<br/>" + H(name.Shorten(20, true));
                }
                else
                {
                    src = "<br/>" + H(uri.Host.Shorten(20, true)) + ":" + uri.Port.ToString();
                }
            }
            // The resource key is "source " plus the lowercased source type name, localized inside
            // GenFlag.
            str += GenFlag(ioctrl.IsSetEnabled, "source " + ioctrl.SourceTypeName.ToLowerInvariant(), lc, src);
            if (ioc != null)
            {
                // The camera's detector type, lowercased, selects the resource key; microphones
                // always use the audio key.
                var type = ioc.CameraObject.detector.type.ToLowerInvariant();
                str += GenFlag(ioctrl.Detect, "json." + type, lc);
            }
            else
            {
                str += GenFlag(ioctrl.Detect, "json.audio", lc);
            }
            // When push is enabled, a "+" with a localized tooltip follows the alerts icon.
            str += GenFlagInfo(ioctrl.Alerts, ioctrl.PushEnabled ? "<span title=\"" + LocRm.GetString("json.push", lc) + "\">+</span>" : "", lc);
            str += GenFlag(ioctrl.ScheduleActive, "", lc);
            // The record-mode enum name, lowercased, is used as a resource key.
            str += "<td>" + LocRm.GetString("json." + ioctrl.RecordMode.ToString().ToLowerInvariant(), lc) + "</td>";
            str += "<td>";
            if (ioc != null)
            {
                str += Pill(ioc.CameraObject.recorder.timelapseenabled, "timelapse", lc);
                str += Pill(ioc.CameraObject.savelocal.enabled, "photos", lc);
                str += Pill(ioc.CameraObject.ftp.enabled || ioc.CameraObject.recorder.ftpenabled, "ftp", lc);
                str += Pill(ioc.CameraObject.settings.cloudprovider.recordings || ioc.CameraObject.settings.cloudprovider.images, "cloud", lc);
                str += Pill(ioc.CameraObject.settings.mqttpush, "mqtt", lc);
            }
            if (micctrl != null)
            {
                str += Pill(micctrl.MicrophoneObject.recorder.ftpenabled, "ftp", lc);
                str += Pill(micctrl.MicrophoneObject.settings.cloudprovider.recordings, "cloud", lc);
                str += Pill(micctrl.MicrophoneObject.settings.mqttpush, "mqtt", lc);
            }
            str += "</td>";
            str += "<td>";
            // The decoder summary is shown only for this source type while it is running and has a
            // summary.
            if (ioc != null && ioc.Source is AsyncMediaSourceAdapter ffSource)
            {
                if (ffSource.IsRunning && !string.IsNullOrEmpty(ffSource.GPUSummary))
                    str += Indicator(true, ffSource.GPUSummary);
            }
            // When the encoder method includes "Encode", a stored encode error is shown in amber
            // instead of the encoder name.
            if (ioc != null && ioc.CameraObject.gpuNew.encoderMethod.Contains("Encode"))
            {
                if (string.IsNullOrEmpty(ioc.GPUEncodeError))
                {
                    if (!string.IsNullOrEmpty(ioc.GPUEncoder))
                        str += Indicator(true, ioc.GPUEncoder);
                }
                else
                {
                    str += Indicator(false, ioc.GPUEncodeError);
                }
            }
            str += "</td>";
            str += "<td>";
            if (ioc != null)
            {
                // Each AI feature pill shows the last inference time reported by its controller
                // when that time is positive.
                str += Pill(ioc.CameraObject.face.enabled, "face", lc, ioc.FaceController.InferenceTimeMs);
                str += Pill(ioc.CameraObject.lpr.enabled, "lpr", lc, ioc.LPRController.InferenceTimeMs);
                str += Pill(ioc.CameraObject.objectdetect.enabled, "objects", lc, ioc.ObjectController.InferenceTimeMs);
                str += Pill(ioc.CameraObject.openai.enabled, "askai", lc, ioc.AIAsker.InferenceTimeMs);
            }
            if (micctrl != null)
            {
                // Microphones get only the listen pill, timed by their audio recognizer.
                str += Pill(micctrl.MicrophoneObject.listen.enabled, "listen", lc, micctrl.AudioRecognizer.InferenceTimeMs);
            }
            str += "</td>";
            str += "</tr>";
            return str;
        }
    }
}
