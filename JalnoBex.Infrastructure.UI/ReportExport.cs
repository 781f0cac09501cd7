/*
 * Writes an already built ReportDocument to a file the user picks in a save dialog, as either an
 * Excel workbook or a PDF. Excel puts the header totals, the detail table and the chart images on
 * separate worksheets. The PDF lays out the business header, totals, charts and detail table on
 * landscape letter pages with page numbers in the footer. Both read only the document's strings
 * and chart plots, so they output exactly what ReportDocuments formatted.
 */
using ClosedXML.Excel;
using JalnoBex.Domain;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestDocument = QuestPDF.Fluent.Document;

namespace JalnoBex.Infrastructure.UI;

/// Exporta un reporte ya consultado; nunca recarga ni reinterpreta datos.
internal static class ReportExport
{
    public static void Excel(IWin32Window owner, ReportDocument document)
    {
        using var dialog = new SaveFileDialog
        {
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = document.FileName + ".xlsx",
            Title = "Exportar reporte"
        };
        // Nothing is built or written unless the user confirms, so a cancelled dialog leaves no
        // file behind.
        if (dialog.ShowDialog(owner) != DialogResult.OK)
        {
            return;
        }

        // Cells receive the formatted strings, so money and quantities are stored as text rather
        // than numeric values.
        using var workbook = new XLWorkbook();
        var summary = workbook.AddWorksheet("Totales");
        summary.Cell(1, 1).Value = document.Title;
        summary.Cell(2, 1).Value = document.Period;
        summary.Cell(1, 1).Style.Font.Bold = true;
        // Totals start at row 4, leaving row 3 blank under the title and period; e.g. the third
        // total goes to row 6.
        for (var i = 0; i < document.Totals.Count; i++)
        {
            summary.Cell(i + 4, 1).Value = document.Totals[i].Name;
            summary.Cell(i + 4, 2).Value = document.Totals[i].Value;
        }
        summary.Columns().AdjustToContents();

        var detail = workbook.AddWorksheet("Detalle");
        for (var i = 0; i < document.Columns.Count; i++)
        {
            detail.Cell(1, i + 1).Value = document.Columns[i];
            detail.Cell(1, i + 1).Style.Font.Bold = true;
        }
        // Data starts at row 2 below the header, and a row longer than Columns still writes its
        // extra values into columns without a name.
        for (var row = 0; row < document.Rows.Count; row++)
        {
            var values = document.Rows[row];
            for (var column = 0; column < values.Length; column++)
            {
                detail.Cell(row + 2, column + 1).Value = values[column];
            }
        }
        // Freezing the first row keeps the column names visible while scrolling.
        detail.SheetView.FreezeRows(1);
        detail.Columns().AdjustToContents();

        // The charts sheet is added only when there is at least one chart.
        if (document.Charts.Count > 0)
        {
            var charts = workbook.AddWorksheet("Graficas");
            var top = 1;
            foreach (var chart in document.Charts)
            {
                using var stream = new MemoryStream(ReportCharts.Png(chart));
                charts.AddPicture(stream).MoveTo(charts.Cell(top, 1));
                // Each image starts 24 rows below the previous one, so the third chart is placed
                // at row 49.
                top += 24;
            }
        }
        workbook.SaveAs(dialog.FileName);
    }

    public static void Pdf(IWin32Window owner, ReportDocument document,
        BusinessTicketProfile profile)
    {
        using var dialog = new SaveFileDialog
        {
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = document.FileName + ".pdf",
            Title = "Exportar reporte"
        };
        if (dialog.ShowDialog(owner) != DialogResult.OK)
        {
            return;
        }

        // QuestPDF requires a license type to be set before it generates a document.
        QuestPDF.Settings.License = LicenseType.Community;
        // A blank business name falls back to a fixed name; otherwise surrounding spaces are
        // trimmed.
        var business = string.IsNullOrWhiteSpace(profile.BusinessName)
            ? "Posly" : profile.BusinessName.Trim();
        // Charts are rendered to PNG bytes once, before the layout callback runs.
        var images = document.Charts.Select(ReportCharts.Png).ToList();

        QuestDocument.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.Letter.Landscape());
                page.Margin(28);
                page.DefaultTextStyle(text => text.FontSize(9));
                page.Header().Column(column =>
                {
                    column.Item().Text(business).FontSize(16).Bold();
                    column.Item().Text(document.Title).FontSize(13)
                        .FontColor(Colors.Blue.Darken2);
                    column.Item().Text(document.Period);
                    if (!string.IsNullOrWhiteSpace(profile.Address))
                    {
                        column.Item().Text(profile.Address).FontSize(8)
                            .FontColor(Colors.Grey.Darken1);
                    }
                });
                page.Content().PaddingTop(10).Column(column =>
                {
                    // Totals use two equally wide columns, with the name in semibold and the value
                    // aligned right.
                    column.Item().Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(2);
                        });
                        foreach (var total in document.Totals)
                        {
                            table.Cell().BorderBottom(.4f)
                                .BorderColor(Colors.Grey.Lighten2)
                                .Padding(3).Text(total.Name).SemiBold();
                            table.Cell().BorderBottom(.4f)
                                .BorderColor(Colors.Grey.Lighten2)
                                .Padding(3).AlignRight().Text(total.Value);
                        }
                    });
                    foreach (var image in images)
                    {
                        column.Item().PaddingTop(12).Image(image).FitWidth();
                    }
                    // The detail table is skipped entirely when the document defines no columns.
                    if (document.Columns.Count > 0)
                    {
                        column.Item().PaddingTop(12).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                foreach (var _ in document.Columns)
                                {
                                    columns.RelativeColumn();
                                }
                            });
                            // These cells go in the table header, which QuestPDF repeats on each
                            // page the table spans.
                            table.Header(header =>
                            {
                                foreach (var name in document.Columns)
                                {
                                    header.Cell().Background(Colors.Blue.Darken2)
                                        .Padding(3).Text(name).FontSize(8)
                                        .FontColor(Colors.White).SemiBold();
                                }
                            });
                            foreach (var values in document.Rows)
                            {
                                // Cells are counted by Columns, not by row length. Table cells
                                // flow in sequence, so padding missing values with empty cells and
                                // dropping extras keeps every value under its own header.
                                for (var i = 0; i < document.Columns.Count; i++)
                                {
                                    var value = i < values.Length ? values[i] : string.Empty;
                                    table.Cell().BorderBottom(.3f)
                                        .BorderColor(Colors.Grey.Lighten2)
                                        .Padding(2).Text(value).FontSize(8);
                                }
                            }
                        });
                    }
                });
                // QuestPDF fills in the current and total page numbers when the document is
                // generated.
                page.Footer().AlignRight().Text(text =>
                {
                    text.Span("Página ");
                    text.CurrentPageNumber();
                    text.Span(" de ");
                    text.TotalPages();
                });
            });
        }).GeneratePdf(dialog.FileName);
    }
}
