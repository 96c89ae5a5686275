/*
 * Holds the fields of a frame header. The constructor fills them with fixed defaults and derives
 * the audio sample rate and flags from the codec number it is given.
 */
namespace AlmeLio.P2P
{
    public class FrameHeadInfo
    {
        public byte[] reserve1;
        public string frame_mac;
        public int frame_token;
        public int resolution;
        public bool isSameSampleRate;
        public int audio_channel_mono;
        public int audio_sample;
        public int encoding_pcm_bit;
        public int fps;
        public short codec_id;
        public byte flags;
        public byte reserve2;

        public FrameHeadInfo(int codecID)
        {
            reserve1 = new byte[3];
            frame_mac = "";
            frame_token = 0;
            resolution = 0;
            isSameSampleRate = false;
            audio_channel_mono = 0;
            audio_sample = 0;
            encoding_pcm_bit = 1;
            fps = 15;
            codec_id = (short)codecID;
            if (codecID == 144 || codecID == 146)
            {
                audio_sample = 16000;
            }
            else
            {
                audio_sample = 8000;
            }
            // The mask keeps only bits 2 to 9 of the sample rate, and the byte cast keeps the low
            // eight bits. So 16000 gives 640, stored as 128, and 8000 gives 832, stored as 64. The
            // two zero ORs change nothing.
            flags = (byte)(audio_sample & 1020 | 0 | 0);
            reserve2 = 0;
        }
    }
}
