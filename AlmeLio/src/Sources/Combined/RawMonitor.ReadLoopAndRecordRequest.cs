using System;
using System.Threading;

namespace AlmeLio.Sources.Combined
{
    internal partial class RawMonitor
    {
        /// <summary>
        /// Opens the streams of the connected input and starts the read loop on its own thread.
        /// </summary>
        internal override void SetupFormat()
        {
            base.SetupFormat();
            _running = true;
            _thread = new Thread(ReadFramesRaw) { IsBackground = true, Name = "RawMonitor " + _camera.ObjectName };
            _thread.Start();
        }

        public bool RequestRecord(EventHandler callback)
        {
            return RequestRecord(Enums.RecordingOrigin.RawMain, callback);
        }

        public void CancelRecordRequest()
        {
            RecordRequestCallback = null;
        }
    }
}
