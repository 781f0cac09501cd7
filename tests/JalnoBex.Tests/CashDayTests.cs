/*
 * Exercises the cash day and the sales history end to end. Each test builds a Shop and seeds it
 * with products, an opening float, sales, returns and cash movements through the repository and
 * use cases. It then opens the real forms, sets their private controls through Drive.Field and
 * clicks their buttons. Any step that opens a modal window or message runs inside a Dialogs scope:
 * its Shown list is checked for what appeared, and a handler given to it drives the form that
 * opened. Amounts are compared as the current culture formats them, so the expected strings use
 * :C2 too.
 */
using JalnoBex.Application;
using JalnoBex.Domain;
using JalnoBex.Infrastructure.UI;
using Xunit;

namespace JalnoBex.Tests;

/// <summary>The cash day and the sales history, driven through the windows Form1 opens for them.</summary>
public class CashDayTests
{
    private static readonly DateTime Today = DateTime.Today;

    /// <summary>
    /// Cash sales pass an empty string as the fourth argument and every other method passes a fixed
    /// one; received and card feed the cash and card parts of a mixed payment.
    /// </summary>
    private static Sale Sell(Shop shop, string barcode, decimal quantity, string method = "EFECTIVO", decimal received = 0m, decimal card = 0m) =>
        new ProcessSaleUseCase(shop.Repo).Execute([new SaleItemDto { Barcode = barcode, Quantity = quantity }],
            method, method == "EFECTIVO" ? "" : "1234", received, card);

    /// <summary>
    /// The first eight characters of the sale's Guid in upper case are what the history grid shows
    /// as ShortId and what txtSearchId matches.
    /// </summary>
    private static string Short(Sale sale) => sale.Id.ToString()[..8].ToUpperInvariant();

    [Fact]
    public void The_opening_float_is_asked_on_the_first_show_of_the_day_and_not_again()
    {
        using var shop = new Shop();
        using (var dialogs = new Dialogs(f =>
               {
                   Drive.Field<NumericUpDown>(f, "numOpening").Value = 500m;
                   Drive.Field<Button>(f, "btnSave").PerformClick();
               }))
        using (var counter = shop.OpenCounter(withFloat: false))
        {
            // Opening the counter without a float saved for today brings up exactly one dialog,
            // the float window, which the handler fills with 500 and saves.
            Assert.Equal(["Fondo inicial del día - Posly"], dialogs.Shown);
            Assert.Equal("Fondo inicial del día guardado.", counter.Status);
        }
        Assert.Equal(500m, shop.Repo.GetCashClose(Today).OpeningCash);

        // The float is now stored for today, so a second opening of the counter must show no
        // dialog at all.
        using (var dialogs = new Dialogs())
        using (shop.OpenCounter(withFloat: false))
            Assert.Empty(dialogs.Shown);
    }

    [Fact]
    public void Cash_movements_are_listed_with_the_day_totals_and_refused_once_the_day_has_its_Z()
    {
        using var shop = new Shop();
        shop.Add("7501000000011", "Martillo", 100m, 10m);
        shop.Repo.SaveOpeningCash(Today, 200m);
        Sell(shop, "7501000000011", 1m);
        CashMovementsForm Open() => new(new GetCashMovementsUseCase(shop.Repo), new RegisterCashMovementUseCase(shop.Repo), new GetDailyCashSummaryUseCase(shop.Repo));

        using (var form = Open())
        {
            form.Show();
            foreach (var (exit, amount, concept) in new[] { (false, 150m, "Cambio"), (true, 40m, "Garrafón") })
            {
                Drive.Field<RadioButton>(form, exit ? "rbExit" : "rbEntry").Checked = true;
                Drive.Field<NumericUpDown>(form, "numAmount").Value = amount;
                Drive.Field<TextBox>(form, "txtConcept").Text = concept;
                Drive.Field<Button>(form, "btnRegister").PerformClick();
            }

            var rows = Drive.Field<DataGridView>(form, "dgvMovements").Rows.Cast<DataGridViewRow>()
                .Select(r => $"{r.Cells["Kind"].Value} {r.Cells["Amount"].Value} {r.Cells["Concept"].Value}").OrderBy(r => r);
            // Exits are listed with a negative amount. The rows are sorted because the grid's
            // order is not what is being tested.
            Assert.Equal([$"Entrada {150m:C2} Cambio", $"Salida {-40m:C2} Garrafón"], rows);
            Assert.Equal($"Entradas: {150m:C2}", Drive.Field<Label>(form, "lblEntries").Text);
            Assert.Equal($"Salidas: {40m:C2}", Drive.Field<Label>(form, "lblExits").Text);
            // Expected cash is 200 opening + 100 cash sale + 150 entry - 40 exit = 410.
            Assert.Equal($"Efectivo esperado: {410m:C2}", Drive.Field<Label>(form, "lblExpected").Text);
        }

        // Closing the day with 410 counted gives it its Z, after which the form disables movement
        // entry and the use case refuses new movements.
        new CloseCashDayUseCase(shop.Repo).Execute(Today, 410m);
        using (var closed = Open())
            Assert.False(Drive.Field<GroupBox>(closed, "_registerSection").Enabled);
        Assert.Throws<InvalidOperationException>(() =>
            new RegisterCashMovementUseCase(shop.Repo).Execute(Today, CashMovementKind.Entrada, 10m, "Tarde"));
    }

    [Fact]
    public void Corte_X_shows_the_day_sales_by_payment_with_ticket_counts_movements_and_expected_cash()
    {
        using var shop = new Shop();
        shop.Add("7501000000011", "Martillo", 100m, 10m);
        shop.Add("7501000000028", "Pinzas", 80m, 10m);
        shop.Repo.SaveOpeningCash(Today, 500m);
        Sell(shop, "7501000000011", 1m, received: 100m);
        Sell(shop, "7501000000028", 1m, "TARJETA");
        Sell(shop, "7501000000011", 1m, "MIXTO", received: 70m, card: 30m);
        new RegisterCashMovementUseCase(shop.Repo).Execute(Today, CashMovementKind.Entrada, 20m, "Cambio");
        new RegisterCashMovementUseCase(shop.Repo).Execute(Today, CashMovementKind.Salida, 10m, "Agua");

        using var form = new CashCloseForm(new GetDailyCashSummaryUseCase(shop.Repo), new SaveOpeningCashUseCase(shop.Repo),
            new CloseCashDayUseCase(shop.Repo), CashCutMode.X);

        string Label(string name) => Drive.Field<Label>(form, name).Text;
        // Cash sales are 100 + the 70 cash part of the mixed sale = 170, and card sales are 80 +
        // the 30 card part = 110. The mixed ticket counts in both lines, giving two tickets each.
        Assert.Equal($"Ventas en efectivo: {170m:C2}   (2 tickets)", Label("lblCash"));
        Assert.Equal($"Ventas en tarjeta: {110m:C2}   (2 tickets)", Label("lblCard"));
        Assert.Equal(($"Entradas: {20m:C2}", $"Salidas: {10m:C2}"), (Label("lblEntries"), Label("lblExits")));
        // Expected cash is 500 float + 170 cash sales + 20 entry - 10 exit = 680; card takings do
        // not add to it.
        Assert.Equal($"{680m:C2}", Label("lblExpected"));
    }

    [Fact]
    public void Corte_Z_counts_blind_then_reports_and_saves_and_the_day_refuses_a_new_float()
    {
        using var shop = new Shop();
        shop.Add("7501000000011", "Martillo", 100m, 10m);
        Sell(shop, "7501000000011", 1m);
        CashCloseForm Open() => new(new GetDailyCashSummaryUseCase(shop.Repo), new SaveOpeningCashUseCase(shop.Repo),
            new CloseCashDayUseCase(shop.Repo), CashCutMode.Z);

        // With no float saved, the first Z attempt must stop with a message and save nothing.
        using (var noFloat = Open())
        using (var dialogs = new Dialogs(Dialogs.Ok))
        {
            noFloat.Show();
            Drive.Field<Button>(noFloat, "btnPrimary").PerformClick();
            Assert.Equal(["Guarda el fondo de caja (Corte X o al abrir el día) antes de hacer el Corte Z."], dialogs.Shown);
        }

        shop.Repo.SaveOpeningCash(Today, 500m);
        using var form = Open();
        form.Show();
        var primary = Drive.Field<Button>(form, "btnPrimary");
        // In a Z cut the first click only compares the count with what is expected and reveals the
        // result. Here 500 float + 100 cash sale = 600 expected against 590 counted gives a
        // shortfall of 10.
        Drive.Field<NumericUpDown>(form, "numCounted").Value = 590m;
        primary.PerformClick();
        Assert.Equal($"{600m:C2}", Drive.Field<Label>(form, "lblExpected").Text);
        Assert.Equal($"Faltante  {10m:C2}", Drive.Field<Label>(form, "lblDifference").Text);
        // The second click saves, answered first by Yes and then by Ok; the second text shown is
        // the result message.
        using (var dialogs = new Dialogs(Dialogs.Yes, Dialogs.Ok))
        {
            primary.PerformClick();
            Assert.Equal($"Corte Z guardado. Faltante  {10m:C2}", dialogs.Shown[1]);
        }

        var close = shop.Repo.GetCashClose(Today);
        // The difference is stored as counted minus expected, so 590 - 600 = -10.
        Assert.Equal((true, 590m, -10m), (close.ClosedAt.HasValue, close.CountedCash, close.Difference));
        Assert.Throws<InvalidOperationException>(() => new SaveOpeningCashUseCase(shop.Repo).Execute(Today, 100m));
    }

    [Fact]
    public void Sales_history_finds_tickets_by_date_range_and_id_with_their_lines_and_returned_quantities()
    {
        using var shop = new Shop();
        var hammer = shop.Add("7501000000011", "Martillo", 100m, 10m);
        shop.Add("7501000000028", "Pinzas", 80m, 10m);
        // Yesterday's ticket is written straight through the repository at noon, so today's stock
        // is untouched and the default listing shows only today's two tickets.
        shop.Repo.SaveSaleWithInventory(new Sale(Guid.NewGuid(), Today.AddDays(-1).AddHours(12),
            [new SaleItem(hammer.Id, hammer.Barcode, hammer.Name, 1m, 100m, 50m)], "EFECTIVO", ""), [], []);
        var sale = Sell(shop, "7501000000011", 3m);
        Sell(shop, "7501000000028", 1m);
        new ProcessSaleReturnUseCase(shop.Repo).Execute(sale.Id, [new SaleReturnLineRequest { ProductId = hammer.Id, Quantity = 1m }], true);

        using var form = new SalesHistoryForm(shop.Repo, shop.Settings, new ProcessSaleReturnUseCase(shop.Repo));
        form.Show();
        var tickets = Drive.Field<DataGridView>(form, "dgvSales");
        Assert.Equal(2, tickets.Rows.Count);
        Drive.Field<Button>(form, "btnYesterday").PerformClick();
        Assert.Single(tickets.Rows);
        Drive.Field<Button>(form, "btnToday").PerformClick();
        Drive.Field<TextBox>(form, "txtSearchId").Text = Short(sale);
        Assert.Equal(Short(sale), Assert.Single(tickets.Rows.Cast<DataGridViewRow>()).Cells["ShortId"].Value);
        // Selecting the ticket's cell is what fills dgvDetails with its lines.
        tickets.CurrentCell = tickets.Rows[0].Cells["ShortId"];

        var line = Assert.Single(Drive.Field<DataGridView>(form, "dgvDetails").Rows.Cast<DataGridViewRow>());
        // After one of three hammers is returned, the line keeps its sold quantity of 3 and notes
        // the returned piece in its name. Revenue still includes the full 3 × 100 = 300.
        Assert.Equal(("Martillo  (devuelto 1 pza)", "3 pza"), (line.Cells["Name"].Value, line.Cells["Qty"].Value));
        Assert.Contains($"${300m:N2}", Drive.Field<Label>(form, "lblRevenue").Text);
    }

    [Fact]
    public void A_search_that_leaves_one_ticket_in_the_history_the_toolbar_opens_shows_its_lines_and_allows_its_return()
    {
        using var shop = new Shop();
        shop.Add("7501000000011", "Martillo", 100m, 10m);
        shop.Add("7501000000028", "Pinzas", 80m, 10m);
        Sell(shop, "7501000000011", 1m);
        var sale = Sell(shop, "7501000000028", 2m);
        using var counter = shop.OpenCounter();

        (object?, bool) seen = default;
        // The history is reached through the counter's toolbar. The handler searches by short id,
        // records the only detail line and the state of the return button, then closes the form so
        // the toolbar click can finish.
        using (new Dialogs(f =>
               {
                   Drive.Field<TextBox>(f, "txtSearchId").Text = Short(sale);
                   var lines = Drive.Field<DataGridView>(f, "dgvDetails").Rows.Cast<DataGridViewRow>();
                   seen = (lines.SingleOrDefault()?.Cells["Name"].Value, Drive.Field<Button>(f, "btnReturn").Enabled);
                   f.Close();
               }))
            Drive.Field<ToolStripButton>(counter.Main, "btnViewSales").PerformClick();

        Assert.Equal(("Pinzas", true), seen);
    }

    [Fact]
    public void A_ticket_is_returned_in_parts_restoring_stock_when_chosen_with_a_cash_withdrawal_each_time()
    {
        using var shop = new Shop();
        shop.Add("7501000000011", "Martillo", 100m, 10m);
        var sale = Sell(shop, "7501000000011", 3m);
        using var form = new SalesHistoryForm(shop.Repo, shop.Settings, new ProcessSaleReturnUseCase(shop.Repo));
        form.Show();
        var returnButton = Drive.Field<Button>(form, "btnReturn");
        var refunds = new List<string>();

        foreach (var (all, restore) in new[] { (false, true), (true, false) })
        {
            using var dialogs = new Dialogs(f =>
            {
                if (all) Drive.Button(f, "Devolver todo").PerformClick();
                else Drive.Field<DataGridView>(f, "dgvLines").Rows[0].Cells["Return"].Value = "1";
                Drive.Field<CheckBox>(f, "chkRestoreStock").Checked = restore;
                refunds.Add(Drive.Field<Label>(f, "lblRefund").Text);
                Drive.Button(f, "Confirmar devolución").PerformClick();
            });
            returnButton.PerformClick();
            Assert.Equal([$"Devolución ticket {Short(sale)} - Posly"], dialogs.Shown);
        }

        // The refunds are 1 × 100, then the remaining 2 × 100.
        Assert.Equal([$"Reembolso: {100m:C2}", $"Reembolso: {200m:C2}"], refunds);
        // Stock is 10 - 3 sold + 1 restored = 8. The second return left stock alone, so the count
        // stays at 8.
        Assert.Equal(8m, shop.Repo.GetByBarcode("7501000000011").Stock);
        // With all three pieces returned, the ticket has nothing left to give back, so its return
        // button is disabled.
        Assert.False(returnButton.Enabled);
        var withdrawals = new GetCashMovementsUseCase(shop.Repo).Execute(Today);
        Assert.All(withdrawals, m => Assert.Equal((CashMovementKind.Salida, $"Devolución ticket {Short(sale)}"), (m.Kind, m.Concept)));
        // Each partial return adds its own cash exit with the refund amount, giving two
        // withdrawals of 100 and 200.
        Assert.Equal([100m, 200m], withdrawals.Select(m => m.Amount).OrderBy(a => a));
    }

    [Fact]
    public void A_reprint_previews_the_ticket_text_and_prints_it_without_a_drawer_pulse()
    {
        using var shop = new Shop();
        shop.Add("7501000000011", "Martillo", 100m, 10m);
        using var printer = new Printer(shop.Settings);
        var sale = Sell(shop, "7501000000011", 2m, received: 500m);
        using var form = new SalesHistoryForm(shop.Repo, shop.Settings, new ProcessSaleReturnUseCase(shop.Repo));
        form.Show();

        string preview = "", status = "";
        using (new Dialogs(f =>
               {
                   preview = Drive.Field<TextBox>(f, "txtPreview").Text;
                   Drive.Button(f, "Imprimir").PerformClick();
                   status = Drive.Field<Label>(f, "lblStatus").Text;
                   f.Close();
               }))
            typeof(DataGridView).GetMethod("OnCellDoubleClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .Invoke(Drive.Field<DataGridView>(form, "dgvSales"), [new DataGridViewCellEventArgs(1, 0)]);

        // The preview must be exactly the formatter's text for the sale, under the shop's ticket
        // profile.
        Assert.Equal(TicketFormatter.GenerateTicketText(sale, shop.Settings.GetTicketProfile()), preview);
        Assert.Equal("Ticket enviado a la impresora.", status);
        var text = Printer.Latin1.GetString(printer.Next());
        Assert.Contains("Ferretería Prueba", text);
        // 500 received for 2 × 100 leaves change, so the printed text carries the change line.
        Assert.Contains("CAMBIO:", text);
        // ESC p is the ESC/POS drawer pulse; a reprint must not open the drawer.
        Assert.DoesNotContain("\x1b\x70", text);
    }
}
