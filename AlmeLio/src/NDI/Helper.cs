/*
 * Wraps the NDI native library in static state shared by the rest of the program. Init starts the
 * library, checks CPU support and, when no error is recorded, builds a Finder whose source list
 * the other methods read. DiscoveredSources and DiscoveredDevicesJSON turn a snapshot of that list
 * into name pairs or a JSON array. IsStreaming opens a short-lived receiver to test one source for
 * real video. Init must run before the query methods return anything, and DeInit closes the finder
 * and the library at the end.
 */
using NewTek.NDI;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using AlmeLio.Utilities;

namespace AlmeLio.NDI
{
    public static class Helper
    {
        /// <summary>
        /// Shared by every method here; it is null until Init succeeds, stays null after a failed
        /// Init, and is replaced on each Init.
        /// </summary>
        private static Finder _findInstance;
        public static Finder FindInstance
        {
            get { return _findInstance; }
        }

        /// <summary>
        /// Can run more than once: any existing finder is disposed and dropped before the library
        /// is initialised again, so ReInit rebuilds the finder with the current configuration.
        /// </summary>
        public static void Init()
        {
            Logger.LogMessage("NDI", caller: "Init");
            // Only ApplicationException, raised by the CPU check, and DllNotFoundException, raised
            // when the native NDI library can't be loaded, are turned into an NDIError; any other
            // exception leaves Init.
            try
            {
                if (_findInstance != null)
                {
                    _findInstance.Dispose();
                }
                _findInstance = null;

                // Perform basic initialization to setup NDI
                Statics.NDISupported = NewTek.NDIlib.initialize();
                // Make sure the CPU is supported
                if (!NewTek.NDIlib.is_supported_CPU())
                {
                    throw new System.ApplicationException("CPU not supported (NDI)");
                }
            }
            catch (System.ApplicationException ex)
            {
                Statics.NDIError = ex.Message;
            }
            catch (System.DllNotFoundException)
            {
                Statics.NDIError = "Not installed";
            }
            // Any text in NDIError forces NDISupported to false and skips creating the finder, so
            // the query methods below return empty results.
            if (!string.IsNullOrEmpty(Statics.NDIError))
            {
                Statics.NDISupported = false;
                Logger.LogError(Statics.NDIError, null, false, "Init");
                return;
            }

            _findInstance = new Finder(Statics.Conf.NDIShowLocal, Statics.NDIGroups, Statics.NDIExtraIPs);
            _findInstance.Sources.CollectionChanged += (s, e) => {
                // Only Add actions log and raise SourcesChanged; removals, replacements or resets
                // of the source list notify nobody.
                if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                {
                    Logger.LogMessage("[devices] NDI source(s) added (now " + (_findInstance?.Sources?.Count ?? 0) + " discovered)", null, "Init");
                    
                    // Notify listeners that sources changed
                    SourcesChanged?.Invoke();
                }
            };
        }

        // Notify subscribers when the list of available NDI sources changes.
        public static event System.Action SourcesChanged;

        public static void ReInit()
        {
            Init();
        }

        // Returns the discovered NDI sources. Original source name is required for NDI receivers.
        public static List<(string OriginalName, string DisplayName)> DiscoveredSources()
        {
            var list = new List<(string OriginalName, string DisplayName)>();

            if (!Statics.NDISupported || _findInstance?.Sources == null) return list;

            // ToList takes a snapshot, so finder updates during the loop don't disturb the
            // enumeration; sources without a usable name are skipped.
            foreach (var s in _findInstance.Sources.ToList())
            {
                if (string.IsNullOrWhiteSpace(s?.Name)) continue;
                var disp = "";
                // The display name is only the host part of the source URI; it stays empty when
                // there is no URI or it doesn't parse as absolute, and the source is still listed.
                if (s.Uri != null && System.Uri.TryCreate(s.Uri.ToString(), System.UriKind.Absolute, out var uri))
                {
                    disp = uri.Host;
                }
                list.Add((s.Name, disp));
            }

            return list;
        }

        /// <summary>
        /// Attempts to receive at least one video frame from the specified NDI source.
        /// </summary>
        /// <param name="sourceName">The exact NDI source name to connect to.</param>
        /// <param name="timeoutMs">Maximum time to wait for a frame, in milliseconds.</param>
        /// <returns>True if a video frame was received within the timeout; otherwise false.</returns>
        public static bool IsStreaming(string sourceName, int timeoutMs = 2000)
        {
            // Returns false without touching the library when NDI is unsupported or no name is
            // given.
            if (!Statics.NDISupported || string.IsNullOrWhiteSpace(sourceName)) return false;
            
            System.IntPtr nameUtf8 = System.IntPtr.Zero;
            System.IntPtr recvNamePtr = System.IntPtr.Zero;
            System.IntPtr recvPtr = System.IntPtr.Zero;
            try
            {
                nameUtf8 = sourceName.ToPtr();

                NewTek.NDIlib.source_t src = new NewTek.NDIlib.source_t { p_ndi_name = nameUtf8 };

                // Optimize: request lowest bandwidth and disable unnecessary processing
                NewTek.NDIlib.recv_create_v3_t recvDesc;
                {
                    var recvName = System.Guid.NewGuid().ToString();
                    recvNamePtr = recvName.ToPtr();
                    recvDesc = new NewTek.NDIlib.recv_create_v3_t
                    {
                        source_to_connect_to = src,
                        color_format = NewTek.NDIlib.recv_color_format_e.recv_color_format_BGRX_BGRA,
                        bandwidth = NewTek.NDIlib.recv_bandwidth_e.recv_bandwidth_lowest, // Minimize data transfer
                        allow_video_fields = false, // Disable field interlacing processing
                        p_ndi_recv_name = recvNamePtr
                    };
                }

                recvPtr = NewTek.NDIlib.recv_create_v3(ref recvDesc);
                if (recvPtr == System.IntPtr.Zero) return false;

                var deadline = System.DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (System.DateTime.UtcNow < deadline)
                {
                    NewTek.NDIlib.video_frame_v2_t videoFrame = default;
                    NewTek.NDIlib.audio_frame_v2_t audioFrame = default;
                    NewTek.NDIlib.metadata_frame_t metadataFrame = default;

                    // Each capture waits up to 500 ms, so the loop can overrun the deadline by
                    // about that much; with the default 2000 ms and no frames arriving it makes
                    // roughly four captures before returning false.
                    var type = NewTek.NDIlib.recv_capture_v2(recvPtr, ref videoFrame, ref audioFrame, ref metadataFrame, 500);
                        switch (type)
                        {
                            case NewTek.NDIlib.frame_type_e.frame_type_video:
                                // A video frame counts only with a data pointer and positive width
                                // and height; it is freed before returning, whether or not it
                                // counts.
                                bool got = videoFrame.p_data != System.IntPtr.Zero && videoFrame.xres > 0 && videoFrame.yres > 0;
                                NewTek.NDIlib.recv_free_video_v2(recvPtr, ref videoFrame);
                                if (got) return true; // Success
                                break;
                            // Audio and metadata frames are freed and ignored; any other frame
                            // type, such as none, just loops until the deadline.
                            case NewTek.NDIlib.frame_type_e.frame_type_audio:
                                NewTek.NDIlib.recv_free_audio_v2(recvPtr, ref audioFrame);
                                break;
                            case NewTek.NDIlib.frame_type_e.frame_type_metadata:
                                NewTek.NDIlib.recv_free_metadata(recvPtr, ref metadataFrame);
                                break;
                        }
                }
                return false; // Timeout
            }
            catch (System.Exception ex)
            {
                Logger.LogException(ex, null, "IsStreaming");
                return false;
            }
            finally
            {
                // The receiver is destroyed before the name buffers it was created from are
                // released with FreeHGlobal.
                if (recvPtr != System.IntPtr.Zero) NewTek.NDIlib.recv_destroy(recvPtr);
                if (nameUtf8 != System.IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(nameUtf8);
                if (recvNamePtr != System.IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(recvNamePtr);
            }
        }

        /// <summary>
        /// Builds the JSON array by hand from a snapshot of the sources; returns "[]" when NDI is
        /// unsupported or no finder exists.
        /// </summary>
        public static string DiscoveredDevicesJSON()
        {
            if (!Statics.NDISupported || _findInstance?.Sources == null)
                return "[]";

            string str = "[";
            foreach (var source in _findInstance.Sources.ToList()) // Create a copy for iteration
            {
                if (source?.Name == null) 
                { 
                    Logger.LogDebug("NDI source with no name"); 
                }
                else if (source?.Uri == null) 
                { 
                    Logger.LogDebug("NDI source with no URI (" + source.Name + ")"); 
                }
                else
                {
                    if (System.Uri.TryCreate(source.Uri.ToString(), System.UriKind.Absolute, out System.Uri uri))
                    {
                        // JsonSerializer.Serialize quotes and escapes the name, and both the
                        // original and the display field receive the source name.
                        str += $"{{\"original\":{JsonSerializer.Serialize(source.Name)},\"display\":{JsonSerializer.Serialize(source.Name)}}},";
                    }
                }
            }

            // Each entry ends with a comma, so trimming drops the last one; with no entries "["
            // becomes "[]".
            str = str.Trim(',') + "]";
            return str;
        }

        /// <summary>
        /// Does nothing when NDI is unsupported, which includes after a failed Init; otherwise the
        /// finder is disposed before the library is destroyed.
        /// </summary>
        public static void DeInit()
        {
            if (!Statics.NDISupported)
                return;

            if (_findInstance!=null)
                _findInstance.Dispose();

            NewTek.NDIlib.destroy(); // Always call at the end
        }
    }
}
