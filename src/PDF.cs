/*
 * Builds and reworks PDF files with iText. GetNewPDF opens a writer, optionally as PDF/A-3B with
 * an sRGB output intent, and sets tagging, French language and document info. CompletePDF and the
 * public MergePDFFiles use it to write a new document into one fixed temp file, copy the original
 * file's pages into it, append other PDFs and optional attachments or Factur-X XMP metadata, then
 * close it and copy it over the original. Calls to these two must not overlap, because both write
 * the same temp path. ConvertPdfPageToImage walks one page's content and saves the images it draws
 * as PNG.
 */
using System.Drawing;
using System.Drawing.Imaging;

using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using iText.Kernel.XMP;
using iText.Kernel.Pdf.Filespec;
using iText.Kernel.Utils;
using iText.Pdfa;

namespace PridaRen
{
    public static class PDF
    {
        /// <summary>
        /// Every rewrite goes through this relative path under Temp in the working directory; the
        /// folder is not created here, so it must exist before a PDF is completed or merged.
        /// </summary>
        private const string tmpfile = @".\Temp\Temp.pdf";



        /// <summary>
        /// Fonction de génération d'un fichier de document PDF/A
        /// </summary>
        /// <param name="filename">Nom du fichier qui doit être finalisé</param>
        /// <param name="pdfa">Indique la génération d'un PDF/A</param>
        /// <param name="title">Titre du document PDF/A</param>
        /// <param name="author">Auteur du document PDF/A</param>
        /// <param name="subject">Sujet du document PDF/A</param>
        /// <param name="keywords">Mot clés du document PDF/A</param>
        /// <param name="creator">Générateur du document PDF/A</param>
        public static PdfDocument GetNewPDF(string filename, bool pdfa = false, string title = "Nouveau Document", string author = "Velbetor Informatique", string subject = "", string keywords = "", string creator = "")
        {
            // The writer opens filename as soon as it is built; the caller owns the returned
            // document and must close it to finish the file.
            PdfDocument pdfDocument;
            // The ICC profile is read from a manifest resource of this assembly, so the resource
            // name must match the embedded file.
            if (pdfa)
                // PDF/A-3B, le niveau que déclare le XMP Factur-X, avec le profil sRGB comme intention de sortie
                pdfDocument = new PdfADocument(new PdfWriter(filename), PdfAConformanceLevel.PDF_A_3B,
                    new PdfOutputIntent("Custom", "", "http://www.color.org", "sRGB IEC61966-2.1", typeof(PDF).Assembly.GetManifestResourceStream("PridaRen.sRGB2014.icc")));
            else
                pdfDocument = new PdfDocument(new PdfWriter(filename));
            pdfDocument.SetTagged();
            pdfDocument.GetCatalog().SetLang(new PdfString("fr-FR"));
            // Viewers show the Title set below instead of the file name.
            pdfDocument.GetCatalog().SetViewerPreferences(new PdfViewerPreferences().SetDisplayDocTitle(true));
            var pdfProp = pdfDocument.GetDocumentInfo();
            pdfProp.SetTitle(title);
            pdfProp.SetAuthor(author);
            pdfProp.SetSubject(subject);
            pdfProp.SetKeywords(keywords);
            pdfProp.SetCreator(creator);
            return pdfDocument;
        }


        /// <summary>
        /// Fonction de finalisation d'un document PDF/A
        /// </summary>
        /// <param name="filename">Nom du fichier qui doit être finalisé</param>
        /// <param name="pdfa">Indique la génération d'un PDF/A</param>
        /// <param name="title">Titre du document PDF/A</param>
        /// <param name="author">Auteur du document PDF/A</param>
        /// <param name="subject">Sujet du document PDF/A</param>
        /// <param name="keywords">Mot clés du document PDF/A</param>
        /// <param name="creator">Générateur du document PDF/A</param>
        /// <param name="factureX">Fonction qui fusionne un PDF en un facture X</param>
        public static bool CompletePDF(string filename, bool pdfa, string title, string author, string subject, string keywords, string creator, string[]? mergeDocuments, string[]? attachFiles, bool factureX = false)
        {
            // Rebuilds filename in the temp file: its own pages first, then each entry of
            // mergeDocuments in order, then attachments and, when factureX is set, XMP metadata.
            // The temp file is then copied over filename. Any exception, such as a missing Temp
            // folder or an unreadable attachment, is reported only as false, and filename is
            // replaced only after every earlier step has succeeded.
            try
            {

                // Close is called explicitly below because the temp file must be complete before
                // File.Copy; the using covers the paths that throw.
                using var pdfDocument = GetNewPDF(tmpfile, pdfa, title, author, subject, keywords, creator);

                PdfMerger merger = new(pdfDocument);
                // When filename does not exist, MergeOneFile adds nothing, and the result holds
                // only the merged documents.
                MergeOneFile(filename, merger);



                if (mergeDocuments != null)
                {
                    // The helper builds its own PdfMerger on the same document, so these pages
                    // follow the ones added above.
                    MergePDFFiles(pdfDocument, mergeDocuments);
                }

                if (attachFiles != null)
                {
                    AddFileAttachInPDF(pdfDocument, attachFiles);
                }

                // The packet declares PDF/A-3 level B and the Factur-X extension schema with
                // conformance level EXTENDED and document file name factur-x.xml. It therefore
                // matches only an attachment named factur-x.xml, such as the file GetXml_FactureX
                // writes.
                if (factureX)
                {
                    // Création du XMP Erreur? https://stackoverflow.com/questions/50685610/itext-how-to-export-pdf-a3/64463066#64463066

                    // Ajout des attachments FacturX
                    // J'ai utilisé parfois l'exportation avec "Exccube" pour être sûr que j'avais bien  "urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#"


                    var xmpstr = "<?xpacket begin=\"\\ufeff\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?><x:xmpmeta xmlns:x=\"adobe:ns:meta/\">\r\n  <rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\r\n    <rdf:Description xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\" rdf:about=\"\">\r\n      <pdfaid:part>3</pdfaid:part>\r\n      <pdfaid:conformance>B</pdfaid:conformance>\r\n    </rdf:Description>\r\n    <rdf:Description xmlns:dc=\"http://purl.org/dc/elements/1.1/\" rdf:about=\"\">\r\n      <dc:title>\r\n        <rdf:Alt>\r\n          <rdf:li xml:lang=\"x-default\">{SUBJECT}</rdf:li>\r\n        </rdf:Alt>\r\n      </dc:title>\r\n      <dc:creator>\r\n        <rdf:Seq>\r\n          <rdf:li>{AUTHOR}</rdf:li>\r\n        </rdf:Seq>\r\n      </dc:creator>\r\n      <dc:description>\r\n        <rdf:Alt>\r\n          <rdf:li xml:lang=\"x-default\">{SUBJECT}</rdf:li>\r\n        </rdf:Alt>\r\n      </dc:description>\r\n    </rdf:Description>\r\n    <rdf:Description xmlns:pdf=\"http://ns.adobe.com/pdf/1.3/\" rdf:about=\"\">\r\n      <pdf:Producer>{CREATOR}</pdf:Producer>\r\n    </rdf:Description>\r\n    <rdf:Description xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\" rdf:about=\"\">\r\n      <xmp:CreatorTool>Sequoia by Velbetor Informatique</xmp:CreatorTool>\r\n      <xmp:CreateDate>{CREATE_DATE}</xmp:CreateDate>\r\n      <xmp:ModifyDate>{MODIFIED_DATE}</xmp:ModifyDate>\r\n    </rdf:Description>\r\n    <rdf:Description xmlns:pdfaExtension=\"http://www.aiim.org/pdfa/ns/extension/\" xmlns:pdfaSchema=\"http://www.aiim.org/pdfa/ns/schema#\" xmlns:pdfaProperty=\"http://www.aiim.org/pdfa/ns/property#\" rdf:about=\"\">\r\n      <pdfaExtension:schemas>\r\n        <rdf:Bag>\r\n          <rdf:li rdf:parseType=\"Resource\">\r\n            <pdfaSchema:schema>Factur-X PDFA Extension Schema</pdfaSchema:schema>\r\n            <pdfaSchema:namespaceURI>urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#</pdfaSchema:namespaceURI>\r\n            <pdfaSchema:prefix>fx</pdfaSchema:prefix>\r\n            <pdfaSchema:property>\r\n              <rdf:Seq>\r\n                <rdf:li rdf:parseType=\"Resource\">\r\n                  <pdfaProperty:name>DocumentFileName</pdfaProperty:name>\r\n                  <pdfaProperty:valueType>Text</pdfaProperty:valueType>\r\n                  <pdfaProperty:category>external</pdfaProperty:category>\r\n                  <pdfaProperty:description>factur-x.xml</pdfaProperty:description>\r\n                </rdf:li>\r\n                <rdf:li rdf:parseType=\"Resource\">\r\n                  <pdfaProperty:name>DocumentType</pdfaProperty:name>\r\n                  <pdfaProperty:valueType>Text</pdfaProperty:valueType>\r\n                  <pdfaProperty:category>external</pdfaProperty:category>\r\n                  <pdfaProperty:description>INVOICE</pdfaProperty:description>\r\n                </rdf:li>\r\n                <rdf:li rdf:parseType=\"Resource\">\r\n                  <pdfaProperty:name>Version</pdfaProperty:name>\r\n                  <pdfaProperty:valueType>Text</pdfaProperty:valueType>\r\n                  <pdfaProperty:category>external</pdfaProperty:category>\r\n                  <pdfaProperty:description>The actual version of the Factur-X XML schema</pdfaProperty:description>\r\n                </rdf:li>\r\n                <rdf:li rdf:parseType=\"Resource\">\r\n                  <pdfaProperty:name>ConformanceLevel</pdfaProperty:name>\r\n                  <pdfaProperty:valueType>Text</pdfaProperty:valueType>\r\n                  <pdfaProperty:category>external</pdfaProperty:category>\r\n                  <pdfaProperty:description>The conformance level of the embedded Factur-X data</pdfaProperty:description>\r\n                </rdf:li>\r\n              </rdf:Seq>\r\n            </pdfaSchema:property>\r\n          </rdf:li>\r\n        </rdf:Bag>\r\n      </pdfaExtension:schemas>\r\n    </rdf:Description>\r\n    <rdf:Description xmlns:fx=\"urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#\" rdf:about=\"\">\r\n      <fx:DocumentType>INVOICE</fx:DocumentType>\r\n      <fx:DocumentFileName>factur-x.xml</fx:DocumentFileName>\r\n      <fx:Version>1.0</fx:Version>\r\n      <fx:ConformanceLevel>EXTENDED</fx:ConformanceLevel>\r\n    </rdf:Description>\r\n  </rdf:RDF>\r\n</x:xmpmeta>\r\n<?xpacket end=\"w\"?>";
                    // The subject fills both dc:title and dc:description. Each value is
                    // XML-escaped so that characters such as & or < cannot break the packet before
                    // it is parsed.
                    xmpstr = xmpstr.Replace("{SUBJECT}", System.Security.SecurityElement.Escape(subject));
                    xmpstr = xmpstr.Replace("{AUTHOR}", System.Security.SecurityElement.Escape(author));
                    xmpstr = xmpstr.Replace("{CREATOR}", System.Security.SecurityElement.Escape(creator));
                    // This format gives local time with its offset written as +hh:mm, the form XMP
                    // dates use; both placeholders receive the current time.
                    xmpstr = xmpstr.Replace("{CREATE_DATE}", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"));
                    xmpstr = xmpstr.Replace("{MODIFIED_DATE}", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"));

                    // Parsing checks the filled string as XMP; a parse error goes to the outer
                    // catch and the method returns false.
                    XMPMeta xmpMeta = XMPMetaFactory.ParseFromBuffer(System.Text.Encoding.UTF8.GetBytes(xmpstr));
                    pdfDocument.SetXmpMetadata(xmpMeta);

                }

                pdfDocument.Close();
                // Overwrite is enabled so the rebuilt document replaces the original file.
                File.Copy(tmpfile, filename, true);
                return true;
            }

            catch (Exception)
            {
                return false;
            }
        }



        /// <summary>
        /// Fusion de documents dans un PDF
        /// </summary>
        /// <param name="filename">Nom du fichier qui doit être finalisé</param>
        /// <param name="documents">Nom des fichiers PDF à fusionner</param>
        public static void MergePDFFiles(string filename, string[] documents)
        {
            // Performs the same rebuild as CompletePDF without PDF/A, metadata or attachments: the
            // original pages, then each document, written to the temp file and copied back over
            // filename. Unlike CompletePDF, this method lets exceptions reach the caller.
            using var pdf = GetNewPDF(tmpfile);
            PdfMerger merger = new(pdf);
            MergeOneFile(filename, merger);
            MergePDFFiles(pdf, documents);
            pdf.Close();
            File.Copy(tmpfile, filename, true);
        }



        /// <summary>
        /// A null list does nothing. One merger serves every file, and MergeOneFile silently skips
        /// paths that do not exist, so the output keeps the given order minus any missing entries.
        /// </summary>
        private static void MergePDFFiles(PdfDocument pdfDocument, string[]? documents)
        {
            if (documents != null)
            {
                PdfMerger merger = new(pdfDocument);
                foreach (var doc in documents)
                {
                    MergeOneFile(doc, merger);
                }
            }
        }


        /// <summary>
        /// Appends every page of an existing file, from 1 to its page count, to the end of the
        /// merger's destination. A missing path is ignored rather than raising an error. The source
        /// is opened for reading and closed right after the merge.
        /// </summary>
        private static void MergeOneFile(string filename, PdfMerger pdfMerger)
        {
            if (File.Exists(filename))
            {
                using var sourceDoc = new PdfDocument(new PdfReader(filename));
                pdfMerger.Merge(sourceDoc, 1, sourceDoc.GetNumberOfPages());
                sourceDoc.Close();
            }
        }


        /// <summary>
        /// Ajoute une pièce jointe dans un PDF
        /// </summary>
        /// <param name="pdfDocument">PdfDocument</param>
        /// <param name="attachFiles">Table de fichier à insérer</param>
        private static void AddFileAttachInPDF(PdfDocument pdfDocument, string[]? attachFiles)
        {
            // Embeds each file under its bare file name, with MIME type text/xml whatever its
            // contents, the current time as modification date and the Data relationship. Each file
            // is registered both as a named attachment and in the catalog's AF array, which
            // PDF/A-3 uses to associate files with the document.
            if (attachFiles != null)
            {
                // attachment les fichiers
                string fileNameAttached;
                // One array collects every spec; putting it into the catalog again on each pass
                // keeps the catalog pointing at that same array, which ends up holding all the
                // files.
                var fileSpecs = new PdfArray();
                foreach (var attachFile in attachFiles)
                {
                    fileNameAttached = Path.GetFileName(attachFile);
                    PdfDictionary embeddedFileParamsManual = new PdfDictionary();
                    embeddedFileParamsManual.Put(PdfName.ModDate, new PdfDate().GetPdfObject());
                    PdfFileSpec fileSpec = PdfFileSpec.CreateEmbeddedFileSpec(pdfDocument, File.ReadAllBytes(attachFile), fileNameAttached, fileNameAttached, new PdfName("text/xml"), embeddedFileParamsManual, PdfName.Data);
                    pdfDocument.AddFileAttachment(fileNameAttached, fileSpec);


                    // Indirect references make the AF entries point at the same file spec objects
                    // as the named attachments.
                    fileSpecs.Add(fileSpec.GetPdfObject().GetIndirectReference());
                    pdfDocument.GetCatalog().Put(new PdfName("AF"), fileSpecs);

                }
            }

        }



        /// <summary>
        /// Converti une page du fichier PDF en Image (PNG)
        /// </summary>
        /// <param name="pdfPath">Fichier PDF</param>
        /// <param name="pageNumber">Numéro de page à convertir en image</param>
        /// <param name="outputPath">Fichier PNG de sortie</param>
        public static void ConvertPdfPageToImage(string pdfPath, int pageNumber, string outputPath)
        {
            using PdfReader pdfReader = new(pdfPath);
            // Pages are numbered from 1; any value outside 1 to the page count throws before
            // anything is rendered.
            using var pdfDocument = new PdfDocument(pdfReader);
            if (pageNumber < 1 || pageNumber > pdfDocument.GetNumberOfPages())
            {
                throw new ArgumentOutOfRangeException(nameof(pageNumber), "Le numéro de page est hors limites.");
            }

            var page = pdfDocument.GetPage(pageNumber);
            // The processor parses the page's content stream and reports each drawn image to the
            // listener; text and vector graphics are not rasterized. The output therefore holds
            // one image from the page, not the page itself. When a page draws several images, each
            // save overwrites outputPath and the last one remains; a page with no images writes no
            // file.
            var renderer = new PdfCanvasProcessor(new ImageRenderListener(outputPath));
            renderer.ProcessPageContent(page);
        }


        // Classe interne pour écouter les images pendant le traitement
        private class ImageRenderListener : IEventListener
        {
            private readonly string _outputPath;

            public ImageRenderListener(string outputPath)
            {
                _outputPath = outputPath;
            }

            /// <summary>
            /// Handles only image events: the image bytes from iText are decoded with
            /// System.Drawing and saved again as PNG. Bytes in a format System.Drawing cannot read
            /// make Image.FromStream throw.
            /// </summary>
            public void EventOccurred(IEventData data, EventType type)
            {
                if (type == EventType.RENDER_IMAGE)
                {
                    var imageRenderInfo = (ImageRenderInfo)data;
                    var image = imageRenderInfo.GetImage();

                    using MemoryStream ms = new(image.GetImageBytes());
                    // System.Drawing needs the source stream open for as long as the image is
                    // used, and the using declarations keep both until the method returns.
                    using var img = Image.FromStream(ms);
                    img.Save(_outputPath, ImageFormat.Png);
                }
            }

            /// <summary>
            /// Returning only RENDER_IMAGE limits the events this listener receives to image
            /// renders.
            /// </summary>
            public ICollection<EventType> GetSupportedEvents()
            {
                // Retournez les types d'événements que vous souhaitez écouter
                return new List<EventType> { EventType.RENDER_IMAGE };
            }
        }



    }
}
