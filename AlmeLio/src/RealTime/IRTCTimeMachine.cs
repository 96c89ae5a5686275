/*
 * Contract for a time-machine streamer: it takes new frames together with a config, and exposes
 * ticks, pause state, stream size and a background colour.
 */
using Emgu.CV.Structure;
using System.Drawing;

namespace AlmeLio.RealTime
{
    public interface IRTCTimeMachine
    {
        public Bgr BackBrush { get; }
        public void StreamNewFrame(TimeMachineConfig control, AlmeLio.Sources.NewFrameEventArgs e);
        public long CurrentTicks { get; }
        public bool Paused { get; set; }

        public Size StreamSize { get; }
    }
}
