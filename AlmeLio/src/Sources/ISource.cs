using AlmeLio.Analytics;
using AlmeLio.Analyzers;
using AlmeLio.AI.FaceRecognizers;
using AlmeLio.AI.LPRRecognizers;
using AlmeLio.AI.ObjectRecognizers;
using AlmeLio.Dewarp;
using AlmeLio.Objects;
using AlmeLio.Onvif;
using AlmeLio.RealTime;
using AlmeLio.Sources.Audio;
using AlmeLio.SQL;
using Emgu.CV;
using NAudio.Wave;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.Versioning;

namespace AlmeLio.Sources
{
    /// <summary>
    /// A media source with a start, stop and restart lifecycle.
    /// </summary>
    public interface ISource : IDisposable
    {
        bool IsRunning { get; }

        void Start();
        /// <summary>
        /// The reason passed to Stop is what finished events report; the default is a user stop.
        /// </summary>
        void Stop(ReasonToFinishPlaying res=ReasonToFinishPlaying.StoppedByUser);

        /// <summary>
        /// Use Restart rather than a Stop then Start when reconnecting.
        /// </summary>
        void Restart();

        /// <summary>
        /// Forces the source to transmit the last frame
        /// - This exists to override the liveThreshold and send more often
        /// - Caller is responsible for slowing things down to save CPU cycles
        /// </summary>
        void Tick();
    }
}
