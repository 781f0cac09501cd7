// Issue 7: gross profit, the reports window and its exports, each driven through its window as Form1 opens it,
// over a shop whose sales, returns, cash movements and closed day were made through the program's use cases.
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Text;
using ClosedXML.Excel;
using JalnoBex.Application;
using JalnoBex.Domain;
using JalnoBex.Infrastructure.Persistence;
using JalnoBex.Infrastructure.UI;
using Xunit;

namespace JalnoBex.Tests;

public class ReportsTests
{
    /// <summary>
    /// Both dates are fixed once when the class loads, so the shop's sales and every expected
    /// period share the same day. Yesterday is simply the calendar day before, so it may fall in
    /// another week or month, which two tests allow for.
    /// </summary>
    private static readonly DateTime Today = DateTime.Today;
    private static readonly DateTime Yesterday = Today.AddDays(-1);

    /// <summary>
    /// Yesterday: 3 hammers (cost 60, price 120) in cash. Today: opening 500; hammers and nails in cash, paint by
    /// card, nails and tape mixed (30 by card); one box of nails returned from today's first ticket and one hammer
    /// from yesterday's ticket; an entry of 100 and an exit of 40; the day closed with 900 counted.
    /// </summary>
    private sealed class Shop : IDisposable
    {
        /// <summary>
        /// TestData owns the database behind Db, and disposing the shop disposes it, so its
        /// contexts and windows must not be used after that.
        /// </summary>
        private readonly TestData _data = new();
        public readonly SqliteDbContext Db;
        public readonly SqliteProductRepository Repo;
        public readonly SqliteAppSettingsStore Settings;
        public readonly Sale OldSale;

        public Shop()
        {
            Db = _data.NewContext();
            Repo = new SqliteProductRepository(Db);
            Settings = new SqliteAppSettingsStore(Db);
            var add = new AddProductUseCase(Repo, new LocalSubscriptionService());
            add.Execute(new Product(Guid.NewGuid(), "7501", "Martillo", 60m, 120m, 50m, minStock: 5m));
            add.Execute(new Product(Guid.NewGuid(), "7502", "Clavos", 30m, 35m, 100m));
            add.Execute(new Product(Guid.NewGuid(), "7503", "Pintura", 200m, 250m, 4m, minStock: 5m));
            add.Execute(new Product(Guid.NewGuid(), "7504", "Cinta", 10m, 20m, 10m));
            add.Execute(new Product(Guid.NewGuid(), "7505", "Brocha", 15m, 30m, 0m));
            add.Execute(new Product(Guid.NewGuid(), "7506", "Lija", 2m, 5m, 20m));

            // ProcessSaleUseCase dates a sale now; yesterday's is saved the same way through the repository.
            var hammer = Repo.GetByBarcode("7501")!;
            // A fixed hour inside yesterday, the same instant given to its stock movement below.
            var when = Yesterday.AddHours(11);
            // Three hammers at price 120 and cost 60: 360 sold at a cost of 180, the figures the
            // Ayer view expects.
            OldSale = new Sale(Guid.NewGuid(), when, [new SaleItem(hammer.Id, "7501", "Martillo", 3m, 120m, 60m)], "EFECTIVO", "", 400m);
            // RecordSale takes the entity's stock from 50 to 47 before it is saved, matching the
            // movement's before, change and after values of 50, -3 and 47.
            hammer.RecordSale(3m);
            Repo.SaveSaleWithInventory(OldSale, [hammer],
                [StockMovementFactory.Create(hammer, StockMovementKind.Venta, 50m, -3m, 47m, OldSale.Id, "", when)]);

            // Only today gets an opening amount, so yesterday's cash-close row shows $0.00 opening
            // and stays Abierto.
            new SaveOpeningCashUseCase(Repo).Execute(Today, 500m);
            var sell = new ProcessSaleUseCase(Repo);
            // The first ticket is 2 hammers (240) and 3 nails (105), 345 in cash. With the card
            // paint (250) and the mixed ticket (70 + 20 = 90, split 60 cash and 30 card), today
            // sells 685: 405 in cash and 280 by card.
            var first = sell.Execute([Item("7501", 2), Item("7502", 3)], "EFECTIVO", "", 500m);
            sell.Execute([Item("7503", 1)], "TARJETA", "1234", 0m, 250m);
            sell.Execute([Item("7502", 2), Item("7504", 1)], "MIXTO", "9", 60m, 30m);
            var returns = new ProcessSaleReturnUseCase(Repo);
            // Both returns restore stock. A box of nails (35) comes back from today's ticket and a
            // hammer (120) from yesterday's, 155 in all, and the reports count both on today's
            // date.
            returns.Execute(first.Id, [new SaleReturnLineRequest { ProductId = Repo.GetByBarcode("7502")!.Id, Quantity = 1m }], true);
            returns.Execute(OldSale.Id, [new SaleReturnLineRequest { ProductId = hammer.Id, Quantity = 1m }], true);
            var cash = new RegisterCashMovementUseCase(Repo);
            // The entry adds 100 to the expected cash, and the exit of 40 joins the 155 of returns
            // in today's exits of 195.
            cash.Execute(Today, CashMovementKind.Entrada, 100m, "Cambio");
            cash.Execute(Today, CashMovementKind.Salida, 40m, "Garrafón");
            // Counting 900 against an expected 500 + 405 + 100 - 195 = 810 leaves the difference
            // of 90 that the cash-close report shows.
            new CloseCashDayUseCase(Repo).Execute(Today, 900m);
        }

        public ReportsForm OpenReports()
        {
            var form = new ReportsForm(new ReportsUseCase(new SqliteReportReader(Db)), Settings);
            form.Show();
            // DoEvents lets the window's load and first refresh run, so grids and charts are
            // filled before a test reads them.
            System.Windows.Forms.Application.DoEvents();
            return form;
        }

        public void Dispose() => _data.Dispose();

        private static SaleItemDto Item(string barcode, decimal quantity) => new() { Barcode = barcode, Quantity = quantity };
    }

    [Fact]
    public void Gross_profit_window_shows_today_yesterday_week_and_a_range_with_returns_subtracted()
    {
        using var shop = new Shop();
        // The gross-profit window works on the repository directly, not through the report reader
        // that ReportsForm uses.
        using var form = new GrossProfitReportForm(new GetGrossProfitSummaryUseCase(shop.Repo));
        form.Show();

        // Today: 685 sold less 155 returned (a box of nails and yesterday's hammer), at cost 480 less 90.
        AssertProfit(form, 530m, 390m, 140m, 26.42m);
        Click(form, "Ayer");
        // Yesterday alone shows 360 sold, 180 cost, 180 profit and a 50 % margin. No returns
        // appear, because the hammer came back today.
        AssertProfit(form, 360m, 180m, 180m, 50m);
        Click(form, "Esta semana");
        // ((int)DayOfWeek + 6) % 7 counts the days since Monday (Monday 0, Sunday 6), so the week
        // includes yesterday on every day but Monday. It then adds both days: 890 sold, 570 cost,
        // 320 profit, 320 / 890 = 35.96 %.
        if (Yesterday >= Today.AddDays(-(((int)Today.DayOfWeek + 6) % 7)))
            AssertProfit(form, 890m, 570m, 320m, 35.96m);
        else
            AssertProfit(form, 530m, 390m, 140m, 26.42m);
        // The first date picker in control order is moved three days before yesterday, which
        // widens the range to take in both days whatever the week.
        Find<DateTimePicker>(form, c => true).Value = Yesterday.AddDays(-3);
        AssertProfit(form, 890m, 570m, 320m, 35.96m);
    }

    [Fact]
    public void Sales_summary_groups_by_day_week_and_month_and_its_series_change_the_chart()
    {
        using var shop = new Shop();
        using var form = shop.OpenReports();
        Period(form, Yesterday, Today);

        Assert.Equal([Yesterday.ToString("yyyy-MM-dd"), Today.ToString("yyyy-MM-dd")], Rows(form).Select(row => row[0]));
        // Four tickets: one yesterday and three today. Bruto is 360 + 685 = 1,045, and less 155 of
        // returns Neto is 890. Cash 360 + 405 = 765 and card 250 + 30 = 280 are ticket payments,
        // with no returns taken off.
        Assert.Equal("4", Total(form, "Tickets"));
        Assert.Equal("$1,045.00", Total(form, "Bruto"));
        Assert.Equal("$155.00", Total(form, "Devoluciones"));
        Assert.Equal("$890.00", Total(form, "Neto"));
        Assert.Equal("$765.00", Total(form, "Efectivo"));
        Assert.Equal("$280.00", Total(form, "Tarjeta"));
        // Today's row after its date reads tickets, gross, discounts, returns, net, cash and card.
        Assert.Equal(["3", "$685.00", "$0.00", "$155.00", "$530.00", "$405.00", "$280.00"], Rows(form)[1].Skip(1));

        // Index 1 groups by week, with keys containing "-W". Index 2 groups by month, one row per
        // calendar month touched, and the totals do not change with the grouping.
        Named<ComboBox>(form, "cmbGrouping").SelectedIndex = 1;
        Assert.All(Rows(form), row => Assert.Contains("-W", row[0]));
        Named<ComboBox>(form, "cmbGrouping").SelectedIndex = 2;
        Assert.Equal(Today.ToString("yyyy-MM"), Rows(form).Last()[0]);
        Assert.Equal(Yesterday.Month == Today.Month ? 1 : 2, Rows(form).Length);
        Assert.Equal("$890.00", Total(form, "Neto"));

        // Hiding the gross series must change the picture, and showing it again must give back
        // identical PNG bytes, so the drawing has to be deterministic.
        var chart = Charts(form);
        Named<CheckBox>(form, "chk_gross").Checked = false;
        Assert.NotEqual(chart, Charts(form));
        Named<CheckBox>(form, "chk_gross").Checked = true;
        Assert.Equal(chart, Charts(form));
    }

    [Fact]
    public void Sales_detail_marks_a_return_of_a_ticket_sold_outside_the_period()
    {
        using var shop = new Shop();
        using var form = shop.OpenReports();
        Choose(form, "Ventas con detalle");
        Period(form, Today, Today);

        var rows = Rows(form);
        // Today's three tickets give five lines, plus one for yesterday's hammer returned today.
        // That ticket lies outside the period, so its row is marked with " *" after the first
        // eight characters of its id in upper case.
        Assert.Equal(6, rows.Length);
        var outside = Assert.Single(rows, row => row[0].EndsWith(" *"));
        Assert.Equal(shop.OldSale.Id.ToString()[..8].ToUpperInvariant() + " *", outside[0]);
        // From the product name on, the outside row shows nothing sold in the period, the unit
        // price, no amount, and one returned worth 120.
        Assert.Equal(["Martillo", "0", "$120.00", "$0.00", "1", "$120.00"], outside.Skip(3));
        // Columns 4, 7 and 8 hold quantity, returned quantity and returned amount: the first
        // ticket's nails show 3 sold with one box (35) returned.
        Assert.Contains(rows, row => row[3] == "Clavos" && row[4] == "3" && row[7] == "1" && row[8] == "$35.00");
        Assert.Equal("$530.00", Total(form, "Neto"));
    }

    [Fact]
    public void Cash_close_report_shows_the_closed_day_with_expected_counted_and_difference()
    {
        using var shop = new Shop();
        using var form = shop.OpenReports();
        Choose(form, "Corte de caja");
        Period(form, Yesterday, Today);

        var rows = Rows(form);
        // Yesterday has no opening, no movements and no count. Its expected cash equals its 360 of
        // cash sales, counted and difference stay blank, and the day is still open.
        Assert.Equal(["$0.00", "$360.00", "$0.00", "$0.00", "$0.00", "$0.00", "$360.00", "", "", "Abierto"], rows[0].Skip(1));
        // Today's exits of 195 are the 40 exit plus 155 of returns, which also get their own
        // column. The expected 810 leaves card sales out, and the count of 900 gives a difference
        // of 90.
        Assert.Equal(["$500.00", "$405.00", "$280.00", "$100.00", "$195.00", "$155.00", "$810.00", "$900.00", "$90.00", "Cerrado"],
            rows[1].Skip(1));
        Assert.Equal("2", Total(form, "Días"));
        Assert.Equal("$155.00", Total(form, "Salidas por devolución"));
    }

    [Fact]
    public void Inventory_report_values_stock_at_cost_or_retail_and_charts_status_and_top()
    {
        using var shop = new Shop();
        using var form = shop.OpenReports();
        Choose(form, "Inventario");

        // Stock after the sales and restored returns is hammer 46, nails 96, paint 3, tape 9,
        // brush 0, sandpaper 20. Paint is under its minimum of 5 and the brush sits at zero.
        Assert.Equal("6", Total(form, "Productos"));
        Assert.Equal(("4", "1", "1"), (Total(form, "OK"), Total(form, "Bajo mínimo"), Total(form, "En cero")));
        // At cost: 46×60 + 96×30 + 3×200 + 9×10 + 20×2 = 6,370. At price: 46×120 + 96×35 + 3×250 +
        // 9×20 + 20×5 = 9,910.
        Assert.Equal("$6,370.00", Total(form, "Valor a costo"));
        Assert.Equal("$9,910.00", Total(form, "Valor a precio"));
        Assert.Equal("Bajo mínimo", Rows(form).Single(row => row[1] == "Pintura")[10]);
        // There are two charts, status then top products. Changing the metric must redraw the
        // second, and unchecking chk_status leaves one.
        Assert.Equal(2, Charts(form).Length);

        var retail = Charts(form)[1];
        Named<ComboBox>(form, "cmbMetric").SelectedIndex = 1;
        Assert.NotEqual(retail, Charts(form)[1]);
        Named<CheckBox>(form, "chk_status").Checked = false;
        Assert.Single(Charts(form));

        // Past six products the names are rotated, and drawn in full below the plot rather than over it.
        var eight = new InventoryReport { Lines = Enumerable.Range(1, 8).Select(i => new InventoryReportLine { Name = "Producto número " + i, CostValue = i }).ToList() };
        // Eight lines with values 1 to 8 and the "top" selection give a single chart.
        var top = ReportCharts.Inventory(eight, InventoryValueMetric.Cost, 8, new ReadOnlySet<string>(["top"])).Single();
        using var image = new Bitmap(new MemoryStream(ReportCharts.Png(top)));
        // Scanning starts 8 pixels under the data area. A pixel row with any dark pixel counts as
        // text, and the names drawn in full need more than 50 such rows.
        var below = (int)top.RenderManager.LastRender.DataRect.Bottom + 8;
        var textRows = Enumerable.Range(below, image.Height - below)
            .Count(y => Enumerable.Range(0, image.Width).Any(x => image.GetPixel(x, y).GetBrightness() < 0.5f));
        Assert.True(textRows > 50, $"{textRows} rows of names below the plot");
    }

    [Fact]
    public void Best_sellers_rank_net_of_returns_by_amount_quantity_and_profit()
    {
        using var shop = new Shop();
        using var form = shop.OpenReports();
        Choose(form, "Productos más vendidos");
        Period(form, Today, Today);

        // Net of today's returns: paint 250 (profit 50), nails 4 for 140 (profit 20), hammer 1 for 120 (profit 60).
        Assert.Equal(["Pintura", "Clavos", "Martillo", "Cinta"], Rows(form).Select(row => row[1]));
        // Index 1 ranks by quantity and index 2 by profit. Utilidad neta sums 50 + 20 + 60 + 10 =
        // 140.
        Named<ComboBox>(form, "cmbRankBy").SelectedIndex = 1;
        Assert.Equal(["Clavos", "4", "$140.00", "$20.00"], Rows(form)[0].Skip(1));
        Named<ComboBox>(form, "cmbRankBy").SelectedIndex = 2;
        Assert.Equal(["Martillo", "1", "$120.00", "$60.00"], Rows(form)[0].Skip(1));
        Assert.Equal("$140.00", Total(form, "Utilidad neta"));
    }

    [Fact]
    public void Reports_window_remembers_its_options_and_refuses_a_period_over_the_limit()
    {
        using var shop = new Shop();
        // The first window's choices are stored through the shop's settings store, and the second
        // window, opened on the same store, reads them back.
        using (var form = shop.OpenReports())
        {
            Choose(form, "Productos más vendidos");
            Named<NumericUpDown>(form, "nudTopN").Value = 7;
            Named<ComboBox>(form, "cmbRankBy").SelectedIndex = 2;
            Named<CheckBox>(form, "chk_amount").Checked = false;
            form.Close();
        }

        using (var form = shop.OpenReports())
        {
            Assert.Equal("Productos más vendidos", Named<ComboBox>(form, "cmbReport").Text);
            Assert.Equal(7m, Named<NumericUpDown>(form, "nudTopN").Value);
            Assert.Equal("Utilidad", Named<ComboBox>(form, "cmbRankBy").Text);
            Assert.False(Named<CheckBox>(form, "chk_amount").Checked);
            // chk_profit, which the first window left alone, is still checked.
            Assert.True(Named<CheckBox>(form, "chk_profit").Checked);

            // A start 367 days back is refused with the message, an empty grid and Excel export
            // disabled. A start 366 days back is accepted.
            Named<DateTimePicker>(form, "dtpStart").Value = Today.AddDays(-367);
            Assert.Equal($"El periodo no puede ser mayor a {ReportsUseCase.MaxRangeDays} días.", Named<Label>(form, "lblStatus").Text);
            Assert.Empty(Rows(form));
            Assert.False(Named<Button>(form, "btnExcel").Enabled);
            Named<DateTimePicker>(form, "dtpStart").Value = Today.AddDays(-366);
            // The wider range also takes in yesterday's ticket, but still only four products were
            // ever sold, so a Top N of 7 shows four rows.
            Assert.Equal(4, Rows(form).Length);
        }
    }

    [Fact]
    public void Export_writes_the_report_on_screen_to_xlsx_and_pdf()
    {
        using var shop = new Shop();
        // The business name is saved in the ticket profile before the window opens, for the PDF
        // heading checked below.
        var profile = shop.Settings.GetTicketProfile();
        profile.BusinessName = "Ferretería Luna";
        shop.Settings.SaveTicketProfile(profile);
        using var form = shop.OpenReports();
        Choose(form, "Corte de caja");
        Period(form, Yesterday, Today);
        // This unique folder under the temp path is removed in finally even when an assertion
        // fails.
        var folder = Path.Combine(Path.GetTempPath(), "jalnobex-export-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var xlsx = Path.Combine(folder, "corte.xlsx");
            SaveThroughDialog(xlsx, Named<Button>(form, "btnExcel"));
            using (var book = new XLWorkbook(xlsx))
            {
                Assert.Equal(["Totales", "Detalle", "Graficas"], book.Worksheets.Select(sheet => sheet.Name));
                var totals = book.Worksheet("Totales");
                Assert.Equal("Corte de caja", totals.Cell(1, 1).GetString());
                // The six totals land in column 2 of rows 4 to 9 of the Totales sheet, in the
                // grid's order.
                Assert.Equal(Rows(form, "dgvTotals").Select(row => row[1]),
                    Enumerable.Range(4, 6).Select(row => totals.Cell(row, 2).GetString()));
                var detail = book.Worksheet("Detalle");
                // Row 3 of Detalle holds today's row, cell for cell across the grid's 11 columns.
                Assert.Equal(Rows(form)[1], Enumerable.Range(1, 11).Select(column => detail.Cell(3, column).GetString()));
                Assert.Single(book.Worksheet("Graficas").Pictures);
            }

            // The PDF carries the business name, the totals and every row shown (pdftotext, from poppler-utils).
            var pdf = Path.Combine(folder, "corte.pdf");
            SaveThroughDialog(pdf, Named<Button>(form, "btnPdf"));
            // pdftotext -layout writes the text to standard output ("-") and keeps each table row
            // on one line, so captions, values and row cells can be matched line by line.
            using var text = Process.Start(new ProcessStartInfo("pdftotext", $"-layout \"{pdf}\" -")
                { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 })!;
            var lines = text.StandardOutput.ReadToEnd().Split('\n');
            Assert.Contains(lines, line => line.Trim() == "Ferretería Luna");
            Assert.All(Rows(form, "dgvTotals"), total => Assert.Contains(lines, line => line.Contains(total[0]) && line.TrimEnd().EndsWith(total[1])));
            // Each detail row is found as a line that starts with its date and a space and
            // contains its status.
            Assert.All(Rows(form), row => Assert.Contains(lines, line => line.TrimStart().StartsWith(row[0] + " ") && line.Contains(row[^1])));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void Gross_profit_and_sales_summary_agree_after_a_ticket_discount_and_a_partial_return()
    {
        using var data = new TestData();
        var db = data.NewContext();
        var repo = new SqliteProductRepository(db);
        new AddProductUseCase(repo, new LocalSubscriptionService())
            .Execute(new Product(Guid.NewGuid(), "1", "Taladro", 600m, 1000m, 5m));
        // Two drills at 1000 are paid with 2000 in cash, and the 100 in the last argument is what
        // the summary reports as discounts.
        var sale = new ProcessSaleUseCase(repo).Execute([new SaleItemDto { Barcode = "1", Quantity = 2m }], "EFECTIVO", "", 2000m, 0m, 100m);
        new ProcessSaleReturnUseCase(repo).Execute(sale.Id,
            [new SaleReturnLineRequest { ProductId = repo.GetByBarcode("1")!.Id, Quantity = 1m }], restoreStock: false);

        var profit = new GetGrossProfitSummaryUseCase(repo).Execute(Today, Today);
        var summary = new ReportsUseCase(new SqliteReportReader(db)).SalesSummary(Today, Today, ReportGrouping.Day);

        // Sold is 950: 2000, less the 100 discount, less 950 returned, which is the drill's 1000
        // minus half the discount. Cost is 600, since the returned drill's cost is taken out.
        Assert.Equal((950m, 600m), (profit.TotalSold, profit.TotalCost));
        Assert.Equal((2000m, 100m, 950m, 950m), (summary.Gross, summary.Discounts, summary.Returns, summary.Net));
    }

    [Fact]
    public void A_return_after_the_period_is_left_out_of_it_and_a_return_inside_stays_on_its_ticket()
    {
        using var shop = new Shop();
        var reports = new ReportsUseCase(new SqliteReportReader(shop.Db));

        // Today's return of yesterday's hammer falls outside this period, so the ticket shows 3
        // hammers for 360, nothing returned and net 360.
        var yesterday = reports.SalesDetail(Yesterday, Yesterday, ReportGrouping.Day);
        var line = Assert.Single(yesterday.Lines);
        Assert.Equal((3m, 360m, 0m, false), (line.Quantity, line.Amount, line.ReturnedQuantity, line.SaleOutsidePeriod));
        Assert.Equal((0m, 360m), (yesterday.Summary.Returns, yesterday.Summary.Net));

        // With both days in range the old ticket is inside the period, so no row is marked outside
        // and the return stays on that ticket's line as 1 for 120.
        var both = reports.SalesDetail(Yesterday, Today, ReportGrouping.Day);
        Assert.DoesNotContain(both.Lines, item => item.SaleOutsidePeriod);
        Assert.Equal((1m, 120m), (both.Lines[0].ReturnedQuantity, both.Lines[0].ReturnedAmount));
    }

    private static void AssertProfit(Form form, decimal sold, decimal cost, decimal profit, decimal margin)
    {
        // Expected figures use the current culture's currency (C2) and number (N2) formats, the
        // same culture the labels are compared under.
        Assert.Equal(sold.ToString("C2"), Amount(form, "Total vendido"));
        Assert.Equal(cost.ToString("C2"), Amount(form, "Costo total vendido"));
        Assert.Equal(profit.ToString("C2"), Amount(form, "Ganancia neta"));
        Assert.Equal(margin.ToString("N2") + " %", Amount(form, "Margen"));
    }

    /// <summary>The value label beside a caption in GrossProfitReportForm's two-column tables.</summary>
    private static string Amount(Control root, string caption)
    {
        var label = Find<Label>(root, c => c.Text == caption);
        // The caption and its value share a row of a TableLayoutPanel, and the value sits in
        // column 1 of that row.
        var table = (TableLayoutPanel)label.Parent;
        return table.GetControlFromPosition(1, table.GetRow(label)).Text;
    }

    /// <summary>Answers Mono's save dialog with a full path once it opens, as a user typing it would.</summary>
    private static void SaveThroughDialog(string path, Button export)
    {
        // A Windows Forms timer ticks on the UI thread, so it keeps firing inside the modal loop
        // that PerformClick enters when the export opens its dialog.
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            var dialog = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal);
            if (dialog is null) return;
            // The timer is stopped before the dialog is answered, so a later tick cannot answer it
            // twice.
            timer.Stop();
            Drive.PickFile(dialog, path);
        };
        timer.Start();
        export.PerformClick();
        // The test expects the file to be written by the time PerformClick returns.
        Assert.True(File.Exists(path));
    }

    private static void Choose(Form form, string report)
    {
        var combo = Named<ComboBox>(form, "cmbReport");
        // IndexOf gives -1 for a name not in the list, which clears the selection rather than
        // failing here.
        combo.SelectedIndex = combo.Items.IndexOf(report);
    }

    private static void Period(Form form, DateTime start, DateTime end)
    {
        // Each picker change reloads the report, and setting the start last makes the final reload
        // cover the requested period.
        Named<DateTimePicker>(form, "dtpEnd").Value = end;
        Named<DateTimePicker>(form, "dtpStart").Value = start;
    }

    /// <summary>
    /// Cells are cast to string, so every grid cell must already hold formatted text; any other
    /// value type throws.
    /// </summary>
    private static string[][] Rows(Form form, string grid = "dgvDetail") =>
        Named<DataGridView>(form, grid).Rows.Cast<DataGridViewRow>()
            .Select(row => row.Cells.Cast<DataGridViewCell>().Select(cell => (string)cell.Value).ToArray()).ToArray();

    /// <summary>
    /// A caption missing from the totals grid, or shown twice, makes Single fail the test.
    /// </summary>
    private static string Total(Form form, string name) => Rows(form, "dgvTotals").Single(row => row[0] == name)[1];

    /// <summary>The chart images on screen, as PNG text, so two states of the charts can be compared.</summary>
    private static string[] Charts(Form form) =>
        Named<FlowLayoutPanel>(form, "pnlCharts").Controls.OfType<PictureBox>().Select(box =>
        {
            using var stream = new MemoryStream();
            box.Image.Save(stream, ImageFormat.Png);
            return Convert.ToBase64String(stream.ToArray());
        }).ToArray();

    private static void Click(Control root, string text) => Find<Button>(root, c => c.Text == text).PerformClick();

    /// <summary>
    /// Single fails when the name is missing or is used by two controls of that type.
    /// </summary>
    private static T Named<T>(Control root, string name) where T : Control => All(root).OfType<T>().Single(c => c.Name == name);

    /// <summary>
    /// First takes the earliest match in All's order: a parent before its children, and children in
    /// Controls order.
    /// </summary>
    private static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
        All(root).OfType<T>().First(match);

    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));
}
