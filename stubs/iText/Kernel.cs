// Stand-in for iText 7's kernel (iText is not served here): the document members that PridaRen's PDF
// class calls, doing the work with PDFsharp 6.2.4.
using System.Text.RegularExpressions;
using PdfSharp.Pdf.IO;
using Sharp = PdfSharp.Pdf;

namespace iText.Kernel.Pdf
{
    public class PdfObject
    {
        internal Sharp.PdfItem Item;

        public PdfIndirectReference GetIndirectReference()
        {
            return Item is Sharp.PdfObject o && o.IsIndirect ? new PdfIndirectReference { Item = o.Reference } : null;
        }
    }

    public class PdfIndirectReference : PdfObject { }

    public class PdfName : PdfObject
    {
        public static readonly PdfName ModDate = new("ModDate");
        public static readonly PdfName Data = new("Data");

        // A '/' inside a name is written as #2F, so "text/xml" stays one name.
        public PdfName(string name) { Item = new Sharp.PdfName("/" + name.Replace("/", "#2F")); }
        internal string Key => ((Sharp.PdfName)Item).Value;
    }

    public class PdfString : PdfObject
    {
        public PdfString(string value) { Item = new Sharp.PdfString(value); }
    }

    public class PdfArray : PdfObject
    {
        public PdfArray() { Item = new Sharp.PdfArray(); }
        public void Add(PdfObject o) { ((Sharp.PdfArray)Item).Elements.Add(o.Item); }
    }

    public class PdfDictionary : PdfObject
    {
        public PdfDictionary() { Item = new Sharp.PdfDictionary(); }
        internal PdfDictionary(Sharp.PdfDictionary dict) { Item = dict; }
        internal Sharp.PdfDictionary Dict => (Sharp.PdfDictionary)Item;
        public void Put(PdfName key, PdfObject value) { Dict.Elements[key.Key] = value.Item; }
    }

    public class PdfDate
    {
        private readonly DateTime date = DateTime.Now;
        /// <summary>
        /// The date carries no time-zone offset, while iText's PdfDate appends the local offset
        /// after the seconds.
        /// </summary>
        public PdfObject GetPdfObject() { return new PdfString("D:" + date.ToString("yyyyMMddHHmmss")); }
    }

    public class PdfViewerPreferences
    {
        internal bool DisplayDocTitle;
        public PdfViewerPreferences SetDisplayDocTitle(bool value) { DisplayDocTitle = value; return this; }
    }

    public class PdfCatalog : PdfDictionary
    {
        private readonly Sharp.PdfDocument doc;
        internal PdfCatalog(Sharp.PdfDocument doc) : base(doc.Internals.Catalog) { this.doc = doc; }
        public void SetLang(PdfString lang) { Dict.Elements["/Lang"] = lang.Item; }
        public void SetViewerPreferences(PdfViewerPreferences prefs) { doc.ViewerPreferences.DisplayDocTitle = prefs.DisplayDocTitle; }
    }

    public class PdfDocumentInfo
    {
        private readonly Sharp.PdfDocumentInformation info;
        internal PdfDocumentInfo(Sharp.PdfDocumentInformation info) { this.info = info; }
        public PdfDocumentInfo SetTitle(string v) { info.Title = v; return this; }
        public PdfDocumentInfo SetAuthor(string v) { info.Author = v; return this; }
        public PdfDocumentInfo SetSubject(string v) { info.Subject = v; return this; }
        public PdfDocumentInfo SetKeywords(string v) { info.Keywords = v; return this; }
        public PdfDocumentInfo SetCreator(string v) { info.Creator = v; return this; }
    }

    public class PdfWriter : IDisposable
    {
        internal readonly string Path;
        /// <summary>
        /// Only the path is kept and Dispose does nothing; the file is first written when
        /// PdfDocument.Close saves, whereas iText's PdfWriter opens the file as soon as it is
        /// built.
        /// </summary>
        public PdfWriter(string path) { Path = path; }
        public void Dispose() { }
    }

    public class PdfReader : IDisposable
    {
        internal readonly string Path;
        public PdfReader(string path) { Path = path; }
        public void Dispose() { }
    }

    public class PdfPage
    {
        internal Sharp.PdfPage Page;
        internal string FilePath;
        internal int Number;
    }

    /// <summary>
    /// A document to write (saved by Close) or one read from a file (pages can be imported).
    /// </summary>
    public class PdfDocument : IDisposable
    {
        internal readonly Sharp.PdfDocument Doc;
        private readonly PdfWriter writer;
        private readonly PdfReader reader;
        private bool closed;
        internal byte[] Xmp;

        public PdfDocument(PdfWriter writer) { this.writer = writer; Doc = new Sharp.PdfDocument(); }

        public PdfDocument(PdfReader reader)
        {
            this.reader = reader;
            Doc = PdfSharp.Pdf.IO.PdfReader.Open(reader.Path, PdfDocumentOpenMode.Import);
        }

        public void SetTagged()
        {
            // Only /MarkInfo with /Marked true is set; iText's SetTagged also creates the
            // structure tree root that tagged content hangs from.
            var markInfo = new Sharp.PdfDictionary();
            markInfo.Elements["/Marked"] = new Sharp.PdfBoolean(true);
            Doc.Internals.Catalog.Elements["/MarkInfo"] = markInfo;
        }

        public PdfCatalog GetCatalog() { return new PdfCatalog(Doc); }
        public PdfDocumentInfo GetDocumentInfo() { return new PdfDocumentInfo(Doc.Info); }
        public int GetNumberOfPages() { return Doc.PageCount; }

        public PdfPage GetPage(int number)
        {
            return new PdfPage { Page = Doc.Pages[number - 1], FilePath = reader?.Path, Number = number };
        }

        public PdfPage AddNewPage() { return new PdfPage { Page = Doc.AddPage() }; }

        internal Sharp.PdfDictionary AddIndirect(Sharp.PdfDictionary dict)
        {
            Doc.Internals.AddObject(dict);
            return dict;
        }

        public void SetXmpMetadata(iText.Kernel.XMP.XMPMeta xmpMeta) { Xmp = xmpMeta.Bytes; }

        /// <summary>
        /// Adds the file specification to the catalog's /Names /EmbeddedFiles name tree.
        /// </summary>
        public void AddFileAttachment(string name, iText.Kernel.Pdf.Filespec.PdfFileSpec fileSpec)
        {
            // Each call appends its name to the end of the /Names array, with no sorting and no
            // check for a name already there, whereas iText keeps the keys of its name trees
            // sorted.
            var catalog = Doc.Internals.Catalog.Elements;
            var names = catalog.GetDictionary("/Names") ?? new Sharp.PdfDictionary();
            catalog["/Names"] = names;
            var files = names.Elements.GetDictionary("/EmbeddedFiles") ?? new Sharp.PdfDictionary();
            names.Elements["/EmbeddedFiles"] = files;
            var list = files.Elements.GetArray("/Names") ?? new Sharp.PdfArray();
            files.Elements["/Names"] = list;
            list.Elements.Add(new Sharp.PdfString(name));
            list.Elements.Add(fileSpec.GetPdfObject().GetIndirectReference().Item);
        }

        public void Close()
        {
            if (closed) return;
            closed = true;
            if (writer != null)
            {
                Doc.Save(writer.Path);
                // PDFsharp writes an XMP packet of its own when it saves: the one given to SetXmpMetadata
                // follows as an incremental update of the catalog.
                if (Xmp != null) AppendMetadata(writer.Path, Xmp);
            }
            Doc.Dispose();
        }

        private static void AppendMetadata(string path, byte[] xmp)
        {
            string pdf = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(path));
            string trailer = pdf[pdf.LastIndexOf("trailer")..];
            int size = int.Parse(Regex.Match(trailer, @"/Size (\d+)").Groups[1].Value);
            string root = Regex.Match(trailer, @"/Root (\d+) 0 R").Groups[1].Value;
            string info = Regex.Match(trailer, @"/Info \d+ 0 R").Value;
            string prev = Regex.Match(trailer, @"startxref\s+(\d+)").Groups[1].Value;
            string catalog = Regex.Match(pdf, $@"\n{root} 0 obj\s*(<<.*?>>)\s*endobj", RegexOptions.Singleline).Groups[1].Value;
            catalog = Regex.Replace(catalog, @"/Metadata \d+ 0 R", "")[..^2] + $"/Metadata {size} 0 R>>";

            using var file = new FileStream(path, FileMode.Append);
            void Write(string text) => file.Write(System.Text.Encoding.Latin1.GetBytes(text));
            long metaOffset = file.Position;
            Write($"{size} 0 obj\n<</Type/Metadata/Subtype/XML/Length {xmp.Length}>>\nstream\n");
            file.Write(xmp);
            Write("\nendstream\nendobj\n");
            long catalogOffset = file.Position;
            Write($"{root} 0 obj\n{catalog}\nendobj\n");
            long xref = file.Position;
            Write($"xref\n0 1\n0000000000 65535 f \n{root} 1\n{catalogOffset:D10} 00000 n \n{size} 1\n{metaOffset:D10} 00000 n \n" +
                  $"trailer\n<</Size {size + 1}/Root {root} 0 R{info}/Prev {prev}>>\nstartxref\n{xref}\n%%EOF\n");
        }

        public void Dispose() { Close(); }
    }

    public class PdfAConformanceLevel
    {
        public static readonly PdfAConformanceLevel PDF_A_3B = new() { Part = "3", Conformance = "B" };
        internal string Part, Conformance;
    }

    public class PdfOutputIntent
    {
        internal readonly Sharp.PdfDictionary Intent = new();
        internal readonly byte[] Profile;

        public PdfOutputIntent(string outputConditionIdentifier, string outputCondition, string registryName, string info, Stream iccStream)
        {
            Intent.Elements.SetName("/Type", "/OutputIntent");
            Intent.Elements.SetName("/S", "/GTS_PDFA1");
            Intent.Elements["/OutputConditionIdentifier"] = new Sharp.PdfString(outputConditionIdentifier);
            Intent.Elements["/OutputCondition"] = new Sharp.PdfString(outputCondition);
            Intent.Elements["/RegistryName"] = new Sharp.PdfString(registryName);
            Intent.Elements["/Info"] = new Sharp.PdfString(info);
            using var profile = new MemoryStream();
            iccStream.CopyTo(profile);
            Profile = profile.ToArray();
        }
    }
}

namespace iText.Pdfa
{
    using iText.Kernel.Pdf;

    /// <summary>
    /// A PDF/A document: the output intent with its ICC profile in the catalog, and an XMP packet that
    /// names the part and conformance (unless SetXmpMetadata gives another). Conformance is not checked.
    /// </summary>
    public class PdfADocument : PdfDocument
    {
        public PdfADocument(PdfWriter writer, PdfAConformanceLevel conformanceLevel, PdfOutputIntent outputIntent) : base(writer)
        {
            var profile = AddIndirect(new Sharp.PdfDictionary(Doc));
            // /N is fixed at 3 whatever profile was read, where iText takes the number of
            // components from the ICC profile itself.
            profile.Elements.SetInteger("/N", 3);
            profile.CreateStream(outputIntent.Profile);
            outputIntent.Intent.Elements.SetReference("/DestOutputProfile", profile);
            var intents = new Sharp.PdfArray();
            intents.Elements.Add(outputIntent.Intent);
            Doc.Internals.Catalog.Elements["/OutputIntents"] = intents;
            // This default packet names only the PDF/A part and conformance; iText's PdfADocument
            // also carries the title, author and dates of the document information into the XMP it
            // writes.
            Xmp = System.Text.Encoding.UTF8.GetBytes("<?xpacket begin=\"\ufeff\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?><x:xmpmeta xmlns:x=\"adobe:ns:meta/\">" +
                "<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\"><rdf:Description xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\" rdf:about=\"\">" +
                $"<pdfaid:part>{conformanceLevel.Part}</pdfaid:part><pdfaid:conformance>{conformanceLevel.Conformance}</pdfaid:conformance>" +
                "</rdf:Description></rdf:RDF></x:xmpmeta><?xpacket end=\"w\"?>");
        }
    }
}

namespace iText.Kernel.Pdf.Filespec
{
    public class PdfFileSpec
    {
        private PdfDictionary spec;

        public PdfDictionary GetPdfObject() { return spec; }

        /// <summary>
        /// An /EmbeddedFile stream holding the bytes, and the /Filespec that points to it.
        /// </summary>
        public static PdfFileSpec CreateEmbeddedFileSpec(PdfDocument doc, byte[] bytes, string description, string fileDisplay, PdfName mimeType, PdfDictionary fileParameter, PdfName afRelationship)
        {
            var file = new Sharp.PdfDictionary(doc.Doc);
            file.Elements.SetName("/Type", "/EmbeddedFile");
            file.Elements["/Subtype"] = mimeType.Item;
            var param = fileParameter?.Dict ?? new Sharp.PdfDictionary();
            param.Elements.SetInteger("/Size", bytes.Length);
            file.Elements["/Params"] = param;
            file.CreateStream(bytes);
            doc.AddIndirect(file);

            var ef = new Sharp.PdfDictionary();
            ef.Elements.SetReference("/F", file);
            var spec = new Sharp.PdfDictionary(doc.Doc);
            spec.Elements.SetName("/Type", "/Filespec");
            spec.Elements["/F"] = new Sharp.PdfString(fileDisplay);
            spec.Elements["/UF"] = new Sharp.PdfString(fileDisplay);
            spec.Elements["/Desc"] = new Sharp.PdfString(description);
            spec.Elements["/EF"] = ef;
            if (afRelationship != null) spec.Elements["/AFRelationship"] = afRelationship.Item;
            return new PdfFileSpec { spec = new PdfDictionary(doc.AddIndirect(spec)) };
        }
    }
}

namespace iText.Kernel.XMP
{
    public class XMPMeta
    {
        internal byte[] Bytes;
    }

    public static class XMPMetaFactory
    {
        /// <summary>
        /// The packet must be well-formed XML; it is kept as given.
        /// </summary>
        public static XMPMeta ParseFromBuffer(byte[] buffer)
        {
            // Any well-formed XML passes and malformed XML throws XmlException, where iText parses
            // the packet as XMP and throws XMPException.
            new System.Xml.XmlDocument().Load(new MemoryStream(buffer));
            return new XMPMeta { Bytes = buffer };
        }
    }
}

namespace iText.Kernel.Utils
{
    using iText.Kernel.Pdf;

    public class PdfMerger
    {
        private readonly PdfDocument destination;
        public PdfMerger(PdfDocument destination) { this.destination = destination; }

        public PdfMerger Merge(PdfDocument source, int fromPage, int toPage)
        {
            // Only the pages are copied, without the outlines and structure tags that iText's
            // PdfMerger carries over by default.
            for (int i = fromPage; i <= toPage; i++)
                destination.Doc.AddPage(source.Doc.Pages[i - 1]);
            return this;
        }
    }
}
