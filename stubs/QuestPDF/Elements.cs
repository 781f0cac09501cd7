// Stand-in for QuestPDF's called surface (QuestPDF is not served on NuGet here), written from its callers
// CredentialPdf.cs and ReportExport.cs; the drawing is handed on to PDFsharp 6.2.4.
// QuestPDF.Fluent containers and descriptors: a small element tree and its layout. Each element measures
// its height for a width and draws itself into a box; columns, tables and paddings also flow as blocks
// that Document splits over pages, re-drawing a table's header above its rows on each new page.
using PdfSharp.Drawing;

namespace QuestPDF.Fluent;

using QuestPDF.Infrastructure;

/// <summary>What the layout knows: the graphics to measure or draw with, the default text style, the page numbers.</summary>
internal sealed class Ctx(XGraphics graphics)
{
    internal readonly XGraphics G = graphics;
    internal TextStyle Style = TextStyle.Default;
    internal int Page, Pages;
    private readonly Dictionary<(string, double, bool), XFont> _fonts = [];

    internal XFont Font(TextStyle style)
    {
        var key = (style.Family ?? "Lato", style.Size ?? 12, style.Bold ?? false);
        if (!_fonts.TryGetValue(key, out var font))
            _fonts[key] = font = new XFont(key.Item1, key.Item2, key.Item3 ? XFontStyleEx.Bold : XFontStyleEx.Regular);
        return font;
    }
}

/// <summary>An unbreakable strip of a flow. Its prefixes (a padding's top space, a table's header) go above it on
/// every page where their owner has not yet shown them.</summary>
internal sealed class Block(double height, Action<Ctx, double, double> paint, params (object Owner, Block Block)[] prefixes)
{
    internal readonly double Height = height;
    internal readonly Action<Ctx, double, double> Paint = paint;
    internal readonly (object Owner, Block Block)[] Prefixes = prefixes;

    internal static Block Space(double height) => new(height, (_, _, _) => { });

    internal Block Shift(double dx, params (object Owner, Block Block)[] before) =>
        new(Height, (c, x, y) => Paint(c, x + dx, y), [.. before, .. Prefixes.Select(p => (p.Owner, p.Block.Shift(dx)))]);
}

internal abstract class Element
{
    internal abstract double Measure(Ctx c, double width);
    internal virtual double Widest(Ctx c, double width) => width;
    internal abstract void Draw(Ctx c, XRect box);

    internal virtual IEnumerable<Block> Flow(Ctx c, double width) => Whole(c, width);

    protected Block[] Whole(Ctx c, double width)
    {
        var height = Measure(c, width);
        return [new Block(height, (c2, x, y) => Draw(c2, new XRect(x, y, width, height)))];
    }
}

/// <summary>A plain container: takes one child and passes everything on to it.</summary>
internal class Slot : Element, IContainer
{
    internal Element? Child;

    internal T Set<T>(T child) where T : Element
    {
        Child = child;
        return child;
    }

    internal override double Measure(Ctx c, double width) => Child?.Measure(c, width) ?? 0;
    internal override double Widest(Ctx c, double width) => Child?.Widest(c, width) ?? 0;
    internal override void Draw(Ctx c, XRect box) => Child?.Draw(c, box);
    internal override IEnumerable<Block> Flow(Ctx c, double width) => Child?.Flow(c, width) ?? Enumerable.Empty<Block>();
}

/// <summary>A container that draws something of its own, so it moves to a new page whole.</summary>
internal abstract class Decoration : Slot
{
    /// <summary>
    /// A bordered, filled, aligned or fixed-height container is one unbreakable block here, so it
    /// moves to the next page whole and runs past the page bottom if it is taller than a page;
    /// QuestPDF instead splits the child over pages and draws the decoration on each part.
    /// </summary>
    internal override IEnumerable<Block> Flow(Ctx c, double width) => Whole(c, width);
}

internal sealed class Padded(double left, double top, double right, double bottom) : Slot
{
    internal override double Measure(Ctx c, double width) => top + bottom + base.Measure(c, width - left - right);
    internal override void Draw(Ctx c, XRect box) =>
        base.Draw(c, new XRect(box.X + left, box.Y + top, box.Width - left - right, box.Height - top - bottom));

    /// <summary>The top space is repeated on each page the child spans, as the padding applies to each page's part.</summary>
    internal override IEnumerable<Block> Flow(Ctx c, double width)
    {
        foreach (var block in base.Flow(c, width - left - right)) yield return block.Shift(left, (this, Block.Space(top)));
        if (bottom > 0) yield return Block.Space(bottom);
    }
}

internal sealed class Fixed(double height) : Decoration
{
    internal override double Measure(Ctx c, double width) => height;
    internal override void Draw(Ctx c, XRect box) => base.Draw(c, new XRect(box.X, box.Y, box.Width, height));
}

internal sealed class Bordered(double thickness, bool allSides) : Decoration
{
    internal XColor Color = XColors.Black;

    internal override void Draw(Ctx c, XRect box)
    {
        base.Draw(c, box);
        var pen = new XPen(Color, thickness);
        if (allSides) c.G.DrawRectangle(pen, box);
        else c.G.DrawLine(pen, box.Left, box.Bottom, box.Right, box.Bottom);
    }
}

internal sealed class Filled(XColor color) : Decoration
{
    internal override void Draw(Ctx c, XRect box)
    {
        c.G.DrawRectangle(new XSolidBrush(color), box);
        base.Draw(c, box);
    }
}

/// <summary>Gives the child its own width (horizontal) or height (vertical) and places it by the fractions.</summary>
internal sealed class Aligned(double? across, double? down) : Decoration
{
    private double Inner(Ctx c, double width) => across is null ? width : Math.Min(width, base.Widest(c, width));

    internal override double Measure(Ctx c, double width) => base.Measure(c, Inner(c, width));

    internal override void Draw(Ctx c, XRect box)
    {
        var width = Inner(c, box.Width);
        var height = down is null ? box.Height : base.Measure(c, width);
        base.Draw(c, new XRect(box.X + (box.Width - width) * (across ?? 0), box.Y + (box.Height - height) * (down ?? 0), width, height));
    }
}

/// <summary>Elements laid out as blocks: their height and drawing come from placing the blocks on one endless page.</summary>
internal abstract class Flowing : Element
{
    internal override double Measure(Ctx c, double width) =>
        Place(Flow(c, width), double.MaxValue)[0].Select(p => p.Y + p.Block.Height).DefaultIfEmpty(0).Max();

    internal override void Draw(Ctx c, XRect box)
    {
        foreach (var (block, y) in Place(Flow(c, box.Width), double.MaxValue)[0]) block.Paint(c, box.X, box.Y + y);
    }

    internal abstract override IEnumerable<Block> Flow(Ctx c, double width);

    /// <summary>Fills pages of the given height; a block that does not fit starts a new page (unless the page is
    /// empty), and its prefixes not yet shown on the page go first.</summary>
    internal static List<List<(Block Block, double Y)>> Place(IEnumerable<Block> blocks, double height)
    {
        var page = new List<(Block Block, double Y)>();
        var pages = new List<List<(Block Block, double Y)>> { page };
        var shown = new HashSet<object>();
        double y = 0;
        foreach (var block in blocks)
        {
            var missing = block.Prefixes.Where(p => !shown.Contains(p.Owner)).ToList();
            // A block that does not fit even on an empty page is still placed there and overflows
            // the page; QuestPDF stops with a layout exception for content that can never fit.
            if (y + missing.Sum(p => p.Block.Height) + block.Height > height + 0.01 && page.Count > 0)
            {
                pages.Add(page = []);
                shown.Clear();
                y = 0;
                missing = [.. block.Prefixes];
            }
            foreach (var (owner, prefix) in missing.Append((block, block)))
            {
                page.Add((prefix, y));
                y += prefix.Height;
                shown.Add(owner);
            }
        }
        return pages;
    }
}

internal sealed class ColumnDescriptor : Flowing
{
    private readonly List<Slot> _items = [];

    public IContainer Item()
    {
        var item = new Slot();
        _items.Add(item);
        return item;
    }

    internal override IEnumerable<Block> Flow(Ctx c, double width) => _items.SelectMany(item => item.Flow(c, width));
}

/// <summary>
/// A row is not a Flowing element, so it is kept on one page whole and can overflow it; QuestPDF
/// can split a row's items over pages.
/// </summary>
internal sealed class RowDescriptor : Element
{
    private readonly List<(Slot Slot, double? Size, double Weight)> _items = [];

    public IContainer ConstantItem(float size, Unit unit) => Add(size.Pt(unit), 0);
    public IContainer RelativeItem() => Add(null, 1);

    private Slot Add(double? size, double weight)
    {
        var slot = new Slot();
        _items.Add((slot, size, weight));
        return slot;
    }

    private double[] Widths(double width)
    {
        var rest = Math.Max(0, width - _items.Sum(i => i.Size ?? 0));
        var weights = _items.Sum(i => i.Weight);
        return _items.Select(i => i.Size ?? rest * i.Weight / weights).ToArray();
    }

    internal override double Measure(Ctx c, double width)
    {
        var widths = Widths(width);
        return _items.Select((item, i) => item.Slot.Measure(c, widths[i])).DefaultIfEmpty(0).Max();
    }

    internal override void Draw(Ctx c, XRect box)
    {
        var widths = Widths(box.Width);
        var x = box.X;
        for (var i = 0; i < _items.Count; x += widths[i], i++)
            _items[i].Slot.Draw(c, new XRect(x, box.Y, widths[i], box.Height));
    }
}

internal sealed class TableColumnsDefinitionDescriptor
{
    internal readonly List<double> Weights = [];

    public void RelativeColumn(float size = 1) => Weights.Add(size);
}

internal sealed class TableCellDescriptor
{
    internal readonly List<Slot> Cells = [];

    public IContainer Cell()
    {
        var cell = new Slot();
        Cells.Add(cell);
        return cell;
    }
}

/// <summary>Cells fill the columns row by row; a row is as tall as its tallest cell and every cell gets that height.</summary>
internal sealed class TableDescriptor : Flowing
{
    private readonly TableColumnsDefinitionDescriptor _columns = new();
    private readonly TableCellDescriptor _header = new(), _body = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(_columns);
    public void Header(Action<TableCellDescriptor> handler) => handler(_header);
    public IContainer Cell() => _body.Cell();

    internal override IEnumerable<Block> Flow(Ctx c, double width)
    {
        var total = _columns.Weights.Sum();
        var widths = _columns.Weights.Select(w => width * w / total).ToArray();
        var header = _header.Cells.Count > 0 ? Row(c, widths, _header.Cells) : null;
        if (_body.Cells.Count == 0 && header != null) yield return header;
        for (var start = 0; start < _body.Cells.Count; start += widths.Length)
            yield return Row(c, widths, _body.Cells.Skip(start).Take(widths.Length).ToList(), header is null ? [] : [(this, header)]);
    }

    private static Block Row(Ctx c, double[] widths, List<Slot> cells, params (object, Block)[] header)
    {
        var height = cells.Select((cell, i) => cell.Measure(c, widths[i])).Max();
        return new Block(height, (c2, x, y) =>
        {
            for (var i = 0; i < cells.Count; x += widths[i], i++) cells[i].Draw(c2, new XRect(x, y, widths[i], height));
        }, header);
    }
}

internal sealed class ImageDescriptor(byte[] data) : Element
{
    private readonly XImage _image = Load(data);
    private bool _area;

    public void FitWidth() => _area = false;
    public void FitArea() => _area = true;

    /// <summary>PDFsharp reads fewer kinds of picture than QuestPDF (no 16-bit PNG, for one): those go through System.Drawing as PNG.</summary>
    private static XImage Load(byte[] data)
    {
        try
        {
            return XImage.FromStream(new MemoryStream(data));
        }
        catch (InvalidOperationException)
        {
            using var bitmap = new Bitmap(new MemoryStream(data));
            var png = new MemoryStream();
            bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            png.Position = 0;
            return XImage.FromStream(png);
        }
    }

    private double Ratio => (double)_image.PixelHeight / _image.PixelWidth;

    internal override double Measure(Ctx c, double width) => width * Ratio;

    internal override void Draw(Ctx c, XRect box)
    {
        double width = box.Width, height = width * Ratio;
        if (_area && height > box.Height) (width, height) = (box.Height / Ratio, box.Height);
        c.G.DrawImage(_image, box.X, box.Y, width, height);
    }
}

internal sealed class TextSpanDescriptor(Func<Ctx, string> text)
{
    internal readonly Func<Ctx, string> Text = text;
    internal readonly TextStyle Style = new();

    public TextSpanDescriptor FontSize(float value) { Style.Size = value; return this; }
    public TextSpanDescriptor Bold() { Style.Bold = true; return this; }
    /// <summary>
    /// QuestPDF's SemiBold is a lighter weight than Bold; here the two are the same, because
    /// TextStyle only knows bold or not bold.
    /// </summary>
    public TextSpanDescriptor SemiBold() => Bold();
    public TextSpanDescriptor FontColor(Color color) { Style.Color = color; return this; }
}

/// <summary>Spans of text wrapped at spaces (a word wider than the line is broken) onto lines as tall as their largest font.</summary>
internal sealed class TextDescriptor : Element
{
    private readonly List<TextSpanDescriptor> _spans = [];

    public TextSpanDescriptor Span(string text) => Add(_ => text);
    public TextSpanDescriptor CurrentPageNumber() => Add(c => c.Page.ToString());
    public TextSpanDescriptor TotalPages() => Add(c => c.Pages.ToString());

    private TextSpanDescriptor Add(Func<Ctx, string> text)
    {
        var span = new TextSpanDescriptor(text);
        _spans.Add(span);
        return span;
    }

    private sealed class Line
    {
        internal readonly List<(string Text, XFont Font, XBrush Brush, double X)> Words = [];
        internal double Width, Height, Space;
    }

    private List<Line> Lines(Ctx c, double width)
    {
        var lines = new List<Line> { new() };
        foreach (var span in _spans)
        {
            var style = span.Style.Over(c.Style);
            var font = c.Font(style);
            XBrush brush = new XSolidBrush(style.Color?.X ?? XColors.Black);
            double Measure(string s) => c.G.MeasureString(s, font).Width;
            // Only spaces split the text here, so a newline character does not start a new line as
            // it does in QuestPDF.
            var words = span.Text(c).Split(' ');
            for (var i = 0; i < words.Length; i++)
            {
                var line = lines[lines.Count - 1];
                line.Height = Math.Max(line.Height, font.GetHeight());
                if (i > 0 && line.Words.Count > 0) line.Space += Measure(" ");
                var word = words[i];
                if (word.Length > 0 && line.Words.Count > 0 && line.Width + line.Space + Measure(word) > width)
                    lines.Add(line = new Line { Height = font.GetHeight() });
                while (word.Length > 0)
                {
                    var fit = word.Length;
                    while (fit > 1 && Measure(word.Substring(0, fit)) > width) fit--;
                    line.Words.Add((word.Substring(0, fit), font, brush, line.Width + line.Space));
                    line.Width += line.Space + Measure(word.Substring(0, fit));
                    line.Space = 0;
                    word = word.Substring(fit);
                    if (word.Length > 0) lines.Add(line = new Line { Height = font.GetHeight() });
                }
            }
        }
        return lines;
    }

    internal override double Measure(Ctx c, double width) => Lines(c, width).Sum(l => l.Height);
    internal override double Widest(Ctx c, double width) => Lines(c, width).Max(l => l.Width);

    internal override void Draw(Ctx c, XRect box)
    {
        var y = box.Y;
        foreach (var line in Lines(c, box.Width))
        {
            foreach (var word in line.Words) c.G.DrawString(word.Text, word.Font, word.Brush, box.X + word.X, y, XStringFormats.TopLeft);
            y += line.Height;
        }
    }
}

internal static class ContainerExtensions
{
    private static T Put<T>(IContainer container, T child) where T : Element => ((Slot)container).Set(child);

    public static IContainer Padding(this IContainer container, float value) => Put(container, new Padded(value, value, value, value));
    public static IContainer PaddingTop(this IContainer container, float value, Unit unit = Unit.Point) =>
        Put(container, new Padded(0, value.Pt(unit), 0, 0));
    public static IContainer Height(this IContainer container, float value, Unit unit) => Put(container, new Fixed(value.Pt(unit)));
    public static IContainer Border(this IContainer container, float value) => Put(container, new Bordered(value, true));
    public static IContainer BorderBottom(this IContainer container, float value) => Put(container, new Bordered(value, false));

    public static IContainer BorderColor(this IContainer container, Color color)
    {
        ((Bordered)container).Color = color.X;
        return container;
    }

    public static IContainer Background(this IContainer container, Color color) => Put(container, new Filled(color.X));
    public static IContainer AlignRight(this IContainer container) => Put(container, new Aligned(1, null));
    public static IContainer AlignCenter(this IContainer container) => Put(container, new Aligned(0.5, null));
    public static IContainer AlignMiddle(this IContainer container) => Put(container, new Aligned(null, 0.5));
    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);
    public static ImageDescriptor Image(this IContainer container, byte[] data) => Put(container, new ImageDescriptor(data));
    public static TextSpanDescriptor Text(this IContainer container, string text) => Put(container, new TextDescriptor()).Span(text);
    public static void Text(this IContainer container, Action<TextDescriptor> content) => content(Put(container, new TextDescriptor()));
    public static void Column(this IContainer container, Action<ColumnDescriptor> handler) => handler(Put(container, new ColumnDescriptor()));
    public static void Row(this IContainer container, Action<RowDescriptor> handler) => handler(Put(container, new RowDescriptor()));
    public static void Table(this IContainer container, Action<TableDescriptor> handler) => handler(Put(container, new TableDescriptor()));
}
