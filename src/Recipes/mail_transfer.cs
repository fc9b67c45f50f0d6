/*
 * Sends recipe e-mail through either a configured SMTP server or Gmail, chosen by a stored
 * provider name. The provider and security-mode settings hold localized display names; the
 * extension classes turn enum values into those names and parse them back by comparing against
 * each value's name. SendMailAsync builds a MimeKit message with CreateMessage, made of an HTML
 * body plus an optional base64 attachment. For SMTP it then connects, authenticates, sends and
 * disconnects in that order; for Gmail it hands the message to GmailSender. IsConfigured lets
 * callers check the needed settings first, and Send opens a ProcessWindow carrying the message and
 * attachment.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using MimeKit;
using MailKit.Net.Smtp;
using System.Collections.Generic;
using System.Linq;
using MailKit.Security;
using Paprika.Properties;

namespace Recipes
{
    public class MailSender
    {
        public static void Send(string title, string message, RecipeExport attachment = null)
        {
            // ShowDialogAsync is called without awaiting, so Send does not wait for its outcome.
            new ProcessWindow { SourcePath = title, ContentText = message, Result = attachment, Owner = System.Windows.Application.Current.MainWindow }.ShowDialogAsync();
        }
        public static bool IsConfigured()
        {
            // An unrecognized setting parses to Smtp, because that is the enum's default value.
            var provider = MailProviderExtensions.ParseProvider(AppSettings2.MailType2);
            // SMTP counts as configured only with a non-blank server, username and password and a
            // port other than zero; Gmail needs just a non-blank account.
            if (provider == MailProvider.Smtp)
                return !string.IsNullOrWhiteSpace(AppSettings2.SmtpServer2) && !string.IsNullOrWhiteSpace(AppSettings2.SmtpUsername2) && !string.IsNullOrWhiteSpace(AppSettings2.SmtpPassword2) && AppSettings2.SmtpPort2 != 0;
            else if (provider == MailProvider.Gmail)
                return !string.IsNullOrWhiteSpace(AppSettings2.GmailAccount2);
            return false;
        }

        /// <summary>
        /// Does nothing for providers other than Smtp and Gmail. The cancellation token reaches
        /// each SMTP call but not the Gmail path, and exceptions from connecting, authentication,
        /// address parsing or sending pass to the caller.
        /// </summary>
        public static async Task SendMailAsync(string subject, string body, string[] recipients, RecipeExport attachment, CancellationToken cancellationToken)
        {
            switch (MailProviderExtensions.ParseProvider(AppSettings2.MailType2))
            {
                case MailProvider.Smtp:
                    // Create smtp client.
                    using (var client = new SmtpClient())
                    {
                        // Connect and authenticate.
                        // Load Credentials.
                        var from = AppSettings2.SmtpEmail;
                        var server = AppSettings2.SmtpServer2;
                        var port = AppSettings2.SmtpPort2;
                        var username = AppSettings2.SmtpUsername2;
                        var storedPassword = AppSettings2.SmtpPassword2;

                        // The stored password is kept encrypted and is decrypted here with a key
                        // from the resource lookup; an empty stored value yields an empty
                        // password.
                        var password = !string.IsNullOrEmpty(storedPassword) ? StringCipher.Decrypt(storedPassword, ResourceStrings.Lookup(67403)) : "";
                        var options = GetSecureSocketOptions();
                        var message = CreateMessage(from, subject, body, recipients, attachment);
                        // Connect, authenticate, send and disconnect must run in this order;
                        // disconnecting with true sends QUIT, and the using block disposes the
                        // client even when a step throws.
                        await client.ConnectAsync(server, port, options, cancellationToken);
                        await client.AuthenticateAsync(username, password, cancellationToken);
                        await client.SendAsync(message, cancellationToken);
                        await client.DisconnectAsync(true, cancellationToken);
                    }
                    break;
                case MailProvider.Gmail:
                    // The From address on this path is the Gmail account, not the SMTP sender
                    // setting.
                    await GmailSender.SendEmailAsync(CreateMessage(AppSettings2.GmailAccount2, subject, body, recipients, attachment));
                    break;
            }
        }

        /// <summary>
        /// With SSL off the connection is plain. With it on, the stored mode picks the option; an
        /// unmatched name parses to SecurityMode.None, which maps to Auto so that MailKit chooses
        /// by port.
        /// </summary>
        private static MailKit.Security.SecureSocketOptions GetSecureSocketOptions()
        {
            if (AppSettings2.SmtpUseSsl2)
            {
                switch (SecurityModeExtensions.ParseSecurityMode(AppSettings2.SmtpConnectionType2))
                {
                    case MailSender.SecurityMode.None:
                        return SecureSocketOptions.Auto;
                    case MailSender.SecurityMode.SslOnConnect:
                        return SecureSocketOptions.SslOnConnect;
                    case MailSender.SecurityMode.StartTls:
                        return SecureSocketOptions.StartTls;
                    default:
                        break;
                }
            }
            return SecureSocketOptions.None;
        }

        private static MimeKit.MimeMessage CreateMessage(string from, string subject, string body, string[] recipients, RecipeExport attachment)
        {
            var message = new MimeKit.MimeMessage();
            message.Subject = subject;
            // MailboxAddress.Parse throws on an invalid address; each value is trimmed first.
            message.From.Add(MailboxAddress.Parse(from.Trim()));

            var textPart = new MimeKit.TextPart(MimeKit.Text.TextFormat.Html) { Text = body };

            // Blank recipients are skipped; if none remain, the message has no To address.
            foreach (var recipient in recipients)
                if (!string.IsNullOrWhiteSpace(recipient))
                    message.To.Add(MailboxAddress.Parse(recipient.Trim()));

            // With an attachment the body becomes multipart/mixed, holding the HTML part first and
            // the file second; without one, the HTML part alone is the body.
            if (attachment != null)
            {
                var stream = attachment.ToStream();
                var fileName = attachment.GetFileName(true);

                // FileSuffix is passed as the part's content type, and the stream is declared
                // unencoded so that MimeKit base64-encodes it when writing.
                var attachmentPart = new MimePart(attachment.FileSuffix)
                {

                    Content = new MimeContent(stream, ContentEncoding.Default),
                    ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                    FileName = fileName,
                    ContentTransferEncoding = ContentEncoding.Base64
                };

                var multipart = new Multipart("mixed");
                multipart.Add(textPart);
                multipart.Add(attachmentPart);

                message.Body = multipart;
            }
            else
            {
                message.Body = textPart;
            }

            return message;
        }

        /// <summary>
        /// None is the default value and is shown as the automatic option; GetSecureSocketOptions
        /// maps it to Auto.
        /// </summary>
        public enum SecurityMode
        {
            None,
            SslOnConnect,
            StartTls
        }

        public enum MailProvider
        {
            Smtp,
            Gmail
        }
    }

    public static class MailProviderExtensions
    {
        public static string GetName(this MailSender.MailProvider provider)
        {
            switch (provider)
            {
                case MailSender.MailProvider.Smtp:
                    return Resources.lng_custom;
                case MailSender.MailProvider.Gmail:
                    return Resources.lng_gmail;
                default:
                    return Resources.lng_custom;
            }
        }

        /// <summary>
        /// Matching compares against the current resource strings, so a value saved under different
        /// strings falls back to Smtp.
        /// </summary>
        public static MailSender.MailProvider ParseProvider(string value)
        {
            // The setting holds the name GetName gave (LoginControl2 stores it).
            return Providers.FirstOrDefault(provider => provider.GetName() == value);
        }

        /// <summary>
        /// Order matters for parsing: FirstOrDefault returns the first value whose name matches, or
        /// default(MailProvider), which is Smtp, when none does.
        /// </summary>
        public static readonly List<MailSender.MailProvider> Providers = new List<MailSender.MailProvider> { MailSender.MailProvider.Smtp, MailSender.MailProvider.Gmail };
    }

    public static class SecurityModeExtensions
    {
        public static string GetName(this MailSender.SecurityMode mode)
        {
            switch (mode)
            {
                case MailSender.SecurityMode.None:
                    return Resources.lng_automatic;
                case MailSender.SecurityMode.SslOnConnect:
                    return Resources.lng_ssl_tls;
                case MailSender.SecurityMode.StartTls:
                    return Resources.lng_starttls;
                default:
                    return Resources.lng_automatic;
            }
        }

        public static MailSender.SecurityMode ParseSecurityMode(string value)
        {
            // Same lookup as ParseProvider: no match returns None, the enum default.
            return Modes.FirstOrDefault(mode => mode.GetName() == value);
        }

        public static readonly List<MailSender.SecurityMode> Modes = new List<MailSender.SecurityMode>
        {
            MailSender.SecurityMode.None,
            MailSender.SecurityMode.SslOnConnect,
            MailSender.SecurityMode.StartTls
        };
    }
}
