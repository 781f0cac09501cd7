/*
 * Asks the user where to save, then gathers the business name, an optional logo and a barcode PNG.
 * It builds a one-page badge PDF, writes it to disk and opens it through the shell. SaveAndOpen
 * does all the dialog and file work, and Build only lays out the page from the values passed in.
 * Cancelling the dialog returns before anything is read or generated.
 */
using JalnoBex.Domain;
using JalnoBex.Infrastructure.Persistence;
using System.Windows.Forms;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace JalnoBex.Infrastructure.UI;

/// <summary>Builds an ID-badge-shaped (85.6 × 54 mm — the credit-card footprint) PDF for an employee: business name/logo
/// at the top, the employee photo, name + job title + number, and a Code128 barcode of the employee number.</summary>
internal static class CredentialPdf
{
    public static void SaveAndOpen(System.Windows.Forms.IWin32Window? owner, User user, SqliteAppSettingsStore settings)
    {
        // QuestPDF needs a license type set before it generates a document, so it is set again on
        // every call.
        QuestPDF.Settings.License = LicenseType.Community;

        using var dialog = new System.Windows.Forms.SaveFileDialog
        {
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = $"credencial-{user.EmployeeNumber}.pdf",
            Title = "Guardar credencial"
        };
        if (dialog.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK) return;

        string business = settings.GetTicketProfile().BusinessName.Trim();
        // A blank or whitespace-only business name falls back to a fixed name, so the badge header
        // is never empty.
        if (business.Length == 0) business = "Posly";
        byte[]? logo = null;
        string logoPath = settings.ResolveTicketLogoPath();
        // The logo is optional. A missing path, a missing file or a failed read all leave it null,
        // and Build then draws the header without it.
        if (!string.IsNullOrWhiteSpace(logoPath) && System.IO.File.Exists(logoPath))
        {
            try { logo = System.IO.File.ReadAllBytes(logoPath); }
            catch (System.Exception) { logo = null; }
        }

        // The barcode encodes the same employee number that is printed as text on the badge.
        byte[] barcode = CredentialBarcode.Png(user.EmployeeNumber);
        byte[] bytes = Build(user, business, logo, barcode);
        System.IO.File.WriteAllBytes(dialog.FileName, bytes);
        // UseShellExecute opens the PDF in whichever program is registered for that file type.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
    }

    private static byte[] Build(User user, string business, byte[]? logo, byte[] barcode)
    {
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(85.6f, 54f, Unit.Millimetre);
                page.Margin(3, Unit.Millimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(text => text.FontSize(8).FontFamily("Tahoma"));

                // The layout is one row: a fixed 22 mm photo column, a 2.5 mm gap, and the rest
                // for text. With 3 mm margins, the text column is 85.6 − 6 − 22 − 2.5 = 55.1 mm
                // wide.
                page.Content().Row(row =>
                {
                    row.ConstantItem(22, Unit.Millimetre).AlignMiddle().Element(photo =>
                    {
                        // A null or zero-length photo is replaced by a bordered grey placeholder
                        // label.
                        if (user.Photo is { Length: > 0 })
                            photo.Image(user.Photo).FitArea();
                        else
                            photo.Border(0.4f).BorderColor(Colors.Grey.Medium).AlignCenter().AlignMiddle()
                                .Text("Foto").FontSize(7).FontColor(Colors.Grey.Darken1);
                    });
                    row.ConstantItem(2.5f, Unit.Millimetre);
                    row.RelativeItem().Column(column =>
                    {
                        column.Item().Row(header =>
                        {
                            if (logo != null && logo.Length > 0)
                            {
                                header.ConstantItem(8, Unit.Millimetre).Height(8, Unit.Millimetre).Image(logo).FitArea();
                                header.ConstantItem(1.5f, Unit.Millimetre);
                            }
                            header.RelativeItem().AlignMiddle().Text(business).FontSize(8).Bold();
                        });
                        column.Item().PaddingTop(1.2f, Unit.Millimetre).Text(user.DisplayName).FontSize(11).Bold();
                        // The job-title line is left out when the title is empty, so the employee
                        // number moves up.
                        if (user.JobTitle.Length > 0)
                            column.Item().Text(user.JobTitle).FontSize(7).FontColor(Colors.Grey.Darken2);
                        column.Item().Text(user.EmployeeNumber).FontSize(7);
                        // The barcode image is scaled to fit a 16 mm-high box within the text
                        // column's width.
                        column.Item().PaddingTop(1, Unit.Millimetre).Height(16, Unit.Millimetre).Image(barcode).FitArea();
                    });
                });
            });
        }).GeneratePdf();
    }
}
