using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AlmeLio.Utilities
{
    /// <summary>
    /// Plain stand-in for the calls to the vendor's account web services (message relay, speech,
    /// update location). Those services are not reached from here: messages go out through the
    /// server's own SMTP settings when SMTP is configured, and speech and the update location
    /// are reported as unavailable (null).
    /// </summary>
    public static class WsWrapper
    {
        /// <summary>Set when the account service connection came up.</summary>
        public static bool WebsiteLive { get; set; }

        /// <summary>Sends a message (HTML body) to an address through SMTP; false when it could not be sent.</summary>
        public static bool SendMessage(string to, string subject, string body)
        {
            if (string.IsNullOrWhiteSpace(to))
                return false;
            if (!Statics.Conf.UseSMTP)
            {
                Logger.LogWarning("Message to " + to + " not sent: configure SMTP in the server settings to send messages", null, nameof(SendMessage));
                return false;
            }
            if (!Mailer.Send(Statics.Conf.SMTPSSL, to, subject, body, new List<byte[]>(), new List<string>(), out string error))
            {
                Logger.LogError("Message to " + to + " not sent: " + error, null, false, nameof(SendMessage));
                return false;
            }
            return true;
        }

        public static Task<bool> SendMessageAsync(string to, string subject, string body)
        {
            return Task.Run(() => SendMessage(to, subject, body));
        }

        /// <summary>Sends a report whose HTML refers to its pictures by content id.</summary>
        public static Task<bool> SendReportAsync(string to, string subject, string html, List<(string Cid, byte[] Jpeg)> pictures)
        {
            return Task.Run(() =>
            {
                if (string.IsNullOrWhiteSpace(to))
                    return false;
                if (!Statics.Conf.UseSMTP)
                {
                    Logger.LogWarning("Report to " + to + " not sent: configure SMTP in the server settings to send reports", null, nameof(SendReportAsync));
                    return false;
                }
                var inline = (pictures ?? new List<(string, byte[])>()).Select(p => (p.Cid, p.Jpeg)).ToList();
                if (!Mailer.Send(Statics.Conf.SMTPSSL, to, subject, html, new List<byte[]>(), new List<string>(), out string error, inline))
                {
                    Logger.LogError("Report to " + to + " not sent: " + error, null, false, nameof(SendReportAsync));
                    return false;
                }
                return true;
            });
        }

        /// <summary>Speech is made by the account service: unavailable here (null).</summary>
        public static Task<byte[]> GetSpeech(string text, string voice, string language)
        {
            Logger.LogWarning("Speech needs the account service, which is not available", null, nameof(GetSpeech));
            return Task.FromResult<byte[]>(null);
        }

        /// <summary>The update location comes from the account service: unavailable here (null).</summary>
        public static Task<string> DownloadLocationAgent(bool betaTrack)
        {
            return Task.FromResult<string>(null);
        }
    }
}
