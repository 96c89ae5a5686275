/*
 * Holds one talk (audio back-channel) codec option and normalizes its sample rate by encoder,
 * marking plain 8 kHz options as preferred.
 */
namespace AlmeLio.Onvif
{
    internal class TalkOption
    {
        public override string ToString()
        {
            // Renders codec name, then encoder, rate, control URL and payload type in parentheses,
            // for log output.
            return $"{CodecName} ({Encoder} {SampleRate} {ControlURL} {PayloadType})";
        }

        public void SetSampleRate(int rate)
        {
            Utilities.Logger.LogDebug($"Checking Sample Rate: {rate}", null, "SetSampleRate");

            switch (Encoder)
            {
                case Enums.ONVIFTalkEncoder.G726:
                    // G726 keeps only 8000 or 16000; any other rate, such as 11025, becomes 8000.
                    if (rate != 8000 && rate != 16000)
                    {
                        Utilities.Logger.LogWarning("G726 sample rate is not 8khz or 16khz. Defaulting to 8khz.", null);
                        SampleRate = 8000;
                    }
                    break;

                case Enums.ONVIFTalkEncoder.AAC:
                case Enums.ONVIFTalkEncoder.AACLATM:
                    // AAC variants take any nonzero rate as given; 0 falls back to 8000, while
                    // 44100 stays 44100.
                    SampleRate = rate == 0 ? 8000 : rate;
                    break;

                default:
                    // Every other encoder is held to 8000, and only an exact 8000 sets Preferred.
                    if (rate != 8000)
                    {
                        Utilities.Logger.LogWarning("Sample rate is not 8khz. Defaulting to 8khz.", null);
                        SampleRate = 8000;
                    }
                    else
                    {
                        Preferred = true;
                    }
                    break;
            }

            Utilities.Logger.LogDebug($"Accepted {SampleRate}", null, "SetSampleRate");
        }

        public string CodecName;
        public Enums.ONVIFTalkEncoder Encoder;
        public int SampleRate;
        public string ControlURL;
        public int PayloadType;
        public bool Preferred;
        public bool LatmConfigInBand;
    }
}
