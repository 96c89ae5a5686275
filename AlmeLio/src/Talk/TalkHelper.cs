using System;
using AlmeLio.Objects;
using AlmeLio.Utilities;

namespace AlmeLio.Talk
{
    /// <summary>
    /// Picks the talk target for a camera from its audio model setting. The model names the
    /// Talk class without its "Talk" prefix (any case, spaces and dashes ignored); None, an
    /// empty model and models without a class give no target.
    /// </summary>
    public static class TalkHelper
    {
        public static ITalkTarget GetTalkTarget(Camera camera, ITalkSource source)
        {
            var settings = camera?.CameraObject?.settings;
            if (settings == null || source == null)
                return null;

            string model = Normalize(settings.audiomodel);
            if (model.Length == 0 || model == "none")
                return null;

            string url = camera.MediaURL ?? "";
            string host = "";
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
                host = uri.Host;
            // The camera's web port is taken as 80 unless a talk port is set.
            int port = settings.talkport > 0 ? settings.talkport : 80;
            string login = settings.login;
            string password = settings.password;

            try
            {
                if (model == Name(nameof(TalkAxis)))
                    return new TalkAxis(host, port, login, password, source, camera);
                if (model == Name(nameof(TalkHikVision)))
                    return new TalkHikVision(host, port, settings.talkchannel, login, password, source, camera);
                if (model == Name(nameof(TalkReolink)))
                    return new TalkReolink(host, settings.talkport, login, password, source, camera);
                if (model == Name(nameof(TalkTapo)))
                    return new TalkTapo(host, settings.tapocloudpassword, source, camera);
                if (model == Name(nameof(TalkSIP)))
                    return new TalkSIP(host, login, password, settings.sipaddress, source, camera);
                if (model == Name(nameof(TalkRTP)))
                    return new TalkRTP(host, settings.rtpaddress, settings.rtpcodec, source, camera);
                if (model == Name(nameof(TalkOnvif)))
                    return new TalkOnvif(url, login, password, source, camera);
                if (model == Name(nameof(TalkAgentDVR)))
                    return new TalkAgentDVR(host, port, source, camera);
                if (model == Name(nameof(TalkiSpyServer)))
                    return new TalkiSpyServer(host, port, source, camera);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, camera, nameof(GetTalkTarget));
            }
            return null;
        }

        private static string Name(string className) => Normalize(className.Substring("Talk".Length));

        private static string Normalize(string model) =>
            (model ?? "").Replace(" ", "").Replace("-", "").Trim().ToLowerInvariant();
    }
}
