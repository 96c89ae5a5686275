/*
 * Relays audio from a WebRTC session's binary messages to a camera's talk target. The constructor
 * subscribes to the connection, wraps incoming bytes in a 16-bit mono input stream at the caller's
 * sample rate, and starts the talk target. The static Talkers list lets RemoveChannel find a
 * talker by channel name, stop it, and drop it. The constructor does not add itself to that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlmeLio.Objects;
using AlmeLio.Server.WebRTC;
using AlmeLio.Sources.Audio.streams;
using AlmeLio.Talk;
using NAudio.Wave;
using RTC;

namespace AlmeLio.RealTime;

public class Talker
{
    public static List<Talker> Talkers = new();
    private readonly AudioInStream _ais;
    private readonly string _channelName;
    private readonly ITalkTarget _talkTarget;
    public readonly RTCSession Session;

    public static void RemoveChannel(string channelName)
    {
        var talker = Talkers.FirstOrDefault(p => p._channelName == channelName);
        if (talker != null)
        {
            talker.Stop();
            Talkers.Remove(talker);
        }
    }

    public Talker(string channelName, int oid, int sampleRateIn, RTCSession session)
    {
        var cam = (Camera)Statics.GetControl(2, oid);

        _channelName = channelName;
        Session = session;
        Session.Connection.OnBinaryMessage += Conductor_OnBinaryMessage;

        // Incoming bytes are treated as 16-bit mono PCM at sampleRateIn.
        var fmt = new WaveFormat(sampleRateIn, 16, 1);
        _ais = new AudioInStream { RecordingFormat = fmt };

        _talkTarget = TalkHelper.GetTalkTarget(cam, _ais);
        if (_talkTarget != null)
        {
            _talkTarget.Start();
            // The packet size is set only when a talk target exists.
            _ais.PacketSize = 4410;
        }
    }

    private void Conductor_OnBinaryMessage(string channelName, ReadOnlySpan<byte> data)
    {
        // One connection can carry several channels, so messages for other channels are ignored.
        // Audio is dropped when the camera has no talk target.
        if (_channelName != channelName || _talkTarget == null) return;

        _ais.AddSamples(data);
    }

    public void Stop()
    {
        // Unsubscribing stops further samples from reaching this talker after it is stopped.
        if (Session != null) Session.Connection.OnBinaryMessage -= Conductor_OnBinaryMessage;
        _talkTarget?.Stop();
    }
}
