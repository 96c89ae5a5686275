// Stand-in for the NDI SDK's .NET wrapper (namespace NewTek; not served here): a plain stand-in for
// the device SDK. There is no NDI runtime behind it: initialize() answers false, so the program runs
// with NDI off; no receiver can be created and no frame arrives.
namespace NewTek
{
    public static partial class NDIlib
    {
        public enum frame_type_e
        {
            frame_type_none = 0,
            frame_type_video = 1,
            frame_type_audio = 2,
            frame_type_metadata = 3,
            frame_type_error = 4,
            frame_type_status_change = 100,
        }

        public enum recv_color_format_e
        {
            recv_color_format_BGRX_BGRA = 0,
        }

        public enum recv_bandwidth_e
        {
            recv_bandwidth_lowest = 0,
            recv_bandwidth_highest = 100,
        }

        public struct source_t
        {
            public IntPtr p_ndi_name;
        }

        public struct recv_create_v3_t
        {
            public source_t source_to_connect_to;
            public recv_color_format_e color_format;
            public recv_bandwidth_e bandwidth;
            public bool allow_video_fields;
            public IntPtr p_ndi_recv_name;
        }

        public struct video_frame_v2_t
        {
            public int xres;
            public int yres;
            public IntPtr p_data;
            public int line_stride_in_bytes;
        }

        public struct audio_frame_v2_t
        {
            public int sample_rate;
            public int no_channels;
            public int no_samples;
            public IntPtr p_data;
        }

        public struct audio_frame_interleaved_16s_t
        {
            public int reference_level;
            public IntPtr p_data;
        }

        public struct metadata_frame_t
        {
            public IntPtr p_data;
        }

        public struct tally_t
        {
            public bool on_program;
            public bool on_preview;
        }

        /// <summary>No NDI runtime is present: false, so NDI stays off.</summary>
        public static bool initialize() => false;

        public static void destroy()
        {
        }

        /// <summary>False, as initialize() is: without the runtime no CPU is supported.</summary>
        public static bool is_supported_CPU() => false;

        /// <summary>No receiver can be made without the runtime: IntPtr.Zero.</summary>
        public static IntPtr recv_create_v3(ref recv_create_v3_t create) => IntPtr.Zero;

        public static void recv_destroy(IntPtr recv)
        {
        }

        public static frame_type_e recv_capture_v2(IntPtr recv, ref video_frame_v2_t video, ref audio_frame_v2_t audio, ref metadata_frame_t metadata, uint timeoutMs)
        {
            if (recv == IntPtr.Zero)
                return frame_type_e.frame_type_error;
            Thread.Sleep((int)Math.Min(timeoutMs, int.MaxValue));
            return frame_type_e.frame_type_none;
        }

        public static void recv_free_video_v2(IntPtr recv, ref video_frame_v2_t video)
        {
        }

        public static void recv_free_audio_v2(IntPtr recv, ref audio_frame_v2_t audio)
        {
        }

        public static void recv_free_metadata(IntPtr recv, ref metadata_frame_t metadata)
        {
        }

        public static bool recv_set_tally(IntPtr recv, ref tally_t tally) => false;

        public static bool recv_ptz_is_supported(IntPtr recv) => false;

        public static bool recv_recording_is_supported(IntPtr recv) => false;

        public static bool recv_recording_stop(IntPtr recv) => false;

        /// <summary>Never reached: no audio frame arrives without the runtime.</summary>
        public static void util_audio_to_interleaved_16s_v2(ref audio_frame_v2_t src, ref audio_frame_interleaved_16s_t dst)
        {
        }
    }
}
