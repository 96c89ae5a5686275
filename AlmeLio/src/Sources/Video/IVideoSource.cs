/*
 * Declares a disposable video source that raises events for each new frame, for errors and when
 * playback finishes, and exposes its source string, adjusted frame rate and real-frame flag.
 */
using System;

namespace AlmeLio.Sources.Video
{
    public interface IVideoSource : ISource, IDisposable
    {
        event NewFrameEventHandler                      NewFrame;
        event Statics.ErrorHandler              ErrorHandler;
        event           SourceFinishedEventHandler      PlayingFinished;

        string                                          Source { get; }
        bool                                            IsRealFrame { get; }
        int                                             AdjustedFrameRate { get; }
    }
}
