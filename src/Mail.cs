/*
 * Sends mail over SMTP with MailKit, using the static settings in General that InitSmtpImap fills.
 * After sending, and unless the sender is one fixed service address, it opens IMAP and appends a
 * copy to the Sent folder. It returns "OK", or "ERR:" plus the exception message. An IMAP failure
 * after the SMTP send has succeeded also returns "ERR:", even though the message has already gone.
 */
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MimeKit;
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace PridaRen
{
    public static class Mail
    {
        public static string SendMail(string mailto, string subject, string body = "", string[] attachments = null, string cc = "", string cci = "", bool originatorDeliveryReportRequested = false, bool readReceiptRequested = false, string importance = "Normal")
        {
            try
            {
                using MimeMessage msg = new();

                msg.From.Add(new MailboxAddress(General.SmtpName, General.SmtpUsername));
                msg.Subject = subject;

                // The body type follows the content: RTFStart gives rich text, a leading '<' gives
                // HTML, and anything else is plain text.
                if (body.StartsWith(General.RTFStart))
                    msg.Body = new TextPart(MimeKit.Text.TextFormat.RichText) { Text = body };
                else if (body.StartsWith('<'))
                    msg.Body = new TextPart(MimeKit.Text.TextFormat.Html) { Text = body };
                else
                    msg.Body = new TextPart(MimeKit.Text.TextFormat.Plain) { Text = body };

                if (mailto != "")
                    foreach (string adr in mailto.Split(';'))
                        if (IsValidEmail(adr))
                            msg.To.Add(new MailboxAddress("", adr));

                if (cc != "")
                    foreach (string adr in cc.Split(';'))
                        if (IsValidEmail(adr))
                            msg.Cc.Add(new MailboxAddress("", adr));

                if (cci != "")
                    foreach (string adr in cci.Split(';'))
                        if (IsValidEmail(adr))
                            msg.Bcc.Add(new MailboxAddress("", adr));

                if (attachments is not null)
                    foreach (string attachment in attachments)
                    {
                        // Each attachment wraps the current body and itself in a new
                        // multipart/mixed. Two attachments therefore give nested multiparts rather
                        // than three parts side by side.
                        var attached = new MimePart
                        {
                            Content = new MimeContent(File.OpenRead(attachment)),
                            ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                            ContentTransferEncoding = ContentEncoding.Base64,
                            FileName = Path.GetFileName(attachment)
                        };

                        // now create the multipart/mixed container to hold the message text and the attachment
                        msg.Body = new Multipart("mixed")
                            {
                                msg.Body,
                                attached
                            };
                    }

                // Matching is case-sensitive: only "Low" and "High" change the default.
                msg.Importance = importance switch
                {
                    "Low" => MessageImportance.Low,
                    "High" => MessageImportance.High,
                    _ => MessageImportance.Normal,
                };

                // Both receipt headers point back to the sending address.
                if (readReceiptRequested)
                    msg.Headers.Add("Disposition-Notification-To", General.SmtpUsername);

                if (originatorDeliveryReportRequested)
                    msg.Headers.Add("Return-Receipt-To", General.SmtpUsername);

                using var client = new SmtpClient
                {
                    Timeout = 10000
                };
                // Uses STARTTLS on SmtpPort with a 10 s timeout and authenticates with the SMTP
                // credentials.
                client.Connect(General.SmtpServer, General.SmtpPort, MailKit.Security.SecureSocketOptions.StartTls);
                client.Authenticate(General.SmtpUsername, General.SmtpPassword);
                client.Send(msg);
                client.Disconnect(true);

                // For this one sender address, no copy is filed over IMAP.
                if (General.SmtpUsername != "services@mailhost.example")
                {
                    //Classement dans le dossier "Sent" s'il éxiste.
                    try
                    {
                        using var imapClient = new ImapClient();
                        // IMAP connects with SSL from the start and uses the IMAP credentials.
                        imapClient.Connect(General.ImapServer, General.ImapPort, true);
                        imapClient.Authenticate(General.ImapUsername, General.ImapPassword);
                        imapClient.Inbox.Open(MailKit.FolderAccess.ReadWrite);
                        // This loop only writes the name of the first folder flagged as Sent to
                        // the console. It does not choose the folder used below.
                        var namespacePrefix = imapClient.PersonalNamespaces[0];
                        var namespaceFolder = imapClient.GetFolder(namespacePrefix);
                        var folders = namespaceFolder.GetSubfolders(false);
                        foreach (var folder in folders)
                            if (folder.Attributes.HasFlag(MailKit.FolderAttributes.Sent))
                            {
                                Console.WriteLine("Sent Folder: " + folder.FullName);
                                break;
                            }
                        // GetFolder(SpecialFolder.Sent) needs the server to advertise SPECIAL-USE
                        // or XLIST; otherwise it throws, and the method returns "ERR:".
                        var sent = imapClient.GetFolder(MailKit.SpecialFolder.Sent);
                        sent.Append(new MailKit.AppendRequest(msg, MailKit.MessageFlags.Seen));
                        imapClient.Disconnect(true);
                    }
                    catch (Exception ex)
                    {
                        return "ERR:" + ex.Message;
                    }
                }

                return "OK";
            }
            catch (Exception ex)
            {
                return "ERR:" + ex.Message;
            }
        }

        public static bool IsValidEmail(string email)
        {
            string pattern = @"^[a-zA-Z0-9_.+-]+@[a-zA-Z0-9-]+\.[a-zA-Z0-9-.]+$";

            return Regex.IsMatch(email, pattern);
        }
    }
}
