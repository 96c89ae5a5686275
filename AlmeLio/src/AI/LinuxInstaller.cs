/*
 * Decides whether ONNX Runtime inference on Linux can use a CUDA or OpenVINO execution provider,
 * and prepares the native provider libraries for it. CheckAndInstallGPULibrariesAsync probes for
 * GPU hardware and then for the host libraries each provider needs, using fixed paths and the
 * ldconfig cache. If anything is missing, it logs install instructions and falls back to CPU. When
 * the host libraries are present, it downloads a version-specific provider zip into a persistent
 * directory under the app data path, extracts it, and symlinks each shared object into the
 * application directory, plus an alias under the ELF SONAME that GetElfSoname reads. A version
 * marker file lets later runs skip the download and only rebuild the symlinks, and the final
 * decision is cached in static fields that CurrentAccelerator exposes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using AlmeLio.AI.ONNX;
using AlmeLio.Utilities;



namespace AlmeLio.AI
{
    /// <summary>
    /// All state is static. Each path that returns from CheckAndInstallGPULibrariesAsync sets
    /// _cachedResult and _isInitialized, so later calls return the stored decision without probing
    /// again.
    /// </summary>
    public static class LinuxInstaller
    {
        /// <summary>
        /// Fallback source for <c>libonnxruntime_providers_&lt;ep&gt;_&lt;arch&gt;_&lt;v&gt;.zip</c> when the primary
        /// download link fails.
        /// </summary>
        private const string LibsMirrorBase =
            "https://github.com/brimerio/agent-install-scripts/releases/download/rel-1/";

        // Cached detection state.
        private static bool _isInitialized = false;
        /// <summary>
        /// Holds Cpu until a call reaches a decision, so reading CurrentAccelerator before
        /// CheckAndInstallGPULibrariesAsync completes yields Cpu.
        /// </summary>
        private static HardwareAccelerator _cachedResult = HardwareAccelerator.Cpu;

        /// <summary>
        /// On the isNvidia path, both the CUDA 12 runtime check and the cuDNN 9 check must pass;
        /// otherwise only the OpenCL check decides. Any exception thrown by the probes counts as
        /// missing libraries.
        /// </summary>
        private static bool CheckOsHardwareLibraries(bool isNvidia)
        {
            try
            {
                if (isNvidia)
                {
                    // ONNX Runtime CUDA provider requires CUDA 12.x + cuDNN 9.x.
                    return HasCudaToolkit() && HasCudnn9();
                }
                else
                {
                    // Intel OpenVINO requires the Intel OpenCL runtime.
                    return HasIntelOpenCL();
                }
            }
            catch { }
            return false;
        }

        private static bool HasCudaToolkit()
        {
            // Only the multiarch directory of the running architecture is probed: Arm64 maps to
            // aarch64-linux-gnu and every other architecture to x86_64-linux-gnu.
            string archDir = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "aarch64-linux-gnu" : "x86_64-linux-gnu";
            string[] paths = new[]
            {
                $"/usr/lib/{archDir}/libcudart.so.12",
                $"/usr/lib/{archDir}/libcublas.so.12",
                "/usr/local/cuda/lib64/libcudart.so.12",
                "/usr/local/cuda/lib64/libcublas.so.12",
            };
            // Either the runtime or the BLAS library at any listed path is enough. For example,
            // /usr/local/cuda/lib64/libcudart.so.12 on its own returns true without starting
            // ldconfig.
            foreach (var p in paths)
            {
                if (File.Exists(p)) return true;
            }
            // Falls back to the dynamic linker cache for libraries installed elsewhere; each
            // LdconfigContains call starts its own ldconfig process.
            return LdconfigContains("libcudart.so.12") || LdconfigContains("libcublas.so.12");
        }

        private static bool HasCudnn9()
        {
            string archDir = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "aarch64-linux-gnu" : "x86_64-linux-gnu";
            string[] paths = new[]
            {
                $"/usr/lib/{archDir}/libcudnn.so.9",
                "/usr/local/cuda/lib64/libcudnn.so.9",
            };
            foreach (var p in paths)
            {
                if (File.Exists(p)) return true;
            }
            return LdconfigContains("libcudnn.so.9");
        }

        private static bool HasIntelOpenCL()
        {
            string archDir = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "aarch64-linux-gnu" : "x86_64-linux-gnu";
            string[] paths = new[]
            {
                $"/usr/lib/{archDir}/libOpenCL.so.1",
                $"/usr/lib/{archDir}/intel-opencl/libigdrcl.so",
            };
            foreach (var p in paths)
            {
                if (File.Exists(p)) return true;
            }
            // Substring match, so any cached libOpenCL entry counts, whatever its version suffix.
            return LdconfigContains("libOpenCL") || LdconfigContains("igdrcl");
        }

        /// <summary>
        /// Runs `ldconfig -p` and does a plain substring search over the whole listing, so a name
        /// such as libcudart.so.12 also matches longer entries that contain it. /sbin/ldconfig is
        /// preferred; otherwise the name is resolved through PATH.
        /// </summary>
        private static bool LdconfigContains(string libName)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = File.Exists("/sbin/ldconfig") ? "/sbin/ldconfig" : "ldconfig",
                    Arguments = "-p",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                using var p = Process.Start(psi);
                if (p != null)
                {
                    // Standard output is read to the end before WaitForExit, so the child cannot
                    // stall on a full pipe while the parent waits for it to exit.
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return output.Contains(libName);
                }
            }
            catch { }
            // A missing ldconfig, a failed start or a null process all report false.
            return false;
        }

        public static HardwareAccelerator CurrentAccelerator => _cachedResult;

        /// <summary>
        /// baseUrl is the primary download root; a trailing slash is trimmed before the zip name is
        /// appended.
        /// </summary>
        public static async Task<HardwareAccelerator> CheckAndInstallGPULibrariesAsync(string baseUrl)
        {
            // Once any call has reached a decision, later calls skip all probing, even after a CPU
            // fallback, so libraries installed afterwards take effect only in a new process.
            if (_isInitialized) return _cachedResult;

            // Hardware Check Functions
            bool isNvidia = HasNvidiaGpu();
            // The CUDA path takes precedence: Intel hardware is probed only when isNvidia is
            // false, so the two flags are never both true.
            bool isIntel = !isNvidia && HasIntelHardware();

            // This architecture test runs after GPU detection, so on non-x64 hosts the probes
            // still execute but their results are discarded.
            if (RuntimeInformation.OSArchitecture != Architecture.X64)
            {
                Logger.LogWarning($"Architecture {RuntimeInformation.OSArchitecture} is not currently supported with native libraries.");
                _cachedResult = HardwareAccelerator.Cpu;
                _isInitialized = true;
                return _cachedResult;
            }
            else if (!isNvidia && !isIntel)
            {
                _cachedResult = HardwareAccelerator.Cpu;
                _isInitialized = true;
                return _cachedResult;
            }

            // Check if OS already has required hardware-specific libraries
            if (!CheckOsHardwareLibraries(isNvidia))
            {
                // The two checks are repeated here only so the log can say which component is
                // missing.
                if (isNvidia)
                {
                    bool hasToolkit = HasCudaToolkit();
                    bool hasCudnn   = HasCudnn9();

                    Logger.LogWarning("======================================================================");
                    Logger.LogWarning("GPU ACCELERATION REQUIREMENTS NOT MET");
                    Logger.LogWarning("An NVIDIA GPU was detected but the required CUDA / cuDNN libraries are not installed.");
                    Logger.LogWarning("AgentDVR uses ONNX Runtime 1.23.0, which requires:");
                    Logger.LogWarning("  - CUDA Toolkit 12.x  (libcudart.so.12, libcublas.so.12)");
                    Logger.LogWarning("  - cuDNN 9.x          (libcudnn.so.9)");
                    Logger.LogWarning("");
                    if (!hasToolkit && !hasCudnn)
                        Logger.LogWarning("Status on this machine:  BOTH the CUDA Toolkit AND cuDNN 9 are missing.");
                    else if (!hasToolkit)
                        Logger.LogWarning("Status on this machine:  CUDA Toolkit is missing (cuDNN 9 found).");
                    else if (!hasCudnn)
                        Logger.LogWarning("Status on this machine:  cuDNN 9 is missing (CUDA Toolkit found).");
                    Logger.LogWarning("");
                    Logger.LogWarning("Install on Ubuntu 24.04 or newer (recommended):");
                    Logger.LogWarning("    sudo apt install -y nvidia-cuda-toolkit nvidia-cudnn");
                    Logger.LogWarning("    (You will be prompted to accept NVIDIA's cuDNN license — press Enter and 'Yes'.)");
                    Logger.LogWarning("");
                    Logger.LogWarning("Install on Ubuntu 22.04 / 20.04 / Debian / RHEL (use NVIDIA's apt repo):");
                    Logger.LogWarning("    Ubuntu 22.04:");
                    Logger.LogWarning("      wget https://developer.download.nvidia.com/compute/cuda/repos/ubuntu2204/x86_64/cuda-keyring_1.1-1_all.deb");
                    Logger.LogWarning("    Ubuntu 20.04:");
                    Logger.LogWarning("      wget https://developer.download.nvidia.com/compute/cuda/repos/ubuntu2004/x86_64/cuda-keyring_1.1-1_all.deb");
                    Logger.LogWarning("    Then:");
                    Logger.LogWarning("      sudo dpkg -i cuda-keyring_1.1-1_all.deb && sudo apt update");
                    Logger.LogWarning("      sudo apt install -y cuda-toolkit-12-9 libcudnn9-cuda-12");
                    Logger.LogWarning("");
                    Logger.LogWarning("WSL2 (Windows Subsystem for Linux):");
                    Logger.LogWarning("    1. Install the NVIDIA driver on the WINDOWS HOST (not inside WSL).");
                    Logger.LogWarning("    2. Then run the apt commands above inside WSL.");
                    Logger.LogWarning("    Note: WSL2 with Ubuntu 24.04 gives the smoothest experience.");
                    Logger.LogWarning("");
                    Logger.LogWarning("Docker:");
                    Logger.LogWarning("    Use the nvidia/cuda:12.9.0-cudnn-runtime-ubuntu24.04 base image");
                    Logger.LogWarning("    and run the container with --gpus all (requires NVIDIA Container Toolkit).");
                    Logger.LogWarning("");
                    Logger.LogWarning("Verify after install:");
                    Logger.LogWarning("    nvidia-smi                                              # driver works");
                    Logger.LogWarning("    ls /usr/lib/x86_64-linux-gnu/libcudart.so.12            # toolkit installed");
                    Logger.LogWarning("    ls /usr/lib/x86_64-linux-gnu/libcudnn.so.9              # cuDNN installed");
                    Logger.LogWarning("");
                    Logger.LogWarning("Falling back to CPU mode...");
                    Logger.LogWarning("======================================================================");
                }
                else
                {
                    Logger.LogWarning("======================================================================");
                    Logger.LogWarning("INTEL GPU RUNTIME NOT DETECTED");
                    Logger.LogWarning("An Intel GPU was detected but the OpenCL runtime is not installed.");
                    Logger.LogWarning("");
                    Logger.LogWarning("Install on Ubuntu/Debian:");
                    Logger.LogWarning("    sudo apt install -y intel-opencl-icd");
                    Logger.LogWarning("");
                    Logger.LogWarning("Docker:");
                    Logger.LogWarning("    Use the intel/oneapi-basekit or intel/openvino base image.");
                    Logger.LogWarning("");
                    Logger.LogWarning("Falling back to CPU mode...");
                    Logger.LogWarning("======================================================================");
                }

                // The marker file is not touched on this path, so the next process probes again
                // from scratch.
                _cachedResult = HardwareAccelerator.Cpu;
                _isInitialized = true;
                return _cachedResult;
            }

            // Since OS has the required hardware libraries, check and download the custom ONNX Runtime provider libraries
            string currentNugetVersion = ModelHelper.OrtVersion;
            // The real library files live under Statics.AppDataPath; the application directory
            // only receives symlinks pointing here.
            string persistentLibDirectory = Path.Combine(Statics.AppDataPath, "HardwareLibs");
            string markerPath = Path.Combine(persistentLibDirectory, ".onnx_gpu_version");
            bool needsUpdate = true;

            if (!Directory.Exists(persistentLibDirectory))
                Directory.CreateDirectory(persistentLibDirectory);

            // The marker content is trimmed, so a trailing newline still matches. A marker holding
            // an earlier runtime version differs from ModelHelper.OrtVersion and forces a fresh
            // download.
            if (File.Exists(markerPath))
            {
                string markerVersion = (await File.ReadAllTextAsync(markerPath)).Trim();
                if (markerVersion == currentNugetVersion) needsUpdate = false;
            }

            if (needsUpdate)
            {
                Logger.LogMessage($"ONNX Runtime version mismatch or missing. Preparing {currentNugetVersion}...");

                // The whole directory, marker included, is removed so that libraries from another
                // runtime version are not linked alongside the new ones. The EndsWith guard limits
                // the recursive delete to a directory named HardwareLibs.
                if (Directory.Exists(persistentLibDirectory) && persistentLibDirectory.EndsWith("HardwareLibs"))
                    Directory.Delete(persistentLibDirectory, true);
                Directory.CreateDirectory(persistentLibDirectory);

                string epName = isNvidia ? "cuda" : "openvino";
                string archSuffix = "x64";
                if (RuntimeInformation.OSArchitecture == Architecture.Arm64) archSuffix = "arm64";

                // For example, the CUDA provider on x64 becomes
                // libonnxruntime_providers_cuda_x64_<version>.zip. The urls array lists the
                // baseUrl location first and the LibsMirrorBase copy second, under the same file
                // name.
                string zipFileName = $"libonnxruntime_providers_{epName}_{archSuffix}_{currentNugetVersion}.zip";
                string primaryUrl = $"{baseUrl.TrimEnd('/')}/{zipFileName}";
                string[] urls = { primaryUrl, LibsMirrorBase + zipFileName };

                bool installed = false;
                try
                {
                    // Download and extraction errors surface as exceptions and land in the catch
                    // below; a false result means extraction finished but at least one symlink
                    // failed.
                    installed = await DownloadAndExtractZipAsync(urls, zipFileName, persistentLibDirectory, Statics.AppPath);
                    if (!installed)
                        Logger.LogWarning("Failed to link one or more hardware acceleration libraries. Falling back to CPU.");
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Could not set up hardware acceleration from any source. Falling back to CPU. Error: " + ex.Message);
                }

                if (installed)
                {
                    // The marker is written only after a full success, so a failed or partial
                    // install is attempted again by the next process instead of being skipped.
                    await File.WriteAllTextAsync(markerPath, currentNugetVersion);
                    _cachedResult = isNvidia ? HardwareAccelerator.Cuda : HardwareAccelerator.OpenVino;
                }
                else
                {
                    _cachedResult = HardwareAccelerator.Cpu;
                }
            }
            else
            {
                // Fix permissions/symlinks for existing files on every run just to be safe
                if (Directory.Exists(persistentLibDirectory))
                {
                    // Symlinks in the application directory are rebuilt on every start even when
                    // the version matches. A failure here drops to CPU but keeps the marker, so
                    // the next start retries the linking without downloading again.
                    if (!FixPermissionsAndCreateSymlinks(persistentLibDirectory, Statics.AppPath))
                    {
                        Logger.LogWarning("Failed to link one or more hardware acceleration libraries. Falling back to CPU.");
                        _cachedResult = HardwareAccelerator.Cpu;
                        _isInitialized = true;
                        return _cachedResult;
                    }
                }
                _cachedResult = isNvidia ? HardwareAccelerator.Cuda : HardwareAccelerator.OpenVino;
            }

            _isInitialized = true;
            return _cachedResult;
        }

        /// <summary>
        /// Saves the zip inside the persistent directory itself, extracts every entry there and
        /// then links the results. Exceptions from the download or extraction are not caught here.
        /// The finally block removes the zip in every case and ignores delete errors.
        /// </summary>
        private static async Task<bool> DownloadAndExtractZipAsync(IReadOnlyList<string> urls, string zipFileName, string persistentDirectory, string appDirectory)
        {
            string localZipPath = Path.Combine(persistentDirectory, zipFileName);
            try
            {
                Logger.LogMessage($"Downloading hardware acceleration package: {zipFileName} to persistent volume...");
                await ResilientDownloader.DownloadFileAsync(urls, localZipPath).ConfigureAwait(false);

                Logger.LogMessage($"Extracting {zipFileName}...");
                // Each entry is extracted with overwrite set, so files left by an earlier
                // extraction are replaced rather than causing a failure.
                using (var archive = ZipFile.OpenRead(localZipPath))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // Overwrite on extraction to ensure stubs are replaced with real library
                        ArchiveHelpers.ExtractToDirectory(entry, persistentDirectory, true);
                    }
                }

                return FixPermissionsAndCreateSymlinks(persistentDirectory, appDirectory);
            }
            finally
            {
                if (File.Exists(localZipPath)) try { File.Delete(localZipPath); } catch { }
            }
        }

        /// <summary>
        /// Symlinks each provider .so into the app root and, where the ELF SONAME differs
        /// from the file name, creates a SONAME alias symlink in both the persistent
        /// directory and the app directory.
        ///
        /// Returns false if any file could not be linked (logged, execution continues).
        /// </summary>
        private static bool FixPermissionsAndCreateSymlinks(string persistentDirectory, string appDirectory)
        {
            // The *.so* pattern matches both libx.so and versioned names such as libx.so.1,
            // including files in subdirectories. SONAME alias symlinks left in the persistent
            // directory by earlier runs also match and are linked like real files.
            var soFiles = Directory.GetFiles(persistentDirectory, "*.so*", SearchOption.AllDirectories);
            bool allLinked = true;

            foreach (var soPath in soFiles)
            {
                try
                {
                    string fileName  = Path.GetFileName(soPath);
                    // Links are placed flat in appDirectory by file name, so two files with the
                    // same name in different subdirectories end with a link to whichever comes
                    // later.
                    string targetPath = Path.Combine(appDirectory, fileName);

                    // Remove any stale symlink or plain file before replacing
                    try { File.Delete(targetPath); } catch (Exception rmEx)
                    {
                        // File.Delete does not throw for a missing path, so this only runs when an
                        // existing entry cannot be removed; that file is then counted as unlinked
                        // and skipped.
                        allLinked = false;
                        Logger.LogWarning($"Could not replace hardware file {fileName}: {rmEx.Message}");
                        continue;
                    }

                    // CreateSymbolicLink throws if targetPath still exists, which is why the
                    // delete above must come first; an exception here reaches the outer catch and
                    // clears allLinked.
                    File.CreateSymbolicLink(targetPath, soPath);

                    // Read the actual SONAME from the ELF DYNAMIC section and create a
                    // second symlink under that name so the dynamic
                    // linker can locate it when DT_NEEDED references the versioned name.
                    try
                    {
                        // Opening soPath follows the link when it is a symlink. For example,
                        // libfoo.so.1.2 with SONAME libfoo.so.1 gains libfoo.so.1 links in both
                        // directories, while an alias from an earlier run already carries its
                        // SONAME as its name and gets no further alias.
                        string soname = GetElfSoname(soPath);
                        if (!string.IsNullOrEmpty(soname) && soname != fileName)
                        {
                            // In the persistent directory — for consistency
                            string persistentSoname = Path.Combine(Path.GetDirectoryName(soPath)!, soname);
                            // Existing aliases are removed first so reruns can recreate them.
                            // Delete errors are ignored, and an entry that remains makes the next
                            // CreateSymbolicLink throw into the catch below.
                            try { File.Delete(persistentSoname); } catch { }
                            File.CreateSymbolicLink(persistentSoname, soPath);

                            // In appDirectory so DllImport finds the versioned SONAME
                            string appSoname = Path.Combine(appDirectory, soname);
                            try { File.Delete(appSoname); } catch { }
                            File.CreateSymbolicLink(appSoname, soPath);
                        }
                    }
                    catch (Exception sonameEx)
                    {
                        // Alias failures are only logged and do not change the return value.
                        Logger.LogWarning($"Could not create soname alias for {fileName}: {sonameEx.Message}");
                    }
                }
                catch (Exception ex)
                {
                    allLinked = false;
                    Logger.LogWarning($"Could not link hardware file {Path.GetFileName(soPath)}: {ex.Message}");
                }
            }
            // True when every file found was linked, and also true when the directory holds no
            // matching file at all.
            return allLinked;
        }

        /// <summary>
        /// Parses the DT_SONAME value out of an ELF 64-bit shared library's DYNAMIC section.
        /// Returns null if the file is not a valid ELF or has no DT_SONAME entry.
        /// </summary>
        private static string? GetElfSoname(string path)
        {
            // Only 64-bit little-endian images are parsed; anything else returns null. A truncated
            // file can make the reader throw EndOfStreamException, which the caller catches and
            // only logs.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var br = new BinaryReader(fs);

            // ELF 64-bit header validation
            var magic = br.ReadBytes(16);
            if (magic.Length < 16
                || magic[0] != 0x7F || magic[1] != (byte)'E'
                || magic[2] != (byte)'L' || magic[3] != (byte)'F') return null;
            // Byte 4 is EI_CLASS and byte 5 is EI_DATA. Every later read assumes 64-bit
            // little-endian fields, which is the byte order BinaryReader uses.
            if (magic[4] != 2 || magic[5] != 1) return null; // ELFCLASS64, ELFDATA2LSB

            // Offset 0x20 is e_phoff in the ELF64 header and 0x36 is e_phentsize, which is
            // immediately followed by e_phnum, so the two UInt16 reads pick up both values.
            fs.Seek(0x20, SeekOrigin.Begin);
            ulong phOff    = br.ReadUInt64();
            fs.Seek(0x36, SeekOrigin.Begin);
            ushort phEntSz = br.ReadUInt16();
            ushort phNum   = br.ReadUInt16();
            // 56 bytes is the size of one ELF64 program header, the minimum that holds the fields
            // read below.
            if (phOff == 0 || phEntSz < 56 || phNum == 0) return null;

            ulong dynOff = 0, dynSz = 0;
            var   loadSegs = new List<(ulong vaddr, ulong fileOff, ulong sz)>();

            for (int i = 0; i < phNum; i++)
            {
                // The stride uses the header's own e_phentsize, so entries larger than 56 bytes
                // are still stepped over correctly.
                fs.Seek((long)phOff + (long)i * phEntSz, SeekOrigin.Begin);
                // Fields are read in order: p_type, p_flags (skipped), p_offset, p_vaddr, p_paddr
                // (skipped) and p_filesz.
                uint   pType  = br.ReadUInt32(); br.ReadUInt32();
                ulong  offset = br.ReadUInt64(); ulong vaddr  = br.ReadUInt64();
                br.ReadUInt64(); ulong filesz = br.ReadUInt64();
                // Type 2 is PT_DYNAMIC and type 1 is PT_LOAD. Load segments are kept so that
                // virtual addresses can be mapped back to file offsets; if there are several
                // PT_DYNAMIC headers, the last one wins.
                if (pType == 2) { dynOff = offset; dynSz = filesz; }
                else if (pType == 1) loadSegs.Add((vaddr, offset, filesz));
            }
            if (dynOff == 0 || dynSz == 0) return null;

            // Walk the dynamic entries for DT_SONAME (tag 14) and DT_STRTAB (tag 5)
            ulong dtSoname = ulong.MaxValue, dtStrtab = 0;
            // Each Elf64_Dyn entry is 16 bytes, a tag followed by a value, and tag 0 (DT_NULL)
            // ends the walk early. DT_SONAME starts at ulong.MaxValue as its not-found marker
            // because offset 0 into the string table is a legal value.
            long  dynCount = (long)(dynSz / 16);
            fs.Seek((long)dynOff, SeekOrigin.Begin);
            for (long i = 0; i < dynCount; i++)
            {
                ulong tag = br.ReadUInt64(); ulong val = br.ReadUInt64();
                if (tag == 0) break;
                if (tag == 5)  dtStrtab = val;
                else if (tag == 14) dtSoname = val;
            }
            if (dtSoname == ulong.MaxValue || dtStrtab == 0) return null;

            // Translate virtual address to file offset
            ulong strtabFileOff = dtStrtab;
            // DT_STRTAB holds a virtual address. For example, a load segment at vaddr 0x1000 with
            // file offset 0x0 and a string table at 0x1400 gives file offset 0x400, and a SONAME
            // offset of 0x25 then points the read at 0x425. If no load segment covers the address,
            // it is used unchanged as a file offset.
            foreach (var (vaddr, fileOff, sz) in loadSegs)
            {
                if (dtStrtab >= vaddr && dtStrtab < vaddr + sz)
                { strtabFileOff = fileOff + (dtStrtab - vaddr); break; }
            }
            long nameFileOff = (long)(strtabFileOff + dtSoname);
            // Offset 0 is rejected along with any offset at or past the end of the file.
            if (nameFileOff <= 0 || nameFileOff >= fs.Length) return null;

            fs.Seek(nameFileOff, SeekOrigin.Begin);
            var name = new StringBuilder();
            int  readByte;
            // Reads until the NUL terminator or end of file, where ReadByte returns -1, capped at
            // 256 characters. Each byte becomes one char, so only ASCII names come through
            // unchanged.
            while ((readByte = fs.ReadByte()) > 0 && name.Length < 256)
                name.Append((char)readByte);
            return name.Length > 0 ? name.ToString() : null;
        }

        /// <summary>
        /// An existing device node or driver proc directory is enough; otherwise nvidia-smi is run
        /// from PATH and a zero exit code counts as a GPU. If the tool is absent, Process.Start
        /// throws and the result is false; a null process makes the comparison null == 0, which is
        /// false.
        /// </summary>
        private static bool HasNvidiaGpu()
        {
            if (File.Exists("/dev/nvidia0") || Directory.Exists("/proc/driver/nvidia")) return true;
            try
            {
                var psi = new ProcessStartInfo { FileName = "nvidia-smi", RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
                using var p = Process.Start(psi);
                p?.WaitForExit();
                return p?.ExitCode == 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns true for either the GenuineIntel vendor string in /proc/cpuinfo or any DRM
        /// device whose sysfs vendor file contains 0x8086. The CPU string alone is enough, even
        /// when no such DRM device exists.
        /// </summary>
        private static bool HasIntelHardware()
        {
            try
            {
                string cpuInfo = File.ReadAllText("/proc/cpuinfo");
                if (cpuInfo.Contains("GenuineIntel")) return true;
            }
            catch { }

            try
            {
                string[] drmDirs = Directory.GetDirectories("/sys/class/drm/");
                foreach (var cardDir in drmDirs)
                {
                    string vendorPath = Path.Combine(cardDir, "device/vendor");
                    if (File.Exists(vendorPath))
                    {
                        string vendor = File.ReadAllText(vendorPath).Trim();
                        // Compared case-insensitively after trimming the trailing newline that
                        // sysfs files carry.
                        if (vendor.Contains("0x8086", StringComparison.OrdinalIgnoreCase)) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        // ------------------------------------------------------------------
        // CUDA library preloader.
        // ------------------------------------------------------------------

        [DllImport("libdl.so.2", EntryPoint = "dlopen", CharSet = CharSet.Ansi)]
        private static extern IntPtr NativeDlopen(string filename, int flags);

        [DllImport("libdl.so.2", EntryPoint = "dlerror")]
        private static extern IntPtr NativeDlerror();

        private const int RTLD_NOW    = 0x2;
        private const int RTLD_GLOBAL = 0x100;

        /// <summary>
        /// Guards the preload result fields as a group; _preloadLogEmitted is handled separately
        /// with Interlocked.
        /// </summary>
        private static readonly Lock _preloadLock = new Lock();
        private static bool   _preloadAttempted = false;
        private static int    _preloadLoadedCount = 0;
        private static int    _preloadTotalCount = 0;
        private static string _preloadFailureSummary = null;
        private static bool   _preloadCudartFailed = false;
        private static int    _preloadLogEmitted = 0;

        /// <summary>
        /// Preloads CUDA and cuDNN shared libraries. Currently does nothing.
        /// </summary>
        public static void PreloadCudaRuntimeGlobal()
        {
            // Intentionally a no-op.
        }

        /// <summary>
        /// Logs the outcome of the CUDA preload once.
        /// Safe to call multiple times; subsequent calls are idempotent.
        /// </summary>
        public static void EmitPreloadLog()
        {
            // The first caller flips the flag from 0 to 1 and continues. Every later caller
            // returns here, even if that first call then exits early because no preload was
            // attempted.
            if (Interlocked.CompareExchange(ref _preloadLogEmitted, 1, 0) != 0) return;

            bool attempted;
            int  loaded, total;
            string failure;
            bool cudartFailed;
            // The fields are copied under the lock so a consistent snapshot is logged outside it.
            lock (_preloadLock)
            {
                attempted    = _preloadAttempted;
                loaded       = _preloadLoadedCount;
                total        = _preloadTotalCount;
                failure      = _preloadFailureSummary;
                cudartFailed = _preloadCudartFailed;
            }
            if (!attempted) return;

            // Outcomes are reported separately: a count when anything loaded, then either a
            // warning with the full error list when the runtime library failed, or the remaining
            // failures at debug level only.
            if (loaded > 0)
                AlmeLio.Utilities.Logger.LogMessage(
                    $"[CUDA preload] Loaded {loaded}/{total} CUDA/cuDNN libs RTLD_GLOBAL — cuDNN sub-libs will share runtime context.");
            if (cudartFailed)
                AlmeLio.Utilities.Logger.LogWarning(
                    $"[CUDA preload] libcudart.so.12 dlopen RTLD_GLOBAL FAILED — " +
                    $"CUDA EP will likely hit 'GPU=-1' at inference. Confirm 'nvidia-cuda-toolkit' is installed on the host. " +
                    $"Full preload errors: {failure}");
            else if (!string.IsNullOrEmpty(failure))
                AlmeLio.Utilities.Logger.LogDebug(
                    $"[CUDA preload] Optional libs not preloaded (this is usually fine): {failure}");
        }

        /// <summary>
        /// Module initializer — runs when the assembly is first loaded.
        /// </summary>
        [ModuleInitializer]
        internal static void PreloadCudaOnStartup()
        {
        }
    }
}
