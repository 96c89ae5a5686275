using AlmeLio.Objects;
using AlmeLio.SQL;
using AlmeLio.Sources;
using AlmeLio.Sources.Combined.FFAsync;
using AlmeLio.Utilities;
using System.Drawing;

namespace AlmeLio.RealTime
{
    /// <summary>
    /// Plays a device's recordings against a moving point in time for a time machine view.
    /// ProcessNext is given the current time (UTC ticks) and keeps a player on the recording that
    /// covers it, at that position; the frames go to Owner.StreamNewFrame.
    /// </summary>
    public class TimeMachineConfig
    {
        /// <summary>
        /// How far (in ticks) the player may drift from the requested time before it is moved.
        /// </summary>
        private static readonly long MaxDriftTicks = TimeSpan.FromSeconds(3).Ticks;

        private readonly SemaphoreSlim _gate = new(1, 1);
        private AsyncFileSourceAdapter _player;
        private AgentFile _file;
        private long _playStartTicks;
        private long _playStartPosition;

        public IAgentControl Io { get; set; }
        public IRTCTimeMachine Owner { get; set; }
        public double ZFactor { get; set; } = 1;
        public Point ZPoint { get; set; } = Point.Empty;

        /// <summary>
        /// True while no recording covers the requested time.
        /// </summary>
        public bool Finished { get; private set; }

        public async Task ProcessNext(long ticks)
        {
            // A call still busy opening a recording is not overtaken; the next one catches up.
            if (!await _gate.WaitAsync(0).ConfigureAwait(false))
                return;
            try
            {
                if (Io == null)
                    return;

                if (_file != null && Covers(_file, ticks))
                {
                    if (Owner?.Paused == true)
                    {
                        _player?.Pause();
                        return;
                    }
                    _player?.Play();
                    // The player runs at real time; it is moved only when the requested time
                    // jumped away from where it is.
                    long playing = _playStartPosition + (DateTime.UtcNow.Ticks - _playStartTicks);
                    if (Math.Abs(playing - ticks) <= MaxDriftTicks)
                        return;
                }
                else
                {
                    _file = await AgentDatabase.Database.GetAgentFileAtTimeAsync(Io.ObjectTypeID, Io.ObjectID, ticks).ConfigureAwait(false);
                    if (_file == null || !Covers(_file, ticks))
                    {
                        _file = null;
                        Finished = true;
                        await StopPlayerAsync().ConfigureAwait(false);
                        Owner?.StreamNewFrame(this, new NewFrameEventArgs());
                        return;
                    }
                }

                Finished = false;
                int offsetMs = (int)Math.Max(0, (ticks - _file.CreatedDateTicksUTC) / TimeSpan.TicksPerMillisecond);
                // A timelapse plays its real time compressed into its own duration.
                if (_file.IsTimelapse && _file.DisplayDurationSeconds > 0 && _file.DurationSeconds > 0)
                    offsetMs = (int)((long)offsetMs * _file.DurationSeconds / _file.DisplayDurationSeconds);

                if (_player == null)
                {
                    _player = new AsyncFileSourceAdapter(Io, Owner?.StreamSize ?? Size.Empty, Owner?.BackBrush ?? default);
                    _player.NewFrame += PlayerNewFrame;
                }
                await _player.PlayFile(_file, offsetMs).ConfigureAwait(false);
                _playStartTicks = DateTime.UtcNow.Ticks;
                _playStartPosition = ticks;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, Io, "ProcessNext");
            }
            finally
            {
                _gate.Release();
            }
        }

        public async Task CloseAsync()
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                await StopPlayerAsync().ConfigureAwait(false);
                _file = null;
            }
            finally
            {
                _gate.Release();
            }
        }

        private static bool Covers(AgentFile file, long ticks)
        {
            long span = TimeSpan.FromSeconds(Math.Max(file.DurationSeconds, file.DisplayDurationSeconds)).Ticks;
            return ticks >= file.CreatedDateTicksUTC && ticks < file.CreatedDateTicksUTC + span;
        }

        private void PlayerNewFrame(IAgentControl sender, NewFrameEventArgs e)
        {
            Owner?.StreamNewFrame(this, e);
        }

        private async Task StopPlayerAsync()
        {
            var player = _player;
            _player = null;
            if (player == null)
                return;
            player.NewFrame -= PlayerNewFrame;
            await player.DisposeAsync().ConfigureAwait(false);
        }
    }
}
