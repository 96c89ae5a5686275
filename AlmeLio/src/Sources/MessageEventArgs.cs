/*
 * Event payload types: a text message, an FFmpeg packet, a decoded frame with its display control
 * and fit, raw peer-to-peer audio or video data, an unmanaged frame pointer with its size, a
 * playback time, a finish reason and an alert description. Most set their values once in the
 * constructor. NewFrameEventArgs lets its frame and fit be replaced afterwards, and several types
 * expose public fields.
 */
using System;
using AlmeLio.Objects;

namespace AlmeLio.Sources
{
    public class MessageEventArgs : EventArgs
    {
        public string Message { get; }

        public MessageEventArgs(string message)
        {
            Message = message;
        }
    }

    public class AVPacketEventArgs : EventArgs
    {
        public AVPacketEventArgs(global::FFmpeg.AutoGen.AVPacket packet)
        {
            Packet = packet;
        }

        public global::FFmpeg.AutoGen.AVPacket Packet { get; }
    }

    /// <summary>
    /// The parameterless constructor leaves Frame null until SetData supplies one. FitType stays
    /// Inherit unless the three-argument constructor or the two-argument SetData changes it.
    /// </summary>
    public class NewFrameEventArgs : EventArgs
    {
        public NewFrameEventArgs()
        {
        }

        public NewFrameEventArgs(Emgu.CV.Mat frame)
        {
            Frame = frame;
        }

        public NewFrameEventArgs(Emgu.CV.Mat frame, IAgentControl control, Enums.FitType fitType)
        {
            Frame = frame;
            Control = control;
            FitType = fitType;
        }

        public Emgu.CV.Mat Frame { get; private set; }
        public byte[] Data { get; }
        public IAgentControl Control { get; }
        public void SetData(Emgu.CV.Mat frame)
        {
            Frame = frame;
        }
        /// <summary>
        /// Replaces both frame and fit type; the one-argument overload leaves FitType unchanged.
        /// </summary>
        public void SetData(Emgu.CV.Mat frame, Enums.FitType fitType)
        {
            Frame = frame;
            FitType = fitType;
        }

        public Enums.FitType FitType = Enums.FitType.Inherit;
        public double AdjustedFrameRate;
    }

    /// <summary>
    /// IsVideo records which constructor ran; fields belonging to the other kind keep their
    /// defaults, e.g. SampleRate is 0 for video and Size is empty for audio.
    /// </summary>
    public class P2PEventArgs : EventArgs
    {
        public byte[] Data;
        public bool IsVideo;
        public global::FFmpeg.AutoGen.AVCodecID CodecID;
        public global::FFmpeg.AutoGen.AVSampleFormat Format;
        public System.Drawing.Size Size;
        public int SampleRate;
        public int Channels;
        public bool KeyFrame;

        public P2PEventArgs(byte[] data, global::FFmpeg.AutoGen.AVCodecID codec, System.Drawing.Size size, bool keyFrame)
        {
            IsVideo = true;
            Data = data;
            CodecID = codec;
            Size = size;
            KeyFrame = keyFrame;
        }

        public P2PEventArgs(byte[] data, global::FFmpeg.AutoGen.AVCodecID codec, global::FFmpeg.AutoGen.AVSampleFormat format, int sampleRate, int channels)
        {
            IsVideo = false;
            Data = data;
            CodecID = codec;
            SampleRate = sampleRate;
            Channels = channels;
            Format = format;
        }
    }

    /// <summary>
    /// Frame is read-only after construction, while Width and Height are public fields that callers
    /// can change.
    /// </summary>
    public class NewFramePointerEventArgs : EventArgs
    {
        public NewFramePointerEventArgs(IntPtr frame, int width, int height)
        {
            Frame = frame;
            Width = width;
            Height = height;
        }
        public IntPtr Frame { get; }
        public int Width;
        public int Height;
    }

    /// <summary>
    /// A struct, unlike the other payloads here, so it does not derive from EventArgs and is passed
    /// by value.
    /// </summary>
    public struct TimeUpdateEventArgs
    {
        public TimeUpdateEventArgs(long time)
        {
            Time = time;
        }
        public long Time { get; }
    }

    public class PlayingFinishedEventArgs : EventArgs
    {
        public PlayingFinishedEventArgs(ReasonToFinishPlaying reason)
        {
            ReasonToFinishPlaying = reason;
        }

        public ReasonToFinishPlaying ReasonToFinishPlaying { get; }
    }

    public class AlertEventArgs : EventArgs
    {
        public AlertEventArgs(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }
}
