/*
 * Builds a ReportDocument for each business report. Each public method takes a report that has
 * already been computed and formats its totals, column headers and rows as strings through
 * ReportText. It then attaches the charts that ReportCharts builds for the chosen series. The
 * result holds only text and chart plots, so ReportExport can write it without touching the source
 * report. Sales summary and sales detail share one set of header totals from SummaryTotals.
 */
using JalnoBex.Domain;

namespace JalnoBex.Infrastructure.UI;

/// Convierte cada reporte de negocio en una tabla presentable, común para
/// pantalla, Excel y PDF.
internal static class ReportDocuments
{
    /// <summary>
    /// Rows follow report.Series one to one, so each bucket becomes one table row; the series set
    /// reaches only ReportCharts and never changes which rows appear.
    /// </summary>
    public static ReportDocument SalesSummary(SalesSummaryReport report,
        IReadOnlySet<string> series)
    {
        return new ReportDocument
        {
            FileName = "resumen-ventas",
            Title = "Resumen de ventas",
            Period = ReportText.Period(report.Start, report.End),
            Totals = SummaryTotals(report),
            Columns = ["Periodo", "Tickets", "Bruto", "Descuentos",
                "Devoluciones", "Neto", "Efectivo", "Tarjeta"],
            Rows = report.Series.Select(point => new[]
            {
                point.Bucket,
                point.Tickets.ToString(),
                ReportText.Money(point.Gross),
                ReportText.Money(point.Discounts),
                ReportText.Money(point.Returns),
                ReportText.Money(point.Net),
                ReportText.Money(point.Cash),
                ReportText.Money(point.Card)
            }).ToList(),
            Charts = ReportCharts.Sales(report, series)
        };
    }

    /// <summary>
    /// Totals and charts come from report.Summary, so they match the summary report for the same
    /// period, while the rows come from the individual sale lines.
    /// </summary>
    public static ReportDocument SalesDetail(SalesDetailReport report,
        IReadOnlySet<string> series)
    {
        // A line with SaleOutsidePeriod set keeps its ticket with " *" appended, e.g. ticket 1045
        // shows as "1045 *", so it can be told apart in every export.
        return new ReportDocument
        {
            FileName = "resumen-ventas-detalle",
            Title = "Resumen de ventas con detalle",
            Period = ReportText.Period(report.Summary.Start, report.Summary.End),
            Totals = SummaryTotals(report.Summary),
            Columns = ["Ticket", "Fecha", "Código", "Producto", "Cantidad",
                "Precio", "Importe", "Cant. devuelta", "Importe devuelto"],
            Rows = report.Lines.Select(line => new[]
            {
                line.SaleOutsidePeriod ? line.Ticket + " *" : line.Ticket,
                ReportText.Timestamp(line.OccurredAt),
                line.Barcode,
                line.ProductName,
                ReportText.Qty(line.Quantity),
                ReportText.Money(line.UnitPrice),
                ReportText.Money(line.Amount),
                ReportText.Qty(line.ReturnedQuantity),
                ReportText.Money(line.ReturnedAmount)
            }).ToList(),
            Charts = ReportCharts.Sales(report.Summary, series)
        };
    }

    /// <summary>
    /// Start and end feed only the period text and grouping feeds only the chart; the totals and
    /// rows cover exactly the days passed in.
    /// </summary>
    public static ReportDocument Cash(IReadOnlyList<CashCloseReportDay> days,
        DateTime start, DateTime end, ReportGrouping grouping, IReadOnlySet<string> series)
    {
        // Sums over an empty list are zero, so with no days the header shows 0 days and every
        // amount as zero money, and the table has no rows.
        var cash = days.Sum(day => day.CashSales);
        var card = days.Sum(day => day.CardSales);
        var entries = days.Sum(day => day.Entries);
        var exits = days.Sum(day => day.Exits);
        var returns = days.Sum(day => day.ReturnExits);
        // Counted cash and difference stay blank for a day whose value is null rather than showing
        // zero, and the status column reads only IsClosed.
        return new ReportDocument
        {
            FileName = "corte-de-caja",
            Title = "Corte de caja",
            Period = ReportText.Period(start, end),
            Totals =
            [
                new("Días", days.Count.ToString()),
                new("Ventas en efectivo", ReportText.Money(cash)),
                new("Ventas con tarjeta", ReportText.Money(card)),
                new("Entradas", ReportText.Money(entries)),
                new("Salidas", ReportText.Money(exits)),
                new("Salidas por devolución", ReportText.Money(returns))
            ],
            Columns = ["Fecha", "Apertura", "Efectivo", "Tarjeta", "Entradas",
                "Salidas", "Devoluciones", "Esperado", "Contado", "Diferencia", "Estado"],
            Rows = days.Select(day => new[]
            {
                ReportText.Date(day.BusinessDate),
                ReportText.Money(day.OpeningCash),
                ReportText.Money(day.CashSales),
                ReportText.Money(day.CardSales),
                ReportText.Money(day.Entries),
                ReportText.Money(day.Exits),
                ReportText.Money(day.ReturnExits),
                ReportText.Money(day.ExpectedCash),
                day.CountedCash is { } counted
                    ? ReportText.Money(counted) : "",
                day.Difference is { } difference
                    ? ReportText.Money(difference) : "",
                day.IsClosed ? "Cerrado" : "Abierto"
            }).ToList(),
            Charts = ReportCharts.Cash(days, grouping, series)
        };
    }

    /// <summary>
    /// Metric and topN reach only the chart; the table always lists every entry of report.Lines,
    /// and the status text is copied as the report gives it.
    /// </summary>
    public static ReportDocument Inventory(InventoryReport report,
        InventoryValueMetric metric, int topN, IReadOnlySet<string> series)
    {
        // Period is fixed text because this report is a snapshot of current stock with no date
        // range.
        return new ReportDocument
        {
            FileName = "inventario",
            Title = "Inventario",
            Period = "Existencia actual",
            Totals =
            [
                new("Productos", report.Lines.Count.ToString()),
                new("OK", report.OkCount.ToString()),
                new("Bajo mínimo", report.BelowMinimumCount.ToString()),
                new("En cero", report.OutOfStockCount.ToString()),
                new("Valor a costo", ReportText.Money(report.CostValue)),
                new("Valor a precio", ReportText.Money(report.RetailValue))
            ],
            Columns = ["Código", "Producto", "Unidad", "Existencia", "Mínimo",
                "Deseado", "Costo", "Precio", "Valor costo", "Valor precio", "Estado"],
            Rows = report.Lines.Select(line => new[]
            {
                line.Barcode,
                line.Name,
                line.Unit,
                ReportText.Qty(line.Stock),
                ReportText.Qty(line.MinStock),
                ReportText.Qty(line.DesiredStock),
                ReportText.Money(line.CostPrice),
                ReportText.Money(line.RetailPrice),
                ReportText.Money(line.CostValue),
                ReportText.Money(line.RetailValue),
                line.Status
            }).ToList(),
            Charts = ReportCharts.Inventory(report, metric, topN, series)
        };
    }

    /// <summary>
    /// Totals are summed from the lines here, so they always agree with the table; with no lines
    /// every total is zero.
    /// </summary>
    public static ReportDocument BestSellers(BestSellersReport report,
        IReadOnlySet<string> series)
    {
        return new ReportDocument
        {
            FileName = "mas-vendidos",
            Title = "Productos más vendidos",
            Period = ReportText.Period(report.Start, report.End),
            Totals =
            [
                new("Productos", report.Lines.Count.ToString()),
                new("Cantidad neta", ReportText.Qty(report.Lines.Sum(line => line.Quantity))),
                new("Importe neto", ReportText.Money(report.Lines.Sum(line => line.Amount))),
                new("Utilidad neta", ReportText.Money(report.Lines.Sum(line => line.Profit)))
            ],
            Columns = ["Código", "Producto", "Cantidad neta", "Importe neto", "Utilidad neta"],
            Rows = report.Lines.Select(line => new[]
            {
                line.Barcode,
                line.Name,
                ReportText.Qty(line.Quantity),
                ReportText.Money(line.Amount),
                ReportText.Money(line.Profit)
            }).ToList(),
            Charts = ReportCharts.BestSellers(report, series)
        };
    }

    /// <summary>
    /// Shared by SalesSummary and SalesDetail so both documents show the same nine totals in the
    /// same order; the unnamed tuples convert to the Name and Value pairs of ReportDocument.Totals.
    /// </summary>
    private static IReadOnlyList<(string, string)> SummaryTotals(SalesSummaryReport report)
    {
        return
        [
            new("Tickets", report.Tickets.ToString()),
            new("Bruto", ReportText.Money(report.Gross)),
            new("Descuentos", ReportText.Money(report.Discounts)),
            new("Devoluciones", ReportText.Money(report.Returns)),
            new("Neto", ReportText.Money(report.Net)),
            new("Efectivo", ReportText.Money(report.Cash)),
            new("Tarjeta", ReportText.Money(report.Card)),
            new("Tickets mixtos", report.MixedTickets.ToString()),
            new("Importe mixto", ReportText.Money(report.MixedAmount))
        ];
    }
}

/// Resultado neutral consumido por las exportaciones.
internal sealed class ReportDocument
{
    /// <summary>
    /// Base name without extension; ReportExport appends .xlsx or .pdf when proposing the save
    /// name.
    /// </summary>
    public required string FileName { get; init; }
    public required string Title { get; init; }
    public required string Period { get; init; }
    /// <summary>
    /// Name and value pairs in display order, with values already formatted as text.
    /// </summary>
    public required IReadOnlyList<(string Name, string Value)> Totals { get; init; }
    public required IReadOnlyList<string> Columns { get; init; }
    /// <summary>
    /// Every cell is preformatted text; a row should carry one value per entry in Columns, since
    /// the PDF export pads short rows with blanks and drops extra values.
    /// </summary>
    public required IReadOnlyList<string[]> Rows { get; init; }
    public required IReadOnlyList<ScottPlot.Plot> Charts { get; init; }
}
