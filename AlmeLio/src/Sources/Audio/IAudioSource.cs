/*
 * Extends ISource with audio events, an error handler, a source string, the recording WaveFormat
 * and an IsAudio flag.
 */
using NAudio.Wave;

namespace AlmeLio.Sources.Audio
{
    public interface IAudioSource : ISource
    {
        event DataAvailableEventHandler AudioAvailable;
        event AudioFinishedEventHandler AudioFinished;

        event Statics.ErrorHandler ErrorHandler;

        string Source { get; }

        WaveFormat RecordingFormat { get; }

        bool IsAudio { get; }
    }
}
