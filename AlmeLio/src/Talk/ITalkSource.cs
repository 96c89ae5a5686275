/*
 * Defines disposable contracts for talk audio. The source raises audio-available events, exposes
 * its NAudio recording format and a settable buffered output provider, and can be started, stopped
 * or restarted. The target can be started and reports its connection state and errors.
 */
using System;
using AlmeLio.Sources;

namespace AlmeLio.Talk
{
    public interface ITalkSource: IDisposable
    {
        public event AlmeLio.Sources.Audio.DataAvailableEventHandler AudioAvailable;

        string                          Source { get; }
        NAudio.Wave.WaveFormat          RecordingFormat { get; }

        NAudio.Wave.BufferedWaveProvider WaveOutProvider { get; set; }

        public bool                     Listening { get; set; }

        bool                            IsAudio { get; }
        bool                            IsRunning { get; }

        void                            Start();
        /// <summary>
        /// When the caller gives no reason, Stop uses StoppedByUser.
        /// </summary>
        void                            Stop(ReasonToFinishPlaying res = ReasonToFinishPlaying.StoppedByUser);
        void                            Restart();
    }

    public interface ITalkTarget : IDisposable
    {
        void Start();
        bool Connected { get; }
        event EventHandler<string>? TalkError;
    }
}
