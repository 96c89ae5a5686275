/*
 * Event arguments pairing a native packet pointer with a level and the Stopwatch timestamp taken
 * when the data was set; SetData lets one instance be reused.
 */
using System.Diagnostics;

namespace AlmeLio.Sources.Audio;

public class NewPacketEventArgs : EventArgs {
    public nint Packet { get; set; } // Points to AVPacket

    public NewPacketEventArgs() {
    }

    public NewPacketEventArgs(nint packet, int level) {
        Packet = packet;
        TimeStamp = Stopwatch.GetTimestamp();
        Level = level;
    }

    public void SetData(nint packet, int level) {
        Packet = packet;
        TimeStamp = Stopwatch.GetTimestamp();
        Level = level;
    }

    public long TimeStamp { get; set; }
    public int Level { get; set; }
}
