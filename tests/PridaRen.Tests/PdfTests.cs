/*
 * Builds small PDFs and reads them back with PdfPig to check CompletePDF, MergePDFFiles and
 * ConvertPdfPageToImage. CompletePDF must merge files, set the document information, attach a
 * Factur-X XML file and write PDF/A and Factur-X metadata. MergePDFFiles must append pages, and
 * ConvertPdfPageToImage must turn a page's image into a PNG. A second class renders a PolyReport
 * from a report definition stored in the database, one page per query row, and merges other PDF
 * files after it.
 */
using System.Drawing;
using System.Drawing.Imaging;
using PdfSharp.Drawing;
using PridaRen;
using Xunit;

namespace PridaRen.Tests
{
    public class PdfTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own temporary folder.
        /// </summary>
        private readonly string dir = Db.TempDir();

        private string NewPdf(string name, int pages)
        {
            string file = Path.Combine(dir, name);
            var pdf = PDF.GetNewPDF(file);
            for (int i = 0; i < pages; i++) pdf.AddNewPage();
            pdf.Close();
            return file;
        }

        [Fact]
        public void CompletePdfMergesAttachesAndWritesFacturXMetadata()
        {
            string main = NewPdf("facture.pdf", 1);
            string xml = Path.Combine(dir, "factur-x.xml");
            File.WriteAllText(xml, "<rsm:CrossIndustryInvoice xmlns:rsm=\"urn:x\"/>");
            // The single page plus the two pages of cgv.pdf make three pages, and the XML file is
            // attached.
            Assert.True(PDF.CompletePDF(main, true, "Facture F001", "Velbetor", "Facture client", "", "PridaRen", [NewPdf("cgv.pdf", 2)], [xml], true));

            using var doc = UglyToad.PdfPig.PdfDocument.Open(main);
            Assert.Equal(3, doc.NumberOfPages);
            Assert.Equal("Facture F001", doc.Information.Title);
            Assert.Equal("Velbetor", doc.Information.Author);
            Assert.Equal("Facture client", doc.Information.Subject);
            var intents = (UglyToad.PdfPig.Tokens.ArrayToken)doc.Structure.Catalog.CatalogDictionary.Data["OutputIntents"];
            // An output intent with subtype GTS_PDFA1 is what marks the file as PDF/A.
            Assert.Equal("GTS_PDFA1", ((UglyToad.PdfPig.Tokens.NameToken)((UglyToad.PdfPig.Tokens.DictionaryToken)intents[0]).Data["S"]).Data);
            Assert.True(doc.Advanced.TryGetEmbeddedFiles(out var files));
            Assert.Equal("factur-x.xml", files[0].Name);
            Assert.Equal(File.ReadAllBytes(xml), files[0].Bytes.ToArray());
            Assert.True(doc.TryGetXmpMetadata(out var xmp));
            string metadata = System.Text.Encoding.UTF8.GetString(xmp.GetXmlBytes().ToArray());
            Assert.Contains("<fx:DocumentFileName>factur-x.xml</fx:DocumentFileName>", metadata);
            var created = System.Xml.XmlConvert.ToDateTimeOffset(System.Text.RegularExpressions.Regex.Match(metadata, "<xmp:CreateDate>(.*)</xmp:CreateDate>").Groups[1].Value);
            // The XMP creation date must fall within the last minute.
            Assert.InRange(created, DateTimeOffset.Now.AddMinutes(-1), DateTimeOffset.Now);
            // A path in a missing folder gives false rather than an exception.
            Assert.False(PDF.CompletePDF(Path.Combine(dir, "absent", "x.pdf"), false, "", "", "", "", "", null, null));
        }

        [Fact]
        public void MergePdfFilesAppendsPages()
        {
            string main = NewPdf("a.pdf", 1);
            // The missing file is skipped: 1 + 2 + 1 = 4 pages.
            PDF.MergePDFFiles(main, [NewPdf("b.pdf", 2), Path.Combine(dir, "absent.pdf"), NewPdf("c.pdf", 1)]);
            using var doc = UglyToad.PdfPig.PdfDocument.Open(main);
            Assert.Equal(4, doc.NumberOfPages);

            // Un document illisible fait échouer la fusion.
            string damaged = Path.Combine(dir, "abime.pdf");
            File.WriteAllText(damaged, "pas un PDF");
            // MergePDFFiles throws on an unreadable file, whereas CompletePDF returns false.
            Assert.ThrowsAny<Exception>(() => PDF.MergePDFFiles(main, [damaged]));
            Assert.False(PDF.CompletePDF(main, false, "", "", "", "", "", [damaged], null));
        }

        [Fact]
        public void PageImageToPng()
        {
            // A 4 by 3 image with one red pixel is drawn at 40 by 30. The conversion is expected
            // to give the image at its own pixel size, not the drawn size.
            using var bitmap = new Bitmap(4, 3);
            bitmap.SetPixel(1, 1, Color.Red);
            var png = new MemoryStream();
            bitmap.Save(png, ImageFormat.Png);
            string file = Path.Combine(dir, "image.pdf");
            var doc = new PdfSharp.Pdf.PdfDocument();
            using (var gfx = XGraphics.FromPdfPage(doc.AddPage()))
                gfx.DrawImage(XImage.FromStream(new MemoryStream(png.ToArray())), 10, 10, 40, 30);
            doc.Save(file);

            string output = Path.Combine(dir, "page.png");
            PDF.ConvertPdfPageToImage(file, 1, output);
            using var image = new Bitmap(output);
            Assert.Equal(ImageFormat.Png.Guid, image.RawFormat.Guid);
            Assert.Equal((4, 3), (image.Width, image.Height));
            Assert.Equal(Color.Red.ToArgb(), image.GetPixel(1, 1).ToArgb());
            // Page 2 does not exist, so the conversion throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => PDF.ConvertPdfPageToImage(file, 2, output));
        }
    }
}

namespace PridaRen.Tests
{
    public class PolyReportTests
    {
        [Fact]
        public void ReportGivesOnePagePerRow()
        {
            var pold = Db.Create();
            pold.ExecuteQuery("INSERT TIERS(DESIGNATION, SMTP) SELECT 'Dupont', 'Paris' UNION ALL SELECT 'Martin', 'Lyon'");
            // The <sql> element gives the rows, and each object places a field template at a
            // position with a size, font size and colors.
            pold.ExecuteQuery("INSERT POLYREPORT(ID, XML) SELECT 'clients', '<sql>SELECT DESIGNATION, SMTP FROM TIERS</sql>"
                + "<object LEFT=\"40\" TOP=\"60\" WIDTH=\"300\" HEIGHT=\"20\" SIZE=\"12\" BACKCOLOR=\"LightGray\" VALUE=\"Client : {DESIGNATION}\" />"
                + "<object LEFT=\"40\" TOP=\"90\" WIDTH=\"300\" HEIGHT=\"20\" FORECOLOR=\"0.0.255\" VALUE=\"{SMTP}\" />'");
            string dir = Db.TempDir();
            string pdf = Path.Combine(dir, "clients.pdf");

            var report = new PolyReport(pold.ConnectionString, pdf);
            var progress = new List<int>();
            // Progress is reported in percent per row, so the first of two rows gives 50 and the
            // second gives 100.
            report.ProgressChanged += (_, p) => progress.Add(p);
            Assert.Equal(pdf, report.Load("clients", "", ""));
            Assert.Equal([50, 100], progress);
            using (var doc = UglyToad.PdfPig.PdfDocument.Open(pdf))
            {
                Assert.Equal(2, doc.NumberOfPages);
                Assert.Contains("Client : Dupont", doc.GetPage(1).Text);
                Assert.Contains("Paris", doc.GetPage(1).Text);
                Assert.Contains("Lyon", doc.GetPage(2).Text);
            }

            // A filter that matches no row gives NoData instead of a path.
            Assert.Equal("NoData", new PolyReport(pold.ConnectionString, pdf).Load("clients", "DESIGNATION = 'Personne'", ""));
            string fusion = Path.Combine(dir, "fusion.pdf");
            File.Copy(pdf, fusion);
            // The third argument lists files to append, separated by General.SepLine. One report
            // page plus two copies of the two-page file gives 1 + 2 + 2 = 5 pages, with the report
            // page first.
            new PolyReport(pold.ConnectionString, pdf).Load("clients", "DESIGNATION = 'Martin'", fusion + General.SepLine + fusion);
            using (var doc = UglyToad.PdfPig.PdfDocument.Open(pdf))
            {
                Assert.Equal(5, doc.NumberOfPages);
                Assert.Contains("Martin", doc.GetPage(1).Text);
                Assert.Contains("Dupont", doc.GetPage(2).Text);
            }
        }
    }
}
