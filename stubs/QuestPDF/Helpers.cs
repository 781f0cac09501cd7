// Stand-in for QuestPDF's called surface (QuestPDF is not served on NuGet here), written from its callers
// CredentialPdf.cs and ReportExport.cs; the drawing is handed on to PDFsharp 6.2.4 (see Document.cs).
// QuestPDF.Helpers: the Material colours and page sizes the callers name.

namespace QuestPDF.Helpers;

using QuestPDF.Infrastructure;

internal static class Colors
{
    public static readonly Color White = new(0xFFFFFFFF);

    internal static class Blue
    {
        public static readonly Color Darken2 = new(0xFF1976D2);
    }

    internal static class Grey
    {
        public static readonly Color Medium = new(0xFF9E9E9E);
        public static readonly Color Darken1 = new(0xFF757575);
        public static readonly Color Darken2 = new(0xFF616161);
        public static readonly Color Lighten2 = new(0xFFE0E0E0);
    }
}

/// <summary>A page size in points.</summary>
internal sealed class PageSize(double width, double height)
{
    internal double Width { get; } = width;
    internal double Height { get; } = height;

    public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
}

internal static class PageSizes
{
    public static PageSize Letter => new(612, 792);
}
