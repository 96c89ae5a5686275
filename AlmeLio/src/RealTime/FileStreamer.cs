/*
 * Streams a file to an HTTP client, with single byte-range support for seeking. StartFeed sets the
 * content headers and asks TryParseRange for an inclusive start and end. It answers 416 when the
 * range lies past the end, 206 for a valid range and 200 otherwise, then copies exactly that span
 * in 32000-byte chunks.
 */
using AlmeLio.LocalServer;
using AlmeLio.Utilities;
using System;
using System.IO;
using System.Net.Mime;

namespace AlmeLio.RealTime
{
    public class FileStreamer
    {
        public void StartFeed(string typ, string path, IHttpContext req)
        {
            using (IHttpResponse response = req.Response)
            {
                FileInfo fi = new FileInfo(path);
                long total = fi.Length;
                response.ContentType = MimeTypes.GetMimeType(fi.Extension);

                ContentDisposition contentDisposition = new ContentDisposition
                {
                    FileName = fi.Name
                };

                response.AppendHeader("Content-Disposition", contentDisposition.ToString());
                response.AddHeader("Expires", "0");
                response.AddHeader("Accept-Ranges", "bytes");

                // When there is no Range header, start is 0 and end is total-1. An empty file
                // therefore gives end -1, a length of 0 and no copy loop iterations.
                if (!TryParseRange(req.Request.Headers["Range"], total, out long start, out long end, out bool hasRange))
                {
                    response.StatusCode = 416; // Range Not Satisfiable
                    response.AddHeader("Content-Range", "bytes */" + total);
                    response.Close();
                    return;
                }

                if (hasRange)
                {
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", $"bytes {start}-{end}/{total}");
                } else
                {
                    response.StatusCode = 200;
                }

                // Both bounds are inclusive, so with total 1000 and "bytes=200-" the length is
                // 999-200+1 = 800.
                response.ContentLength64 = (end - start) + 1;

                try
                {
                    byte[] buffer = new byte[32000];
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        fs.Seek(start, SeekOrigin.Begin);
                        long remaining = (end - start) + 1;
                        while (remaining > 0)
                        {
                            int count = fs.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                            // A short or zero read, for example when the file shrank after Length
                            // was read, ends the copy early, leaving the response shorter than the
                            // declared length.
                            if (count <= 0)
                            {
                                break;
                            }

                            remaining -= count;
                            try
                            {
                                req.Response.OutputStream.Write(buffer, 0, count);
                            } catch
                            {
                                // Client likely disconnected mid-stream — stop quietly.
                                break;
                            }
                        }
                    }
                } catch (Exception ex)
                {
                    Logger.LogException(ex, null, "StartFeed");
                }

                // Close is called explicitly before the using block disposes the response.
                response.Close();
            }
        }

        // Parses a Range header like "bytes=START-END", "bytes=START-", or "bytes=-SUFFIX" into an
        // inclusive [start,end] pair, validated against total. Returns false only when the header is
        // present but unsatisfiable (start beyond EOF). A missing/unparseable header returns true with
        // hasRange=false so the caller serves the whole file.
        private static bool TryParseRange(string header, long total, out long start, out long end, out bool hasRange)
        {
            start = 0;
            end = total - 1;
            hasRange = false;

            if (string.IsNullOrEmpty(header) || !header.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
            {
                return true; // no Range header: serve whole file
            }

            string spec = header.Substring(6).Trim();
            if (spec.Contains(',')) // multi-range not supported: ignore it, serve the whole file
            {
                return true;
            }

            int dash = spec.IndexOf('-');
            if (dash < 0)
            {
                return true;
            }

            string startStr = spec[..dash].Trim();
            string endStr = spec[(dash + 1)..].Trim();

            if (startStr.Length == 0)
            {
                // suffix range: last N bytes
                if (!long.TryParse(endStr, out long suffix))
                {
                    return true;
                }

                if (suffix <= 0 || total == 0)
                {
                    return false;
                }

                // A suffix larger than the file starts at 0. With total 1000, "bytes=-100" gives
                // 900-999, and "bytes=-5000" gives 0-999.
                start = Math.Max(0, total - suffix);
                hasRange = true;
                return true;
            }

            if (!long.TryParse(startStr, out start))
            {
                start = 0;
                return true;
            }

            if (start >= total)
            {
                return false; // unsatisfiable
            }

            if (endStr.Length > 0)
            {
                if (!long.TryParse(endStr, out end))
                {
                    end = total - 1;
                    return true;
                }

                // A reversed range such as "bytes=500-100" falls back to the whole file with
                // hasRange false, so the caller answers 200, not 206.
                if (end < start)
                {
                    start = 0;
                    end = total - 1;
                    return true;
                }

                // An end past EOF is clamped, so with total 1000, "bytes=500-2000" gives 500-999.
                end = Math.Min(end, total - 1);
            }

            hasRange = true;
            return true;
        }
    }
}
