/*
 * Runs Actions against a fresh database from Db.Create and checks what each action list leaves
 * behind: CSV and XML exports, PolyReport PDFs, sent mails and journal entries. List turns tuples
 * into the action-list XML that Action takes, while Query and Report pack the separator-joined
 * parameter strings of query and report actions. Tests that write files use the folder dir, and
 * the mail test first sets mail settings and finds its messages by a random tag in the subject.
 */
using System.Data;
using System.Xml;
using PridaRen;
using Xunit;

namespace PridaRen.Tests
{
    public class ActionsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this runs once per test; the exact file
        /// list asserted in ActionListRunsQueriesToFiles needs the folder to hold nothing else.
        /// </summary>
        private readonly string dir = Db.TempDir();

        /// <summary>
        /// The action list element as the calling service hands it over.
        /// </summary>
        private static XmlElement List(params (string Action, string Condition, string Parameters, bool Inactif)[] actions)
        {
            var dt = TablesDefinition.GetActionListDt();
            // The fourth column is left null and the inactive flag goes last; a row with true is
            // skipped, as the missing inactif.csv shows.
            foreach (var a in actions) dt.Rows.Add(a.Action, a.Condition, a.Parameters, null, a.Inactif);
            var writer = new StringWriter();
            dt.WriteXml(writer);
            // A DataTable outside a DataSet writes its rows under a DocumentElement root; both of
            // its tags are renamed to actionlist and the whole is wrapped in an action element.
            return General.GetXmlElementFromString($"<action>{writer.ToString().Replace("DocumentElement", "actionlist")}</action>");
        }

        private static string Query(string sql, string type, string file, bool header = false, bool append = false, string separator = ";", string root = "", string child = "", bool schema = false,
            bool dispatch = false, string mailTo = "", string subject = "")
            => string.Join(General.SepPgColumn, "titre", sql, "", type, file, "utf8", header, append, separator, root, child, schema, "", "", dispatch, mailTo, "", "", subject, "Ci-joint");

        /// <summary>
        /// Sixteen fields: id, filter, dispatch, a blank, type, five blanks, email, two blanks,
        /// pdfName, subject and the fixed Votre relevé.
        /// </summary>
        private static string Report(string id, string filter, string dispatch, string type, string pdfName, string email = "", string subject = "")
            => string.Join(General.SepPgColumn, new[] { id, filter, dispatch, "", type }.Concat(Enumerable.Repeat("", 5)).Concat([email, "", "", pdfName, subject, "Votre relevé"]));

        [Fact]
        public void ActionListRunsQueriesToFiles()
        {
            var pold = Db.Create();
            pold.ExecuteQuery("INSERT TIERS(DESIGNATION, SMTP_PORT) SELECT 'Dupont', 25 UNION ALL SELECT 'Martin', 587");
            string sql = "SELECT DESIGNATION, SMTP_PORT FROM TIERS ORDER BY DESIGNATION";
            string csv = Path.Combine(dir, "tiers.csv"), xml = Path.Combine(dir, "tiers.xml");
            // Of the seven actions only the first, fourth and fifth may leave files: faux is a
            // false condition, the third row is inactive, and sortie ends the list before its own
            // query and the one after it run, as the directory check below demands.
            new Actions(pold).Action(List(
                ("Requête", "", Query(sql, "Fichier texte", csv, header: true), false),
                ("Requête", "faux", Query(sql, "fichier texte", Path.Combine(dir, "faux.csv")), false),
                ("Requête", "", Query(sql, "fichier texte", Path.Combine(dir, "inactif.csv")), true),
                ("Requête", "vrai", Query(sql, "fichier texte", csv, append: true, separator: "|"), false),
                ("Requête", "", Query(sql, "fichier xml", xml, root: "export", child: "tiers", schema: true), false),
                ("Requête", "sortie", Query(sql, "fichier texte", Path.Combine(dir, "sortie.csv")), false),
                ("Requête", "", Query(sql, "fichier texte", Path.Combine(dir, "après.csv")), false)), []);

            // The first action writes the header and rows with ';', the fourth appends both rows
            // again with '|' and no header, and a trailing newline ends the file; a UTF-8
            // byte-order mark, if written, is trimmed first.
            Assert.Equal(string.Join(Environment.NewLine, "DESIGNATION;SMTP_PORT", "Dupont;25", "Martin;587", "Dupont|25", "Martin|587", ""), File.ReadAllText(csv).TrimStart('\uFEFF'));
            Assert.Equal(["tiers.csv", "tiers.xml"], Directory.GetFiles(dir).Select(Path.GetFileName).Order());
            var ds = new DataSet();
            ds.ReadXml(xml);
            Assert.Equal("export", ds.DataSetName);
            // The schema written with the XML keeps SMTP_PORT an integer on reading, so it
            // compares equal to 587; Rows[1] is Martin because of the ORDER BY.
            Assert.Equal(587, ds.Tables["tiers"].Rows[1]["SMTP_PORT"]);
        }

        [Fact]
        public void ReportActionExportsAndDispatches()
        {
            var pold = Db.Create();
            pold.ExecuteQuery("INSERT TIERS(DESIGNATION, SMTP) SELECT 'Dupont', 'Paris' UNION ALL SELECT 'Martin', 'Lyon'");
            pold.ExecuteQuery("INSERT POLYREPORT(ID, XML) SELECT 'fiche', '<sql>SELECT DESIGNATION, SMTP FROM TIERS</sql><object LEFT=\"40\" TOP=\"60\" VALUE=\"{DESIGNATION} {SMTP}\" />'");
            var replace = new DataTable("TIERS") { Columns = { "DESIGNATION" } };
            replace.Rows.Add("Martin");
            var actions = new Actions(pold);
            var progress = new List<string>();
            actions.ProgressChanged += (m, _) => progress.Add(m);

            Db.InFolder(dir, () =>
            {
                // {DESIGNATION} in the filter and in the PDF name is filled from the passed Martin
                // row, so only Martin's page goes into Fiche Martin.pdf and a single progress
                // message is raised.
                actions.Action(List(("PolyReport", "", Report("fiche", "DESIGNATION = '{DESIGNATION}'", "", "Export PDF", "Fiche {DESIGNATION}"), false)), [replace.Rows[0]]);
                string pdf = Path.GetFullPath(@"temp\Fiche Martin.pdf");
                using (var doc = UglyToad.PdfPig.PdfDocument.Open(pdf))
                    Assert.Contains("Martin Lyon", Assert.Single(doc.GetPages()).Text);
                Assert.Equal(["Page 1 / 1"], progress);

                // Each DESIGNATION of the dispatch query replaces {dispatch} in the filter and its
                // second column names the file to write, so the result lists both paths, each
                // followed by \r.
                var row = TablesDefinition.GetActionListDt().Rows.Add("PolyReport", "", Report("fiche", "DESIGNATION = '{dispatch}'", $"SELECT DESIGNATION, '{dir}/' + DESIGNATION + '.pdf' FROM TIERS", "export", ""));
                Assert.Equal($"{dir}/Dupont.pdf\r{dir}/Martin.pdf\r", actions.ActionPolyReport(row, []));
                Assert.True(File.Exists($"{dir}/Dupont.pdf"));
                row["PARAMETERS"] = Report("fiche", "DESIGNATION = 'Personne'", "", "export", "vide");
                // A filter that matches no tier makes the report answer NoData instead of a path.
                Assert.Equal("NoData", actions.ActionPolyReport(row, []));
            });
        }

        [Fact]
        public void ErrorsAreLoggedInServiceModeOnly()
        {
            var pold = Db.Create();
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CALNEMEX_Services.log");
            // The mail type needs at least five columns and this query has one, so running it
            // fails with the message checked below.
            var list = List(("Requête", "", Query("SELECT DESIGNATION FROM TIERS", "envoyer par mail", ""), false));
            new Actions(pold).Action(list, []);
            Assert.Equal(0, pold.GetDataScalar("SELECT COUNT(*) FROM SYS_JOURNAL_EVT"));

            // With the service flag the same failure is stored in SYS_JOURNAL_EVT under NOM_CHAMP
            // CALNEMEX_Services and appended, ending in a newline, to the log file in
            // ApplicationData.
            new Actions(pold, true).Action(list, []);
            const string message = "Le paramétrage de votre requête doit comporter au moins 5 Colonnes";
            Assert.Equal(message, pold.GetDataScalar("SELECT ANCIENNE_VALEUR FROM SYS_JOURNAL_EVT WHERE NOM_CHAMP = 'CALNEMEX_Services'"));
            Assert.EndsWith(message + "\n", File.ReadAllText(log));
        }

        [Fact]
        public void ActionsSendMail()
        {
            MailTests.Settings("vendeur@mail.test");
            var pold = Db.Create();
            // Eight hex characters from a new GUID make each subject unique to this run, so Find
            // matches only the mails sent here.
            string tag = Guid.NewGuid().ToString("N")[..8];
            // The mail query's columns map by position: the first is the recipient, the second the
            // copy, the fourth the subject and the fifth the body, as the assertions on the
            // Relance mail show.
            pold.ExecuteQuery($"INSERT TIERS(DESIGNATION, SMTP, IMAP, SMTP_NAME, SMTP_SIGNATURE) SELECT 'client@mail.test', 'copie@mail.test', '', 'Relance {tag}', 'Votre facture'");
            pold.ExecuteQuery("INSERT POLYREPORT(ID, XML) SELECT 'fiche', '<sql>SELECT DESIGNATION FROM TIERS</sql><object LEFT=\"40\" TOP=\"60\" VALUE=\"{DESIGNATION}\" />'");
            string sql = "SELECT DESIGNATION, SMTP, IMAP, SMTP_NAME, SMTP_SIGNATURE FROM TIERS";
            var actions = new Actions(pold, true);
            // The second action mails export.csv to compta, and the third, a text export given a
            // recipient, mails texte.csv as well; each of these mails carries one attachment.
            actions.Action(List(
                ("Requête", "", Query(sql, "envoyer par mail", ""), false),
                ("Requête", "", Query(sql, "envoyer par mail", Path.Combine(dir, "export.csv"), dispatch: true, mailTo: "compta@mail.test", subject: "Export " + tag), false),
                ("Requête", "", Query(sql, "fichier texte", Path.Combine(dir, "texte.csv"), mailTo: "compta@mail.test", subject: "Texte " + tag), false)), []);

            var (message, _) = Assert.Single(MailTests.Find("client@mail.test", "Relance " + tag));
            Assert.Equal(("copie@mail.test", "Votre facture"), (message.Cc.Mailboxes.Single().Address, message.TextBody.Trim()));
            Assert.Equal("export.csv", Assert.Single(MailTests.Find("compta@mail.test", "Export " + tag)).Message.Attachments.Single().ContentDisposition.FileName);
            Assert.Equal("texte.csv", Assert.Single(MailTests.Find("compta@mail.test", "Texte " + tag)).Message.Attachments.Single().ContentDisposition.FileName);

            Db.InFolder(dir, () =>
            {
                var row = TablesDefinition.GetActionListDt().Rows.Add("PolyReport", "", Report("fiche", "", "", "Envoi par mail", "Relevé", "client@mail.test", "Relevé " + tag));
                Assert.Equal("OK", actions.ActionPolyReport(row, []));
            });
            Assert.Equal(@"temp\Relevé.pdf", Assert.Single(MailTests.Find("client@mail.test", "Relevé " + tag)).Message.Attachments.Single().ContentDisposition.FileName);

            // Une requête de dispatch de deux colonnes, sans nom de PDF : un fichier par ligne.
            pold.ExecuteQuery("INSERT TIERS(DESIGNATION) SELECT 'autre'");
            Db.InFolder(dir, () =>
            {
                var row = TablesDefinition.GetActionListDt().Rows.Add("PolyReport", "", Report("fiche", "DESIGNATION = '{dispatch}'", "SELECT DESIGNATION, 'client@mail.test' FROM TIERS", "Envoi par mail", "", "", "Dispatch " + tag));
                // TIERS now holds two rows, so the dispatch runs twice and answers OK followed by
                // \r for each.
                Assert.Equal("OK\rOK\r", actions.ActionPolyReport(row, []));
            });
            var files = MailTests.Find("client@mail.test", "Dispatch " + tag).Select(m => m.Message.Attachments.Single().ContentDisposition.FileName);
            Assert.Equal(2, files.Distinct().Count());
            // No journal entry in service mode shows that none of these actions failed.
            Assert.Equal(0, pold.GetDataScalar("SELECT COUNT(*) FROM SYS_JOURNAL_EVT"));
        }
    }
}
