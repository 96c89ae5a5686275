/*
 * Static registry of running RtmpLiveStream instances, keyed by Ident. _sync guards each short
 * read or change of the Streams list. _streamsLock serializes AddStream and StopStream across
 * their awaits, which a Lock can't be held over. SummaryList builds a JSON status entry for every
 * configured RTMP server.
 */
using System.Text.Json;

namespace AlmeLio.RealTime;

public static class RTMPLiveStreamManager
{
    /// <summary>
    /// Public, but every access in this class takes _sync.
    /// </summary>
    public static List<RtmpLiveStream> Streams = [];
    private static readonly SemaphoreSlim _streamsLock = new(1, 1);
    private static readonly System.Threading.Lock _sync = new();
    
    public static RtmpLiveStream GetStream(string ident)
    {
        using (_sync.EnterScope())
        {
            return Streams.FirstOrDefault(p => p.Ident == ident);
        }
    }

    public static string SummaryList
    {
        get
        {
            RtmpLiveStream[] streams;
            // Copies the list under the lock so the JSON can be built without holding it.
            using (_sync.EnterScope())
            {
                streams = Streams.ToArray();
             }
            var sb = new System.Text.StringBuilder("[");
            foreach (var rtmp in Statics.Conf.RTMPServers)
            {
                var streaming = "false";
                var info = "Off";
                var type = "";
                var f = streams.FirstOrDefault(p => p.Ident == rtmp.ident);
                if (f != null)
                {
                    // Failed overrides Starting, which overrides Streaming; a server with no
                    // stream, or one that has stopped, reports "Off" with status false.
                    if (f.Streaming || f.Starting)
                    {
                        info = "Streaming";
                        streaming = "true";
                        if (f.Starting)
                            info = "Starting";
                        if (f.Failed)
                            info = "Failed - check logs";
                        type = f.ctrl?.ObjectName ?? "View";
                    }
                }

                if (sb.Length > 1) sb.Append(',');
                sb.Append($"{{");
                sb.Append($"\"ident\":{JsonSerializer.Serialize(rtmp.ident)},");
                // The URL and stream key are joined with no separator.
                sb.Append($"\"url\":{JsonSerializer.Serialize(rtmp.URL + rtmp.StreamKey)},");
                sb.Append($"\"type\":{JsonSerializer.Serialize(type)}, ");
                sb.Append($"\"status\":{streaming},");
                sb.Append($"\"message\":{JsonSerializer.Serialize(info)}");
                sb.Append($"}}");
            }
            sb.Append(']');
            return sb.ToString();
        }
    }

    /// <summary>
    /// A stream already registered under this ident is stopped and removed before the new one is
    /// started and added.
    /// </summary>
    public static async Task AddStream(RtmpLiveStream stm, ConfigurationData.configurationRTMPServer svr)
    {
        await _streamsLock.WaitAsync();
        try
        {
            // If there's already a stream with this ident, stop it first
            RtmpLiveStream existingStream;
            using (_sync.EnterScope())
            {
                existingStream = Streams.FirstOrDefault(p => p.Ident == svr.ident);
            }
            if (existingStream != null)
            {
                await existingStream.StopAsync();
                using (_sync.EnterScope())
                {
                    Streams.Remove(existingStream);
                }
            }
            
            stm.Ident = svr.ident;
            stm.Start();
            using (_sync.EnterScope())
            {
                Streams.Add(stm);
            }
        }
        finally
        {
            _streamsLock.Release();
        }
    }

    /// <summary>
    /// "all" stops every stream, a null or empty ident stops the first in the list, and any other
    /// value stops the matching stream. Streams are removed under the locks but stopped after
    /// _streamsLock is released, so a slow shutdown doesn't block AddStream.
    /// </summary>
    public static async Task StopStream(string ident)
    {
        await _streamsLock.WaitAsync();

        List<RtmpLiveStream> streamsToStop;
        try
        {
            if (!string.IsNullOrEmpty(ident) && ident == "all")
            {
                using (_sync.EnterScope())
                {
                    streamsToStop = new List<RtmpLiveStream>(Streams);
                    Streams.Clear();
                }
            }
            else
            {
                RtmpLiveStream stream;
                using (_sync.EnterScope())
                {
                    stream = string.IsNullOrEmpty(ident) ? Streams.FirstOrDefault() :
                        Streams.FirstOrDefault(p => p.Ident == ident);
                    if (stream != null) Streams.Remove(stream);
                }
                streamsToStop = stream == null ? [] : [stream];
            }
        }
        finally
        {
            _streamsLock.Release();
        }

        foreach (var stream in streamsToStop)
            await stream.StopAsync();
    }
}
