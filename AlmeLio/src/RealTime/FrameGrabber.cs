/*
 * Grabs one decoded frame from recorded footage at a given UTC tick count. It finds the first
 * recording for the camera whose span covers that tick, seeks a one-shot player to the offset, and
 * waits up to three seconds for the player's NewFrame event. GetFrame and the handler share the
 * _frame and _newFrame fields, and each call resets both.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlmeLio.Objects;
using AlmeLio.SQL;
using AlmeLio.Sources;
using AlmeLio.Utilities;
using Emgu.CV;
using Emgu.CV.Structure;

namespace AlmeLio.RealTime;

internal class FrameGrabber
{
    private ManualResetEvent _newFrame;
    private Mat _frame;

    public async Task<Mat> GetFrame(Camera cam, long ticks)
    {
        // The match rule is start plus duration after ticks: a file created at T lasting 60 s
        // matches ticks T+30 s.
        var af = (await AgentDatabase.Database.GetAgentFilesAsync(cam)).FirstOrDefault(p =>
            p.CreatedDateTicksUTC + p.DurationSeconds * TimeSpan.TicksPerSecond > ticks);
        if (af == null) return null;

        var ms = TimeSpan.FromTicks(ticks - af.CreatedDateTicksUTC).TotalMilliseconds;
        // A matching file that starts after the requested tick gives a negative offset, so there
        // is nothing to show.
        if (ms < 0) return null;

        var player = new FFmpegFilePlayer(cam, af, new Bgr(20, 20, 20))
        {
            PlaySpeed = 1, OneShot = true
        };

        _frame = null;
        _newFrame = new ManualResetEvent(false);
        try
        {
            player.NewFrame += Player_NewFrame;

            player.Seek((int)ms);
            // If no frame arrives within 3000 ms, _frame stays null and null is returned.
            _newFrame.WaitOne(3000);
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, null, "GetFrame");
        }

        _newFrame.Dispose();

        if (_frame != null) return _frame;
        return null;
    }

    private void Player_NewFrame(IAgentControl sender, NewFrameEventArgs e)
    {
        try
        {
            if (e.Frame != null)
            {
                // The frame is copied because the event's Mat belongs to the player.
                _frame = e.Frame.Clone();
                _newFrame.Set();
            }
        }
        catch
        {
        }
    }
}
