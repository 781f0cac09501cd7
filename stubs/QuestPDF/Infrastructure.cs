// Stand-in for QuestPDF's called surface (QuestPDF is not served on NuGet here), written from its callers
// CredentialPdf.cs and ReportExport.cs; the drawing is handed on to PDFsharp 6.2.4 (see Document.cs).
// QuestPDF.Infrastructure: licence type, units, colours, text style and the container interfaces.
using PdfSharp.Drawing;

namespace QuestPDF.Infrastructure;

internal enum LicenseType { Community }

internal enum Unit { Point, Millimetre }

internal static class UnitExtensions
{
    internal static double Pt(this float value, Unit unit) => unit == Unit.Millimetre ? value * 72 / 25.4 : value;
}

internal readonly struct Color(uint argb)
{
    internal XColor X => XColor.FromArgb(argb);
}

/// <summary>Text settings; a null field is taken from the style beneath (the page's default).</summary>
internal sealed class TextStyle
{
    internal static readonly TextStyle Default = new();
    internal double? Size;
    internal string? Family;
    internal bool? Bold;
    internal Color? Color;

    public TextStyle FontSize(float value) => With(s => s.Size = value);
    public TextStyle FontFamily(string value) => With(s => s.Family = value);

    private TextStyle With(Action<TextStyle> change)
    {
        var copy = (TextStyle)MemberwiseClone();
        change(copy);
        return copy;
    }

    internal TextStyle Over(TextStyle basis) => new()
    {
        Size = Size ?? basis.Size, Family = Family ?? basis.Family, Bold = Bold ?? basis.Bold, Color = Color ?? basis.Color
    };
}

internal interface IContainer;

internal interface IDocumentContainer;
