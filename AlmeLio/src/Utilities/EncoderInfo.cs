using System.Collections.Generic;
using System.Linq;
using FFmpeg.AutoGen;

namespace AlmeLio.Utilities
{
    /// <summary>
    /// One encoder entry. The static EncoderList is the registry that AddCodec fills and
    /// FindEncoder reads.
    /// </summary>
    public class EncoderInfo
    {
        public static List<EncoderInfo> EncoderList = new List<EncoderInfo>();
        /// <summary>
        /// Hardware names ending in any of these suffixes are rejected by AddCodec.
        /// </summary>
        static List<string> NotEncoders = new List<string>() { "cuvid" };
        public AVCodecID SoftwareCodec;
        public string Name;
        public string HWName;
        public string FullName;
        public AVCodecID AudioCodec;
        public string Extension;

        public EncoderInfo(string name, string hwname, AVCodecID softwareCodec)
        {
            if (!string.IsNullOrEmpty(hwname))
            {
                // FullName is the identity key for AddCodec and FindEncoder, e.g. "H264
                // (software)" when hwname is empty.
                FullName = name + " (" + hwname + ")";
            }
            else
            {
                FullName = name + " (software)";
            }

            Name = name;
            HWName = hwname;
            SoftwareCodec = softwareCodec;
            AudioCodec = AVCodecID.AV_CODEC_ID_AAC;
            Extension = ".mp4";
            // These two codec IDs get Vorbis audio in .webm. All others get AAC in .mp4.
            if ((int)softwareCodec == 139 || (int)softwareCodec == 166)
            {
                AudioCodec = AVCodecID.AV_CODEC_ID_VORBIS;
                Extension = ".webm";
            }
        }

        public override string ToString()
        { return FullName; 
        }

        public static void AddCodec(string name, AVCodecID softwareCodec, string hwName)
        {
            // A null hardware name is treated as software.
            hwName ??= "";
            if (NotEncoders.Any(p=> hwName.EndsWith(p)))
            {
                Logger.LogMessage(hwName + " is not an encoder");
                return;
            }
            var ei = new EncoderInfo(name, hwName, softwareCodec);
            // Duplicates by FullName are ignored, so the first registration wins.
            var current = EncoderList.FirstOrDefault(p=>p.FullName == ei.FullName);
            if (current == null)
            {
                EncoderList.Add(ei);
            }
        }
        
        /// <summary>
        /// Returns the effective encoder name for a camera — the camera's own setting if set,
        /// otherwise the config default. Falls back to empty if neither is set.
        /// </summary>
        public static string EffectiveName(string cameraEncoder)
        {
            if (!string.IsNullOrEmpty(cameraEncoder))
                return cameraEncoder;
            // An empty result never equals a FullName, which always contains " (", so FindEncoder
            // falls back.
            return Statics.Conf.DefaultGPUEncoder ?? "";
        }

        /// <summary>
        /// Finds an encoder by its FullName. Falls back to the H264 software entry if
        /// the name doesn't match any discovered encoder (e.g. encoder unavailable on this system).
        /// </summary>
        public static EncoderInfo FindEncoder(string fullname)
        {
            // A fallback entry created below is not added to EncoderList.
            var match = EncoderList.FirstOrDefault(p => p.FullName == fullname);
            if (match != null) return match;
            // Fall back to the H264 entry, then the first known encoder, then a new H264 software entry
            return EncoderList.FirstOrDefault(p => p.Name == "H264")
                ?? EncoderList.FirstOrDefault()
                ?? new EncoderInfo("H264", "", AVCodecID.AV_CODEC_ID_H264);
        }
    }
}
