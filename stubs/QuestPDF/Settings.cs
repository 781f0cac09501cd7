// Stand-in for QuestPDF's called surface (QuestPDF is not served on NuGet here), written from its callers
// CredentialPdf.cs and ReportExport.cs; the drawing is handed on to PDFsharp 6.2.4 (see Document.cs).
// QuestPDF.Settings: the licence type the callers choose before generating.
namespace QuestPDF;

internal static class Settings
{
    public static Infrastructure.LicenseType? License { get; set; }
}
