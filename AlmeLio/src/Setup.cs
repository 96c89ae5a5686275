/*
 * Prepares the writable data folder under Statics.AppDataPath. EnsureInstall creates that folder
 * and seeds the Commands, Overlays, Floorplans and sounds folders through CheckContent. It also
 * creates the XML config folder and the media, model and speech folders, and on reset renames
 * existing config files out of the way. CheckContent copies a whole folder tree from the install
 * path only when the data copy is missing. It then copies top-level files from the install's
 * Content folder when the data folder has no files or reset is set. Copy failures are logged per
 * file or per folder and don't stop the rest.
 */
using System;
using System.IO;
using AlmeLio.Utilities;
using System.Runtime;
using AlmeLio.Imaging;

namespace AlmeLio
{
    public static class Setup
    {
        /// <summary>
        /// Paths are joined by plain concatenation, so AppPath and AppDataPath must already end
        /// with a separator for dir to land inside them.
        /// </summary>
        private static void CheckContent(string dir, bool reset)
        {
            try
            {
                //copy directory structure, create if doesn't exist
                if (Directory.Exists(Statics.AppDataPath + dir) == false)
                {
                    if (Directory.Exists(Statics.AppPath + dir))
                    {
                        CopyDirectory(Statics.AppPath + dir, Statics.AppDataPath + dir);
                    }
                    else
                    {
                        Directory.CreateDirectory(Statics.AppDataPath + dir);
                    }
                }

                //copy files if empty or reset flag
                if (Directory.Exists(Statics.AppDataPath + dir) && (Directory.GetFiles(Statics.AppDataPath + dir).Length == 0 || reset) && Directory.Exists(Statics.AppPath + "Content" + Statics.DS + dir))
                {
                    // Only top-level files of the Content folder are copied; a data folder holding
                    // only subfolders counts as empty, because GetFiles sees no files in it.
                    foreach (string s in Directory.GetFiles(Statics.AppPath + "Content" + Statics.DS + dir))
                    {
                        Logger.LogMessage("Copying " + s);
                         
                        // Overwriting is allowed only on reset; otherwise an existing file is left
                        // alone and the failure is logged.
                        TryCopy(s, Statics.AppDataPath + dir + Statics.DS + Path.GetFileName(s), reset);
                    }
                }
            }
            catch (Exception e)
            {
                // The folder name goes into the log; EnsureInstall continues with the next folder.
                Logger.LogException(e,"CheckContent: "+dir);
            }
        }
        /// <summary>
        /// Recursive copy that overwrites existing files at every level.
        /// </summary>
        static void CopyDirectory(string sourceDir, string destDir)
        {
            // Create destination directory if it does not exist
            Directory.CreateDirectory(destDir);

            // Copy individual files
            foreach (var file in Directory.GetFiles(sourceDir))
            {
                string destFile = Path.Combine(destDir, Path.GetFileName(file));
                File.Copy(file, destFile, true); // true for overwrite if file exists
            }

            // Recursively copy subdirectories
            foreach (var dir in Directory.GetDirectories(sourceDir))
            {
                string destSubDir = Path.Combine(destDir, Path.GetFileName(dir));
                CopyDirectory(dir, destSubDir);
            }
        }
        public static void EnsureInstall(bool reset)
        {
            //we will all always check that the package has been installed currectly
            if (!Directory.Exists(Statics.AppDataPath)) {Directory.CreateDirectory(Statics.AppDataPath); }
        
            CheckContent("Commands", reset);
            CheckContent("Overlays", reset);
            CheckContent("Floorplans", reset);
            CheckContent("sounds", reset); 

            string configDir = Path.Combine(Statics.AppDataPath, "XML");
            //put XML files in data dir
            Directory.CreateDirectory(configDir);
            if (Statics.IsLinux || Statics.IsOSX)
            {
                FileOperations.SetRWPermissions(configDir);
            }

            if (reset)
            {
                // Both the JSON and XML forms of the three config files are moved aside.
                string[] xmlfiles = { "objects.json", "config.json", "layouts.json", "objects.xml", "config.xml", "layouts.xml" };

                foreach (string s in xmlfiles)
                {
                    string dataFile = Path.Combine(configDir, s);
                    if (File.Exists(dataFile))
                        try
                        {
                            string fileExt = Path.GetExtension(s);
                            // Renames e.g. config.json to config_<ticks>.json using the current
                            // tick count; the move never overwrites, and a failure is logged for
                            // that file only.
                            File.Move(dataFile, Path.Combine(configDir, s.Replace(fileExt, "") + "_" + System.DateTime.Now.Ticks.ToString() + fileExt), false);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex);
                        }
                }
            }

            // Created on every run; CreateDirectory does nothing for an existing folder and
            // creates any missing parent folders.
            Directory.CreateDirectory(Path.Combine(Statics.AppDataPath, "WebServerRoot", "Media", "audio"));
            Directory.CreateDirectory(Path.Combine(Statics.AppDataPath, "WebServerRoot", "Media", "video"));
            Directory.CreateDirectory(Path.Combine(Statics.AppDataPath, "Models", "ONNX"));
            Directory.CreateDirectory(Path.Combine(Statics.AppDataPath, "speech"));

            //set to directory we run agent from (Windows service defaults to system directory)
            Directory.SetCurrentDirectory(Statics.AppPath);

            if (reset)
                Logger.LogMessage("Configuration reset");
        }

        static void TryCopy(string source, string target, bool overwrite)
        {
            try
            {
                File.Copy(source, target, overwrite);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }
    }
}
