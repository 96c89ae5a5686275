using System;
using System.IO;
using System.IO.Compression;

namespace AlmeLio.Utilities
{
    internal static class ArchiveHelpers
    {
        // Resolves an archive entry path against targetDir and refuses anything that escapes it (absolute paths, "..",
        // Zip-Slip). Returns the fully qualified destination path.
        public static string GetSafePath(string targetDir, string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
                throw new InvalidDataException("Entry has no name.");

            if (Path.IsPathRooted(relativePath))
                throw new InvalidDataException($"Entry uses an absolute path: {relativePath}");

            // A trailing separator is added to the root so a sibling such as "out2" cannot pass
            // the prefix test for "out".
            string root = Path.GetFullPath(targetDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                root += Path.DirectorySeparatorChar;

            string destPath = Path.GetFullPath(Path.Combine(root, relativePath));

            // The check runs on the fully resolved path, so ".." segments are collapsed before
            // comparison; it is ordinal and so case-sensitive.
            if (!destPath.StartsWith(root, StringComparison.Ordinal))
                throw new InvalidDataException($"Entry escapes target directory: {relativePath}");

            return destPath;
        }

        // Extracts a single entry below targetDir; directory entries only create the folder.
        public static void ExtractToDirectory(ZipArchiveEntry entry, string targetDir, bool overwrite)
        {
            string destPath = GetSafePath(targetDir, entry.FullName);
            // Entries whose name is empty are folders; only the folder is created.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(destPath);
                return;
            }

            // Parent folders are created first because ExtractToFile does not create missing ones.
            string destDir = Path.GetDirectoryName(destPath);
            if (!string.IsNullOrEmpty(destDir))
                Directory.CreateDirectory(destDir);

            entry.ExtractToFile(destPath, overwrite);
        }
    }
}
