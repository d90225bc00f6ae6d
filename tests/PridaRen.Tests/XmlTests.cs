/*
 * Round-trips a small DataTable through the XML helpers and writes it to a file with chosen root
 * and row element names. It also checks the indented and compact text of an XmlDocument.
 */
using System.Data;
using System.Xml;
using PridaRen;
using Xunit;

namespace PridaRen.Tests
{
    public class XmlTests
    {
        /// <summary>
        /// The first row contains &lt; and &gt;, so escaping is exercised in both directions.
        /// </summary>
        private static DataTable Sample()
        {
            var dt = new DataTable("ligne") { Columns = { "CODE", { "QTE", typeof(int) } } };
            dt.Rows.Add("A<1>", 3);
            dt.Rows.Add("B", 5);
            return dt;
        }

        [Fact]
        public void DataTableGoesToXmlAndBack()
        {
            XmlElement xml = XmlUtilities.GetDatatableToXml(Sample(), true);
            var back = new DataTable("ligne") { Columns = { "CODE", { "QTE", typeof(int) } } };
            // A table with the same columns gets both rows back, with A<1> unescaped and QTE as
            // int.
            XmlUtilities.FillDataTableWithXml(xml, back);
            Assert.Equal(2, back.Rows.Count);
            Assert.Equal("A<1>", back.Rows[0]["CODE"]);
            Assert.Equal(5, back.Rows[1]["QTE"]);
            // A null element leaves the existing rows untouched.
            XmlUtilities.FillDataTableWithXml(null, back);
            Assert.Equal(2, back.Rows.Count);
        }

        [Fact]
        public void SaveDataTableToXmlWritesRootAndChildNames()
        {
            // Neither folder exists yet, so a true result means the save created them.
            string file = Path.Combine(Path.GetTempPath(), "pridaren-" + Guid.NewGuid(), "sub", "out.xml");
            Assert.True(XmlUtilities.SaveDataTableToXml(Sample(), file, true, false, "commande", "article"));
            var ds = new DataSet();
            ds.ReadXml(file);
            Assert.Equal("commande", ds.DataSetName);
            // QTE reads back as int, so the file carries the column types along with the data.
            Assert.Equal(typeof(int), ds.Tables["article"].Columns["QTE"].DataType);
            Assert.Equal("B", ds.Tables["article"].Rows[1]["CODE"]);
            // A bare file name is written to the current folder, which InFolder switches to a
            // temporary directory for the call.
            Db.InFolder(Db.TempDir(), () =>
            {
                Assert.True(XmlUtilities.SaveDataTableToXml(Sample(), "sans-dossier.xml", false, false, "", ""));
                Assert.True(File.Exists("sans-dossier.xml"));
            });
        }

        [Fact]
        public void XmlDocumentToFormattedText()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<?xml version=\"1.0\"?><a><b x=\"1\" /></a>");
            // The formatted text drops the XML declaration and indents by two spaces per level.
            Assert.Equal("<a>" + Environment.NewLine + "  <b x=\"1\" />" + Environment.NewLine + "</a>", XmlUtilities.GetXmlFormatToString(doc));
            Assert.Equal("<a><b x=\"1\" /></a>", XmlUtilities.GetXmlUnFormatToString(doc));
            // GetValidXml decodes &lt; and &gt; but leaves a bare & as it is.
            Assert.Equal("<a>&b</a>", XmlUtilities.GetValidXml("&lt;a&gt;&b&lt;/a&gt;"));
        }
    }
}
