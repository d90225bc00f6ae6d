/*
 * Runs database jobs against fresh databases made by Db.Create. The jobs covered are the batch
 * script query.sql run by UpdateDataBase, the UpdatePolys XML import, user authorization, the
 * backup copy, and the Factur-X, XML and CSV exports. Tests that depend on input files run inside
 * a new temporary folder through Db.InFolder. Tests that call static jobs first set General.Pold,
 * the shared connection those jobs are expected to work on.
 */
using System.Data;
using System.Xml;
using PridaRen;
using Xunit;

namespace PridaRen.Tests
{
    public class DatabaseJobsTests
    {
        [Fact]
        public void UpdateDataBaseRunsEachBatchOncePerFileChange()
        {
            var pold = Db.Create();
            Db.InFolder(Db.TempDir(), () =>
            {
                string nl = Environment.NewLine;
                // The script has three GO-separated batches, a table and two inserts, so one run
                // leaves a sum of 1 + 2 = 3.
                File.WriteAllText("query.sql", $"CREATE TABLE MAJ (X INT){nl}GO{nl}INSERT MAJ(X) SELECT 1{nl}GO{nl}INSERT MAJ(X) SELECT 2{nl}GO{nl}");
                pold.UpdateDataBase();
                Assert.Equal(3, pold.GetDataScalar("SELECT SUM(X) FROM MAJ"));
                // Besides the batches, the first run is expected to store a non-empty Sys_Security
                // parameter.
                Assert.NotEqual("", pold.GetParameter("Sys_Security", ""));
                // A second run over the unchanged file must not repeat the batches, so the table
                // still holds two rows and not four.
                pold.UpdateDataBase();
                Assert.Equal(2, pold.GetDataScalar("SELECT COUNT(*) FROM MAJ"));
                // The file now looks newer, yet this run made as another user is expected to add
                // no rows.
                File.SetLastWriteTime("query.sql", DateTime.Now.AddMinutes(1));
                new PolyData(Db.Server, pold.Database, "paul", "pw", false).UpdateDataBase();
                Assert.Equal(2, pold.GetDataScalar("SELECT COUNT(*) FROM MAJ"));
                // Le dernier lot, sans GO après lui, est exécuté aussi.
                File.WriteAllText("query.sql", $"INSERT MAJ(X) SELECT 3{nl}GO{nl}INSERT MAJ(X) SELECT 4");
                // A later write time makes the original user's run execute the new file: 1 + 2 + 3
                // + 4 = 10.
                File.SetLastWriteTime("query.sql", DateTime.Now.AddMinutes(2));
                pold.UpdateDataBase();
                Assert.Equal(10, pold.GetDataScalar("SELECT SUM(X) FROM MAJ"));
            });
        }

        [Fact]
        public void UpdatePolysReplacesRowsOncePerFileChange()
        {
            // UpdatePolys takes no connection argument, so the shared General.Pold is pointed at
            // the new database before it runs.
            General.Pold = Db.Create();
            Db.InFolder(Db.TempDir(), () =>
            {
                // One polymorphe P1 and one report R1, and each row's XML column is expected to
                // receive the inner XML of its element.
                File.WriteAllText("UpdatePolys.XML", "<polys><sequoia_copypolymorphes><p polymorpheid=\"P1\"><ecran titre=\"l'écran\" /></p></sequoia_copypolymorphes>"
                    + "<sequoia_copypolyreports><r polyreportid=\"R1\"><sql>SELECT 1</sql></r></sequoia_copypolyreports></polys>");
                // An existing P1 row holding other XML shows that the import overwrites rows with
                // the same ID.
                General.Pold.ExecuteQuery("INSERT POLYMORPHE3(ID, XML) SELECT 'P1', 'ancien'");
                ConfigApplication.UpdatePolys();
                Assert.Equal("<ecran titre=\"l'écran\" />", General.Pold.GetDataScalar("SELECT XML FROM POLYMORPHE3 WHERE ID = 'P1'"));
                Assert.Equal("<sql>SELECT 1</sql>", General.Pold.GetDataScalar("SELECT XML FROM POLYREPORT WHERE ID = 'R1'"));
                // After a local edit to the report, a second call with the same file leaves the
                // edit alone, because the import runs once per file change.
                General.Pold.ExecuteQuery("UPDATE POLYREPORT SET XML = 'local'");
                ConfigApplication.UpdatePolys();
                Assert.Equal("local", General.Pold.GetDataScalar("SELECT XML FROM POLYREPORT"));
            });
        }

        [Fact]
        public void AuthorizationForUserGivesRolesAndPermissions()
        {
            var pold = Db.Create();
            // The user is expected to get the three database roles and the six permissions listed
            // below.
            pold.AuthorizationForUser("bob");
            var roles = pold.GetDataQuery("SELECT ROLE FROM sys.database_role_members WHERE MEMBER = 'bob' ORDER BY ROLE").Rows.Cast<DataRow>().Select(r => r[0]);
            Assert.Equal(["db_datareader", "db_datawriter", "db_owner"], roles);
            var permissions = pold.GetDataQuery("SELECT PERMISSION_NAME FROM sys.database_permissions WHERE GRANTEE = 'bob'").Rows.Cast<DataRow>().Select(r => r[0]);
            Assert.Equal(["AUTHORIZATION", "SUBSCRIBE QUERY NOTIFICATIONS", "RECEIVE", "CREATE SERVICE", "CREATE QUEUE", "CREATE PROCEDURE"], permissions);
        }

        [Fact]
        public void CopyBaseSqlRestoresTheBackupAsACopy()
        {
            var pold = Db.Create("sa");
            // Without a Répertoire Sauvegarde parameter, the copy is refused with this message.
            Assert.Equal("Répertoire de Sauvegarde non déterminé.", General.CopyBaseSQL(Db.Server, pold.Database, "pw"));
            pold.SetParameter("Répertoire Sauvegarde", Db.TempDir());
            pold.ExecuteQuery("INSERT TIERS(DESIGNATION) SELECT 'copié'");
            Assert.StartsWith("Traitement réussi", General.CopyBaseSQL(Db.Server, pold.Database, "pw"));
            // The restored copy is expected under the source name plus _COPIE, and the row
            // inserted before the copy proves it carries the data.
            var copy = new PolyData(Db.Server, pold.Database + "_COPIE", "sa", "pw", false);
            Assert.Equal("copié", copy.GetDataScalar("SELECT DESIGNATION FROM TIERS"));
        }

        [Fact]
        public void FacturXAndQueryExports()
        {
            General.Pold = Db.Create();
            var id = Guid.NewGuid();
            General.Pold.SetParameter("Raison sociale", "Velbetor & Cie");
            // One invoice row with known reference, amounts 100 HT and 120 TTC, which the Factur-X
            // checks read back.
            General.Pold.ExecuteQuery($"INSERT ET_GLOBAL(ID, TYPE, REF_INTERNE, TIERS, DATE_DOCUMENT, MONTANT_HT, MONTANT_TTC) SELECT '{id}', 'Facture', 'F042', 'Dupont', '2024-03-01', 100, 120");
            string dir = Db.TempDir();

            string file = XmlUtilities.GetXml_FactureX(id, dir);
            var xml = new XmlDocument();
            xml.Load(file);
            // The Cross Industry Invoice namespaces are registered so the XPath queries can use
            // the rsm, ram and udt prefixes.
            var ns = new XmlNamespaceManager(xml.NameTable);
            ns.AddNamespace("rsm", "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100");
            ns.AddNamespace("ram", "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100");
            ns.AddNamespace("udt", "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100");
            Assert.Equal("F042", xml.SelectSingleNode("//rsm:ExchangedDocument/ram:ID", ns).InnerText);
            Assert.Equal("20240301", xml.SelectSingleNode("//udt:DateTimeString", ns).InnerText);
            Assert.Equal("Velbetor & Cie", xml.SelectSingleNode("//ram:SellerTradeParty/ram:Name", ns).InnerText);
            // The amount is parsed with the invariant culture so the dot decimal separator in the
            // XML reads the same on any machine.
            Assert.Equal(120m, decimal.Parse(xml.SelectSingleNode("//ram:GrandTotalAmount", ns).InnerText, System.Globalization.CultureInfo.InvariantCulture));
            // An invoice ID with no row gives an empty string instead of a file path.
            Assert.Equal("", XmlUtilities.GetXml_FactureX(Guid.NewGuid(), dir));

            // The rows are expected as elements named document, which DataSet.ReadXml turns back
            // into a table of that name.
            Assert.True(XmlUtilities.SaveDataTableToXml("SELECT REF_INTERNE, MONTANT_HT FROM ET_GLOBAL", Path.Combine(dir, "et.xml"), true, false, "export", "document"));
            var ds = new DataSet();
            ds.ReadXml(Path.Combine(dir, "et.xml"));
            Assert.Equal(100m, ds.Tables["document"].Rows[0]["MONTANT_HT"]);
            // A query on a missing table makes the export return false.
            Assert.False(XmlUtilities.SaveDataTableToXml("SELECT * FROM INCONNUE", Path.Combine(dir, "x.xml"), false, false, "", ""));

            // Written with a header row and ; as separator, then read back as Latin1 and compared
            // line by line.
            General.SaveDataTableToFile("SELECT REF_INTERNE, TIERS FROM ET_GLOBAL", Path.Combine(dir, "et.csv"), false, true, ";");
            Assert.Equal("REF_INTERNE;TIERS" + Environment.NewLine + "F042;Dupont" + Environment.NewLine, File.ReadAllText(Path.Combine(dir, "et.csv"), System.Text.Encoding.Latin1));
        }
    }
}
