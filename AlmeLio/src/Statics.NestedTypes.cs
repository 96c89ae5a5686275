using AlmeLio.Objects;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using Emgu.CV;
using Emgu.CV.Structure;
using NAudio.Wave;
using Rectangle = System.Drawing.Rectangle;
using Timer = System.Timers.Timer;


namespace AlmeLio
{
    /// <summary>
    /// This class contains variables and methods which are shared across many different classes
    /// </summary>
    public static partial class Statics
    {

        /// <summary>
        /// Pairs a display name with frame dimensions and a bitrate in kbps; Size is rebuilt from
        /// Width and Height on each read.
        /// </summary>
        public class Resolution(string name, int width, int height, int kbps)
        {
            public string Name = name;
            public int Width = width;
            public int Height = height;
            public int Kbps = kbps;

            public Size Size => new(Width, Height);
        }

        /// <summary>
        /// This is an object pairing manufacturer name and model
        /// </summary>
        public class MakeModel
        {
            public readonly string Make;
            public readonly string Model;
            public readonly string Text;
            public readonly string TextUc;
            public readonly string MakeUc;

            /// <summary>Constructor</summary>
            /// <param name="make">Manufacturer name</param>
            /// <param name="model">Device model name</param>
            public MakeModel(string make, string model)
            {
                // Make is trimmed, but MakeUc and Text are built from the untrimmed argument.
                Make = make.Trim();
                // Hyphens and spaces are stripped so that, for example, "Foo-Bar" and "foo bar"
                // both give "FOOBAR".
                MakeUc = make.ToUpper().Replace("-", "").Replace(" ", "");
                Model = model;
                Text = make;
                // With an empty model, Text is the make alone, with no ": " suffix.
                if (model != "")
                    Text += ": " + model;
                // Contains searches this form, so its search tokens must already be uppercase with
                // no hyphens or spaces.
                TextUc = Text.ToUpper().Replace("-", "").Replace(" ", "");
            }

            /// <summary>Returns a visual description of the make/model pair</summary>
            /// <returns></returns>
            public override string ToString() 
            {
                return Text;
            }

            /// <summary>Test if the make and model contains a specified set of strings</summary>
            /// <param name="s">Array of strings</param>
            /// <returns></returns>
            public bool Contains(string[] s)
            {
                // Every token must appear somewhere in TextUc. An empty array gives true.
                return s.Aggregate(true, (current, t) => current && TextUc.Contains(t));
            }
        }


        /// <summary>
        /// Represents a configuration for an action with a specific identifier and an active state.
        /// </summary>
        /// <remarks>The <see cref="actionConfig"/> class is typically used to define and manage
        /// configurations for actions,  where each action is uniquely identified by its <c>ident</c> property and can  be
        /// enabled or disabled using the <c>active</c> property.</remarks>
        public class actionConfig
        {
            public string ident { get; set; }
            public bool active { get; set; }
        }

        /// <summary>License/identity items excluded from the plain configuration.json.</summary>
        private sealed class IdentityFile
        {
            public string License { get; set; } = "";
            public string UserIdent { get; set; } = "";
            public string ServerKey { get; set; } = "";
        }

        /// <summary>
        /// Live host resource telemetry.
        /// </summary>
        public static class Stats
        {
            public static string CPU = "-";
            public static string Mem = "-";
            public static string Space = "-";
            // Numeric sample percentages (0-100). Negative = "not sampled yet".
            public static int CpuP = -1;
            public static int RamP = -1;
            public static int DiskP = -1;
            public static string RamUsed = "";
            public static string DisksJson = "[]";
        }

        /// <summary>
        /// Stores a configuration for arming a target after a specified delay, including whether the target should be
        /// armed and associated group information.
        /// </summary>
        public class ArmTargetConfig
        {
            public DateTime Target;
            public string Groups;
            public bool isSystem;
            public bool Arm;

            public ArmTargetConfig(int minutes, bool arm, string groups)
            {
                // The due time is in UTC. Zero or negative minutes make the target due on the next
                // pass of ProcessArmTargets.
                Target = DateTime.UtcNow.AddMinutes(minutes);
                Groups = groups;
                isSystem = false;
                Arm = arm;
            }

            /// <summary>
            /// This overload targets the whole system, so Groups stays null and Process never reads
            /// it.
            /// </summary>
            public ArmTargetConfig(int minutes, bool arm)
            {
                Target = DateTime.UtcNow.AddMinutes(minutes);
                isSystem = true;
                Arm = arm;
            }

            /// <summary>
            /// Process current arm target (i.e. arm or disarm camera or system)
            /// </summary>
            /// <returns></returns>
            public void Process()
            {
                // System targets set the global Armed flag. Group targets arm or disarm only the
                // listed groups.
                if (isSystem)
                    Statics.Armed = Arm;
                else
                    Statics.ArmGroups(Groups, Arm);
            }

            /// <summary>
            /// Process configured arm targets
            /// </summary>
            public static void ProcessArmTargets()
            {
                // Due targets are applied, then removed in place. Count is re-read on each pass
                // because the list shrinks.
                for (var i = 0; i < ArmTargetConfigs.Count; i++)
                {
                    var armTarget = ArmTargetConfigs[i];
                    if (armTarget.Target < DateTime.UtcNow)
                    {
                        // Process runs before removal, so a target whose Process throws stays in
                        // the list.
                        armTarget.Process();
                        ArmTargetConfigs.RemoveAt(i);
                        // This step back keeps the index on the item that slid into the removed
                        // slot, so that item is not skipped.
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the stream sizes an edition may stream.
        /// </summary>
        public static partial class Streaming
        {
            /// <summary>720p — default ceiling without a higher license.</summary>
            public const string FreeMaxStreamSize = "720p";
            /// <summary>1440p — the size that the "2K" token stands for.</summary>
            public const string RemoteMaxStreamSize = "1440p";

            /// <summary>Maps a size token to its canonical ladder name; "2K" is a synonym for 1440p.
            /// Unknown tokens give an empty string.</summary>
            private static string Normalize(string token)
            {
                if (string.IsNullOrWhiteSpace(token))
                    return "";
                var t = token.Trim();
                // "2K" is matched before the ladder, so it always resolves to 1440p.
                if (string.Equals(t, "2K", StringComparison.OrdinalIgnoreCase))
                    return RemoteMaxStreamSize;
                // This returns the ladder's own spelling, so callers can compare with == rather
                // than ignoring case.
                foreach (var (name, _) in Ladder)
                    if (string.Equals(name, t, StringComparison.OrdinalIgnoreCase))
                        return name;
                return "";
            }

            private static long AreaFor(string token)
            {
                var t = Normalize(token);
                if (t.Length > 0)
                    foreach (var (name, px) in Ladder)
                        if (name == t)
                            return px;
                // Unknown or empty tokens fall back to 921600 pixels, which is 1280 × 720, the
                // area of 720p.
                return 921600L;
            }

            private static bool IsKnown(string token) => Normalize(token).Length > 0;

            /// <summary>The largest stream the active license/edition permits.</summary>
            public static string LicenseMaxStreamSize
            {
                get
                {
                    // A restricted edition is capped at 720p whatever MaxRes says.
                    if (Restricted)
                        return FreeMaxStreamSize;
                    // MaxRes is trimmed and upper-cased, so " hd " counts as "HD". A null or
                    // unrecognised value falls back to 720p.
                    switch ((MaxRes ?? "").Trim().ToUpperInvariant())
                    {
                        case "HD":
                            return "1080p";
                        // Both "2K" and "4K" licences return the "4K" ceiling.
                        case "2K":
                        case "4K":
                            return "4K";
                        default:
                            return FreeMaxStreamSize;
                    }
                }
            }
        }
    }
}
