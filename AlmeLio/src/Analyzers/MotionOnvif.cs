/*
 * Turns ONVIF motion events from the camera's device into an alert level for each frame.
 * OnvifDeviceMotionReceived records each active event source under its own key with a timestamp,
 * drops the key when that source reports inactive, and stamps the time of the latest active event.
 * On each frame, Process reads MotionAlert and sets Level to SpecialAlert or 0. MotionAlert stays
 * true for two seconds after any active event, and after that for as long as some source reported
 * active within the configured timeout. Stale sources are pruned as MotionAlert reads them.
 * Initialise must run before events arrive, and Close unsubscribes and clears the state.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using Emgu.CV;
using AlmeLio.Onvif;
using AlmeLio.Objects;
using AlmeLio.Utilities;

namespace AlmeLio.Analyzers
{
    public class MotionOnvif : AnalyzerBase, IAnalyzer
    {
        readonly Lock _stateLock = new();
        /// <summary>
        /// Maps a SourceKey to the UTC time that source last reported active, and is only read or
        /// changed under _stateLock.
        /// </summary>
        readonly Dictionary<string, DateTime> _activeSources = new();
        /// <summary>
        /// UTC time of the newest active event from any source; MinValue means none since the last
        /// ClearState.
        /// </summary>
        DateTime _lastMotionEvent = DateTime.MinValue;
        
        public MotionOnvif(Camera camera) : base(camera) { }

        public override void Close()
        {
            if (Camera.OnvifDevice != null) Camera.OnvifDevice.MotionReceived -= OnvifDeviceMotionReceived;
            ClearState();
            base.Close();
        }

        public void Initialise()
        {
            ClearState();
            if (Camera.OnvifDevice != null)
            {
                // Removing the handler before adding it keeps repeated Initialise calls from
                // attaching it twice, because -= on a handler that is not attached does nothing.
                Camera.OnvifDevice.MotionReceived -= OnvifDeviceMotionReceived;
                Camera.OnvifDevice.MotionReceived += OnvifDeviceMotionReceived;
            }
            else
            {
                Logger.LogError("Onvif device not available", null, false);
            }
        }

        void ClearState()
        {
            using (_stateLock.EnterScope()) _activeSources.Clear();
            _lastMotionEvent = DateTime.MinValue;
        }

        /// <summary>Keys one event source for state tracking from the event topic, the found tag
        /// and the inner XML of the message's Source element.</summary>
        static string SourceKey(DeviceEvent e)
        {
            var sourceXml = "";
            if (e.Message != null)
                foreach (XmlNode node in e.Message.ChildNodes)
                    if (node is XmlElement el && el.LocalName == "Source") { sourceXml = el.InnerXml; break; }
            // Events with the same topic and tag but different Source elements get separate
            // entries, and a message with no Source element keys on an empty string.
            return e.Topic + "|" + e.FoundTag + "|" + sourceXml;
        }

        void OnvifDeviceMotionReceived(object sender, DeviceEvent e)
        {
            var key = SourceKey(e);
            using (_stateLock.EnterScope())
            {
                // An inactive event removes only the entry with the same key, so other sources
                // keep motion set until their own inactive event or timeout.
                if (e.IsActive) _activeSources[key] = DateTime.UtcNow;
                else _activeSources.Remove(key);
            }

            if (e.IsActive) _lastMotionEvent = DateTime.UtcNow;
        }

        public void Process(Mat frame)
        {
            Level = MotionAlert ? SpecialAlert : 0;
        }

        bool MotionAlert
        {
            get
            {
                var now = DateTime.UtcNow;
                // a recent event keeps motion set briefly
                if (_lastMotionEvent > now.AddSeconds(-2)) return true;

                // otherwise any source that reported active within the timeout keeps motion set
                var cutoff = now.AddSeconds(-Math.Max(1, Camera.CameraObject.detector.onvifMotionTimeout));
                // The timeout is clamped to at least one second, so 0 or a negative value acts as
                // 1. With a timeout of 10, a source last active 12 seconds ago is removed, and if
                // no other source is left, the result is false.
                using (_stateLock.EnterScope())
                {
                    bool state = false;
                    foreach (var pair in _activeSources)
                    {
                        if (pair.Value > cutoff) state = true;
                        else _activeSources.Remove(pair.Key); // subscription stopped reporting
                    }
                    return state;
                }
            }
        }
    }
}
