/*
 * Contract for a media source: it raises packet and finished events, keeps a raw packet queue, and
 * accepts motion and audio levels.
 */
using System.Collections.Generic;
using AlmeLio.Sources.Audio;

namespace AlmeLio.Sources;

internal interface IMediaProvider
{
    bool NeedsHEVCFix { get; set; }
    Queue<NewPacketEventArgs> RawBuffer { get; }
    event NewPacketEventHandler NewPacket;
    event SourceFinishedEventHandler PlayingFinished;
    void SetMotionLevel(int level);
    void SetAudioLevel(int level);
}
