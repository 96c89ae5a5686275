using System;
using System.IO;
using AlmeLio.Enums;

namespace AlmeLio.Utilities
{
    /// <summary>
    /// File permissions and deletion for the files the program writes.
    /// </summary>
    public static class FileOperations
    {
        /// <summary>Makes a written file readable and writable by its owner (not on Windows).</summary>
        public static void SetFilePermissions(string path)
        {
            if (!string.IsNullOrEmpty(path))
                FilePermissions.Set(Path.GetDirectoryName(path), Path.GetFileName(path), FilePermissionsType.ReadWrite);
        }

        /// <summary>Makes a folder readable, writable and listable by its owner and group (not on Windows).</summary>
        public static void SetRWPermissions(string directory)
        {
            if (OperatingSystem.IsWindows() || string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                return;
            try
            {
                File.SetUnixFileMode(directory, File.GetUnixFileMode(directory) |
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                    UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, nameof(SetRWPermissions));
            }
        }

        /// <summary>
        /// Deletes a file; on Windows it goes to the recycle bin when the media folder asks for that.
        /// </summary>
        public static void Delete(string path, ConfigurationData.configurationDirectory dir = null)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return;
            if (dir != null && dir.DeleteToRecycleBin && OperatingSystem.IsWindows())
            {
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                return;
            }
            File.Delete(path);
        }
    }

    /// <summary>
    /// Sets the permissions a file needs (read/write for data, execute for scripts) on systems
    /// with Unix permissions.
    /// </summary>
    public static class FilePermissions
    {
        public static void Set(string directory, string filename, FilePermissionsType type)
        {
            if (OperatingSystem.IsWindows())
                return;
            string path = Path.Combine(directory ?? "", filename ?? "");
            if (!File.Exists(path))
                return;
            try
            {
                UnixFileMode mode = File.GetUnixFileMode(path) | UnixFileMode.UserRead | UnixFileMode.UserWrite;
                if (type == FilePermissionsType.Execute)
                    mode |= UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.GroupRead;
                File.SetUnixFileMode(path, mode);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, nameof(FilePermissions));
            }
        }
    }
}
