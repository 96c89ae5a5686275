using AlmeLio.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AlmeLio.PTZController.Providers
{
    /// <summary>
    /// Contract for a camera's pan-tilt-zoom control; MoveVector is a default method that maps an
    /// analog vector onto the discrete Move commands.
    /// </summary>
    internal interface IPTZProvider
    {
        bool IsContinuous { get; }
        bool DigitalZoom { get; }
        string PTZType { get; }

        Task Move(PtzCommand command, float speed);
        void Command(string command);
        void Reset();
        List<PTZCommand> PTZCommands { get; }
        bool CanFocus { get;  }
        bool PhotoPreset(string name, string token);
        bool EditPreset(string name, string token);
        /// <summary>
        /// Variable speed continuous move. vx: -1 (left) .. 1 (right),
        /// vy: -1 (down) .. 1 (up). Magnitude 0..1 scales speed. Implementations that
        /// don't natively support vectors fall back to 8-way discrete.
        /// </summary>
        async Task MoveVector(float vx, float vy)
        {
            float mag = Math.Min(1f, MathF.Sqrt(vx * vx + vy * vy));
            // Near-zero input stops the camera instead of picking an arbitrary direction from
            // noise.
            if (mag < 0.01f) { await Move(PtzCommand.Stop, 1f); return; }

            // Atan2 over a 45-degree step rounds to -4..4, so each direction covers 22.5 degrees
            // either side of its axis, e.g. (0.7, 0.7) gives atan2 = pi/4, sector 1.
            int sector = (int)Math.Round(Math.Atan2(vy, vx) / (Math.PI / 4.0));
            // sector: 0=right, 1=up-right, 2=up, 3=up-left, 4/-4=left, -3=down-left, -2=down, -1=down-right
            var cmd = sector switch
            {
                0 => PtzCommand.Right,
                1 => PtzCommand.UpRight,
                2 => PtzCommand.Up,
                3 => PtzCommand.UpLeft,
                4 or -4 => PtzCommand.Left,
                -3 => PtzCommand.DownLeft,
                -2 => PtzCommand.Down,
                _ => PtzCommand.DownRight
            };
            // Magnitude is clamped to 1, so a corner push of (1,1) still moves at full speed, not
            // 1.41.
            await Move(cmd, mag);
        }
    }
}
