/*
 * Internal contract for requesting raw recording with a callback, cancelling that request, and
 * feeding in motion and audio levels.
 */
using AlmeLio.RealTime;
using Emgu.CV;

namespace AlmeLio.Sources
{
    internal interface IRawRecordSupport
    {
        public bool RequestRecord(EventHandler RecordCallback);
        public void CancelRecordRequest();

        public void SetMotionLevel(int level);

        public void SetAudioLevel(int level);
    }
}
