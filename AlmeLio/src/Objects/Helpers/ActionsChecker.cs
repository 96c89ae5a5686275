/*
 * Throttles tamper and loiter detection for one camera: every five seconds it refreshes which
 * checks are enabled from the camera's active actions, then runs tamper detection at most every
 * three seconds and loiter recognition on each frame.
 */
using System;
using System.Linq;
using Emgu.CV;
using AlmeLio;
using AlmeLio.AI;
using AlmeLio.Analyzers;

namespace AlmeLio.Objects.Helpers
{
    /// <summary>
    /// Runs the periodic tamper and loiter checks for a camera.
    /// </summary>
    class ActionsChecker
    {
        public bool CheckTampered;
        public bool CheckLoiter;

        private DateTime _lastTamperRun = DateTime.MinValue;
        private readonly TamperDetector _tamper;

        private DateTime _lastActionsCheck = DateTime.MinValue;
        private readonly LoiterRecognizer _loiter;
        private Camera _cam;

        public ActionsChecker(Camera cam)
        {
            _cam = cam;
            _tamper = new TamperDetector(cam);
            _loiter = new LoiterRecognizer(cam);
        }

        public void Reset()
        {
            // Stamping ten seconds ahead delays the next tamper run to about 13 seconds from now,
            // since a run needs the stamp over three seconds old.
            _lastTamperRun = DateTime.UtcNow.AddSeconds(10);
            _loiter.Reset();
        }

        public void Check(Mat frame)
        {
            // Starting at MinValue makes the first call refresh both flags.
            if (_lastActionsCheck < DateTime.UtcNow.AddSeconds(-5))
            {
                _lastActionsCheck = DateTime.UtcNow;
                CheckTampered =
                    AlertProcessor.ActionList("covered", _cam).Any(p => p.active);
                CheckLoiter =
                    AlertProcessor.ActionList("loiterdetected", _cam).Any(p => p.active);
            }

            if (CheckTampered)
            {
                if (_lastTamperRun < DateTime.UtcNow.AddSeconds(-3))
                {
                    _lastTamperRun = DateTime.UtcNow;
                    // A positive detection moves the stamp 30 seconds ahead, so the next tamper
                    // check waits about 33 seconds.
                    if (_tamper.Check(frame)) _lastTamperRun = DateTime.UtcNow.AddSeconds(30);
                }
            }

            if (CheckLoiter)
            {
                _loiter.Check(frame);
            }
        }
    }
}
