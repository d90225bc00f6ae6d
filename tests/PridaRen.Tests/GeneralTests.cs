/*
 * Tests General helpers that need no server: placeholder filling in text and SQL, RTF to text,
 * encryption round trips, the string and file forms of a DataTable, value and color parsing, SQL
 * literals, and byte-column change checks. Parallel runs are turned off for the whole test
 * assembly. Tests in several files change shared static state such as General.Pold, the mail
 * settings and the current directory.
 */
using System.Data;
using System.Text;
using PridaRen;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PridaRen.Tests
{
    public class GeneralTests
    {
        /// <summary>
        /// The first row is complete. The second has an apostrophe in its name and nulls in MONTANT
        /// and DATE, for the quoting and null cases.
        /// </summary>
        private static DataTable Clients()
        {
            var dt = new DataTable("CLIENT") { Columns = { "NOM", { "MONTANT", typeof(decimal) }, { "DATE", typeof(DateTime) }, "IDX" } };
            dt.Rows.Add("Dupont", 12.5m, new DateTime(2024, 3, 1), "1");
            dt.Rows.Add("O'Brien", DBNull.Value, DBNull.Value, "2");
            return dt;
        }

        [Fact]
        public void ReplaceAccFillsPlaceholdersFromRows()
        {
            var dt = Clients();
            var rows = new List<DataRow> { dt.Rows[0] };
            bool notEmpty = false;
            // {NOM} takes the value as is, {MONTANT;0.00} formats 12.5 as 12.50, and
            // {CLIENT.DATE;…} uses a table-qualified name with a date format. notEmpty is set
            // because fields got values.
            Assert.Equal("Dupont doit 12.50 au 01/03/2024", General.ReplaceAcc(rows, "{NOM} doit {MONTANT;0.00} au {CLIENT.DATE;dd/MM/yyyy}", ref notEmpty));
            Assert.True(notEmpty);
            // Un champ introuvable devient vide ; un champ imbriqué est remplacé d'abord.
            Assert.Equal(" {NOM_1}", General.ReplaceAcc(rows, "{AUTRE.NOM} {NOM_{IDX}}", ref notEmpty));
            // Pluriel : toutes les lignes, séparées pour une liste SQL ; une requête double les quotes.
            var all = new List<DataRow> { dt.Rows[0], dt.Rows[1] };
            // {NOM$} joins both rows' names with ',' inside the quotes, and the final true doubles
            // the apostrophe. {MONTANT} takes the first row's 12.5.
            Assert.Equal("SELECT * FROM T WHERE NOM IN ('Dupont','O''Brien') AND M = 12.5", General.ReplaceAcc(new List<DataRow> { dt.Rows[0], dt.Rows[1] }, "SELECT * FROM T WHERE NOM IN ('{NOM$}') AND M = {MONTANT}", ref notEmpty, true));
            // A null decimal field is expected to become 0.
            Assert.Equal("0", General.ReplaceAcc(new List<DataRow> { dt.Rows[1] }, "{MONTANT}", ref notEmpty));
            // GetAcc lists each outer placeholder once and keeps nested braces inside it, so {A},
            // which appears twice, yields a single A.
            Assert.Equal(["A", "B{C}"], General.GetAcc("x {A} y {B{C}} {A}"));
        }

        [Fact]
        public void RtfGivesItsText()
        {
            string rtf = "{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Arial;}}\\pard\\f0\\fs20 Bonjour \\'e9t\\'e9\\par\r\nLigne 2\\par\r\n}";
            // The font table is dropped, hex escapes become accented letters and each \par becomes
            // a newline, with no newline after the last one.
            Assert.Equal("Bonjour été\nLigne 2", General.GetTextFromRtf(rtf));
            Assert.Equal("Il dit \" oui\"", General.GetTextFromRtf("{\\rtf1\\pard\\f0 Il dit \\ldblquote oui\\rdblquote\\par\r\n}"));
        }

        [Fact]
        public void CryptDecryptRoundTrip()
        {
            string secret = General.Crypt("mot de passe é");
            Assert.NotEqual("mot de passe é", secret);
            Assert.Equal("mot de passe é", General.Decrypt(secret));
            // An empty input gives an empty output, and a Base64 string that Crypt did not produce
            // decrypts to null.
            Assert.Equal("", General.Crypt(""));
            Assert.Null(General.Decrypt(Convert.ToBase64String(new byte[16])));
        }

        [Fact]
        public void StringTableLoadsAndSavesToFile()
        {
            var dt = new DataTable { Columns = { "A", { "B", typeof(int) }, { "C", typeof(byte[]) } } };
            // The string is split into rows on ¦ and into fields on ¶. Two rows are expected. The
            // byte[] column is filled from space-separated hex, and the int column gets DBNull for
            // text it cannot parse.
            General.LoadDatatableWithStringValue(dt, "x¶1¶01 FF¦y¶notanint¦¦z");
            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal(new byte[] { 1, 255 }, dt.Rows[0]["C"]);
            Assert.Equal(DBNull.Value, dt.Rows[1]["B"]);
            dt.Columns.Remove("C");
            // With the header flag set, the column names form the first line. A DBNull writes
            // nothing after the separator, and the vbtab keyword selects a tab.
            Assert.Equal("A;B" + Environment.NewLine + "x;1" + Environment.NewLine + "y;" + Environment.NewLine, General.GetStringFromDataTable(dt, true));
            Assert.Equal("x\t1" + Environment.NewLine + "y\t" + Environment.NewLine, General.GetStringFromDataTable(dt, false, "vbtab"));

            string file = Path.Combine(Path.GetTempPath(), "pridaren-" + Guid.NewGuid(), "out.csv");
            // The first call writes a header with ; into a folder the test never created. The
            // second appends rows with | and no header, so the file holds both.
            General.SaveDataTableToFile(dt, file, false, true, ";", false, "utf8");
            General.SaveDataTableToFile(dt, file, true, false, "|", false, "default");
            // The first write used utf8, so a byte order mark may lead the file. Read as Latin1 it
            // shows as ï»¿, which is trimmed here.
            Assert.Equal("A;B\nx;1\ny;\nx|1\ny|\n".Replace("\n", Environment.NewLine), File.ReadAllText(file, Encoding.Latin1).TrimStart('\uFEFF', 'ï', '»', '¿'));
        }

        [Fact]
        public void ValueHelpers()
        {
            // A comma decimal counts as numeric.
            Assert.True(General.IsNumeric("12,5"));
            Assert.True(General.IsNumeric("0"));
            Assert.False(General.IsNumeric("abc"));
            // GetColor reads R,G,B numbers, and an empty value falls back to the named default.
            Assert.Equal(System.Drawing.Color.FromArgb(10, 20, 30).ToArgb(), General.GetColor("10,20,30", "Black").ToArgb());
            Assert.Equal(System.Drawing.Color.Red.ToArgb(), General.GetColor("", "Red").ToArgb());
            Assert.Equal(new[] { 0, 0, 255 }, General.GetRgbColor("Blue;x", "Black"));
            Assert.True(General.IsTrue("vrai") && General.IsFalse("faux") && General.IsQuit("sortie") && !General.IsTrue(""));
            // A leading comment line and an opening parenthesis still count as a SELECT.
            Assert.True(General.SQLIsSelect("-- commentaire\n(SELECT 1)"));
            Assert.False(General.SQLIsSelect("UPDATE T SET A = 1"));
            // The odd trailing hex digit is dropped, so AB01F gives two bytes.
            Assert.Equal(new byte[] { 0xAB, 0x01 }, General.GetBytesFromHexString("AB01F"));
            // Each byte is written in decimal, separated by spaces.
            Assert.Equal("171 1", General.GetStringFromBytes([171, 1]));
            Assert.Equal("12.5", General.NumberWithoutRightZero("12.500"));
            Assert.Equal("Eleve", General.RemoveDiacritics("Elève"));
            // A single braced field counts as a field name, but two fields side by side do not.
            Assert.True(General.IsFieldName("{NOM}") && !General.IsFieldName("{A}{B}"));

            var dt = Clients();
            // With a column, ProtoTypedata builds an equality with a quoted, quote-doubled string.
            // With the third argument true it builds LIKE with a trailing %.
            Assert.Equal(" = 'O''Brien'", General.ProtoTypedata(dt.Columns["NOM"], "O'Brien"));
            Assert.Equal("LIKE 'Du%'", General.ProtoTypedata(dt.Columns["NOM"], "Du", true));
            Assert.Equal(" = 12.5", General.ProtoTypedata(dt.Columns["MONTANT"], 12.5m));
            // Without a column it gives only the quoted literal.
            Assert.Equal("'l''été'", General.ProtoTypedata(null, "l'été"));
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // Under fr-FR the decimal still comes out with a dot, so the SQL text does not depend
            // on the current culture.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("fr-FR");
            Assert.Equal(" = 12.5", General.ProtoTypedata(dt.Columns["MONTANT"], 12.5m));
            System.Globalization.CultureInfo.CurrentCulture = culture;
            Assert.Equal(new System.Data.SqlTypes.SqlString("Dupont"), General.GetSQLType(dt.Rows[0], dt.Columns["NOM"]));
            // For a null decimal, GetSQLType is expected to return an SqlNullValueException object
            // rather than throw it.
            Assert.IsType<System.Data.SqlTypes.SqlNullValueException>(General.GetSQLType(dt.Rows[1], dt.Columns["MONTANT"]));
        }

        [Fact]
        public void BytesChangedComparesContent()
        {
            var dt = new DataTable { Columns = { { "B", typeof(byte[]) } } };
            dt.Rows.Add(new byte[] { 1, 2 });
            // AcceptChanges stores {1,2} as the original value that IsBytesChanged compares
            // against.
            dt.AcceptChanges();
            dt.Rows[0]["B"] = new byte[] { 1, 2 };
            // A new array with the same bytes counts as unchanged, while a different byte or a
            // DBNull counts as a change.
            Assert.False(General.IsBytesChanged(dt.Columns[0], dt.Rows[0]));
            dt.Rows[0]["B"] = new byte[] { 1, 3 };
            Assert.True(General.IsBytesChanged(dt.Columns[0], dt.Rows[0]));
            dt.Rows[0]["B"] = DBNull.Value;
            Assert.True(General.IsBytesChanged(dt.Columns[0], dt.Rows[0]));
        }
    }
}
