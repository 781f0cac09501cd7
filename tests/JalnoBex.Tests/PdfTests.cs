// PDFs through the QuestPDF stand-in: the employee badge as UsersForm's credential button builds it, and a report
// exported by ReportExport.Pdf through its save dialog. The PDFs are read back with poppler-utils (pdftoppm,
// pdftotext) and the badge's barcode is decoded with ZXing.
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using JalnoBex.Application;
using JalnoBex.Domain;
using JalnoBex.Infrastructure.Persistence;
using JalnoBex.Infrastructure.UI;
using PdfSharp.Pdf.IO;
using Xunit;

namespace JalnoBex.Tests;

public class PdfTests
{
    [Fact]
    public void Badge_is_one_card_page_whose_barcode_reads_the_employee_number()
    {
        using var data = new TestData();
        var context = data.NewContext();
        var settings = new SqliteAppSettingsStore(context);
        var profile = settings.GetTicketProfile();
        profile.BusinessName = "Ferretería Núñez";
        settings.SaveTicketProfile(profile);
        var photo = Path.Combine(data.Folder, "foto.png");
        // A 90 × 120 solid-colour image is saved as the ticket logo and also encoded as the user's
        // thumbnail photo.
        using (var bitmap = new Bitmap(90, 120))
        {
            using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(Color.SteelBlue);
            bitmap.Save(photo);
        }
        settings.SaveTicketLogo(photo);
        var users = new SqliteUserRepository(context);
        // The user is saved through the use case, which assigns the employee number the barcode
        // must carry.
        var user = new SaveUserUseCase(users).Execute(new UserDraft
        {
            Username = "maria", Password = "clave1", FirstName = "María", LastName = "Núñez", JobTitle = "Cajera",
            BirthDate = new DateOnly(1990, 5, 1), Photo = ProductImages.EncodeThumbnail(photo), Permissions = UserPermission.Sell
        });

        // CredentialPdf.SaveAndOpen gathers these and hands them to Build; only its save dialog and shell open are left out.
        var build = typeof(CredentialPdf).GetMethod("Build", BindingFlags.NonPublic | BindingFlags.Static)!;
        var pdf = Path.Combine(data.Folder, "credencial.pdf");
        // The logo path stored by SaveTicketLogo must resolve here; the business name is passed
        // trimmed.
        File.WriteAllBytes(pdf, (byte[])build.Invoke(null, [user, settings.GetTicketProfile().BusinessName.Trim(),
            File.ReadAllBytes(settings.ResolveTicketLogoPath()!), CredentialBarcode.Png(user.EmployeeNumber)])!);

        using (var document = PdfReader.Open(pdf, PdfDocumentOpenMode.Import))
        {
            Assert.Equal(1, document.PageCount);
            // A card-sized page of 85.6 by 54 mm, compared to one decimal place.
            Assert.Equal(85.6, document.Pages[0].Width.Millimeter, 1);
            Assert.Equal(54.0, document.Pages[0].Height.Millimeter, 1);
        }
        // pdftotext with - as output writes the text to standard output, which Run returns.
        var text = Run("pdftotext", $"\"{pdf}\" -");
        Assert.All(new[] { "Ferretería Núñez", "María Núñez", "Cajera", user.EmployeeNumber }, part => Assert.Contains(part, text));
        // Rendered at 300 dpi into one PNG named after the prefix plus .png, sharp enough for
        // ZXing to read a Code 128 carrying the employee number.
        Run("pdftoppm", $"-png -r 300 -singlefile \"{pdf}\" \"{Path.Combine(data.Folder, "credencial")}\"");
        using var rendered = new Bitmap(Path.Combine(data.Folder, "credencial.png"));
        var result = new ZXing.BarcodeReader().Decode(rendered);
        Assert.Equal(ZXing.BarcodeFormat.CODE_128, result.BarcodeFormat);
        Assert.Equal(user.EmployeeNumber, result.Text);
    }

    [Fact]
    public void Report_pdf_spans_pages_with_the_table_header_and_page_number_on_each()
    {
        using var data = new TestData();
        // 120 rows force several pages, and row 7's long name must wrap inside its cell.
        var document = new ReportDocument
        {
            FileName = "inventario", Title = "Inventario", Period = "Al 18/12/2026",
            Totals = [("Productos", "120"), ("Valor a costo", "$1,200.00")],
            Columns = ["Código", "Producto", "Existencia", "Estado"],
            Rows = Enumerable.Range(1, 120).Select(i => new[] { $"P{i:000}", i == 7 ? "Tornillo con un nombre tan largo que su celda ocupa varias líneas de texto dentro de la tabla del reporte" : "Tornillo", "5", "OK" }).ToList(),
            Charts = []
        };
        var pdf = Path.Combine(data.Folder, "reporte.pdf");
        using var owner = new Form();
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        // Polls every 200 ms while ReportExport.Pdf waits in its modal save dialog. The dialog is
        // found by its file name box proposing the file name plus .pdf; the box gets the full path
        // and the accept button is clicked. The timer stops at the first match, so this happens
        // once.
        timer.Tick += (_, _) =>
        {
            // Mono's save dialog: put the full path in the file name box that holds the proposed name, then Save.
            var name = System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f != owner)
                .SelectMany(Controls).OfType<ComboBox>().FirstOrDefault(box => box.Text == "inventario.pdf");
            if (name is null) return;
            timer.Stop();
            var dialog = name.FindForm();
            name.Text = pdf;
            ((Button)dialog.AcceptButton).PerformClick();
        };
        timer.Start();
        ReportExport.Pdf(owner, document, new BusinessTicketProfile { BusinessName = " Tienda Luna ", Address = "Av. Juárez 5" });

        // The layout text is split at form feeds, one part per page, and blank parts are dropped.
        var pages = Run("pdftotext", $"-layout \"{pdf}\" -").Split('\f').Where(page => page.Trim().Length > 0).ToList();
        Assert.True(pages.Count > 2);
        for (var i = 0; i < pages.Count; i++)
        {
            Assert.Contains("Tienda Luna", pages[i]);
            // On every page the column header row is followed directly by a code row, so the
            // header repeats after each break. Each page also carries its own number out of the
            // total.
            Assert.Matches(@"Código +Producto +Existencia +Estado *\n+ *P\d{3} ", pages[i]);
            Assert.Contains($"Página {i + 1} de {pages.Count}", pages[i]);
        }
        var all = string.Join("\n", pages);
        // Codes read across all pages must equal the 120 row codes in order, with none lost or
        // repeated at a page break.
        Assert.Equal(document.Rows.Select(row => row[0]), Regex.Matches(all, @"^ *(P\d{3}) ", RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value));
        Assert.Contains("varias líneas", all);
    }

    /// <summary>
    /// Every descendant control, each one before its own children.
    /// </summary>
    private static IEnumerable<Control> Controls(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => Controls(child).Prepend(child));

    private static string Run(string tool, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(tool, arguments)
        {
            UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8
        })!;
        // Standard output is read to the end before waiting, so a full output pipe cannot block
        // the tool; a non-zero exit fails the test.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }
}
