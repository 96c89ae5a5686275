/*
 * Sends one HTML email through MailKit using the SMTP settings in Statics.Conf. Send checks the
 * configuration and recipients first. It then builds the message with a BodyBuilder, adding
 * byte-array attachments, which are embedded as inline images when configured, and caller-supplied
 * inline images. Finally it connects, authenticates, sends and disconnects. Every exception is
 * caught and reported through the return value, the error text and the static Failed flag.
 */
using AlmeLio.Objects;
using AlmeLio.Utilities;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlmeLio
{
        public static class Mailer
	{
		/// <summary>
		/// Shared across calls and threads. It reflects only the outcome of the most recent Send:
		/// true after an exception, false after a successful send.
		/// </summary>
		public static bool Failed;

		/// <summary>
		/// Returns true on success with an empty error. attach and filenames are paired by
		/// position. Each inline entry supplies a content ID that the body can reference as "cid:"
		/// plus that ID. Entries with an empty ID or empty data are skipped.
		/// </summary>
		public static bool Send(bool useSSL, string to, string subject, string body, List<byte[]> attach, List<string> filenames, out string error, List<(string contentId, byte[] data)> inline = null)
		{
			error = "";
			var rVal = true;

			try
			{
				if (string.IsNullOrWhiteSpace(Statics.Conf.SMTPFromAddress))
					throw new ApplicationException("SMTP from address is not configured.");
				if (string.IsNullOrWhiteSpace(Statics.Conf.SMTPServer))
					throw new ApplicationException("SMTP server is not configured.");
				if (Statics.Conf.SMTPPort <= 0 || Statics.Conf.SMTPPort > 65535)
					throw new ApplicationException("SMTP port is invalid.");
				if (string.IsNullOrWhiteSpace(to))
					throw new ApplicationException("No email recipients specified.");

				// Commas and semicolons both separate recipients, and blank entries are dropped. A
				// list made only of separators is rejected like an empty one.
				to = to.Replace(",", ";");
				var arr = to.Split(';', StringSplitOptions.RemoveEmptyEntries)
					.Select(p => p.Trim())
					.Where(p => !string.IsNullOrWhiteSpace(p))
					.ToArray();
				if (arr.Length == 0)
					throw new ApplicationException("No email recipients specified.");

				using (var message = new MimeMessage())
				{
				message.Sender = MailboxAddress.Parse(Statics.Conf.SMTPFromAddress.Trim());
				message.From.Add(MailboxAddress.Parse(Statics.Conf.SMTPFromAddress.Trim()));
				foreach (var address in arr)
					message.To.Add(MailboxAddress.Parse(address));
				// CRLF pairs are flattened to spaces so the subject stays on one header line.
				message.Subject = (subject ?? "").Replace("\r\n", " ").Trim();
				var builder = new BodyBuilder
				{
					HtmlBody = body ?? ""
				};

				using (var client = new SmtpClient())
				{
					// A certificate with no policy errors always passes. Any other certificate
					// passes only when SMTPValidateCertificate is off, and that acceptance is
					// logged.
					client.ServerCertificateValidationCallback = (s, c, h, errors) =>
					{
						if (errors == System.Net.Security.SslPolicyErrors.None)
							return true;

						if (Statics.Conf.SMTPValidateCertificate)
						{
							Logger.LogError($"SMTP certificate validation failed ({errors}) for {Statics.Conf.SMTPServer}. Set SMTPValidateCertificate=false to allow a self-signed mail server.");
							return false;
						}

						Logger.LogMessage($"SMTP certificate not trusted ({errors}) but accepted because SMTPValidateCertificate is disabled.");
						return true;
					};
					// MailKit reads this as milliseconds, so each network operation may take up to
					// 15 seconds.
					client.Timeout = 15000;

					if (attach != null && filenames != null)
					{
						var i = 0;
						// The content-ID domain is the text after the last '@' of the sender. A
						// fixed local domain is used when there is no '@' or it is the last
						// character.
						var fromAddress = message.From.Mailboxes.First().Address;
						var at = fromAddress.LastIndexOf('@');
						var messageIdDomain = at <= -1 || at >= fromAddress.Length - 1 ? "agentdvr.local" : fromAddress.Substring(at + 1);
						// Null attachments are skipped without advancing i, so filenames are
						// matched in order against the non-null attachments only. Extra
						// attachments without a name become "screenshot.jpg".
						foreach (var attachment in attach.Where(p => p != null))
						{
							var stream = new MemoryStream(attachment);
							var name = "screenshot.jpg";
							if (i < filenames.Count)
								name = System.IO.Path.GetFileName(filenames[i]);
							if (string.IsNullOrWhiteSpace(name))
								name = "attachment.bin";

							stream.Seek(0, System.IO.SeekOrigin.Begin);
							// Only names ending in ".jpg" can be embedded. Other files, and all
							// files when SMTPEmbedImages is off, go in as ordinary attachments.
							if (Statics.Conf.SMTPEmbedImages && name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
							{
								// embed the picture inline
								var res = builder.LinkedResources.Add(name, stream);
								res.ContentId = Guid.NewGuid().ToString("N") + "@" + messageIdDomain;
								res.ContentDisposition = new ContentDisposition("inline")
								{
									FileName = name
								};
								// Each embedded picture is appended to the end of the HTML body,
								// referenced by its freshly generated content ID.
								builder.HtmlBody += "<br/><br/><img src=\"cid:" + res.ContentId + "\" alt=\"Snapshot\" style=\"max-width:100%; height: auto; \" />";
							}
							else
							{
								builder.Attachments.Add(name, stream);
							}
							i++;
						}
					}

					if (inline != null)
					{
						var j = 0;
						foreach (var img in inline)
						{
							var cid = img.contentId;
							var data = img.data;
							if (string.IsNullOrEmpty(cid) || data == null || data.Length == 0)
								continue;
							// Accepted inline images are named picture1.jpg, picture2.jpg and so
							// on. Skipped entries do not use up a number.
							var name = "picture" + (++j).ToString(System.Globalization.CultureInfo.InvariantCulture) + ".jpg";
							var res = builder.LinkedResources.Add(name, new MemoryStream(data));
							res.ContentId = cid;
							res.ContentDisposition = new ContentDisposition("inline")
							{
								FileName = name
							};
						}
					}

					message.Body = builder.ToMessageBody();

					// With SSL requested, Auto lets MailKit choose implicit TLS or STARTTLS based
					// on the port. Otherwise the connection stays unencrypted.
					client.Connect(Statics.Conf.SMTPServer, Statics.Conf.SMTPPort, useSSL ? SecureSocketOptions.Auto : SecureSocketOptions.None);
			
					// An OAuth token takes precedence over a password, and a username alone
					// enables password login. With neither, sending proceeds unauthenticated.
					if (!string.IsNullOrEmpty(Statics.Conf.SMTPOauthToken))
						client.Authenticate(new SaslMechanismOAuth2(Statics.Conf.SMTPUsername, Statics.Conf.SMTPOauthToken));
					else if (!string.IsNullOrEmpty(Statics.Conf.SMTPUsername))
						client.Authenticate(Statics.Conf.SMTPUsername, Statics.Conf.SMTPPassword);
					else
						Logger.LogMessage("Skip authenticate as username and oauth is empty");
					// The log line shows only the first recipient and the server response returned
					// by Send.
					Logger.LogMessage("Send mail to " + arr[0].Trim() + ":" + client.Send(message));
					client.Disconnect(true);
				}

				Failed = false;
				}
			}
			catch (Exception ex)
			{
				Failed = true;
				rVal = false;
				Logger.LogException(ex);
				error = ex.Message;
			}

			return rVal;
		}
	}
}
