using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using AlmeLio.Enums;
using AlmeLio.Objects;
using AlmeLio.Utilities;

namespace AlmeLio.Server
{
    public static partial class JsonProcessor
    {
        #region discovery

        /// <summary>A camera found by ONVIF, NDI or local device discovery that could be added.</summary>
        internal sealed class DiscoveredCandidate
        {
            public DeviceTypesVideo Type { get; set; }
            public string Name { get; set; } = "";
            public string Host { get; set; } = "";
            public string Ip { get; set; } = "";
            public string Source { get; set; } = "";
            public string Url { get; set; } = "";
            public string Uuid { get; set; } = "";

            /// <summary>
            /// What the known-devices list keeps a verdict under: an ONVIF device's UUID (else its
            /// host), an NDI source's name or a local device's moniker, with the kind in front.
            /// </summary>
            public string Fingerprint => Type switch
            {
                DeviceTypesVideo.ONVIF => "onvif:" + (!string.IsNullOrEmpty(Uuid) ? Uuid : Host ?? "").ToLowerInvariant(),
                DeviceTypesVideo.NDI => "ndi:" + (Source ?? ""),
                _ => "local:" + (Source ?? ""),
            };
        }

        /// <summary>The OAuth client file of a Nest device-access project, as kept in Conf.NestConfig.</summary>
        internal sealed class NestAuth
        {
            public NestAuthClient web { get; set; }

            internal sealed class NestAuthClient
            {
                public string client_id { get; set; }
                public string project_id { get; set; }
            }
        }

        // USB hot-plug notifications of Windows (cfgmgr32).
        private const int CM_NOTIFY_ACTION_DEVICEINTERFACEARRIVAL = 0;
        private const int CM_NOTIFY_ACTION_DEVICEINTERFACEREMOVAL = 1;

        private delegate int CM_NOTIFY_CALLBACK(IntPtr hNotify, IntPtr context, int action, IntPtr eventData, uint eventDataSize);

        // The union that follows the header is 400 bytes (an instance id of 200 characters).
        [StructLayout(LayoutKind.Sequential, Size = 416)]
        private struct CM_NOTIFY_FILTER
        {
            public uint cbSize;
            public uint Flags;
            public int FilterType;
            public uint Reserved;
        }

        [DllImport("CfgMgr32.dll")]
        private static extern int CM_Register_Notification(ref CM_NOTIFY_FILTER pFilter, IntPtr pContext, CM_NOTIFY_CALLBACK pCallback, out IntPtr pNotifyContext);

        #endregion

        #region recordings and grabs

        /// <summary>Values one recordings/photos request works with.</summary>
        internal sealed class ProcessLoopGlobals
        {
            public int oid;
            public IAgentControl io;
            // Start and end of the wanted range in epoch milliseconds; 0 leaves that end open.
            public long sdl;
            public long edl;

            public Func<ConfigurationData.objectsCamera, bool> camFinder => c => c.id == oid;

            public Predicate<FileInfo> snapFilter => f =>
            {
                if (!f.Extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase))
                    return false;
                long t = Helper.UnixTicks(f.CreationTime);
                return (sdl == 0 || t > sdl) && (edl == 0 || t < edl);
            };
        }

        /// <summary>A camera's grab folder, newest first, cached under the folder's write time.</summary>
        internal sealed class GrabIndex
        {
            public List<GrabEntry> Entries;
            public DateTime Stamp;
            public DateTime LastUse;
            public string Path;
        }

        internal sealed class GrabEntry
        {
            public string Name;
            public long TicksUtc;
            public int Oid;
        }

        /// <summary>One device a files, photos or timeline request asks for.</summary>
        internal sealed class SpanReqObject
        {
            public int oid { get; set; }
            public int ot { get; set; }
        }

        /// <summary>The filter of a files, photos or timeline request; -1 leaves a bound open.</summary>
        internal sealed class SpanReqFilter
        {
            public int[] loclist { get; set; }
            public string[] grouplist { get; set; }
            public string[] taglist { get; set; }
            public bool tagsand { get; set; }
            public bool tagsinvert { get; set; }
            // Object classes a file must be tagged with (whole tags); null does not filter.
            public string[] classlist { get; set; }
            public bool alert { get; set; }
            public bool alertai { get; set; }
            public bool unwatched { get; set; }
            public bool archived { get; set; }
            public bool locked { get; set; }
            public bool timelapse { get; set; }
            public int areaOid { get; set; } = -1;
            public string areaMap { get; set; }
            public bool timeonly { get; set; }
            public int todOffsetMin { get; set; }
            public int fromMin { get; set; } = -1;
            public int toMin { get; set; } = -1;
            public long fromMs { get; set; } = -1;
            public long toMs { get; set; } = -1;

            // Each listed tag with the other spellings it matches (English and translated).
            internal List<List<string>> TagSets => (taglist ?? Array.Empty<string>())
                .Select(t => LocRm.TagEquivalents(t, Statics.Conf.Language))
                .Where(s => s.Count > 0).ToList();

            internal HashSet<string> ClassMembers => classlist == null ? null
                : new HashSet<string>(classlist.Select(c => (c ?? "").Trim().ToLowerInvariant()).Where(c => c != ""));
        }

        internal sealed class SpanRequest
        {
            public long startMs { get; set; }
            public long endMs { get; set; }
            public bool includeTimelapse { get; set; }
            public bool perDevice { get; set; }
            public long gapMs { get; set; }
            public SpanReqObject[] objects { get; set; }
            public SpanReqFilter filter { get; set; }
        }

        /// <summary>Merged spans of one kind; each is written as [startMs,endMs,coveredMs,maxAlarm].</summary>
        internal sealed class SpanAcc
        {
            private readonly StringBuilder _out = new StringBuilder();
            private long _start = -1, _end = -1, _covered;
            private double _maxAlarm;

            public void Add(long start, long end, long gap, double alarm)
            {
                // Rows come ordered by start; one that starts within gap of the open span extends
                // it, and only the part past its end counts as covered.
                if (_start >= 0 && start <= _end + gap)
                {
                    long ns = Math.Max(start, _end);
                    if (end > ns) _covered += end - ns;
                    if (end > _end) _end = end;
                    _maxAlarm = Math.Max(_maxAlarm, alarm);
                    return;
                }
                Flush();
                _start = start;
                _end = end;
                _covered = end > start ? end - start : 0;
                _maxAlarm = alarm;
            }

            private void Flush()
            {
                if (_start < 0) return;
                if (_out.Length > 0) _out.Append(',');
                _out.Append('[').Append((_start - JsEpochTicks) / TimeSpan.TicksPerMillisecond)
                    .Append(',').Append((_end - JsEpochTicks) / TimeSpan.TicksPerMillisecond)
                    .Append(',').Append(_covered / TimeSpan.TicksPerMillisecond)
                    .Append(',').Append(Math.Round(_maxAlarm).ToString(CultureInfo.InvariantCulture)).Append(']');
            }

            public void WriteTo(StringBuilder sb)
            {
                Flush();
                _start = -1;
                sb.Append('[').Append(_out).Append(']');
            }
        }

        internal sealed class DeviceSpanAcc
        {
            public int Count;
            public SpanAcc Rec = new SpanAcc();
            public SpanAcc Alert = new SpanAcc();
            public SpanAcc Tl = new SpanAcc();
        }

        // Writes one merged span (ticks) as [startMs,endMs,coveredMs]; s below 0 is no span.
        private static void ofs(StringBuilder sb, long s, long e, long n)
        {
            if (s < 0) return;
            if (sb.Length > 1) sb.Append(',');
            sb.Append('[').Append((s - JsEpochTicks) / TimeSpan.TicksPerMillisecond)
              .Append(',').Append((e - JsEpochTicks) / TimeSpan.TicksPerMillisecond)
              .Append(',').Append(n / TimeSpan.TicksPerMillisecond).Append(']');
        }

        internal sealed class FilesWindowRequest
        {
            public SpanReqObject[] objects { get; set; }
            public SpanReqFilter filter { get; set; }
            public int offset { get; set; }
            public int limit { get; set; } = 100;
            public long winFromMs { get; set; } = -1;
            public long winToMs { get; set; } = -1;
            // 0 without timelapse, 1 timelapse only, anything else both.
            public int tl { get; set; } = -1;
            public string exclude { get; set; }
            public bool asc { get; set; }
        }

        internal sealed class FilesHistogramRequest
        {
            public SpanReqObject[] objects { get; set; }
            public SpanReqFilter filter { get; set; }
            public int dayOffsetMin { get; set; }
            public bool perDevice { get; set; }
        }

        internal sealed class FilesOpRequest
        {
            public SpanReqObject[] objects { get; set; }
            public SpanReqFilter filter { get; set; }
            public string op { get; set; }
            public long winToMs { get; set; } = -1;
            public string[] exclude { get; set; }
            public int expect { get; set; } = -1;
        }

        internal sealed class PhotosWindowRequest
        {
            public SpanReqObject[] objects { get; set; }
            public SpanReqFilter filter { get; set; }
            public int offset { get; set; }
            public int limit { get; set; } = 100;
            // Step from the anchor grab: above 0 to the newer neighbour, below 0 to the older one.
            public int dir { get; set; }
            public int anchorOid { get; set; } = -1;
            public string anchorName { get; set; }
            public long anchorMs { get; set; } = -1;
            public int dayOffsetMin { get; set; }
        }

        internal sealed class PhotosOpRequest
        {
            public SpanReqObject[] objects { get; set; }
            public SpanReqFilter filter { get; set; }
            public string op { get; set; }
            public long winToMs { get; set; } = -1;
            public string[] exclude { get; set; }
            public int expect { get; set; } = -1;
        }

        #endregion
    }
}
