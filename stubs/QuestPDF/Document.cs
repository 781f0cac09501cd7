// Stand-in for QuestPDF's called surface (QuestPDF is not served on NuGet here), written from its callers
// CredentialPdf.cs and ReportExport.cs; the drawing is handed on to PDFsharp 6.2.4.
// QuestPDF.Fluent Document and PageDescriptor: the pages are laid out first (content split over pages, the
// table header repeated), then each is drawn with PDFsharp, knowing the page number and the page count.
// PDFsharp finds no fonts on Linux, so every family maps to DejaVu Sans (Debian's fonts-dejavu-core).
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Helpers;

namespace QuestPDF.Fluent;

using QuestPDF.Infrastructure;

internal sealed class Document : IDocumentContainer
{
    internal readonly List<PageDescriptor> Pages = [];

    static Document() => GlobalFontSettings.FontResolver = new DejaVuFonts();

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    public byte[] GeneratePdf()
    {
        using var stream = new MemoryStream();
        Render(stream);
        return stream.ToArray();
    }

    public void GeneratePdf(string path)
    {
        using var stream = File.Create(path);
        Render(stream);
    }

    private void Render(Stream stream)
    {
        var laidOut = new List<(PageDescriptor Page, Action<Ctx> Paint)>();
        foreach (var page in Pages)
        {
            using var measure = XGraphics.CreateMeasureContext(new XSize(page.Width, page.Height), XGraphicsUnit.Point, XPageDirection.Downwards);
            laidOut.AddRange(page.Layout(new Ctx(measure)).Select(paint => (page, paint)));
        }
        using var pdf = new PdfDocument();
        for (var i = 0; i < laidOut.Count; i++)
        {
            var target = pdf.AddPage();
            target.Width = XUnit.FromPoint(laidOut[i].Page.Width);
            target.Height = XUnit.FromPoint(laidOut[i].Page.Height);
            using var graphics = XGraphics.FromPdfPage(target);
            laidOut[i].Paint(new Ctx(graphics) { Page = i + 1, Pages = laidOut.Count });
        }
        pdf.Save(stream, false);
    }

    private sealed class DejaVuFonts : IFontResolver
    {
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) =>
            new(bold ? "DejaVuSans-Bold" : "DejaVuSans");

        public byte[] GetFont(string faceName) => File.ReadAllBytes($"/usr/share/fonts/truetype/dejavu/{faceName}.ttf");
    }
}

internal static class DocumentExtensions
{
    public static void Page(this IDocumentContainer container, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((Document)container).Pages.Add(page);
    }
}

internal sealed class PageDescriptor
{
    internal double Width, Height;
    private double _margin;
    private XColor? _color;
    private TextStyle _style = TextStyle.Default;
    private readonly Slot _header = new(), _content = new(), _footer = new();

    public void Size(float width, float height, Unit unit) => (Width, Height) = (width.Pt(unit), height.Pt(unit));
    public void Size(PageSize size) => (Width, Height) = (size.Width, size.Height);
    public void Margin(float value, Unit unit = Unit.Point) => _margin = value.Pt(unit);
    public void PageColor(Color color) => _color = color.X;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => _style = style(TextStyle.Default);
    public IContainer Header() => _header;
    public IContainer Content() => _content;
    public IContainer Footer() => _footer;

    /// <summary>Splits the content over as many pages as it needs; one painter per page.</summary>
    internal IEnumerable<Action<Ctx>> Layout(Ctx measure)
    {
        measure.Style = _style;
        double width = Width - 2 * _margin;
        double header = _header.Measure(measure, width), footer = _footer.Measure(measure, width);
        double top = _margin + header;
        foreach (var placed in Flowing.Place(_content.Flow(measure, width), Height - 2 * _margin - header - footer))
        {
            yield return c =>
            {
                c.Style = _style;
                if (_color is { } color) c.G.DrawRectangle(new XSolidBrush(color), 0, 0, Width, Height);
                _header.Draw(c, new XRect(_margin, _margin, width, header));
                foreach (var (block, y) in placed) block.Paint(c, _margin, top + y);
                _footer.Draw(c, new XRect(_margin, Height - _margin - footer, width, footer));
            };
        }
    }
}
