/*
 * Handles the storage-related admin commands for FTP servers, RTMP stream targets and media
 * directories. LoadStorage answers read-style commands by filling embedded JSON form templates
 * from the current configuration, and carries out deletes and an FTP connection test. SaveStorage
 * takes the JSON posted back from those forms and applies it to the configuration, validating
 * media directory paths and restoring the previous values when a check fails. Both methods read
 * and change the shared lists under Statics.Conf and persist them with Statics.SaveConfig(true).
 * An unknown command returns CommandResult.Unhandled with no changes made.
 */
using AlmeLio.Objects;
using AlmeLio.Objects.Helpers;
using AlmeLio.RealTime;
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;
using MimeKit;
using PuppeteerSharp;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.ComponentModel.Design;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Reflection.Metadata;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ConfigurationData;
using static AlmeLio.Statics;
using static System.Net.Mime.MediaTypeNames;

namespace AlmeLio.Server
{
    public static partial class JsonProcessor
    {
        /// <summary>
        /// Each case sets resp to the JSON sent back to the client. Edit forms start from an
        /// embedded template, are translated for lc and are prefilled when ident names an existing
        /// entry. Delete cases change Statics.Conf and save it straight away.
        /// </summary>
        static private async Task<CommandResult> LoadStorage(string command, int oid, int ot, string lc, string fullcmd, string data, RTCSession? session, IAgentControl io)
        {

            string resp = "";
            // None of the cases below change these two flags, so every result is returned with
            // both set to false.
            bool saveObjects = false;
            bool updateOnline = false;

            switch (command)
            {
                case "editftp":

                    // The ident "new" asks for a blank form; any other value must match an
                    // existing entry.
                    var editftpInput = new { ident = Statics.GetVar(fullcmd, "ident") };

                    resp = Helper.GetResourceText("api/editftp.json");

                    if (editftpInput.ident != "new")
                    {
                        // First throws InvalidOperationException if no FTP server has this ident.
                        var ftpConfTarget = Statics.Conf.FTPServers.First(p => p.ident == editftpInput.ident);
                        // PopulateResponse fills the template from the target's values and returns
                        // a JsonNode. The ident is then written into that node so the form posts
                        // back which entry it edits.
                        var ftpConfResponse = PopulateResponse(resp, ftpConfTarget, lc);
                        ftpConfResponse["ident"] = JsonValue.Create(ftpConfTarget.ident);
                        resp = JsonSerializer.Serialize(ftpConfResponse);

                    }
                    else
                    {
                        // A new entry gets only translation, so the form shows the template's own
                        // defaults.
                        resp = Translate(resp, lc);
                    }


                    break;

                case "editrtmp":

                    var editrtmpInput = new { ident = Statics.GetVar(fullcmd, "ident") };

                    if (!Statics.RTMP)
                    {
                        // The localized message is passed through JsonSerializer so that quotes
                        // inside it cannot break the hand-built JSON.
                        resp = $"{{\"error\":{JsonSerializer.Serialize(LocRm.GetString("LicenseRequired", lc))}}}";
                        break;
                    }


                    resp = Helper.GetResourceText("api/editrtmp.json");

                    var rtmpsrv = RTMPLiveStreamManager.GetStream(editrtmpInput.ident);

                    // The flag is false only when a stream exists for this ident and reports
                    // Failed. If GetStream returns null, the null-conditional gives null, and ??
                    // turns that into true.
                    resp = Statics.MergeBanner(resp, "RTMPCONFIGWARNING", FailedBanner, !rtmpsrv?.Failed ?? true, $"{LocRm.GetString("rtmpconfigfailed", lc)}");

                    resp = Statics.MergeGPUEncoders(resp, lc, true, false);

                    // Each size name is used as both value and label in optionTemplate. Trim(',')
                    // strips separator commas from both ends so that the text inside the brackets
                    // forms a valid array.
                    string rtmpSizes = Statics.RTMPSizes.Aggregate("", (current, srv) => current + string.Format(optionTemplate, JsonSerializer.Serialize(srv.Name), JsonSerializer.Serialize(srv.Name)));
                    // The quoted "SIZES" placeholder is replaced quotes and all, so it becomes a
                    // JSON array instead of a string.
                    resp = resp.Replace("\"SIZES\"", "[" + rtmpSizes.Trim(',') + "]");

                    if (editrtmpInput.ident != "new")
                    {
                        var rtmpConfTarget = Statics.Conf.RTMPServers.First(p => p.ident == editrtmpInput.ident);
                        var rtmpConfResponse = PopulateResponse(resp, rtmpConfTarget, lc);
                        rtmpConfResponse["ident"] = JsonValue.Create(rtmpConfTarget.ident);
                        resp = JsonSerializer.Serialize(rtmpConfResponse);
                    }
                    else
                    {
                        // A new target is prefilled from the global Conf.RTMP defaults under the
                        // ident "new". When posted back, SaveStorage's editrtmpserver case sees
                        // "new" and assigns a fresh GUID.
                        var RTMPconfGlobal = new configurationRTMPServer
                        {
                            ident = "new",
                            URL = Statics.Conf.RTMP.URL,
                            Audio = Statics.Conf.RTMP.Audio,
                            Framerate = Statics.Conf.RTMP.Framerate,
                            UseGpu = Statics.Conf.RTMP.UseGpu,
                            MaxDuration = Statics.Conf.RTMP.MaxDuration,
                            Resolution = Statics.Conf.RTMP.Resolution,
                            Quality = Statics.Conf.RTMP.Quality,
                            StreamKey = Statics.Conf.RTMP.StreamKey
                        };
                        JsonNode rtmpConfResponse = PopulateResponse(resp, RTMPconfGlobal, lc);
                        resp = JsonSerializer.Serialize(rtmpConfResponse);
                    }
                    break;

                case "editstorage":

                    var editstorageInput = new { ident = Statics.GetVar(fullcmd, "ident") };

                    switch (Statics.Platform)
                    {
                        // Windows and macOS builds get the full storage form; every other platform
                        // gets the simple template.
                        case Enums.Platforms.Windows32 or Enums.Platforms.Windows64:
                        case Enums.Platforms.OSX64 or Enums.Platforms.OSXARM64:
                            resp = Helper.GetResourceText("api/editstorage.json");
                            break;
                        default:
                            resp = Helper.GetResourceText("api/editstorage-simple.json");
                            break;
                    }

                    if (editstorageInput.ident != "new")
                    {
                        // Directory IDs are numeric, so they are compared with ident as strings.
                        // First throws if nothing matches.
                        var storageConfTarget = Statics.Conf.MediaDirectories.First(p => p.ID.ToString() == editstorageInput.ident);
                        var conditionalResponse = PopulateResponse(resp, storageConfTarget, lc);
                        // The ident is written back as a number. SaveStorage later reads it with
                        // Convert.ToInt32.
                        conditionalResponse["ident"] = JsonValue.Create(storageConfTarget.ID);
                        resp = JsonSerializer.Serialize(conditionalResponse);

                    }
                    else
                    {
                        resp = Translate(resp, lc);
                    }

                    break;

                case "showstorage":

                    resp = Helper.GetResourceText("api/showstorage.json");

                    // Each directory becomes one option built from its Entry, its ID and the
                    // FormatStorage summary for lc. The quoted "DIRECTORIES" placeholder is then
                    // replaced with the array.
                    string dirOptions = Statics.Conf.MediaDirectories.Aggregate("", (string current, configurationDirectory cfg) => current + string.Format(optionTemplateInfo, JsonSerializer.Serialize(cfg.Entry), JsonSerializer.Serialize(cfg.ID), JsonSerializer.Serialize(FormatStorage(cfg, lc))));
                    resp = resp.Replace("\"DIRECTORIES\"", "[" + dirOptions.Trim(',') + "]");


                    resp = Translate(resp, lc);

                    break;

                case "deleteftp":
                    // RemoveAll removes every server with this ident. If none matches, nothing is
                    // removed, but the config is still saved and the reload reply is still sent.
                    Statics.Conf.FTPServers.RemoveAll(p => p.ident == Statics.GetVar(fullcmd, "ident"));
                    Statics.SaveConfig(true);
                    // actionResult tells the client which list to reload.
                    resp = $"{{\"actionResult\":\"reloadFTPServers\"}}";

                    break;

                case "deletertmp":
                    var delrtmpInput = new { ident = Statics.GetVar(fullcmd, "ident") };
                    // The stream for this ident is stopped and awaited before its configuration
                    // entry is removed.
                    await RTMPLiveStreamManager.StopStream(delrtmpInput.ident).ConfigureAwait(false);

                    Statics.Conf.RTMPServers.RemoveAll(p => p.ident == delrtmpInput.ident);
                    Statics.SaveConfig(true);

                    resp = $"{{\"actionResult\":\"reloadRTMPServers\"}}";

                    break;

                case "deletestorage":

                    // Deletion is refused while only one directory remains, so at least one media
                    // location is always configured.
                    if (Statics.Conf.MediaDirectories.Count == 1)
                    {
                        resp = FormatResponse(ResponseErrorTemplate, LocRm.GetString("onestoragelocation", lc), null, null, null);
                        break;
                    }

                    // The ident must be numeric here; Convert.ToInt32 throws FormatException
                    // otherwise.
                    var delstorageInput = new { ident = Statics.GetVar(fullcmd, "ident"), id = Convert.ToInt32(Statics.GetVar(fullcmd, "ident")) };


                    List<string> conllst = new List<string>();
                    // Any camera or microphone whose directoryIndex equals this ID blocks the
                    // deletion. Their names are listed in the error and written to the log.
                    conllst.AddRange(Statics.Cameras.Where(p => p.settings.directoryIndex == delstorageInput.id).Select(p => p.name));
                    conllst.AddRange(Statics.Microphones.Where(p => p.settings.directoryIndex == delstorageInput.id).Select(p => p.name));

                    if (conllst.Count > 0)
                    {
                        resp = FormatResponse(ResponseErrorTemplate, LocRm.GetString("reassignallcamerasmedia", lc) + ": " + string.Join(",", conllst), null, null, null);
                        Logger.LogMessage("Reassign device storage: " + string.Join(",", conllst), null, "LoadStorage");
                        break;
                    }

                    // If the directory has a RemoteComputerName, its network share is removed
                    // before the entry is dropped from the list.
                    var stortodel = Statics.Conf.MediaDirectories.ToList().FirstOrDefault(p => p.ID == delstorageInput.id);
                    if (stortodel != null)
                    {
                        if (!string.IsNullOrEmpty(stortodel.RemoteComputerName))
                        {
                            Statics.DeleteNetworkShare(stortodel);
                        }
                    }
                    // This runs even when no directory matched, in which case it removes nothing.
                    Statics.Conf.MediaDirectories.RemoveAll(p => p.ID == delstorageInput.id);
                    Statics.SaveConfig(true);

                    resp = $"{{\"actionResult\":\"reloadStorage\"}}";

                    break;

                case "testftp":

                    var ftpident = Statics.GetVar(fullcmd, "ident");

                    FTPController ftp = new FTPController();
                    // The test result is returned to the client as a serialized message string.
                    var res = await ftp.Test(ftpident).ConfigureAwait(false);
                    ftp.Close();

                    resp = $"{{\"message\":{JsonSerializer.Serialize(res)}}}";

                    break;

                default:

                    // Not a storage command, so no configuration is touched.
                    return CommandResult.Unhandled;
            }

            return CommandResult.Ok(resp, saveObjects, updateOnline);
        }



        /// <summary>
        /// Applies a posted edit form to Statics.Conf. Rejections still return through
        /// CommandResult.Ok, with resp holding ResponseErrorTemplate output instead of a reload
        /// action.
        /// </summary>
        private static CommandResult SaveStorage(string command, JsonNode data, int oid, int ot, string lc, RTCSession? session, IAgentControl? io)
        {
            // resp starts as the success value; each case overwrites it with its reload action or
            // an error.
            string resp = ok;
            bool saveObjects = false;
            bool updateOnline = false;
            bool updateAgent = false;

            switch (command)
            {
                case "editrtmpserver":
                    resp = "{\"actionResult\":\"reloadRTMPServers\"}";

                    if (data["ident"]?.ToString() == "new")
                    {
                        // A new server gets a GUID as its ident. The GUID is written back into
                        // data so that PopulateObject and the lookup below both use it. The server
                        // is added to the list with only its ident set, and the lookup then finds
                        // it and fills in the rest.
                        data["ident"] = Guid.NewGuid().ToString();
                        configurationRTMPServer newRTMP = new configurationRTMPServer { ident = data["ident"].ToString() };
                        Statics.Conf.RTMPServers.Add(newRTMP);
                    }


                    // First throws if the posted ident matches no server.
                    var srvRTMPCon = Statics.Conf.RTMPServers.First(p => p.ident == data["ident"]?.ToString());

                    PopulateObject(data, srvRTMPCon);
                    if (!srvRTMPCon.URL.EndsWith("/"))
                    {
                        srvRTMPCon.URL = srvRTMPCon.URL + "/";
                    }

                    Statics.SaveConfig(true);

                    break;

                case "editstorage":

                    resp = "{\"actionResult\":\"reloadStorage\"}";

                    if (data["ident"]?.ToString() == "new")
                    {
                        // A new directory's ID is one more than the largest existing ID. For
                        // example, IDs 0, 1 and 4 give 5.
                        data["ident"] = (Statics.Conf.MediaDirectories.Max(p => p.ID) + 1);
                    }

                    int idnew = Convert.ToInt32(data["ident"]?.ToString());
                    // The ident is stored back as an integer so that PopulateObject sees a number
                    // and not a string.
                    data["ident"] = idnew;


                    // An unknown ID creates a detached object with an empty Entry. It joins
                    // MediaDirectories only after every check below has passed.
                    configurationDirectory ConfDir = Statics.Conf.MediaDirectories.FirstOrDefault(p => p.ID == idnew);
                    bool isnew = false;
                    if (ConfDir == null)
                    {
                        ConfDir = new configurationDirectory { ID = idnew, Entry = "" };
                        isnew = true;
                    }

                    // These values are saved before PopulateObject overwrites ConfDir. For an
                    // existing entry ConfDir is the live config object, so every rejection branch
                    // copies them back.
                    string exdir = ConfDir.Entry;
                    string exgrabdir = ConfDir.ArchiveGrabsDirectory;
                    string nexdir = ConfDir.ArchiveDirectoryNew;
                    int exdays = ConfDir.ArchiveExpires;

                    PopulateObject(data, ConfDir);

                    // Forward slashes in the archive path are replaced with Statics.DS, and
                    // Statics.DS is appended if the path does not already end with it.
                    if (!string.IsNullOrEmpty(ConfDir.ArchiveDirectoryNew))
                    {
                        ConfDir.ArchiveDirectoryNew = ConfDir.ArchiveDirectoryNew.Replace("/", Statics.DS);
                        if (!ConfDir.ArchiveDirectoryNew.EndsWith(Statics.DS))
                        {
                            ConfDir.ArchiveDirectoryNew += Statics.DS;
                        }
                    }

                    // Entry is normalized the same way, so it always ends with Statics.DS and the
                    // path comparisons below see consistent separators.
                    ConfDir.Entry = ConfDir.Entry.Replace("/", Statics.DS);
                    if (!ConfDir.Entry.EndsWith(Statics.DS))
                    {
                        ConfDir.Entry += Statics.DS;
                    }

                    // Linux / macOS: media dir must be an absolute local path. Block UNC, DOS and URI-style paths
                    if (!Statics.IsWindows && (!ConfDir.Entry.StartsWith("/") || ConfDir.Entry == "/"))
                    {
                        // A bare "/" is rejected as well as any path not starting with "/". The
                        // restored Entry, grab and archive paths leave the live entry unchanged.
                        ConfDir.Entry = exdir;
                        ConfDir.ArchiveGrabsDirectory = exgrabdir;
                        ConfDir.ArchiveDirectoryNew = nexdir;
                        resp = FormatResponse(ResponseErrorTemplate, "Invalid media folder path for this platform. Enter an absolute local path, e.g. /media/recordings. Windows-style paths (D:\\..., \\\\server\\...) and URI-style paths (host:/share, smb://...) are not supported - network storage should be mounted by the operating system (or mapped into the container) and referenced by its mount path.");
                    }
                    else if (!Statics.ValidateStorageDir(ConfDir.ArchiveGrabsDirectory, true))
                    {
                        // The grab directory and then the archive directory are each checked with
                        // ValidateStorageDir. Either failing rolls back and returns the
                        // "invaliddirectory" error.
                        ConfDir.Entry = exdir;
                        ConfDir.ArchiveGrabsDirectory = exgrabdir;
                        ConfDir.ArchiveDirectoryNew = nexdir;
                        resp = FormatResponse(ResponseErrorTemplate, "invaliddirectory", lc);
                    }
                    else if (!Statics.ValidateStorageDir(ConfDir.ArchiveDirectoryNew, true))
                    {
                        ConfDir.Entry = exdir;
                        ConfDir.ArchiveGrabsDirectory = exgrabdir;
                        ConfDir.ArchiveDirectoryNew = nexdir;
                        resp = FormatResponse(ResponseErrorTemplate, "invaliddirectory", lc);
                    }
                    else if (!isnew && Helper.IsSameOrSubPath(exdir, ConfDir.Entry) && !Helper.IsSameOrSubPath(ConfDir.Entry, exdir))
                    {
                        // This applies to existing entries only. It rejects when IsSameOrSubPath
                        // holds from the old path to the new one but not the other way, meaning
                        // the paths are nested and not equal. An unchanged path passes because
                        // both calls hold.
                        ConfDir.Entry = exdir;
                        ConfDir.ArchiveGrabsDirectory = exgrabdir;
                        ConfDir.ArchiveDirectoryNew = nexdir;
                        resp = FormatResponse(ResponseErrorTemplate, "folderinsideitself", lc);
                    }
                    else
                    {

                        // The overlap search runs only when the path actually changed. Any other
                        // directory nested with the new Entry, in either direction, rejects the
                        // save, with its Entry put in place of [PATH]. The break leaves the switch
                        // with the error response.
                        if (!Helper.IsSameOrSubPath(exdir, ConfDir.Entry) || !Helper.IsSameOrSubPath(ConfDir.Entry, exdir))
                        {
                            var found = Statics.Conf.MediaDirectories.FirstOrDefault(p => p.ID != ConfDir.ID && (Helper.IsSameOrSubPath(p.Entry, ConfDir.Entry) || Helper.IsSameOrSubPath(ConfDir.Entry, p.Entry)));
                            if (found != null)
                            {
                                ConfDir.Entry = exdir;
                                ConfDir.ArchiveGrabsDirectory = exgrabdir;
                                ConfDir.ArchiveDirectoryNew = nexdir;
                                resp = FormatResponse(ResponseErrorTemplate, "folderoverlapslocation", lc, "[PATH]", found.Entry);
                                break;
                            }
                        }

                        if (!string.IsNullOrEmpty(ConfDir.ArchiveDirectoryNew))
                        {
                            // The archive check runs only when the archive path or Entry changed.
                            // It tests every other directory's Entry, plus this directory's own
                            // new Entry, against the archive folder, and the first overlap found
                            // is reported.
                            if (ConfDir.ArchiveDirectoryNew != nexdir || ConfDir.Entry != exdir)
                            {
                                var archFound = Statics.Conf.MediaDirectories.Where(p => p.ID != ConfDir.ID).Select(p => p.Entry).Append(ConfDir.Entry).FirstOrDefault(e => OverlapsArchive(e, ConfDir.ArchiveDirectoryNew));
                                if (archFound != null)
                                {
                                    ConfDir.Entry = exdir;
                                    ConfDir.ArchiveGrabsDirectory = exgrabdir;
                                    ConfDir.ArchiveDirectoryNew = nexdir;
                                    resp = FormatResponse(ResponseErrorTemplate, "archiveoverlapslocation", lc, "[PATH]", archFound);
                                    break;
                                }
                            }
                        }

                        // An expiry greater than zero needs an archive folder whose
                        // ArchiveCleanRoot is non-empty. Otherwise the expiry days are rolled back
                        // along with the paths.
                        if (ConfDir.ArchiveExpires > 0 && !string.IsNullOrEmpty(ConfDir.ArchiveDirectoryNew) && Statics.ArchiveCleanRoot(ConfDir.ArchiveDirectoryNew) == "")
                        {
                            ConfDir.Entry = exdir;
                            ConfDir.ArchiveGrabsDirectory = exgrabdir;
                            ConfDir.ArchiveDirectoryNew = nexdir;
                            ConfDir.ArchiveExpires = exdays;
                            resp = FormatResponse(ResponseErrorTemplate, "archiveneedsfolder", lc);
                        }
                        else
                        {
                            if (ConfDir.Entry != exdir)
                            {
                                // A changed Entry must also not overlap any other directory's
                                // archive folder.
                                var bothFound = Statics.Conf.MediaDirectories.Where(p => p.ID != ConfDir.ID).FirstOrDefault(p => OverlapsArchive(ConfDir.Entry, p.ArchiveDirectoryNew));
                                if (bothFound != null)
                                {
                                    ConfDir.Entry = exdir;
                                    ConfDir.ArchiveGrabsDirectory = exgrabdir;
                                    ConfDir.ArchiveDirectoryNew = nexdir;
                                    resp = FormatResponse(ResponseErrorTemplate, "folderoverlapsarchive", lc, "[PATH]", bothFound.ArchiveDirectoryNew);
                                    break;
                                }
                            }

                            try
                            {
                                // A network path gets its share created first. The path is then
                                // resolved through MappedDriveResolver, and the folder is created
                                // if it does not exist.
                                if(Statics.IsNetworkPathWindows(ConfDir.Entry))
                                {
                                    Statics.CreateNetworkShare(ConfDir);
                                }

                                String dirPath = MappedDriveResolver.GetUNCPath(ConfDir.Entry);

                                if (!Directory.Exists(dirPath))
                                {
                                    Directory.CreateDirectory(dirPath);
                                }
                            }
                            catch (UnauthorizedAccessException ex)
                            {
                                // Access denied is logged, all four saved values are restored, and
                                // the exception message is returned as the error.
                                Logger.LogException(ex, null, "SaveStorage", false);
                                ConfDir.Entry = exdir;
                                ConfDir.ArchiveGrabsDirectory = exgrabdir;
                                ConfDir.ArchiveDirectoryNew = nexdir;
                                ConfDir.ArchiveExpires = exdays;
                                resp = FormatResponse(ResponseErrorTemplate, ex.Message);
                                break;
                            }
                            catch (Exception ex)
                            {
                                Logger.LogException(ex, null, "SaveStorage", false);

                                // For a new directory exdir is the empty Entry it was created
                                // with, so nothing is restored; the detached object is discarded
                                // anyway.
                                if (exdir != "")
                                {
                                    ConfDir.Entry = exdir;
                                    ConfDir.ArchiveGrabsDirectory = exgrabdir;
                                    ConfDir.ArchiveDirectoryNew = nexdir;
                                    ConfDir.ArchiveExpires = exdays;
                                }

                                resp = FormatResponse(ResponseErrorTemplate, ex.Message);
                                break;
                            }

                            if (isnew)
                            {
                                // A new directory is appended only here, once every check and the
                                // folder creation have succeeded.
                                Statics.Conf.MediaDirectories.Add(ConfDir);
                            }
                            else
                            {
                                DirectoryInfo dirold = new DirectoryInfo(exdir);
                                DirectoryInfo dirnew = new DirectoryInfo(ConfDir.Entry);

                                // When the resolved old and new paths differ, the old folder's
                                // contents are copied in a background task that is not awaited.
                                // The config is saved immediately, and the reply adds the
                                // localized "updating" message.
                                if (dirold.ToString() != dirnew.ToString())
                                {
                                    Task.Run(() => { Helper.CopyFolder(exdir, ConfDir.Entry); });
                                    resp = $"{{\"actionResult\":\"reloadStorage\",\"message\":{JsonSerializer.Serialize(LocRm.GetString("updating", lc))}}}";
                                }
                            }

                            // The configuration is saved for both new and edited directories on
                            // success.
                            Statics.SaveConfig(true);
                        }
                    }

                    break;

                default:
                    return CommandResult.Unhandled;
            }

            // io.Apply runs only when updateAgent is set and io is present.
            if (updateAgent && io != null)
            {
                io.Apply();
            }

            return CommandResult.Ok(resp, saveObjects, updateOnline);
        }


    }
}
