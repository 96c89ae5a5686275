using System;
using System.Drawing;
using System.Text;

namespace AlmeLio
{
    public static partial class Statics
    {
        /// <summary>
        /// Streaming configuration. These are the single places where the
        /// stream-size ceilings live, so policy changes don't need a tour of Statics.
        /// </summary>
        public static partial class Streaming
        {
            /// <summary>
            /// Activation-time default. When the license cap is enforced locally, the stored
            /// ceiling is set to the license cap if it's missing, above the cap, or
            /// <paramref name="setToMax"/> is requested. Otherwise a missing value falls back
            /// to the free cap and any stored value is kept. Returns true when the stored
            /// value changed (caller should save).
            /// </summary>
            public static bool ApplyToConfig(bool setToMax)
            {
                var stored = Normalize(Statics.Conf.MaxStreamSize);
                string desired;
                if (!Statics.Conf.EnforceLicenseCapLocally)
                {
                    // Without local enforcement a stored value survives even above the license
                    // cap. Only an empty value is replaced.
                    desired = stored.Length > 0 ? stored : FreeMaxStreamSize;
                }
                else
                {
                    var cap = LicenseMaxStreamSize;
                    // Areas are compared rather than labels, so a stored 1080p on a free install
                    // (cap 1440p) is kept unless setToMax is requested.
                    desired = (setToMax || string.IsNullOrEmpty(stored) || AreaFor(stored) > AreaFor(cap))
                        ? cap
                        : stored;
                }
                // The raw stored value is compared, so a value that changes only on normalization
                // is rewritten and reported as changed.
                if (!string.Equals(Statics.Conf.MaxStreamSize, desired, StringComparison.Ordinal))
                {
                    Statics.Conf.MaxStreamSize = desired;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Rungs are ordered from smallest to largest. The dropdown lists them in this order,
            /// and the area is what cap comparisons use.
            /// </summary>
            private static readonly (string Text, long Area)[] Ladder =
            {
                ("480p", 480L * 720), ("720p", 1280L * 720), ("1080p", 1920L * 1080),
                ("1440p", 2560L * 1440), ("4K", 3840L * 2160)
            };

            /// <summary>
            /// JSON for the stream-size dropdown options. Every item is rendered; when the license
            /// cap is enforced locally, rungs above the license cap carry "disabled": true so the
            /// UI can build disabled options for them.
            /// </summary>
            public static string MaxStreamSizeOptionsJson()
            {
                var block = Statics.Conf.EnforceLicenseCapLocally;
                var capArea = AreaFor(LicenseMaxStreamSize);
                var sb = new StringBuilder("[");
                for (var i = 0; i < Ladder.Length; i++)
                {
                    var (text, area) = Ladder[i];
                    if (i > 0) sb.Append(',');
                    // Options are disabled only when local enforcement is on. Otherwise every rung
                    // can be selected, matching MaxStreamArea's local behaviour.
                    var disabled = block && area > capArea;
                    // Ladder labels are appended without escaping, so they must stay free of
                    // quotes and backslashes to keep the JSON valid.
                    sb.Append("{\"text\":\"").Append(text)
                      .Append("\",\"value\":\"").Append(text)
                      .Append("\",\"noTranslate\":true,\"disabled\":")
                      .Append(disabled ? "true" : "false")
                      .Append('}');
                }
                sb.Append(']');
                return sb.ToString();
            }

            private static long MaxStreamArea(bool isLocal)
            {
                // Setting > license > policy, most restrictive wins. The license cap is
                // enforced for remote viewers, whenever the install is restricted, or when it
                // is configured to enforce the license cap locally. When
                // EnforceLicenseCapLocally is off (the default), a local viewer on a licensed
                // install uses the setting as-is -- even above the cap.
                long conf = AreaFor(Statics.Conf.MaxStreamSize);
                long licCap = AreaFor(LicenseMaxStreamSize);
                long area = conf;
                // For a remote viewer, restricted installs, or local enforcement, the license cap
                // is applied. Otherwise a local viewer keeps the configured size uncapped.
                if (!isLocal || Restricted || Statics.Conf.EnforceLicenseCapLocally)
                    area = Math.Min(area, licCap);
                // Remote viewers also get the fixed remote ceiling. On a premium install with a
                // stored 4K setting, a remote viewer ends up at 2560*1440.
                if (!isLocal)
                    area = Math.Min(area, AreaFor(RemoteMaxStreamSize));
                return area;
            }

            /// <summary>Largest stream size within the entitlement for this viewer (ByArea + MakeEven).</summary>
            public static Size FitSize(Size sz, bool isLocal)
                => FitSizeByArea(sz, MaxStreamArea(isLocal), true);

            /// <summary>
            /// Largest stream size for a session whose canvas is CSS pixels at
            /// <paramref name="dpr"/> device pixels per CSS pixel. The HiDPIStreaming
            /// setting (auto/on/off) decides whether the dpr factor is applied;
            /// auto passes it through only when the negotiated codec is H264 and the
            /// GPU path is actually selected (DefaultH264Encoder != ""), so a CPU
            /// host that negotiated H264 without working GPU acceleration gets no
            /// unusable canvas.
            /// </summary>
            public static Size FitSize(Size cssSize, double dpr, Server.WebRTC.RTCSession session)
            {
                var scale = EffectiveDprScale(dpr, session);
                // The scaled size is still passed through the area cap below, so HiDPI can never
                // exceed the viewer's entitlement.
                if (scale > 1.0)
                    cssSize = new Size(
                        (int)Math.Round(cssSize.Width * scale),
                        (int)Math.Round(cssSize.Height * scale));

                // With no session the viewer is treated as remote, which applies the strictest
                // caps.
                return FitSize(cssSize, session?.isLocal ?? false);
            }

            /// <summary>The dpr factor actually applied (1 when off, sanity-clamped to 2).</summary>
            private static double EffectiveDprScale(double dpr, Server.WebRTC.RTCSession session)
            {
                // A dpr of 1 or less, or NaN, never enlarges the canvas. Scaling is only ever
                // upward.
                if (!(dpr > 1.0) || double.IsNaN(dpr))
                    return 1.0;

                // Null or blank values and any unrecognized text fall to the default branch, so
                // HiDPI stays off unless the setting reads "on" or "auto".
                var mode = (Statics.Conf.HiDPIStreaming ?? "").Trim().ToLowerInvariant();
                switch (mode)
                {
                    case "on":
                        break; // user opted in: apply regardless of negotiated codec
                    case "auto":
                        bool gpu = Statics.Conf.WebRTCUseGPU && Statics.GPUAvailable
                            && Statics.DefaultH264Encoder != "";
                        // A missing session or connection counts as not H264, so auto mode then
                        // applies no scaling.
                        bool h264 = gpu && (session?.Connection?.IsNegotiatedH264 ?? false);
                        if (!(gpu && h264)) // default: only the GPU-H264 fast path benefits
                            return 1.0;
                        break;
                    default: // "off"
                        return 1.0;
                }
                // The dpr is capped at 2. With a dpr of 3, a 960x540 CSS canvas becomes 1920x1080
                // rather than 2880x1620.
                return Math.Min(dpr, 2.0);
            }

            /// <summary>Largest stream size whose area fits within <paramref name="into"/> (ByArea + MakeEven).</summary>
            public static Size FitSize(Size sz, Size into, bool forceEven = true)
                => FitSizeByArea(sz, (long)into.Width * into.Height, forceEven);

            /// <summary>
            /// Shrink <paramref name="sz"/> by area until it fits within <paramref name="maxArea"/>, preserving
            /// aspect ratio, then (optionally) force both dimensions even.
            /// </summary>
            public static Size FitSizeByArea(Size sz, long maxArea, bool forceEven = true)
            {
                // The long cast keeps width*height from overflowing int for large frames. Sizes
                // already within the area are left unscaled and are only made even.
                if ((long)sz.Width * sz.Height > maxArea)
                {
                    var ratio = (double)sz.Width / sz.Height;
                    // Solving w*h = maxArea with w = h*ratio gives h = sqrt(maxArea/ratio). For
                    // 1920x1080 into 1280*720 = 921600, the ratio is 1.777…, h = sqrt(518400) =
                    // 720 and w = 1280.
                    var height = (int)Math.Floor(Math.Sqrt(maxArea / ratio));
                    var width = (int)Math.Floor(height * ratio);

                    // Flooring can land just under the area. The 10-pixel floor keeps a tiny or
                    // zero maxArea from producing an empty size, so the result can then exceed
                    // maxArea.
                    sz = new Size(Math.Max(10, width), Math.Max(10, height));
                }

                return forceEven ? Utilities.Helper.MakeEven(sz.Width, sz.Height) : sz;
            }
        }
    }
}
