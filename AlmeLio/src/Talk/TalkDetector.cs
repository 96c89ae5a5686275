/*
 * Chooses a talk model name for a camera that has none set. TryAutoDetect runs DetectAsync in the
 * background and, when it finds a model, stores it in the camera settings, saves, and broadcasts
 * the updated camera. DetectAsync asks the ONVIF device for its manufacturer and checks V380-type
 * devices first. It then prefers ONVIF when any profile supports talk, then falls back to a
 * substring match on the manufacturer, and finally returns local playback or None.
 */
using AlmeLio.Objects;
using AlmeLio.Onvif;
using AlmeLio.Server;
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace AlmeLio.Talk
{
    internal static class TalkDetector
    {
        /// <summary>
        /// Entries are matched by substring against the lowercased manufacturer, and the first
        /// match in array order wins, so several tokens can map to one model.
        /// </summary>
        private static readonly (string token, string model, bool maxVideo)[] ManufacturerMap =
        {
            ("tp-link", "Tapo",      false),
            ("tplink",  "Tapo",      false),
            ("tapo",    "Tapo",      false),
            ("hikvision", "HikVision", false),
            ("dahua",   "Amcrest",   false),
            ("amcrest", "Amcrest",   false),
            ("axis",    "Axis",      false),
            ("foscam",  "Foscam",    false),
            ("doorbird","Doorbird",  false),
            ("reolink", "Reolink",   false),
            // Max Video (V380) devices — matched before the ONVIF backchannel probe
            ("macrovideo", "V380",  true),
            ("macro-video","V380",  true),
            ("v380",       "V380",  true),
        };

        public static void TryAutoDetect(Camera camera)
        {
            var cam = camera?.CameraObject;
            if (cam == null)
                return;

            // A model already chosen, other than "None", is never overwritten.
            if (!string.IsNullOrEmpty(cam.settings.audiomodel) && cam.settings.audiomodel != "None")
                return;

            Task.Run(async () =>
            {
                try
                {
                    var detected = await DetectAsync(camera).ConfigureAwait(false);
                    if (detected == "None")
                        return;

                    // Checked again after the await, since the setting may have been chosen while
                    // detection ran.
                    if (!string.IsNullOrEmpty(cam.settings.audiomodel) && cam.settings.audiomodel != "None")
                        return;

                    cam.settings.audiomodel = detected;
                    Logger.LogMessage($"Talk: auto-detected talk model '{detected}' on add.", camera, nameof(TryAutoDetect));
                    Statics.SaveObjectsSchedule();

                    try
                    {
                        // A failed broadcast is ignored; the model has already been saved.
                        RTCServer.SendToAll("apply", "", JsonProcessor.GetObjectData(camera), camera);
                    }
                    catch
                    {
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, "Talk auto-detect failed");
                }
            });
        }

        public static async Task<string> DetectAsync(Camera camera)
        {
            try
            {
                var cam = camera?.CameraObject;
                // Every failure path returns "None" rather than throwing, so callers only compare
                // strings.
                if (cam == null)
                    return "None";

                var onvif = camera.OnvifDevice;
                if (onvif != null)
                {
                    // Manufacturer first — Max Video devices are matched before the
                    // backchannel probe.
                    string manufacturer = "";
                    try
                    {
                        var raw = await onvif.GetManufacturer().ConfigureAwait(false);
                        // If the probe fails, manufacturer stays empty and no Contains check below
                        // can match, since every token is non-empty.
                        manufacturer = (raw ?? "").ToLowerInvariant();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug($"Talk detect: ONVIF manufacturer probe failed: {ex.Message}");
                    }

                    if (!string.IsNullOrEmpty(manufacturer))
                        Logger.LogDebug($"Talk detect: ONVIF manufacturer '{manufacturer}'.");

                    foreach (var (token, model, maxVideo) in ManufacturerMap)
                    {
                        if (maxVideo && manufacturer.Contains(token))
                            return model;
                    }

                    // Backchannel next — any camera with a talk-capable profile uses ONVIF.
                    try
                    {
                        // A failure here falls through to the manufacturer map instead of ending
                        // detection.
                        if ((await onvif.Profiles().ConfigureAwait(false)).Any(p => p.hasTalk))
                            return "ONVIF";
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug($"Talk detect: ONVIF profile probe failed: {ex.Message}");
                    }

                    // No backchannel — fall back to the manufacturer map, and log the exact
                    // string when it is unmapped so the token list can be extended.
                    if (!string.IsNullOrEmpty(manufacturer))
                    {
                        // The V380 entries cannot match here, because the first loop would already
                        // have returned them. Example: "Dahua" lowercases to "dahua", which
                        // matches the fifth entry and yields "Amcrest".
                        foreach (var (token, model, maxVideo) in ManufacturerMap)
                        {
                            if (manufacturer.Contains(token))
                                return model;
                        }

                        Logger.LogDebug($"Talk detect: ONVIF camera, no backchannel, unmapped manufacturer '{manufacturer}'.");
                    }
                }

                // Also reached when the camera has no ONVIF device, so the manufacturer map is
                // only used for ONVIF cameras.
                return Statics.CanTalkLocal ? "Local Playback" : "None";
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Talk detection failed");
                return "None";
            }
        }
    }
}
