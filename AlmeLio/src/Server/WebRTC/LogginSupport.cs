/*
 * Packs an investigation's device files and photos into an in-memory zip with a readme.txt of its
 * notes, and streams the zip to a WebRTC session. It also builds UTF-8 data URLs into pooled
 * buffers. SendInvestigation takes the id from the requested filename and gathers existing files
 * into FileDate items. It sorts them newest first, stores each distinct filename once, and
 * announces the size before FileSender sends the bytes.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AlmeLio.Objects;
using AlmeLio.SQL;
using AlmeLio.Utilities;

namespace AlmeLio.Server.WebRTC
{
    /// <summary>
    /// One collected item: its timestamp for ordering, its readme text block, the zip entry name
    /// and the source path on disk.
    /// </summary>
    class FileDate
    {
        public DateTime date { get; set; }
        public string text { get; set; }
        public string filename { get; set; }
        public string fpath { get; set; }
    }
    static class InvestigationHelper
    {
        public static async Task SendInvestigation(string filename, RTCSession session, string channelName)
        {
            // Only names like investigation_42.zip go further, giving id 42. Any other name, or
            // digits too large for an int, ends the call without sending anything.
            var m = Regex.Match(filename, @"investigation_(\d+)\.zip");
            if (!m.Success)
                return;
            if (!int.TryParse(m.Groups[1].Value, out int id))
                return;

            var lst = await AgentDatabase.Database.GetInvestigations().ConfigureAwait(false);
            var inv = lst.FirstOrDefault(p => p.ID == id);
            if (inv == null)
                return;

            using (var zipStream = new MemoryStream())
            {
                List<FileDate> sortlist = new List<FileDate>();
                string notes = inv.Date.ToLocalTime() + ": " + inv.Name;
                notes += Statics.NL;
                notes += inv.Notes;
                notes += Statics.NL + Statics.NL;
                // The final true leaves zipStream open, so its bytes can still be read after the
                // archive is disposed, which is when the zip's closing records get written.
                using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
                {
                    foreach (var fi in inv.FileIDs)
                    {
                        var rec = await AgentDatabase.Database.GetAgentFileAsync(fi.ID).ConfigureAwait(false);
                        if (rec != null)
                        {
                            IAgentControl? oc = Statics.GetControl(rec.ObjectTypeId, rec.ObjectId);
                            if (oc != null)
                            {
                                // Archived records are read from their archive location and others
                                // from the device folder. Records whose file is missing are
                                // skipped silently.
                                string fpath = rec.Archived ? rec.ArchiveLocation : oc.Folder + rec.Filename;
                                if (System.IO.File.Exists(fpath))
                                {
                                    string txt = "";
                                    txt += oc.ObjectName;
                                    if (!string.IsNullOrEmpty(oc.Location))
                                        txt += " (" + oc.Location + ")";
                                    txt += " @ " + new DateTime(rec.CreatedDateTicksUTC).ToLocalTime();
                                    txt += Statics.NL;
                                    txt += rec.Filename + Statics.NL;
                                    txt += fi.Comment + Statics.NL;
                                    txt += Statics.NL;
                                    sortlist.Add(new FileDate { date = new DateTime(rec.CreatedDateTicksUTC), text = txt, filename = rec.Filename, fpath = fpath });
                                }
                            }
                        }
                    }
                    foreach (var pi in inv.Photos)
                    {
                        // Photos are looked up as object type 2 under the device's grabs
                        // subfolder, and are dated by the file's creation time rather than a
                        // stored value.
                        var oc = Statics.GetControl(2, pi.ObjectID);
                        if (oc != null)
                        {
                            string fpath = oc.Folder + @"grabs" + Statics.DS + pi.Filename;
                            if (System.IO.File.Exists(fpath))
                            {
                                System.IO.FileInfo fi = new System.IO.FileInfo(fpath);
                                string txt = "";
                                txt += oc.ObjectName;
                                if (!string.IsNullOrEmpty(oc.Location))
                                    txt += " (" + oc.Location + ")";
                                txt += " @ " + fi.CreationTimeUtc.ToLocalTime();
                                txt += Statics.NL;
                                txt += pi.Filename + Statics.NL;
                                txt += pi.Comment + Statics.NL;
                                txt += Statics.NL;
                                sortlist.Add(new FileDate { date = fi.CreationTimeUtc, text = txt, filename = pi.Filename, fpath = fpath });
                            }
                        }
                    }

                    var existingfiles = new List<string>();
                    // Newest first. Because curdate starts at MinValue, the first item always
                    // opens a heading, and a new heading follows whenever the calendar day
                    // changes. For example, items dated day 5, day 5, day 2 give two headings.
                    sortlist = sortlist.OrderByDescending(p => p.date).ToList();
                    var curdate = DateTime.MinValue;
                    foreach (var si in sortlist)
                    {
                        if (si.date.Date != curdate.Date)
                        {
                            curdate = si.date;
                            notes += curdate.ToLongDateString() + Statics.NL + "===============================" + Statics.NL;
                        }
                        notes += si.text;
                        // Items sharing a filename each still get a readme block, but only the
                        // first one in sort order, the newest, is stored in the zip, so no
                        // duplicate entry is created.
                        if (!existingfiles.Contains(si.filename))
                        {
                            existingfiles.Add(si.filename);
                            using (var entryStream = archive.CreateEntry(si.filename).Open())
                            using (var fileStream = new FileStream(si.fpath, FileMode.Open, FileAccess.Read))
                                fileStream.CopyTo(entryStream);
                        }
                    }

                    using (var notesStream = new StreamWriter(archive.CreateEntry("readme.txt").Open()))
                        notesStream.Write(notes);
                }

                if (zipStream.Length > int.MaxValue)
                {
                    Logger.LogError("Investigation download is too large.", null, false);
                    return;
                }
                // GetBuffer returns the stream's backing array, which may be longer than the zip,
                // so size is passed with it to mark the valid length.
                int size = (int)zipStream.Length;
                byte[] bytes = zipStream.GetBuffer();
                // The client gets a JSON size message on the channel before FileSender starts
                // sending the bytes.
                session.Connection.DataChannelSendText(channelName, "{\"size\":" + size.ToString() + "}");
                FileSender.StartNew(channelName, bytes, size, session);
            }
        }
    }

    public readonly ref struct PooledDataUrl
    {
        private readonly byte[]? _rentedBuffer;

        /// <summary>UTF-8 data URL (prefix + base64) in a buffer rented from the shared pool.</summary>
        public readonly ReadOnlySpan<byte> Value;

        public PooledDataUrl(string prefix, ReadOnlySpan<byte> data)
        {
            int prefixBytes = Encoding.UTF8.GetByteCount(prefix);
            // The buffer is sized for the worst case: the prefix bytes plus the Base64 length. For
            // example, 10 data bytes encode to 16 characters, so a 22-byte prefix rents at least
            // 38 bytes.
            int maxTotal = prefixBytes + Base64.GetMaxEncodedToUtf8Length(data.Length);
            _rentedBuffer = ArrayPool<byte>.Shared.Rent(maxTotal);
            int p = Encoding.UTF8.GetBytes(prefix.AsSpan(), _rentedBuffer);
            // Encoding starts right after the prefix at offset p. Because written gives the
            // encoded length, Value spans only the prefix plus the Base64 text.
            Base64.EncodeToUtf8(data, _rentedBuffer.AsSpan(p), out _, out int written);
            Value = _rentedBuffer.AsSpan(0, p + written);
        }

        public void Dispose()
        {
            if (_rentedBuffer != null)
                ArrayPool<byte>.Shared.Return(_rentedBuffer);
        }
    }
}
