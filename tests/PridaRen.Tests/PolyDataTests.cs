/*
 * Runs PolyData against a database that Db.Create builds for each test. The tests cover login
 * details, reading scalars and tables, saving rows, the recycle bin for deleted documents,
 * parameters and per-user settings, expression evaluation and query notifications. Each test
 * writes rows through ExecuteQuery and reads them back through PolyData, so assertions see what
 * reached the server and not just what the DataTable holds. Failures come back as return values,
 * the Warning event and LastError. NotificationTests needs Service Broker enabled on the test
 * database.
 */
using System.Data;
using System.Xml;
using PridaRen;
using Xunit;

namespace PridaRen.Tests
{
    public class PolyDataTests
    {
        [Fact]
        public void ConnectsWithUserAndGroups()
        {
            // The TIERS row is inserted after the first instance is built, so a second PolyData on
            // the same connection string is needed to pick up the user's groups.
            var pold = Db.Create("marie");
            pold.ExecuteQuery("INSERT TIERS(DESIGNATION, UTILISATEUR_SEQUOIA, GROUPE_UTILISATEUR) SELECT 'marie', 1, 'COMPTA,VENTE'");
            pold = new PolyData(pold.ConnectionString);
            Assert.Equal("marie", pold.Username);
            Assert.Equal("COMPTA,VENTE", pold.Groups);
            // UserAndGroups quotes the user name and each comma-separated group: marie with
            // COMPTA,VENTE gives 'marie','COMPTA','VENTE'.
            Assert.Equal("'marie','COMPTA','VENTE'", pold.UserAndGroups());
            Assert.Equal("pw", pold.PassWord());
            Assert.Equal(Db.Server, pold.Server);
            // The server date is compared with a two-minute window around the local clock, which
            // allows for clock drift and the round trip.
            Assert.InRange(pold.GetDate(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ReadsScalarsTablesKeysAndRunningTotals()
        {
            var pold = Db.Create();
            // ExecuteQuery returns the affected row count, here three for the three UNION ALL
            // rows.
            Assert.Equal(3, pold.ExecuteQuery("INSERT LG_GLOBALE(DESIGNATION, PRIX) SELECT 'a', 10 UNION ALL SELECT 'b', 20 UNION ALL SELECT 'c', 30"));
            Assert.Equal(3, pold.GetDataScalar("SELECT COUNT(*) FROM LG_GLOBALE"));
            // A query that yields no row gives null, not DBNull.
            Assert.Null(pold.GetDataScalar("SELECT PRIX FROM LG_GLOBALE WHERE 1 = 0"));

            // Columns named polydata_cumul_X and polydata_zcumul_X are filled from X in row order.
            // cumul is the running total from the top: 10, 10+20=30, 30+30=60. zcumul is the total
            // from the row to the end: 60, 20+30=50, 30. The table name gives the result its key
            // and identity column.
            var dt = pold.GetDataQuery("SELECT ID, DESIGNATION, PRIX, CONVERT(DECIMAL(18,2), 0) AS polydata_cumul_PRIX, CONVERT(DECIMAL(18,2), 0) AS polydata_zcumul_PRIX FROM LG_GLOBALE ORDER BY ID", "LG_GLOBALE");
            Assert.Equal("ID", Assert.Single(dt.PrimaryKey).ColumnName);
            Assert.True(dt.Columns["ID"].AutoIncrement);
            Assert.True(PolyData.DataColumnIsNumeric(dt.Columns["PRIX"]));
            Assert.Equal(new[] { 10m, 30m, 60m }, dt.Rows.Cast<DataRow>().Select(r => (decimal)r["polydata_cumul_PRIX"]));
            Assert.Equal(new[] { 60m, 50m, 30m }, dt.Rows.Cast<DataRow>().Select(r => (decimal)r["polydata_zcumul_PRIX"]));
            // Un cumul sur une colonne entière, ou qui a des NULL.
            pold.ExecuteQuery("UPDATE LG_GLOBALE SET QUANTITE = 1 WHERE ID <> 2");
            // The running totals also work on an int column and skip NULL. IDs 1, 2, 3 give 1, 3,
            // 6. QUANTITE is 1, NULL, 1, so its total stays at 1 on row two and reaches 2.
            dt = pold.GetDataQuery("SELECT ID, QUANTITE, 0 AS polydata_cumul_ID, CONVERT(DECIMAL(18,2), 0) AS polydata_cumul_QUANTITE FROM LG_GLOBALE ORDER BY ID");
            Assert.Equal(new[] { 1, 3, 6 }, dt.Rows.Cast<DataRow>().Select(r => (int)r["polydata_cumul_ID"]));
            Assert.Equal(new[] { 1m, 1m, 2m }, dt.Rows.Cast<DataRow>().Select(r => (decimal)r["polydata_cumul_QUANTITE"]));

            // Une requête sans clé reçoit celle de la table principale.
            dt = pold.GetDataQuery("SELECT ID * 1 AS ID, DESIGNATION FROM LG_GLOBALE", "LG_GLOBALE");
            Assert.Equal("ID", Assert.Single(dt.PrimaryKey).ColumnName);
            // A new row has no key value, so GetPrimaryWhere returns an empty string.
            Assert.Equal("", pold.GetPrimaryWhere(dt.NewRow()));

            var warnings = new List<PolyDataWarning>();
            pold.Warning += (_, w) => warnings.Add(w);
            // The true flag makes failures raise Warning with the message and the query.
            // GetDataQuery then returns null and GetDataScalar returns an empty string.
            Assert.Null(pold.GetDataQuery("SELECT * FROM INCONNUE", "", true));
            Assert.Equal("", pold.GetDataScalar("SELECT NOPE FROM LG_GLOBALE", true));
            Assert.Equal(-2, pold.ExecuteQuery("UPDATE INCONNUE SET A = 1"));
            // The unflagged ExecuteQuery raised no warning, so the list holds only the two flagged
            // messages, in call order.
            Assert.Equal(["Invalid object name 'INCONNUE'.", "Invalid column name 'NOPE'."], warnings.Select(w => w.Message));
            Assert.Equal("SELECT * FROM INCONNUE", warnings[0].Query);
            Assert.Equal("Invalid object name 'INCONNUE'.", pold.LastError);
        }

        [Fact]
        public void SavesInsertedUpdatedAndDeletedRows()
        {
            var pold = Db.Create();
            // WHERE 1 = 0 loads the schema with no rows, which gives an empty table to add a new
            // row to.
            var dt = pold.GetDataQuery("SELECT * FROM LG_GLOBALE WHERE 1 = 0", "LG_GLOBALE");
            var row = dt.NewRow();
            row["DESIGNATION"] = "Vis";
            row["QUANTITE"] = 2m;
            dt.Rows.Add(row);
            // Saving an added row inserts it and writes the new identity back into ID, which is 1
            // in this empty table.
            Assert.Equal(PolyData.SaveResponse.Ok, pold.SaveDataRow(row));
            Assert.Equal(1, row["ID"]);
            // The insert fills CREATEUR with the login and sets DATE_CREATION, and it leaves
            // DATE_MODIFICATION null.
            Assert.Equal("dbo", pold.GetDataScalar("SELECT CREATEUR FROM LG_GLOBALE WHERE ID = 1 AND DATE_CREATION IS NOT NULL AND DATE_MODIFICATION IS NULL"));

            // Seules les colonnes changées sont écrites.
            pold.ExecuteQuery("UPDATE LG_GLOBALE SET QUANTITE = 5");
            // QUANTITE was set to 5 directly on the server. Because the update sends only
            // DESIGNATION, the 5 survives, and the row's changes are then accepted.
            row["DESIGNATION"] = "Écrou";
            Assert.Equal(PolyData.SaveResponse.Ok, pold.SaveDataRow(row));
            Assert.Equal(DataRowState.Unchanged, row.RowState);
            var saved = pold.GetDataQuery("SELECT DESIGNATION, QUANTITE, DATE_MODIFICATION FROM LG_GLOBALE").Rows[0];
            Assert.Equal(("Écrou", 5m), ((string)saved[0], (decimal)saved[1]));
            // The update stamps DATE_MODIFICATION.
            Assert.IsType<DateTime>(saved[2]);

            // Un échec annule la modification de la ligne.
            row["PREDECESSEUR"] = 1;
            // With the table gone the UPDATE fails on the server, which gives SQLError.
            pold.ExecuteQuery("DROP TABLE LG_GLOBALE");
            Assert.Equal(PolyData.SaveResponse.SQLError, pold.SaveDataRow(row));
            Assert.Equal(DBNull.Value, row["PREDECESSEUR"]);
            // Un serveur injoignable aussi.
            string connectionString = pold.ConnectionString;
            // Port 1 on loopback with a two-second timeout makes the connection fail quickly.
            // DESIGNATION rolls back to the last saved value, Écrou.
            pold.ConnectionString = $"data source=127.0.0.1,1;initial catalog={pold.Database};user id=dbo;password=pw;Encrypt=False;Connect Timeout=2";
            row["DESIGNATION"] = "Boulon";
            Assert.Equal(PolyData.SaveResponse.SQLError, pold.SaveDataRow(row));
            Assert.Equal("Écrou", row["DESIGNATION"]);
            pold.ConnectionString = connectionString;
            // Recreating the table restarts the identity, so the inserted row gets ID 1 again. The
            // deleted row's key therefore matches it, and the delete has a row to remove.
            pold.ExecuteQuery("CREATE TABLE LG_GLOBALE (ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY, ID_ET UNIQUEIDENTIFIER, PREDECESSEUR INT, DESIGNATION NVARCHAR(200), QUANTITE DECIMAL(18,2), PRIX DECIMAL(18,2), DATE_CREATION DATETIME, CREATEUR NVARCHAR(100), DATE_MODIFICATION DATETIME)");
            pold.ExecuteQuery("INSERT LG_GLOBALE(DESIGNATION) SELECT 'x'");

            row.Delete();
            Assert.Equal(PolyData.SaveResponse.Ok, pold.SaveDataRow(row));
            Assert.Equal(0, pold.GetDataScalar("SELECT COUNT(*) FROM LG_GLOBALE"));
            var tiers = pold.GetDataQuery("SELECT * FROM TIERS");
            tiers.Rows.Add(tiers.NewRow());
            // TIERS was loaded without a table name, so it has no main table and the save is
            // refused with NoTableMain.
            Assert.Equal(PolyData.SaveResponse.NoTableMain, pold.SaveDataRow(tiers.Rows[0]));

            // Deux utilisateurs qui ajoutent en même temps relisent chacun la clé de sa ligne.
            Parallel.For(0, 2, user =>
            {
                // Each parallel user has its own PolyData. Clearing the table after each save
                // means every iteration inserts exactly one fresh row.
                var other = new PolyData(connectionString);
                var lines = other.GetDataQuery("SELECT * FROM LG_GLOBALE WHERE 1 = 0", "LG_GLOBALE");
                for (int i = 0; i < 20; i++)
                {
                    var line = lines.NewRow();
                    line["DESIGNATION"] = $"{user}-{i}";
                    lines.Rows.Add(line);
                    Assert.Equal(PolyData.SaveResponse.Ok, other.SaveDataRow(line));
                    Assert.Equal(line["DESIGNATION"], other.GetDataScalar($"SELECT DESIGNATION FROM LG_GLOBALE WHERE ID = {line["ID"]}"));
                    lines.Clear();
                }
            });
        }

        [Fact]
        public void DeletedDocumentGoesToRecycleBin()
        {
            var pold = Db.Create();
            pold.ExecuteQuery("INSERT FLUX_TYPE(FLUX_TYPE, STOP_CORBEILLE) SELECT 'Facture', 0 UNION ALL SELECT 'Devis', 1");
            // A Corbeille row already holds _F001, so the recycled Facture's new reference
            // collides with it.
            pold.ExecuteQuery($"INSERT ET_GLOBAL(ID, TYPE, REF_INTERNE) SELECT '{Guid.NewGuid()}', 'Facture', 'F001' UNION ALL SELECT '{Guid.NewGuid()}', 'Corbeille', '_F001' UNION ALL SELECT '{Guid.NewGuid()}', 'Devis', 'D001'");
            // REF_INTERNE DESC puts F001 first, so row 0 is the Facture and row 1 is the Devis.
            var dt = pold.GetDataQuery("SELECT * FROM ET_GLOBAL WHERE TYPE <> 'Corbeille' ORDER BY REF_INTERNE DESC", "ET_GLOBAL");
            Assert.Equal(typeof(Guid), dt.Columns["ID"].DataType);

            var facture = dt.Rows[0];
            facture.Delete();
            Assert.Equal(PolyData.SaveResponse.Ok, pold.SaveDataRow(facture));
            // The Facture's flow type has STOP_CORBEILLE 0, so the row is kept with TYPE set to
            // Corbeille, its old type in TYPE_CORBEILLE and REF_INTERNE prefixed with an
            // underscore.
            Assert.Equal(("Corbeille", "_F001"), ((string)facture["TYPE"], (string)facture["REF_INTERNE"]));
            Assert.Equal("Facture", pold.GetDataScalar($"SELECT TYPE_CORBEILLE FROM ET_GLOBAL WHERE REF_INTERNE = '_F001' AND TYPE = 'Corbeille' AND ID = '{facture["ID"]}'"));
            // The existing _F001 is pushed to __F001 by adding another underscore, so the two
            // references stay distinct.
            Assert.Equal(1, pold.GetDataScalar("SELECT COUNT(*) FROM ET_GLOBAL WHERE REF_INTERNE = '__F001'"));

            // Un type de flux avec STOP_CORBEILLE supprime vraiment.
            dt.Rows[1].Delete();
            Assert.Equal(PolyData.SaveResponse.Ok, pold.SaveDataRow(dt.Rows[1]));
            Assert.Equal(0, pold.GetDataScalar("SELECT COUNT(*) FROM ET_GLOBAL WHERE REF_INTERNE = 'D001'"));

            // Une requête sans TYPE supprime ; un document sans TYPE va à la corbeille.
            pold.ExecuteQuery($"INSERT ET_GLOBAL(ID, REF_INTERNE) SELECT '{Guid.NewGuid()}', 'S001' UNION ALL SELECT '{Guid.NewGuid()}', 'S002'");
            // The S002 query below includes TYPE, which is null there, and that row ends up as
            // _S002 in the bin.
            dt = pold.GetDataQuery("SELECT ID, REF_INTERNE FROM ET_GLOBAL WHERE REF_INTERNE = 'S001'", "ET_GLOBAL");
            dt.Rows[0].Delete();
            Assert.Equal(PolyData.SaveResponse.Ok, pold.SaveDataRow(dt.Rows[0]));
            Assert.Equal(0, pold.GetDataScalar("SELECT COUNT(*) FROM ET_GLOBAL WHERE REF_INTERNE = 'S001'"));
            dt = pold.GetDataQuery("SELECT * FROM ET_GLOBAL WHERE REF_INTERNE = 'S002'", "ET_GLOBAL");
            dt.Rows[0].Delete();
            Assert.Equal(PolyData.SaveResponse.Ok, pold.SaveDataRow(dt.Rows[0]));
            Assert.Equal(1, pold.GetDataScalar("SELECT COUNT(*) FROM ET_GLOBAL WHERE REF_INTERNE = '_S002' AND TYPE = 'Corbeille'"));
        }

        [Fact]
        public void ParametersAndUserSettings()
        {
            var pold = Db.Create("paul");
            Assert.Equal("défaut", pold.GetParameter("Répertoire", "défaut"));
            // The second call still returns défaut, so the first call stored its default.
            Assert.Equal("défaut", pold.GetParameter("Répertoire", "autre"));
            // The value contains an apostrophe and still reads back intact.
            pold.SetParameter("Répertoire", "/srv/l'export");
            pold.SetParameter("Nouveau", "1");
            Assert.Equal("/srv/l'export", pold.GetParameter("Répertoire", ""));
            Assert.Equal("1", pold.GetParameter("Nouveau", ""));

            pold.SetConfig("Largeur", "800");
            Assert.Equal("800", pold.GetConfig("Largeur"));
            // Settings are kept per user: another login reads an empty string for the same key.
            Assert.Equal("", new PolyData(Db.Server, pold.Database, "autre", "pw", false).GetConfig("Largeur"));
            pold.SetConfig("Largeur", "");
            Assert.Equal("", pold.GetConfig("Largeur"));

            // ConfigApplication goes through General.Pold, so it is pointed at paul's connection
            // and Config is set to null before the first read.
            General.Pold = pold;
            ConfigApplication.Config = null;
            Assert.Equal("vide", ConfigApplication.GetConfigElement("Fenêtre/Largeur", "vide"));
            ConfigApplication.SetConfigElement("Fenêtre/Largeur", "1024");
            Assert.Equal("1024", ConfigApplication.GetConfigElement("Fenêtre/Largeur", "vide"));
            ConfigApplication.SaveConfig();
            ConfigApplication.SetConfigElement("Fenêtre/Hauteur", "768");
            // Both saves must persist: the XML stored for paul under General contains Hauteur,
            // which was added after the first save.
            ConfigApplication.SaveConfig();
            var xml = new XmlDocument();
            xml.LoadXml((string)pold.GetDataScalar("SELECT XML FROM POLYCONFIG3 WHERE UTILISATEUR = 'paul' AND PARAMETRE = 'General'"));
            // GetPathXml turns the slash path into the XPath below the Config root, and the value
            // sits in a value attribute.
            Assert.Equal("768", ((XmlElement)xml.SelectSingleNode("Config/" + ConfigApplication.GetPathXml("Fenêtre/Hauteur"))).GetAttribute("value"));
        }

        [Fact]
        public void CompilesConditionsAndExpressions()
        {
            var pold = Db.Create();
            // Vrai evaluates to true, and not applied to the literal 'true' gives false.
            Assert.Equal(true, pold.CompileFunction("Vrai"));
            Assert.Equal(false, pold.CompileFunction("not 'true'"));
            Assert.Equal(true, pold.CompileFunction("'A' = 'A'"));
            // 12,5 comes back unchanged as a string.
            Assert.Equal("12,5", pold.CompileFunction("12,5"));
            // With the second argument set, a null expression evaluates to false.
            Assert.Equal(false, pold.CompileFunction(null, true));
            Assert.Equal(true, pold.CompileFunction($"2 > 1 AND '{Guid.NewGuid()}' <> ''", true));
            Assert.Equal(7, pold.CompileFunction($"IIF({Guid.NewGuid().GetHashCode()} = 0, 0, 7)"));
            // After SetParameter adds a row, the same text still yields 0 and not 1. This shows
            // that the result for an expression text is kept and reused rather than queried again.
            string expression = $"SELECT COUNT(*) + {Guid.NewGuid().GetHashCode()} * 0 FROM SYS_PARAMETRE";
            Assert.Equal(0, pold.CompileFunction(expression));
            pold.SetParameter("x", "y");
            Assert.Equal(0, pold.CompileFunction(expression));
            string bad = $"PAS_UNE_FONCTION({Guid.NewGuid().GetHashCode()})";
            // Text that cannot be evaluated comes back exactly as given.
            Assert.Equal(bad, pold.CompileFunction(bad));
            // oui evaluates to a value that General.IsTrue accepts.
            Assert.True(General.IsTrue(pold.CompileFunction("oui").ToString()));
        }
    }
}

namespace PridaRen.Tests
{
    public class NotificationTests
    {
        [Fact]
        public void InsertsIntoMessageRaiseSqlNotification()
        {
            // Un pool de trois connexions suffit, chaque abonnement rendant la sienne.
            var pold = new PolyData(Db.Create().ConnectionString + ";Max Pool Size=3;Connect Timeout=3");
            Assert.False(pold.SQLNotificationIsActive());
            // Before the broker is enabled, StartNotification returns an empty string; once
            // ENABLE_BROKER is set it returns ok.
            Assert.Equal("", pold.StartNotification());
            pold.ExecuteQuery($"ALTER DATABASE [{pold.Database}] SET ENABLE_BROKER");

            var raised = new SemaphoreSlim(0);
            pold.SqlNotification += () => raised.Release();
            Assert.Equal("ok", pold.StartNotification());
            // The change comes from a second PolyData logged in as paul, so the notification
            // crosses connections.
            var other = new PolyData(Db.Server, pold.Database, "paul", "pw", false);
            other.ExecuteQuery("INSERT MESSAGE(MESSAGE) SELECT 'premier'");
            Assert.True(raised.Wait(10000));
            other.ExecuteQuery("UPDATE MESSAGE SET MESSAGE = 'modifié'");
            // An UPDATE on MESSAGE raises nothing within three seconds, while both inserts do.
            Assert.False(raised.Wait(3000));
            other.ExecuteQuery("INSERT MESSAGE(MESSAGE) SELECT 'second'");
            Assert.True(raised.Wait(10000));
            // Four restarts are more than the three pooled connections, so they only succeed if
            // earlier subscriptions have released theirs.
            for (int i = 0; i < 4; i++) Assert.Equal("ok", pold.StartNotification());
        }
    }
}
