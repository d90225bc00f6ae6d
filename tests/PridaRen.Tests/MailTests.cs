/*
 * Sends mail through Mail.SendMail using the static General SMTP and IMAP settings, then reads
 * mailboxes over IMAP with MailKit to check what arrived and what was filed in the sender's Sent
 * folder. Settings points both servers at the local test servers for one sender. Find returns each
 * message matching a subject together with its flags. The last test checks that
 * General.InitSmtpImap fills the same settings from the user's TIERS row and a parameter.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;
using PridaRen;
using Xunit;

namespace PridaRen.Tests
{
    /// <summary>
    /// Against the SMTP and IMAP servers that run-tests.sh starts on 127.0.0.1.
    /// </summary>
    public class MailTests
    {
        private static readonly string Password = Environment.GetEnvironmentVariable("PRIDAREN_MAIL_PASSWORD") ?? "mail-secret";
        private static readonly int SmtpPort = int.Parse(Environment.GetEnvironmentVariable("PRIDAREN_SMTP_PORT") ?? "2525");
        /// <summary>
        /// Find connects to this port with SSL on.
        /// </summary>
        private static readonly int ImapPort = int.Parse(Environment.GetEnvironmentVariable("PRIDAREN_IMAP_PORT") ?? "993");

        internal static void Settings(string sender)
        {
            General.SmtpServer = General.ImapServer = "127.0.0.1";
            General.SmtpPort = SmtpPort;
            General.ImapPort = ImapPort;
            General.SmtpUsername = General.ImapUsername = sender;
            General.SmtpPassword = General.ImapPassword = Password;
            General.SmtpName = "Service vente";
        }

        /// <summary>
        /// Opens the Inbox, or the Sent folder when sent is true, in read-only mode, and fetches
        /// flags only when something matched. Each message is paired with the flags at the same
        /// index.
        /// </summary>
        internal static List<(MimeMessage Message, MessageFlags? Flags)> Find(string user, string subject, bool sent = false)
        {
            using var imap = new ImapClient();
            imap.Connect("127.0.0.1", ImapPort, true);
            imap.Authenticate(user, Password);
            var folder = sent ? imap.GetFolder(SpecialFolder.Sent) : imap.Inbox;
            folder.Open(FolderAccess.ReadOnly);
            var found = folder.Search(SearchQuery.SubjectContains(subject));
            var summaries = found.Count == 0 ? [] : folder.Fetch(found, MessageSummaryItems.Flags);
            return found.Select((uid, i) => (folder.GetMessage(uid), summaries[i].Flags)).ToList();
        }

        [Fact]
        public void SendMailDeliversAndFilesASentCopy()
        {
            Settings("vendeur@mail.test");
            string subject = "Facture " + Guid.NewGuid();
            string dir = Db.TempDir();
            File.WriteAllText(Path.Combine(dir, "facture.txt"), "F001");
            File.WriteAllText(Path.Combine(dir, "cgv.txt"), "CGV");

            // The ; separated list holds one invalid entry, which is expected to be left out while
            // the send still reports OK. It also carries two attachments, CC, BCC and High
            // importance.
            Assert.Equal("OK", Mail.SendMail("client@mail.test;pas une adresse;compta@mail.test", subject, "<p>Bonjour</p>",
                [Path.Combine(dir, "facture.txt"), Path.Combine(dir, "cgv.txt")], "copie@mail.test", "cache@mail.test", false, false, "High"));

            var (message, _) = Assert.Single(Find("client@mail.test", subject));
            Assert.Equal(["client@mail.test", "compta@mail.test"], message.To.Mailboxes.Select(m => m.Address));
            Assert.Equal("copie@mail.test", message.Cc.Mailboxes.Single().Address);
            // The BCC recipient still receives a copy, checked below, but no Bcc header appears.
            Assert.Empty(message.Bcc);
            Assert.Equal(MessageImportance.High, message.Importance);
            Assert.Equal("<p>Bonjour</p>", message.HtmlBody);
            Assert.Equal(["facture.txt", "cgv.txt"], message.Attachments.Select(a => a.ContentDisposition.FileName));
            Assert.Single(Find("cache@mail.test", subject));
            Assert.Single(Find("compta@mail.test", subject));
            // The copy filed in the sender's Sent folder is expected to be marked as seen already.
            var (copy, flags) = Assert.Single(Find("vendeur@mail.test", subject, sent: true));
            Assert.True(flags.Value.HasFlag(MessageFlags.Seen));

            General.SmtpPassword = "mauvais";
            // A wrong password gives a result starting with ERR: instead of throwing.
            Assert.StartsWith("ERR:", Mail.SendMail("client@mail.test", subject, "x"));

            Settings("services@mailhost.example");
            Assert.Equal("OK", Mail.SendMail("client@mail.test", "Service " + subject, "texte"));
            Assert.Single(Find("client@mail.test", "Service " + subject));
            // For this sender the mail is delivered, but no copy is expected in Sent.
            Assert.Empty(Find("services@mailhost.example", "Service " + subject, sent: true));
        }

        [Fact]
        public void InitSmtpImapReadsTheUserRow()
        {
            Settings("autre@mail.test");
            // The database user vendeur matches the TIERS row with DESIGNATION vendeur and
            // UTILISATEUR_SEQUOIA 1, which InitSmtpImap is expected to use.
            var pold = Db.Create("vendeur");
            pold.SetParameter("Serveur SMTP", "smtp.ignored.test");
            pold.SetParameter("Serveur IMAP:Port", "1993");
            // The SMTP password is stored through General.Crypt. The empty IMAP user and password
            // are expected to be filled from the SMTP ones.
            pold.ExecuteQuery($"INSERT TIERS(DESIGNATION, UTILISATEUR_SEQUOIA, SMTP_NAME, SMTP, SMTP_PORT, SMTP_USER, SMTP_PWD, IMAP, IMAP_USER, IMAP_PWD) " +
                $"SELECT 'vendeur', 1, 'Vendeur', '127.0.0.1', {SmtpPort}, 'vendeur@mail.test', '{General.Crypt(Password)}', '127.0.0.1', '', ''");
            General.Pold = pold;
            General.InitSmtpImap();
            // The row's SMTP server wins over the Serveur SMTP parameter, while the IMAP port
            // comes from the Serveur IMAP:Port parameter.
            Assert.Equal(("127.0.0.1", SmtpPort, "vendeur@mail.test", Password, "Vendeur"), (General.SmtpServer, General.SmtpPort, General.SmtpUsername, General.SmtpPassword, General.SmtpName));
            Assert.Equal(("127.0.0.1", 1993, "vendeur@mail.test", Password), (General.ImapServer, General.ImapPort, General.ImapUsername, General.ImapPassword));
        }
    }
}
