/*
 * Declares the playback-finished delegate, whose sender is an IAgentControl, and the reasons
 * playback can end.
 */
using AlmeLio.RealTime;
using AlmeLio.SQL;
using Emgu.CV;
using AlmeLio.Objects;

namespace AlmeLio.Sources
{
    public delegate void PlayingFinishedEventHandler(IAgentControl sender, PlayingFinishedEventArgs e);

    public enum ReasonToFinishPlaying
    {
        EndOfStreamReached,
        /// <summary>
        /// ISource.Stop uses this reason when the caller supplies none.
        /// </summary>
        StoppedByUser,
        DeviceLost,
        SourceError,
        Restart,
        ConnectionTimeout,
        CorruptPacket,
        Unknown
    }
}
