/*
 * Sends one email over SMTP using settings for security, server, port, timeout, sender,
 * recipients, subject template and optional credentials. Any failure is thrown to the caller;
 * AlertManager.Flush catches it and reschedules the mail.
 */
using System;
using System.Net;
using System.Net.Mail;

namespace PowerEdgeMonitor
{
    internal static class MailSender
    {
        public static void Send(Settings s, string subject, string body)
        {
            string security = s.Get("SMTP", "Security", "STARTTLS").Trim().ToUpperInvariant();
            // Only "STARTTLS" and "NONE" are accepted, after trimming and upper-casing.
            if (security != "STARTTLS" && security != "NONE")
                throw new NotSupportedException("This build supports STARTTLS or NONE. Implicit TLS/SSL port 465 is not supported.");
            string server = s.Get("SMTP", "Server", "");
            if (string.IsNullOrWhiteSpace(server)) throw new InvalidOperationException("SMTP Server not configured");
            using (MailMessage message = new MailMessage())
            {
                message.From = new MailAddress(s.Get("SMTP", "From", ""));
                // Recipients may be separated by commas or semicolons; empty entries are dropped
                // and each address is trimmed.
                foreach (string item in s.Get("SMTP", "To", "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    message.To.Add(item.Trim());
                // A To list with only separators or blanks ends up empty and is rejected here.
                if (message.To.Count == 0) throw new InvalidOperationException("No SMTP recipients");
                // SubjectTemplate tokens: {Prefix} {Server} {MachineName} {Subject}
                string template = s.Get("Email", "SubjectTemplate", "{Prefix} {Subject}");
                message.Subject = template
                    .Replace("{Prefix}", s.Get("SMTP", "SubjectPrefix", "[Hardware Alert]"))
                    .Replace("{Subject}", subject)
                    .Replace("{Server}", s.ServerLabel)
                    .Replace("{MachineName}", Environment.MachineName);
                message.Body = body;
                using (SmtpClient client = new SmtpClient(server, s.Number("SMTP", "Port", 587, 1, 65535)))
                {
                    client.DeliveryMethod = SmtpDeliveryMethod.Network;
                    // SmtpClient.Timeout is in milliseconds, so the seconds value is multiplied by
                    // 1000.
                    client.Timeout = s.Number("SMTP", "TimeoutSeconds", 30, 3, 300) * 1000;
                    // EnableSsl makes SmtpClient upgrade the connection with STARTTLS; "NONE"
                    // leaves it unencrypted.
                    client.EnableSsl = security == "STARTTLS";
                    client.UseDefaultCredentials = false;
                    // Credentials are set only when Authentication is on; default Windows
                    // credentials are never used.
                    if (s.Yes("SMTP", "Authentication", true))
                        client.Credentials = new NetworkCredential(s.Get("SMTP", "Username", ""), Settings.GetPassword());
                    client.Send(message);
                }
            }
        }
    }
}
