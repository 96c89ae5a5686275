using System;
using System.Diagnostics;

namespace AlmeLio.Sources.Combined.FFAsync
{
    /// <summary>
    /// Anchored-clock PTS pacing timer for the combined FFmpeg source.
    ///
    /// Elapsed wall time is measured with <see cref="Stopwatch"/> (ticks). The playback
    /// speed and pause state only influence how fast the PTS clock is allowed to advance
    /// between successive anchor updates.
    /// </summary>
    internal class FFTimer
    {
        // PTS at Init and its associated wall-clock epoch.
        private double _initialPTSSeconds;
        /// <summary>
        /// Media seconds accumulated across closed spans, relative to the initial PTS.
        /// </summary>
        private double _anchorMediaTimeSeconds;
        /// <summary>
        /// Stopwatch ticks at which the current open span began.
        /// </summary>
        private long _anchorWallClockTicks;
        private bool _paused;
        private double _playSpeed = 1;

        public bool Inited { get; private set; }

        /// <summary>
        /// Reset the clock to a new origin.
        /// </summary>
        public void Init(double ptsSeconds)
        {
            // Media time restarts at zero from this PTS; pause is cleared but the current play
            // speed is kept.
            _initialPTSSeconds = ptsSeconds;
            _anchorMediaTimeSeconds = 0;
            _anchorWallClockTicks = Stopwatch.GetTimestamp();
            _paused = false;
            Inited = true;
        }

        public double PlaySpeed
        {
            get => _playSpeed;
            set
            {
                if (_playSpeed == value)
                    return;

                // Close out the span elapsed at the old speed, then adopt the new speed.
                UpdateAnchor();
                _playSpeed = value;
            }
        }

        public bool Paused
        {
            get => _paused;
            set
            {
                if (_paused == value)
                    return;

                // Close out the span elapsed while running at the old pause state.
                UpdateAnchor();
                _paused = value;
            }
        }

        /// <summary>
        /// Initial PTS plus closed spans plus the open span scaled by speed; e.g. start 10 s, 4 s
        /// folded, 1 s live at 2x gives 16 s. While paused the open span counts as zero.
        /// </summary>
        public double GetCurrentPts()
        {
            double liveElapsed = 0;
            if (!_paused)
                liveElapsed = (Stopwatch.GetTimestamp() - _anchorWallClockTicks) / (double)Stopwatch.Frequency
                              * _playSpeed;

            return _initialPTSSeconds + _anchorMediaTimeSeconds + liveElapsed;
        }

        /// <summary>
        /// Milliseconds to sleep before presenting a frame whose PTS is
        /// <paramref name="framePtsSeconds"/>.
        /// </summary>
        public int WaitTimeMS(double framePtsSeconds)
        {
            double target = framePtsSeconds;        // video-first: every frame waits for its own PTS
            // Frames already late return 0 so they present immediately; e.g. frame at 12.5 s with
            // clock 12.2 s waits 300 ms.
            return Math.Max(0, Convert.ToInt32((target - GetCurrentPts()) * 1000));
        }

        /// <summary>
        /// Close out the current anchor span into the pts epoch.
        /// </summary>
        private void UpdateAnchor()
        {
            // Fold the elapsed span into the epoch, paced at the current speed while running.
            long now = Stopwatch.GetTimestamp();
            // While paused the wall time is discarded but the anchor still moves, so resuming does
            // not jump ahead.
            if (!_paused)
            {
                double span = (now - _anchorWallClockTicks) / (double)Stopwatch.Frequency;
                _anchorMediaTimeSeconds += span * _playSpeed;
            }
            _anchorWallClockTicks = now;
        }
    }
}
