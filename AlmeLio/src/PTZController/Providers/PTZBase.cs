/*
 * Shared preset handling for PTZ providers: it saves preset name/token pairs through the camera's
 * TokenHelper and replays a saved preset as a local view change. Command looks up the saved entry
 * by token. For a virtual camera it applies the entry's stored views to the dewarper; otherwise it
 * sets the zoom point and factor. GetAvailablePresetNumber treats numeric tokens as occupied
 * preset slots.
 */
using AlmeLio.Dewarp.VirtualViewer;
using AlmeLio.Objects;
using AlmeLio.Onvif;
using System;
using System.Drawing;

namespace AlmeLio.PTZController.Providers
{
    internal class PTZBase
    {
        internal readonly Camera _camera;

        public PTZBase(Camera camera)
        {
            _camera = camera;
        }

        public virtual bool PhotoPreset(string presetName, string presetToken)
        {
            try
            {
                _camera.TokenHelper.SaveNameTokenPhoto(presetName, presetToken);
                return true;
            }
            catch (Exception ex)
            {
                // A failure is logged and reported as false instead of propagating.
                Utilities.Logger.LogException(ex);
                return false;
            }
        }

        public virtual bool EditPreset(string name, string token)
        {
            // Unlike PhotoPreset, any exception here reaches the caller.
            _camera.TokenHelper.SaveNameToken(name, token);
            return true;
        }

        /// <summary>The lowest preset number of 1-255 that no saved preset holds; 0 when all are taken.</summary>
        protected int GetAvailablePresetNumber()
        {
            // Check existing presets and return the first available number (1-255)
            var savedTokens = _camera.TokenHelper.GetTokens();
            var usedNumbers = new HashSet<int>();

            foreach (var token in savedTokens)
            {
                // Tokens that are not numbers are skipped, so tokens "1", "2" and "abc" give 3 as
                // the first free number.
                if (int.TryParse(token.Token, out int presetNum))
                    usedNumbers.Add(presetNum);
            }

            for (int i = 1; i <= 255; i++)
            {
                if (!usedNumbers.Contains(i))
                    return i;
            }

            return 0; // No available presets
        }

        public virtual void Command(string token)
        {

            SavedNameTokenMap ptz = _camera.TokenHelper.GetNameToken(token);

            if (ptz == null)
                return;


            if (_camera.UsingVirtualCamera)
            {
                if (ptz.VirtualViews != null)
                {
                    // The cast yields null when the dewarper is not a VirtualCameraManager, and
                    // then no pose is applied.
                    var manager = _camera.Transformer.DewarperHelper.Dewarper as VirtualCameraManager;
                    manager?.ApplyPose(ptz.VirtualViews);
                }
            }
            else
            {
                // A ZFactor of zero or less leaves the current zoom untouched.
                if (ptz.ZFactor > 0)
                {
                    _camera.ZPoint = new Point(ptz.X, ptz.Y);
                    _camera.ZFactor = ptz.ZFactor;
                }
            }
        }
    }
}
