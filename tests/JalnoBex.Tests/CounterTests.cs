/*
 * Drives the counter's main window end to end. Each test fills a fresh data folder through Shop,
 * opens Form1 the way startup does, then types and scans into private controls reached by
 * reflection and reads the cart grid and status bar back. Modal windows opened by the code under
 * test are answered by a Dialogs instance. It must be created before the action that opens them,
 * because that action blocks until they close. Drive reaches private fields and raises key events,
 * Counter wraps the main window's controls, and Printer listens on loopback and collects each
 * ticket's raw bytes.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using JalnoBex.Application;
using JalnoBex.Domain;
using JalnoBex.Infrastructure.Persistence;
using JalnoBex.Infrastructure.UI;
using Xunit;
using WinApp = System.Windows.Forms.Application;

namespace JalnoBex.Tests;

/// <summary>The counter jobs, driven through the main window as StartupForm builds it.</summary>
public class CounterTests
{
    [Fact]
    public void A_name_lists_matches_a_scanned_barcode_joins_the_cart_and_a_badge_is_refused()
    {
        using var shop = new Shop();
        shop.Add("7501000000011", "Martillo de uña", 120m, 10m);
        shop.Add("7501000000028", "Martillo de bola", 150m, 5m);
        using var counter = shop.OpenCounter();

        // Setting the text runs the search. Both products contain the word, so the results grid
        // holds two rows although the typed word is lower case.
        counter.Box.Text = "martillo";
        var results = counter.Grid("dgvSearch");
        Assert.Equal(2, results.Rows.Count);
        // Painting the grid into a bitmap runs its drawing code with the results loaded, so an
        // exception while painting fails the test.
        results.DrawToBitmap(new Bitmap(results.Width, results.Height), new Rectangle(Point.Empty, results.Size));
        // A scanned barcode adds its product to the active cart with quantity 1. The code shaped
        // like an employee number is then refused with a status message and leaves the cart as it
        // was.
        counter.Scan("7501000000028");
        counter.Scan("FS000001");

        Assert.Equal([("7501000000028", "1")], counter.CartLines());
        Assert.Equal("Ese código es una credencial de empleado.", counter.Status);
    }

    [Fact]
    public void Carts_keep_their_lines_up_to_five_and_the_sixth_is_refused()
    {
        using var shop = new Shop();
        shop.Add("7501000000011", "Martillo", 120m, 10m);
        shop.Add("7501000000028", "Pinzas", 80m, 10m);
        using var counter = shop.OpenCounter();

        // Scan, plus, plus, minus leaves the first cart's hammer at 1 + 1 + 1 - 1 = 2.
        counter.Scan("7501000000011");
        counter.Click("btnPlus");
        counter.Click("btnPlus");
        counter.Click("btnMinus");
        // Four new carts make five, and the last one created is active, so the pliers go into the
        // fifth.
        for (var i = 0; i < 4; i++) counter.Click("btnNewCart");
        counter.Scan("7501000000028");
        // The sixth request is refused with a message box, answered OK, and the tab count stays at
        // five.
        using (var dialogs = new Dialogs(Dialogs.Ok))
        {
            counter.Click("btnNewCart");
            Assert.Equal(["Solo puedes tener hasta 5 ventas en espera al mismo tiempo."], dialogs.Shown);
        }
        var tabs = Drive.Field<TabControl>(counter.Main, "tabsCarts");
        Assert.Equal(5, tabs.TabPages.Count);

        // F6 moves to the next cart and wraps. From the fifth it reaches the first (hammer, 2),
        // and four more presses come back to the fifth.
        Drive.Key(counter.Main, Keys.F6);
        Assert.Equal([("7501000000011", "2")], counter.CartLines());
        for (var i = 0; i < 4; i++) Drive.Key(counter.Main, Keys.F6);
        Assert.Equal([("7501000000028", "1")], counter.CartLines());

        // Closing asks for confirmation, answered Yes. With the fifth cart gone the fourth becomes
        // active, as the status shows.
        using (new Dialogs(Dialogs.Yes)) counter.Click("btnCloseCart");
        Assert.Equal(4, tabs.TabPages.Count);
        Assert.Equal("Cerrada. Activa: Venta 4", counter.Status);
        counter.Scan("7501000000028");
        // Clearing also confirms first, then empties the fourth cart. F6 from the last of four
        // wraps to the first, whose hammer line survived every switch.
        using (new Dialogs(Dialogs.Yes)) counter.Click("btnClearCart");
        Assert.Empty(counter.CartLines());
        Drive.Key(counter.Main, Keys.F6);
        Assert.Equal([("7501000000011", "2")], counter.CartLines());
    }

    [Fact]
    public void A_kilogram_product_asks_its_quantity_and_steps_by_a_tenth()
    {
        using var shop = new Shop();
        shop.Add("7501000000035", "Clavo a granel", 60m, 10m, UnitOfMeasure.Kilogramo);
        using var counter = shop.OpenCounter();

        // Scanning a kilogram product opens a modal quantity window. The answer sets its private
        // numeric field to 1.5 and accepts it, and exactly one window must appear.
        using (var dialogs = new Dialogs(f =>
               {
                   Drive.Field<NumericUpDown>(f, "_numQty").Value = 1.5m;
                   f.DialogResult = DialogResult.OK;
               }))
        {
            counter.Scan("7501000000035");
            Assert.Single(dialogs.Shown);
        }
        Assert.Equal([("7501000000035", "1.5")], counter.CartLines());
        // The plus button steps a kilogram line by 0.1, so 1.5 becomes 1.6 and the subtotal is 60
        // × 1.6 = 96.00.
        counter.Click("btnPlus");
        Assert.Equal([("7501000000035", "1.6")], counter.CartLines());
        Assert.Equal(96.00m, Convert.ToDecimal(counter.Grid("dgvCart").Rows[0].Cells["Subtotal"].Value));
    }

    [Fact]
    public void Checkout_in_cash_with_a_discount_saves_the_sale_lowers_stock_and_empties_the_cart()
    {
        using var shop = new Shop();
        // Price 100 and stock 10. Scanning twice makes one line of 2, subtotal 200.
        var hammer = shop.Add("7501000000011", "Martillo", 100m, 10m);
        using var counter = shop.OpenCounter();
        counter.Scan("7501000000011");
        counter.Scan("7501000000011");

        string change = "", breakdown = "";
        // The checkout answer picks discount option 1 with value 10, which takes 20 off 200 (a
        // percentage), and types 500 received. It reads the change labels before confirming, then
        // confirms. The second answer acknowledges the message that follows.
        using (var dialogs = new Dialogs(f =>
               {
                   Drive.Field<ComboBox>(f, "cboTicketDiscount").SelectedIndex = 1;
                   Drive.Field<NumericUpDown>(f, "numTicketDiscount").Value = 10m;
                   Drive.Field<TextBox>(f, "txtReceived").Text = "500";
                   change = Drive.Field<Label>(f, "lblChange").Text;
                   breakdown = Drive.Field<Label>(f, "lblChangeBreakdown").Text;
                   Drive.Field<Button>(f, "btnConfirm").PerformClick();
               }, Dialogs.Ok))
        {
            // With no printer configured the sale still closes, and the message that follows
            // carries the ticket text, so it contains the total line.
            Drive.Key(counter.Main, Keys.F5);
            Assert.StartsWith("No hay impresora térmica configurada.", dialogs.Shown[1]);
            Assert.Contains("TOTAL:", dialogs.Shown[1]);
        }

        // Total 200 - 20 = 180, so 500 - 180 = 320 change. That breaks into one 200 bill, one 100
        // bill and a 20 remainder that is not given as a bill.
        Assert.Equal($"${320m:N2}", change);
        Assert.Equal($"1 × $200   1 × $100   Resto: ${20m:N2}", breakdown);
        Assert.Equal($"Venta cobrada. Cambio: ${320m:N2}", counter.Status);
        Assert.Empty(counter.CartLines());
        // One sale is stored with its discount; stock drops 10 - 2 = 8 with a single sale movement
        // of -2.
        var sale = Assert.Single(shop.Repo.GetSalesHistory());
        Assert.Equal((180m, 20m, "EFECTIVO"), (sale.Total, sale.DiscountAmount, sale.PaymentMethod));
        Assert.Equal(8m, shop.Repo.GetByBarcode("7501000000011").Stock);
        var movement = Assert.Single(shop.Repo.GetStockMovements(hammer.Id, null, null, StockMovementKind.Venta));
        Assert.Equal(-2m, movement.QuantityDelta);
    }

    [Fact]
    public void A_weighed_line_past_the_cents_is_charged_by_card_and_in_exact_cash_at_its_total_in_cents()
    {
        using var shop = new Shop();
        // 25.50 per kilogram times 0.333 kg is 8.4915, which both payments charge as 8.49.
        shop.Add("7501000000035", "Queso a granel", 25.50m, 10m, UnitOfMeasure.Kilogramo);
        using var counter = shop.OpenCounter();
        var payments = new Action<Form>[]
        {
            f =>
            {
                Drive.Field<RadioButton>(f, "rbCard").Checked = true;
                Drive.Field<TextBox>(f, "txtCardRef").Text = "4321";
            },
            f => { }, // the received box already holds the total
        };

        // Each round scans the weighed line through its quantity window, then pays: once by card
        // with a reference, once in cash with the received amount left as the window filled it in.
        foreach (var pay in payments)
        {
            using (new Dialogs(f =>
                   {
                       Drive.Field<NumericUpDown>(f, "_numQty").Value = 0.333m;
                       f.DialogResult = DialogResult.OK;
                   }))
                counter.Scan("7501000000035");
            using (new Dialogs(f => { pay(f); Drive.Field<Button>(f, "btnConfirm").PerformClick(); }, Dialogs.Ok))
                Drive.Key(counter.Main, Keys.F5);
        }

        Assert.Empty(counter.CartLines());
        var sales = shop.Repo.GetSalesHistory().OrderBy(s => s.PaymentMethod).ToList();
        // Ordered by method, cash comes before card. Both totals are 8.49 with no change due, so
        // the prefilled cash amount matched the rounded total.
        Assert.Equal([("EFECTIVO", 8.49m, 0m), ("TARJETA", 8.49m, 0m)], sales.Select(s => (s.PaymentMethod, s.Total, s.Change)));
    }

    [Fact]
    public void A_serial_scan_while_the_payment_window_is_open_stays_out_of_the_cart_and_the_sale()
    {
        using var shop = new Shop();
        shop.Add("7501000000011", "Martillo", 100m, 10m);
        shop.Add("7501000000028", "Pinzas", 80m, 10m);
        using var counter = shop.OpenCounter();
        // The private serial-port handler is called by reflection with a null sender and the code,
        // as a scanner on the serial line would deliver it.
        var serial = typeof(Form1).GetMethod("OnSerialBarcode", BindingFlags.NonPublic | BindingFlags.Instance)!;
        counter.Scan("7501000000011");

        // The serial scan arrives while the modal checkout window is open. The sale then holds
        // only the hammer (100), and the pliers' stock stays at 10.
        using (new Dialogs(f =>
               {
                   serial.Invoke(counter.Main, [null, "7501000000028"]);
                   Drive.Field<Button>(f, "btnConfirm").PerformClick();
               }, Dialogs.Ok))
            Drive.Key(counter.Main, Keys.F5);

        Assert.Equal(100m, Assert.Single(shop.Repo.GetSalesHistory()).Total);
        Assert.Equal(10m, shop.Repo.GetByBarcode("7501000000028").Stock);
        // The same call after the window has closed does add the pliers, to the now empty cart.
        serial.Invoke(counter.Main, [null, "7501000000028"]);
        Assert.Equal([("7501000000028", "1")], counter.CartLines());
    }

    [Fact]
    public void Checkout_refuses_short_cash_a_card_without_reference_and_a_discount_not_below_the_subtotal()
    {
        using var data = new TestData();
        // The checkout window is built directly for a subtotal of 100. Its private fields are set
        // and confirm is clicked three times, each refusal answered by one OK.
        using var form = new CheckoutForm(100m);
        form.Show();
        var confirm = Drive.Field<Button>(form, "btnConfirm");
        using var dialogs = new Dialogs(Dialogs.Ok, Dialogs.Ok, Dialogs.Ok);

        // 50 received against 100 leaves 50 short.
        Drive.Field<TextBox>(form, "txtReceived").Text = "50";
        confirm.PerformClick();
        // Card is chosen but the reference box is left empty.
        Drive.Field<RadioButton>(form, "rbCard").Checked = true;
        confirm.PerformClick();
        Drive.Field<RadioButton>(form, "rbCash").Checked = true;
        // Back to cash with enough received. Discount option 2 with value 100 equals the subtotal
        // (a fixed amount), and that is not below it.
        Drive.Field<ComboBox>(form, "cboTicketDiscount").SelectedIndex = 2;
        Drive.Field<NumericUpDown>(form, "numTicketDiscount").Value = 100m;
        Drive.Field<TextBox>(form, "txtReceived").Text = "100";
        confirm.PerformClick();

        Assert.Equal(
        [
            $"El efectivo no alcanza. Faltan ${50m:N2}.",
            "Por seguridad, introduce los últimos 4 dígitos o folio de la terminal para pagos con tarjeta.",
            "El descuento del ticket debe ser menor al subtotal."
        ], dialogs.Shown);
        // None of the refusals accepted the window.
        Assert.NotEqual(DialogResult.OK, form.DialogResult);
    }

    [Fact]
    public void The_ticket_reaches_the_network_printer_with_the_drawer_pulse_only_for_cash_and_mixed()
    {
        using var shop = new Shop();
        shop.Add("7501000000011", "Martillo", 100m, 10m);
        // Printer writes the network printer settings and the business name into the shop's
        // settings before the counter opens.
        using var printer = new Printer(shop.Settings);
        using var counter = shop.OpenCounter();
        var payments = new (string Method, Action<Form> Pay)[]
        {
            ("EFECTIVO", f => Drive.Field<TextBox>(f, "txtReceived").Text = "100"),
            ("TARJETA", f =>
            {
                Drive.Field<RadioButton>(f, "rbCard").Checked = true;
                Drive.Field<TextBox>(f, "txtCardRef").Text = "4321";
            }),
            ("MIXTO", f =>
            {
                // Mixed: option 2 with 10 takes 10 off the 100 total. 50 goes on card and 60 in
                // cash against the remaining 40, leaving 20 change.
                Drive.Field<ComboBox>(f, "cboTicketDiscount").SelectedIndex = 2;
                Drive.Field<NumericUpDown>(f, "numTicketDiscount").Value = 10m;
                Drive.Field<RadioButton>(f, "rbMixed").Checked = true;
                Drive.Field<TextBox>(f, "txtCardAmount").Text = "50";
                Drive.Field<TextBox>(f, "txtCardRef").Text = "9999";
                Drive.Field<TextBox>(f, "txtReceived").Text = "60";
            }),
        };

        foreach (var (method, pay) in payments)
        {
            counter.Scan("7501000000011");
            // Only the checkout window appears, because with a printer reachable no printer
            // message follows.
            using (var dialogs = new Dialogs(f => { pay(f); Drive.Field<Button>(f, "btnConfirm").PerformClick(); }))
            {
                counter.Click("btnCheckout");
                Assert.Single(dialogs.Shown);
            }
            // The bytes of one connection are read as Latin-1, so each byte becomes one character.
            // The ticket ends with a fixed byte sequence and holds the drawer sequence except for
            // the card sale.
            var bytes = printer.Next();
            var text = Printer.Latin1.GetString(bytes);
            Assert.Contains("Ferretería Prueba", text);
            Assert.Contains("1 pza Martillo", text);
            Assert.Contains("TOTAL:", text);
            Assert.EndsWith("\x1b\x64\x03\x1d\x56\x42\x00", text);
            Assert.Equal(method != "TARJETA", text.Contains("\x1b\x70\x00\x19\xfa"));
        }
        var sales = shop.Repo.GetSalesHistory();
        // One sale per method, and the mixed one totals 90 with 20 change.
        Assert.Equal(["EFECTIVO", "MIXTO", "TARJETA"], sales.Select(s => s.PaymentMethod).OrderBy(m => m));
        Assert.Equal((90m, 20m), sales.Where(s => s.PaymentMethod == "MIXTO").Select(s => (s.Total, s.Change)).Single());
    }
}

/// <summary>A fresh data folder with its repositories, and the main window built over it.</summary>
internal sealed class Shop : IDisposable
{
    /// <summary>
    /// TestData gives the shop its own data folder and database context; disposing the shop
    /// disposes it.
    /// </summary>
    private readonly TestData _data = new();

    public Shop()
    {
        var db = _data.NewContext();
        Repo = new SqliteProductRepository(db);
        Settings = new SqliteAppSettingsStore(db);
    }

    public SqliteProductRepository Repo { get; }
    public SqliteAppSettingsStore Settings { get; }

    public Product Add(string barcode, string name, decimal price, decimal stock, UnitOfMeasure unit = UnitOfMeasure.Pieza)
    {
        // Cost is set to half the price, so a product priced at 100 costs 50.
        var product = new Product(Guid.NewGuid(), barcode, name, price / 2, price, stock, unit);
        Repo.Save(product);
        return product;
    }

    /// <summary>As StartupForm: admin ensured, trial read, admin logged in, Form1 shown. The day's
    /// float is saved first unless asked, so no prompt stops the counter.</summary>
    public Counter OpenCounter(bool withFloat = true)
    {
        if (withFloat) Repo.SaveOpeningCash(DateTime.Today, 0m);
        new EnsureAdminUserUseCase(new SqliteUserRepository(new SqliteDbContext())).Execute();
        var admin = new AuthenticateUserUseCase(new SqliteUserRepository(new SqliteDbContext())).ExecuteCredentials("admin", "Admin123!");
        // Form1 gets the startup arguments, a subscription service and the logged-in admin. The
        // 300 ms pump lets its startup messages run before any test touches it.
        var main = new Form1(["--no-seed"], new LocalSubscriptionService(), admin);
        main.Show();
        Drive.Pump(300);
        return new Counter(main);
    }

    public void Dispose() => _data.Dispose();
}

/// <summary>
/// Reaches the main window's private controls by field name. Every member reads them fresh, so it
/// always follows whichever cart is active.
/// </summary>
internal sealed class Counter(Form1 main) : IDisposable
{
    public Form1 Main { get; } = main;
    public TextBox Box => Drive.Field<TextBox>(Main, "txtBuscador");
    public string Status => Drive.Field<ToolStripStatusLabel>(Main, "lblStatus").Text;
    public DataGridView Grid(string name) => Drive.Field<DataGridView>(Main, name);
    public void Click(string button) => Drive.Field<Button>(Main, button).PerformClick();

    public void Scan(string code)
    {
        // Scanning means typing the code into the search box and raising Enter on it, the same
        // path a typed code takes.
        Box.Text = code;
        Drive.Key(Box, Keys.Enter);
    }

    /// <summary>
    /// Each cart row becomes its Barcode and Qty cell values as text, in grid order. Qty keeps
    /// decimals such as 1.5 for weighed lines.
    /// </summary>
    public List<(string, string)> CartLines() => Grid("dgvCart").Rows.Cast<DataGridViewRow>()
        .Select(row => (Convert.ToString(row.Cells["Barcode"].Value)!, Convert.ToString(row.Cells["Qty"].Value)!)).ToList();

    public void Dispose() => Main.Dispose();
}

internal static class Drive
{
    /// <summary>
    /// Reads a private instance field by name. A wrong name fails with a NullReferenceException and
    /// a wrong type with an InvalidCastException.
    /// </summary>
    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    /// <summary>Raises the control's KeyDown as a key press would.</summary>
    public static void Key(Control target, Keys key) =>
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, [new KeyEventArgs(key)]);

    public static Button Button(Control root, string text) => All(root).OfType<Button>().First(b => b.Text == text);

    private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>Types a path into Mono's file dialog and confirms it.</summary>
    public static void PickFile(Form dialog, string path)
    {
        All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        All(dialog).OfType<Button>().First(b => b.Text is "Open" or "Save").PerformClick();
    }

    /// <summary>
    /// Runs the message loop for the given wall-clock time in 10 ms steps, so timers, posted calls
    /// and the layout of a just-shown window get processed.
    /// </summary>
    public static void Pump(int milliseconds)
    {
        var end = DateTime.Now.AddMilliseconds(milliseconds);
        while (DateTime.Now < end)
        {
            WinApp.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>A message box's text, or any other window's title.</summary>
    public static string Text(Form form) =>
        form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string ?? form.Text;
}

/// <summary>Answers, in order, the modal windows that open while it lives (one left unanswered is
/// cancelled) and keeps their texts.</summary>
internal sealed class Dialogs : IDisposable
{
    /// <summary>
    /// Answers are used in the order windows are first seen; once the queue is empty, further
    /// windows get Cancel.
    /// </summary>
    private readonly Queue<Action<Form>> _answers;
    /// <summary>
    /// Each window is handled once, since HashSet.Add returns false for one already seen.
    /// </summary>
    private readonly HashSet<Form> _seen = [];
    /// <summary>
    /// A WinForms timer ticks on the UI thread, and a modal window runs its own message loop, so
    /// ticks keep coming while the code under test is blocked in ShowDialog.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 30 };
    /// <summary>
    /// Holds the first failure of an answer, which Dispose rethrows.
    /// </summary>
    private Exception? _error;

    public Dialogs(params Action<Form>[] answers)
    {
        _answers = new Queue<Action<Form>>(answers);
        _timer.Tick += (_, _) =>
        {
            foreach (var form in WinApp.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && _seen.Add(f)).ToList())
            {
                // The text is recorded when the window is found, so Shown lists windows in the
                // order they appeared even if an answer fails.
                Shown.Add(Drive.Text(form));
                var answer = _answers.Count > 0 ? _answers.Dequeue() : f => f.DialogResult = DialogResult.Cancel;
                // Answered from the loop rather than inside the tick, so a window it opens is seen too.
                form.BeginInvoke((Action)(() =>
                {
                    // A failing answer still cancels its window so the blocked ShowDialog returns;
                    // only the first exception is kept.
                    try { answer(form); }
                    catch (Exception ex) { _error ??= ex; form.DialogResult = DialogResult.Cancel; }
                }));
            }
        };
        _timer.Start();
    }

    public List<string> Shown { get; } = [];
    public static void Ok(Form form) => form.DialogResult = DialogResult.OK;
    public static void Yes(Form form) => form.DialogResult = DialogResult.Yes;
    public void Dispose()
    {
        _timer.Dispose();
        // A failed answer surfaces here, at the end of the using block, wrapping the exception the
        // answer threw.
        if (_error != null) throw new InvalidOperationException("Una respuesta falló.", _error);
    }
}

/// <summary>A network ticket printer on 127.0.0.1: each connection's bytes, in order.</summary>
internal sealed class Printer : IDisposable
{
    public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
    /// <summary>
    /// Port 0 lets the system choose a free loopback port, which is read back from LocalEndpoint
    /// after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// Holds finished tickets, one byte array per connection, handed from the accept task to Next.
    /// </summary>
    private readonly BlockingCollection<byte[]> _jobs = new();

    public Printer(SqliteAppSettingsStore settings)
    {
        // The listener must start before its port can be read and written to the settings.
        _listener.Start();
        var peripherals = settings.GetPeripheralSettings();
        peripherals.PrinterTransport = PrinterTransport.Network;
        peripherals.NetworkHost = "127.0.0.1";
        peripherals.NetworkPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
        settings.SavePeripheralSettings(peripherals);
        var profile = settings.GetTicketProfile();
        profile.BusinessName = "Ferretería Prueba";
        settings.SaveTicketProfile(profile);
        // Accepts one connection at a time and reads it until the client closes, so each job is
        // one whole ticket. Stop in Dispose makes the blocking accept throw, and the catches turn
        // that into the end of the task.
        Task.Run(() =>
        {
            try
            {
                while (true)
                {
                    using var client = _listener.AcceptTcpClient();
                    using var buffer = new MemoryStream();
                    client.GetStream().CopyTo(buffer);
                    _jobs.Add(buffer.ToArray());
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        });
    }

    /// <summary>
    /// Waits up to five seconds for the next ticket, and otherwise fails the test with a timeout.
    /// </summary>
    public byte[] Next() => _jobs.TryTake(out var job, 5000) ? job : throw new TimeoutException("No llegó ningún ticket.");

    public void Dispose() => _listener.Stop();
}
