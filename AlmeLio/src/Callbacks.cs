/*
 * Declares the program-wide hooks through which separate parts of the code signal each other:
 * public static delegate fields that one component assigns and another invokes, plus the EventArgs
 * classes that carry each signal's data. Because these are plain fields rather than events, any
 * code can invoke or replace them. Assigning with = drops handlers added earlier, while +=
 * combines them. A field nobody has assigned is null, so invoking it directly throws; callers need
 * a null-conditional call such as Alert?.Invoke(...).
 */
using MimeKit.Cryptography;
using System;
using System.Drawing;
using AlmeLio.Server.WebRTC;
using AlmeLio.Sources;
using AlmeLio.Sources.Video;
using AlmeLio.Objects;

namespace AlmeLio
{
    public static class Callbacks
    {
        public delegate void ShutDownEventHandler(object sender, ShutDownEventArgs e);

        public delegate void StopRequestEventHandler(object sender, StopRequestEventArgs e);
        public delegate void TalkEventHandler(object sender, TalkEventArgs e);
        /// <summary>
        /// Shutdown, StopDevice, Alert, PlaySound and Talk pass their own argument classes, while
        /// StartDevice, Tick, GenerateUsageStats and PingNetwork use the plain EventHandler with
        /// EventArgs.
        /// </summary>
        public static ShutDownEventHandler Shutdown;
        public static EventHandler StartDevice;
        public static StopRequestEventHandler StopDevice;
        public delegate void AlertEventHandler(object sender, StringEventArgs e);
        public static AlertEventHandler Alert;
        public static EventHandler Tick;
        public delegate void MessageEventHandler(object sender, MessageEventArgs e);
        public static MessageEventHandler PlaySound;
        /// <summary>
        /// The sender is typed as DesktopStream, so handlers get the requesting stream directly
        /// instead of casting an object.
        /// </summary>
        public delegate void RequestScreenAreaEventHandler(DesktopStream sender, RequestScreenAreaEventArgs e);
        public static RequestScreenAreaEventHandler RequestScreenArea;
        /// <summary>
        /// RequestDesktop and RTCCreateConnection both receive the RTCSession that raised them as
        /// sender.
        /// </summary>
        public delegate void RequestDesktopEventHandler(RTCSession sender, RequestDesktopEventArgs e);
        public static RequestDesktopEventHandler RequestDesktop;
        public static TalkEventHandler Talk;
        public static EventHandler GenerateUsageStats;
        public static EventHandler PingNetwork;
        public delegate void RTCCreateConnectionEventHandler(RTCSession sender, EventArgs e);
        public static RTCCreateConnectionEventHandler RTCCreateConnection;
        /// <summary>
        /// ViewsUpdated and PlansUpdated take no sender or arguments; they only signal that
        /// something changed.
        /// </summary>
        public delegate void ViewsUpdatedHandler();
        public static ViewsUpdatedHandler ViewsUpdated;
        public delegate void PlansUpdatedHandler();
        public static PlansUpdatedHandler PlansUpdated;
        /// <summary>
        /// When users stop the media, notify all threads to finish:
        /// </summary>
        public class StopRequestEventArgs : EventArgs
        {

            /// <summary>
            /// The reason is fixed at construction and read-only, so every handler invoked for one
            /// stop request sees the same value.
            /// </summary>
            public StopRequestEventArgs(ReasonToFinishPlaying reason)
            {
                this.Reason = reason;
            }
            public ReasonToFinishPlaying Reason { get; }
        }
        public class RequestScreenAreaEventArgs : EventArgs
        {
            /// <summary>
            /// Built empty and filled later through SetData or the setters; until then ScreenIndex
            /// is 0, MousePointer is false, and the rectangle and size are empty.
            /// </summary>
            public RequestScreenAreaEventArgs()
            {

            }
            /// <summary>
            /// Sets all four values in one call, overwriting whatever an earlier SetData or setter
            /// stored.
            /// </summary>
            public void SetData(int screenIndex, bool mousePointer, Rectangle screenArea, Size finalSize)
            {
                ScreenIndex = screenIndex;
                MousePointer = mousePointer;
                ScreenArea = screenArea;
                FinalSize = finalSize;
            }
            public int ScreenIndex { get; set; }
            public bool MousePointer { get; set; }
            public Rectangle ScreenArea { get; set; }
            public Size FinalSize { get; set; }
        }
        public class RequestDesktopEventArgs : EventArgs
        {
            /// <summary>
            /// Unlike RequestScreenAreaEventArgs, both values are read-only once constructed.
            /// </summary>
            public RequestDesktopEventArgs(int screenIndex, Size finalSize)
            {
                ScreenIndex = screenIndex;
                FinalSize = finalSize;
            }

            public int ScreenIndex { get; }
            public Size FinalSize { get; }
        }

        public class SetFileSecurityEventArgs : EventArgs
        {

            /// <summary>
            /// Plain public fields, so a handler can change them and later handlers on the same
            /// instance see the change.
            /// </summary>
            public string SourceFile;
            public string DestFile;
            public SetFileSecurityEventArgs(string sourceFile, string destFile)
            {
                SourceFile = sourceFile;
                DestFile = destFile;
            }
        }
        public class SendDataEventArgs : EventArgs
        {
            public RTCSession Session;
            public string Data;
            public SendDataEventArgs(RTCSession session, string data)
            {
                Session = session;
                Data = data;
            }
        }
        public class ShutDownEventArgs : EventArgs
        {

            public ShutDownEventArgs(Enums.ShutdownReason reason)
            {
                Reason = reason;
            }
            public Enums.ShutdownReason Reason { get; }
        }
        public class MessageEventArgs : EventArgs
        {

            public string Message;

            public MessageEventArgs(string message)
            {

                Message = message;

            }
        }
        public class TalkEventArgs : EventArgs
        {

            public ReadOnlyMemory<byte> Data;

            /// <summary>
            /// A Span&lt;byte&gt; is a ref struct and can't be kept in a field, so the bytes are
            /// copied into a new array; Data stays valid after the caller's buffer is reused.
            /// </summary>
            public TalkEventArgs(Span<byte> data)
            {

                Data = data.ToArray();

            }
        }
        public class LogEventArgs : EventArgs
        {

            public string Log;
            public string Message;

            /// <summary>
            /// Arguments are (log, message) in that order; swapping them at a call site still
            /// compiles, because both are strings.
            /// </summary>
            public LogEventArgs(string log, string message)
            {
                Message = message;
                Log = log;
            }
        }
        public class StringEventArgs : EventArgs
        {

            public string Content;

            public StringEventArgs(string content)
            {
                Content = content;
            }
        }

        /// <summary>
        /// Pairs an MQTT topic with its message text, for use with MQTTSendHandler.
        /// </summary>
        public class MQTTMessageEventArgs : EventArgs
        {
            public string Topic;
            public string Message;
            public MQTTMessageEventArgs(string topic, string message)
            {
                Topic = topic;
                Message = message;
            }
        }
        /// <summary>
        /// These delegate types declare signatures only; this class holds no fields of them, so
        /// code using them keeps its own instances.
        /// </summary>
        public delegate void MQTTSendHandler(object sender, MQTTMessageEventArgs e);
        public delegate void SendDataHandler(object sender, SendDataEventArgs e);
        public delegate void PopulateARPHandler();
        public delegate void LogEventHandler(object sender, LogEventArgs e);
    }
}
