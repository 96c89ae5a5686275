/*
 * Declares the event delegates that sources use for alerts, new frames, frame pointers, packets,
 * messages, time updates, finished playback, P2P events and created files.
 */
using AlmeLio.Sources.Audio;
using Emgu.CV;
using FFmpeg.AutoGen;
using NAudio.Wave;
using System.Collections.Concurrent;
using AlmeLio.SQL;
using AlmeLio.Objects;

namespace AlmeLio.Sources
{
    public delegate void AlertEventHandler(object sender, AlertEventArgs e);
    /// <summary>
    /// Here and in FileCreatedEventHandler the sender is typed IAgentControl instead of object, so
    /// it must be passed as an agent control.
    /// </summary>
    public delegate void NewFrameEventHandler(IAgentControl sender, NewFrameEventArgs e);
    public delegate void NewFramePointerEventHandler(object sender, NewFramePointerEventArgs e);
    public delegate void NewPacketEventHandler(object sender, NewPacketEventArgs pkt);
    public delegate void MessageEventHandler(object sender, MessageEventArgs e);
    public delegate void TimeUpdateEventHandler(object sender, TimeUpdateEventArgs e);
    public delegate void SourceFinishedEventHandler(object sender, PlayingFinishedEventArgs e);
    public delegate void P2PEventHandler(object sender, P2PEventArgs e);
    public delegate void FileCreatedEventHandler(IAgentControl sender, AgentFile e);
}
