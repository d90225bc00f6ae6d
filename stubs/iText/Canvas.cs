// Stand-in for iText 7's canvas, fonts, colours and content parser (iText is not served here): the
// members that PridaRen's PDF and PolyReport classes call. Drawing goes through PDFsharp's XGraphics,
// reading a page's images through PdfPig.
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Listener;

namespace iText.Kernel.Colors
{
    public class Color
    {
        internal XColor Value;
    }

    public class DeviceRgb : Color
    {
        public DeviceRgb(int r, int g, int b) { Value = XColor.FromArgb(r, g, b); }
    }
}

namespace iText.Kernel.Font
{
    public class PdfFont
    {
        internal string Family;
    }

    public static class PdfFontFactory
    {
        static PdfFontFactory()
        {
            if (!OperatingSystem.IsWindows()) GlobalFontSettings.FontResolver ??= new SystemFontResolver();
        }

        /// <summary>
        /// Keeps the string only as the family later handed to XFont and loads nothing, whereas
        /// iText's CreateFont loads the font program and throws when it cannot be found.
        /// </summary>
        public static PdfFont CreateFont(string fontProgram) { return new PdfFont { Family = fontProgram }; }

        /// <summary>
        /// Off Windows every family is drawn with the font file named by PRIDAREN_FONT (Debian's
        /// DejaVu Sans by default).
        /// </summary>
        private class SystemFontResolver : IFontResolver
        {
            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) { return new FontResolverInfo("default"); }

            public byte[] GetFont(string faceName)
            {
                return File.ReadAllBytes(Environment.GetEnvironmentVariable("PRIDAREN_FONT") ?? "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
            }
        }
    }
}

namespace iText.Kernel.Pdf.Canvas
{
    using iText.Kernel.Colors;
    using iText.Kernel.Font;

    /// <summary>
    /// Page coordinates in points from the bottom-left corner, as in PDF.
    /// </summary>
    public class PdfCanvas
    {
        private readonly XGraphics gfx;
        private readonly double height;
        private XColor fill = XColors.Black;
        private XRect rect;
        private XFont font;
        private double x, y;

        public PdfCanvas(PdfPage page)
        {
            gfx = XGraphics.FromPdfPage(page.Page);
            height = page.Page.Height.Point;
        }

        public PdfCanvas SetFillColor(Color color) { fill = color.Value; return this; }
        public PdfCanvas Rectangle(double left, double bottom, double width, double h) { rect = new XRect(left, height - bottom - h, width, h); return this; }
        public PdfCanvas Fill() { gfx.DrawRectangle(new XSolidBrush(fill), rect); return this; }
        public PdfCanvas BeginText() { x = y = 0; return this; }
        public PdfCanvas SetFontAndSize(PdfFont f, float size) { font = new XFont(f.Family, size); return this; }
        public PdfCanvas MoveText(double dx, double dy) { x += dx; y += dy; return this; }
        /// <summary>
        /// The text position does not move past the drawn string, so two ShowText calls in a row
        /// overlap, whereas showing text in iText moves the position to the end of each string.
        /// </summary>
        public PdfCanvas ShowText(string text) { gfx.DrawString(text, font, new XSolidBrush(fill), x, height - y); return this; }
        public PdfCanvas EndText() { return this; }
        public void Release() { gfx.Dispose(); }
    }
}

namespace iText.Kernel.Pdf.Xobject
{
    public class PdfImageXObject
    {
        private readonly byte[] bytes;
        internal PdfImageXObject(byte[] bytes) { this.bytes = bytes; }
        public byte[] GetImageBytes() { return bytes; }
    }
}

namespace iText.Kernel.Pdf.Canvas.Parser
{
    using UglyToad.PdfPig.Tokens;

    public enum EventType { BEGIN_TEXT, RENDER_TEXT, END_TEXT, RENDER_IMAGE, RENDER_PATH, CLIP_PATH_CHANGED }

    public class PdfCanvasProcessor
    {
        private readonly IEventListener listener;
        public PdfCanvasProcessor(IEventListener listener) { this.listener = listener; }

        /// <summary>
        /// One RENDER_IMAGE event per image of the page: a JPEG as stored, any other image as PNG.
        /// </summary>
        public void ProcessPageContent(PdfPage page)
        {
            // Only image events are ever raised here; iText's processor also reports text, path
            // and clip events to a listener that asks for them.
            if (!listener.GetSupportedEvents().Contains(EventType.RENDER_IMAGE)) return;
            using var doc = UglyToad.PdfPig.PdfDocument.Open(page.FilePath);
            foreach (var image in doc.GetPage(page.Number).GetImages())
            {
                bool jpeg = image.ImageDictionary.TryGet(NameToken.Filter, out var filter) && filter.ToString()!.Contains("DCTDecode");
                byte[] bytes = jpeg ? image.RawBytes.ToArray() : image.TryGetPng(out var png) ? png : null;
                if (bytes != null) listener.EventOccurred(new ImageRenderInfo(bytes), EventType.RENDER_IMAGE);
            }
        }
    }
}

namespace iText.Kernel.Pdf.Canvas.Parser.Data
{
    using iText.Kernel.Pdf.Xobject;

    public interface IEventData { }

    public class ImageRenderInfo : IEventData
    {
        private readonly PdfImageXObject image;
        internal ImageRenderInfo(byte[] bytes) { image = new PdfImageXObject(bytes); }
        public PdfImageXObject GetImage() { return image; }
    }
}

namespace iText.Kernel.Pdf.Canvas.Parser.Listener
{
    public interface IEventListener
    {
        void EventOccurred(IEventData data, iText.Kernel.Pdf.Canvas.Parser.EventType type);
        ICollection<iText.Kernel.Pdf.Canvas.Parser.EventType> GetSupportedEvents();
    }
}
