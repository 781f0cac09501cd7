/*
 * Turns report data into ScottPlot chart models that the caller can show on screen or pass to Png
 * for export. Each public builder filters a fixed table of series keys against the caller's
 * enabled set. It then hands labels and values to the shared builders: TimeLines for date-axis
 * line charts, and Bars with ApplyCategoryTicks for indexed category charts. Cash closings are
 * first folded into day, week or month buckets by Bucket. When nothing can be drawn, Empty yields
 * a titled placeholder, so every builder returns at least one plot.
 */
using System.Globalization;
using JalnoBex.Domain;
using ScottPlot.AxisPanels;
using ScottPlot.Plottables;

namespace JalnoBex.Infrastructure.UI;

// Report charts are composed here as plain ScottPlot models, so the same models can be shown on
// screen and rendered to images for exports. Only the series the caller has enabled are built.
internal static class ReportCharts
{
    /// <summary>
    /// Day and week bucket labels are formatted with this culture rather than the machine's current
    /// culture.
    /// </summary>
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-MX");

    public static IReadOnlyList<ScottPlot.Plot> Sales(SalesSummaryReport report, IReadOnlySet<string> series)
    {
        // Each entry pairs the key matched against series, the legend text and a selector. One
        // values array is built per enabled key, in report.Series order, so every array lines up
        // point for point with the x positions taken from the same sequence.
        var defs = new[]
        {
            ("gross", "Bruto", (Func<SalesSeriesPoint, decimal>)(point => point.Gross)),
            ("discounts", "Descuentos", point => point.Discounts),
            ("returns", "Devoluciones", point => point.Returns),
            ("net", "Neto", point => point.Net),
            ("cash", "Efectivo", point => point.Cash),
            ("card", "Tarjeta", point => point.Card),
        };
        return
        [
            TimeLines(
                "Ventas del periodo",
                report.Series.Select(point => (point.BucketStart, point.Bucket)).ToList(),
                defs.Where(item => series.Contains(item.Item1))
                    .Select(item => (item.Item2, report.Series.Select(point => (double)item.Item3(point)).ToArray()))
                    .ToList()),
        ];
    }

    public static IReadOnlyList<ScottPlot.Plot> Cash(
        IReadOnlyList<CashCloseReportDay> days, ReportGrouping grouping, IReadOnlySet<string> series)
    {
        // The x axis and every series below are built from this one ordered list, which keeps
        // values aligned with their bucket starts.
        var groups = days.GroupBy(day => Bucket(day.BusinessDate, grouping))
            .OrderBy(group => group.Key.Start).ToList();

        // Flows are summed over the bucket, while balances come from one end of it: opening from
        // the earliest day, expected and counted from the latest. A bucket whose latest day has no
        // counted cash plots 0 for Contado.
        var defs = new[]
        {
            ("opening", "Apertura", (Func<IGrouping<(DateTime Start, string Label), CashCloseReportDay>, decimal>)(
                group => group.OrderBy(day => day.BusinessDate).First().OpeningCash)),
            ("cashSales", "Ventas en efectivo", group => group.Sum(day => day.CashSales)),
            ("entries", "Entradas", group => group.Sum(day => day.Entries)),
            ("exits", "Salidas", group => group.Sum(day => day.Exits)),
            ("expected", "Esperado", group => group.OrderBy(day => day.BusinessDate).Last().ExpectedCash),
            ("counted", "Contado", group => group.OrderBy(day => day.BusinessDate).Last().CountedCash ?? 0m),
        };

        return [TimeLines(
            "Corte de caja",
            groups.Select(group => (group.Key.Start, group.Key.Label)).ToList(),
            defs.Where(item => series.Contains(item.Item1))
                .Select(item => (item.Item2, groups.Select(group => (double)item.Item3(group)).ToArray()))
                .ToList())];
    }

    public static IReadOnlyList<ScottPlot.Plot> Inventory(
        InventoryReport report, InventoryValueMetric metric, int topN, IReadOnlySet<string> series)
    {
        var plots = new List<ScottPlot.Plot>();
        if (series.Contains("status"))
        {
            plots.Add(Bars(
                "Estado del inventario",
                ["OK", "Bajo mínimo", "En cero"],
                [report.OkCount, report.BelowMinimumCount, report.OutOfStockCount]));
        }

        if (series.Contains("top"))
        {
            var cost = metric == InventoryValueMetric.Cost;
            // The chosen metric drives the ordering, the bar values and the title together. A topN
            // of zero or less leaves Bars with no labels, which gives a titled chart without bars.
            var top = report.Lines.OrderByDescending(line => cost ? line.CostValue : line.RetailValue)
                .Take(topN).ToList();
            plots.Add(Bars(
                cost ? "Mayor valor a costo" : "Mayor valor a precio",
                top.Select(line => line.Name).ToArray(),
                top.Select(line => (double)(cost ? line.CostValue : line.RetailValue)).ToArray()));
        }

        // With neither key enabled, the placeholder keeps the result non-empty.
        return plots.Count > 0 ? plots : [Empty("Inventario")];
    }

    public static IReadOnlyList<ScottPlot.Plot> BestSellers(BestSellersReport report, IReadOnlySet<string> series)
    {
        var defs = new[]
        {
            ("quantity", "Cantidad", (Func<BestSellerLine, decimal>)(line => line.Quantity)),
            ("amount", "Importe", line => line.Amount),
            ("profit", "Utilidad", line => line.Profit),
        };
        // Only the first two enabled series are drawn: bars on the left axis, a line on the right.
        var chosen = defs.Where(item => series.Contains(item.Item1)).Take(2).ToList();
        // Selection follows the fixed table order, not the order the caller enabled the keys. With
        // amount and profit enabled, amount becomes the bars and profit the line. No lines or no
        // enabled series give the placeholder.
        if (report.Lines.Count == 0 || chosen.Count == 0) return [Empty("Productos más vendidos")];

        var plot = new ScottPlot.Plot();
        plot.Title("Productos más vendidos");
        var labels = report.Lines.Select(line => line.Name).ToArray();
        // Bars and line share the positions 0..n-1, so each line point sits over its product's bar
        // and under its category tick.
        var indices = Enumerable.Range(0, labels.Length).Select(index => (double)index).ToArray();
        plot.Add.Bars(indices, report.Lines.Select(line => (double)chosen[0].Item3(line)).ToArray())
            .LegendText = chosen[0].Item2;
        if (chosen.Count == 2)
        {
            RightAxis right = plot.Axes.AddRightAxis();
            // The second series is bound to the right axis so its scale is independent of the bars.
            Scatter line = plot.Add.Scatter(indices, report.Lines.Select(item => (double)chosen[1].Item3(item)).ToArray());
            line.LegendText = chosen[1].Item2;
            line.Axes.YAxis = right;
        }

        ApplyCategoryTicks(plot, labels);
        plot.ShowLegend();
        return [plot];
    }

    public static byte[] Png(ScottPlot.Plot plot)
    {
        // Font.Automatic lets ScottPlot pick fonts able to render the label characters, such as
        // accented Spanish text. It changes the plot object passed in.
        plot.Font.Automatic();
        // Exports always render at a fixed 1100 by 420 pixels.
        return plot.GetImageBytes(1100, 420, ScottPlot.ImageFormat.Png);
    }

    // Shared line builder for every time-axis report chart. The bottom axis uses ScottPlot's date
    // ticker (OADate doubles) rather than TickGenerators.NumericManual because the x spacing here
    // is a real time span (daily/monthly buckets), not a uniform index.
    private static ScottPlot.Plot TimeLines(
        string title, IReadOnlyList<(DateTime Start, string Label)> axis, IReadOnlyList<(string Title, double[] Values)> series)
    {
        // Each values array is expected to hold one entry per axis item. No buckets or no enabled
        // series give the placeholder.
        if (axis.Count == 0 || series.Count == 0) return Empty(title);

        var plot = new ScottPlot.Plot();
        plot.Title(title);
        var xs = axis.Select(item => item.Start.ToOADate()).ToArray();
        foreach (var (label, values) in series)
            plot.Add.Scatter(xs, values).LegendText = label;
        plot.Axes.DateTimeTicksBottom();
        plot.ShowLegend();
        return plot;
    }

    // Shared single-series category bar chart. No legend (one series, the title already names it).
    private static ScottPlot.Plot Bars(string title, string[] labels, double[] values)
    {
        var plot = new ScottPlot.Plot();
        plot.Title(title);
        // With no labels, the plot keeps only its title and lacks the Empty placeholder text.
        // Labels and values are expected to have the same length.
        if (labels.Length == 0) return plot;

        var positions = Enumerable.Range(0, labels.Length).Select(index => (double)index).ToArray();
        plot.Add.Bars(positions, values);
        ApplyCategoryTicks(plot, labels);
        return plot;
    }

    private static void ApplyCategoryTicks(ScottPlot.Plot plot, string[] labels)
    {
        // Category labels sit on manual ticks at 0..n-1; more than six labels are rotated 35 degrees
        // to stay legible, each ending at its tick and running down to the left below the axis.
        var ticks = labels.Select((label, index) => new ScottPlot.Tick(index, Trim(label))).ToArray();
        plot.Axes.Bottom.TickGenerator = new ScottPlot.TickGenerators.NumericManual(ticks);
        plot.Axes.Bottom.TickLabelStyle.Rotation = labels.Length > 6 ? -35 : 0;
        plot.Axes.Bottom.TickLabelStyle.Alignment = ScottPlot.Alignment.MiddleRight;
        // ScottPlot sizes the axis panel for unrotated labels, so rotated ones get room for 22 characters.
        if (labels.Length > 6) plot.Axes.Bottom.MinimumSize = 110;
        // The arguments are left, right, bottom and top margin fractions. The bottom margin grows
        // to 0.25 when labels are rotated.
        plot.Axes.Margins(0.05, 0.05, labels.Length > 6 ? 0.25 : 0.08, 0.15);
    }

    private static ScottPlot.Plot Empty(string title)
    {
        var plot = new ScottPlot.Plot();
        plot.Title(title);
        // The message is placed at the origin and centered, and it is the only plottable in the
        // chart.
        plot.Add.Text("Sin datos para graficar", 0, 0).LabelAlignment = ScottPlot.Alignment.MiddleCenter;
        return plot;
    }

    private static (DateTime Start, string Label) Bucket(DateTime date, ReportGrouping grouping)
    {
        // Any day of a month maps to that month's first day, so all its closings share one bucket.
        if (grouping == ReportGrouping.Month)
            return (new DateTime(date.Year, date.Month, 1), date.ToString("yyyy-MM"));

        if (grouping == ReportGrouping.Week)
        {
            // Weeks start on Monday. DayOfWeek counts Sunday as 0, so Sunday gives offset 6, and
            // Wednesday (3) gives 2, stepping back to that week's Monday.
            var offset = ((int)date.DayOfWeek + 6) % 7;
            var start = date.Date.AddDays(-offset);
            // Week labels carry day and month only, without the year.
            return (start, start.ToString("dd/MM", Es));
        }

        // By default each business date is its own bucket, with the time of day dropped.
        return (date.Date, date.ToString("dd/MM/yyyy", Es));
    }

    /// <summary>
    /// Names over 22 characters become their first 21 plus an ellipsis, so a tick label never
    /// exceeds 22 characters; a 30-character name keeps 21 of them.
    /// </summary>
    private static string Trim(string label) => label.Length <= 22 ? label : label[..21] + "…";
}
