/*
 * Catalogue jobs as the counter window joins them: sample catalogue, registering with a photo, special
 * prices charged at the counter, stock audit, Kárdex, hiding products, inventory with its Excel export,
 * CSV import and the purchase suggestion, each over a fresh data folder and driven through the
 * windows' own controls; then the rules they rest on (trial cap, CSV rows, special-price refusals).
 */
using System.Reflection;
using System.Text;
using ClosedXML.Excel;
using JalnoBex.Application;
using JalnoBex.Domain;
using JalnoBex.Infrastructure.Persistence;
using JalnoBex.Infrastructure.UI;
using Xunit;

namespace JalnoBex.Tests;

/// <summary>
/// Runs each catalogue job against a real counter window. Form1 is opened as the admin sees it,
/// then driven by pressing its buttons, menus and context menus and by setting its private controls
/// through reflection. Repo() opens a fresh repository each time and checks what was saved. Modal
/// windows are answered by a Dialogs script, which must be built before the action that opens them.
/// The last tests call the use cases and the pricing window directly, with no counter.
/// </summary>
public class CatalogTests
{
    [Fact]
    public void Sample_catalogue_is_offered_once_and_loads_150_products()
    {
        using (var data = new TestData())
        {
            // The offer window is answered with Continuar; no other modal is scripted, so any
            // further window would be closed and reported as unexpected.
            var dialogs = new Dialogs().On<SeedOfferForm>(f => Press(f, "Continuar"));
            using var form = dialogs.Run(() => OpenCounter());
            // The sample loads 150 products, and the count of initial-load movements matches it.
            Assert.Equal(150, Repo().GetTotalCount());
            Assert.Equal(150, Repo().GetStockMovements(null, null, null, StockMovementKind.CargaInicial).Count);
        }
        using (var data = new TestData())
        {
            // The first open passes --no-seed and disposes the counter at once; the second open
            // passes no arguments at all.
            OpenCounter("--no-seed").Dispose();
            // The refusal is remembered: an empty catalogue is not offered the sample again.
            using var form = new Dialogs().Run(() => OpenCounter());
            Assert.Equal(0, Repo().GetTotalCount());
            // The flag behind the remembered refusal is checked directly in the settings store.
            Assert.True(new SqliteAppSettingsStore(new SqliteDbContext()).IsSeedOfferCompleted());
        }
    }

    [Fact]
    public void Registered_product_keeps_its_photo_and_its_initial_load()
    {
        using var data = new TestData();
        var photo = Path.Combine(data.Folder, "foto.png");
        // A blank 300 by 200 PNG is written to the test folder for the photo picker to return.
        using (var bitmap = new Bitmap(300, 200)) bitmap.Save(photo, System.Drawing.Imaging.ImageFormat.Png);
        using var form = OpenCounter("--no-seed");

        new Dialogs()
            .On<AddProductForm>(f =>
            {
                F<TextBox>(f, "txtBarcode").Text = "7509999000011";
                F<TextBox>(f, "txtName").Text = "Taladro 20V";
                F<NumericUpDown>(f, "numCostPrice").Value = 800m;
                F<NumericUpDown>(f, "numRetailPrice").Value = 1250m;
                F<NumericUpDown>(f, "numStock").Value = 4m;
                // Elegir opens a file window, which the next On<Form> step answers with the photo
                // path through Drive.PickFile.
                Press(f, "Elegir");
            })
            .On<Form>(f => Drive.PickFile(f, photo))
            .On<AddProductForm>(f => Press(f, "Guardar Producto"))
            .OnBox("OK", "registrado")
            .Run(() => Menu(form, "Registrar producto..."));

        var product = Repo().GetByBarcode("7509999000011");
        // The stored image is checked only by its two leading bytes, against a fixed pair.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, product.Image!.Take(2));
        var grid = Search(form, "Taladro");
        Assert.Equal(1, grid.Rows.Count);
        // A first cell that is not the shared placeholder means the row shows the product's own
        // picture.
        Assert.NotSame(ProductImages.Placeholder, grid.Rows[0].Cells[0].Value);
        // Registering with stock 4 gives exactly one initial-load movement, going from 0 to 4.
        var load = Assert.Single(new GetStockMovementsUseCase(Repo()).Execute(product.Id));
        Assert.Equal((StockMovementKind.CargaInicial, 0m, 4m, 4m), (load.Kind, load.QuantityBefore, load.QuantityDelta, load.QuantityAfter));
    }

    [Fact]
    public void Special_prices_set_in_the_editor_are_charged_at_the_counter()
    {
        using var data = new TestData();
        Add("7501234567890", "Martillo", 60m, 120m, 20m);
        using var form = OpenCounter("--no-seed");
        Search(form, "Martillo");

        // The script opens Precios especiales, sets 10 percent off ending in three days and a
        // wholesale price of 90 from 3 units, accepts, then saves the product.
        new Dialogs()
            .On<AddProductForm>(f => Press(f, "Precios especiales..."))
            .On<ProductPricingForm>(f =>
            {
                F<ComboBox>(f, "_kind").SelectedIndex = (int)DiscountKind.Percent;
                F<NumericUpDown>(f, "_value").Value = 10m;
                F<CheckBox>(f, "_hasEnd").Checked = true;
                F<DateTimePicker>(f, "_end").Value = DateTime.Today.AddDays(3);
                F<CheckBox>(f, "_hasWholesale").Checked = true;
                F<NumericUpDown>(f, "_wholesale").Value = 90m;
                F<NumericUpDown>(f, "_minQty").Value = 3m;
                Press(f, "Aceptar");
            })
            .On<AddProductForm>(f => Press(f, "Guardar Cambios"))
            .OnBox("OK", "actualizado")
            .Run(() => ContextMenu(form, "Editar Datos del Producto"));

        var cart = F<DataGridView>(form, "dgvCart");
        Search(form, "Martillo");
        // Double-clicking the search row adds one unit to the cart: 120 less 10 percent is 108.
        Raise(F<DataGridView>(form, "dgvSearch"), "OnDoubleClick");
        Assert.Equal(108.00m, cart.Rows[0].Cells["Price"].Value);
        // The cart row is made current, then Añadir 1 is pressed twice, taking the quantity from 1
        // to 3.
        cart.CurrentCell = cart.Rows[0].Cells[1];
        Press(form, "Añadir 1");
        Press(form, "Añadir 1");
        // At 3 units the wholesale price of 90 applies, and the 10 percent still comes off it: 90
        // less 9 is 81.
        Assert.Equal(81.00m, cart.Rows[0].Cells["Price"].Value);
        // The sale use case charges the same price: 3 units at 81 make 243.
        var sale = new ProcessSaleUseCase(Repo()).Execute([new SaleItemDto { Barcode = "7501234567890", Quantity = 3m }], "EFECTIVO", "", 300m);
        Assert.Equal(243.00m, sale.Total);
    }

    [Fact]
    public void Stock_audit_saves_the_count_and_an_audit_movement()
    {
        using var data = new TestData();
        var product = Add("7501234567890", "Martillo", 60m, 120m, 10m);
        using var form = OpenCounter("--no-seed");
        Search(form, "Martillo");

        // The count is set to 7. The confirmation quoting 10 to 7 is answered Yes, then the
        // success message is answered OK.
        new Dialogs()
            .On<AdjustStockForm>(f =>
            {
                F<NumericUpDown>(f, "numNewStock").Value = 7m;
                Press(f, "Confirmar Ajuste (Auditoría)");
            })
            .OnBox("Yes", "de 10 pza a 7 pza")
            .OnBox("OK", "auditado")
            .Run(() => ContextMenu(form, "Auditar / Ajustar Stock"));

        Assert.Equal(7m, Repo().GetByBarcode(product.Barcode).Stock);
        var audit = Assert.Single(Repo().GetStockMovements(product.Id, null, null, StockMovementKind.AjusteAuditoria));
        // The single audit movement records the drop: before 10, delta -3, after 7.
        Assert.Equal((10m, -3m, 7m, "Ajuste de auditoría"), (audit.QuantityBefore, audit.QuantityDelta, audit.QuantityAfter, audit.Notes));
    }

    [Fact]
    public void Kardex_filters_movements_by_kind_code_and_dates()
    {
        using var data = new TestData();
        var hammer = Add("7501234567890", "Martillo", 60m, 120m, 10m);
        Add("7501234567891", "Pinzas", 40m, 80m, 5m);
        // Adjusting the hammer to 8 adds a third movement to the two initial loads.
        new AdjustStockUseCase(Repo()).Execute(hammer.Barcode, 8m);
        using var form = OpenCounter("--no-seed");
        var counts = new List<string>();

        new Dialogs()
            .On<KardexForm>(f =>
            {
                // On opening, before any filter, the label counts all three movements.
                counts.Add(F<Label>(f, "lblCount").Text);
                var kinds = F<ComboBox>(f, "cboKind");
                kinds.SelectedIndex = 3; // Carga Inicial
                F<TextBox>(f, "txtBarcode").Text = hammer.Barcode;
                Press(f, "Consultar");
                // Kind Carga Inicial together with the hammer's code leaves only its initial load.
                counts.Add(F<Label>(f, "lblCount").Text + " " + F<DataGridView>(f, "dgv").Rows[0].Cells["Kind"].Value);
                // A closing date of yesterday excludes every movement, since all of them were
                // recorded today.
                F<DateTimePicker>(f, "dtpTo").Value = DateTime.Today.AddDays(-1);
                Press(f, "Consultar");
                counts.Add(F<Label>(f, "lblCount").Text);
                Press(f, "Cerrar");
            })
            .Run(() => Menu(form, "Historial de movimientos (Kárdex)..."));

        Assert.Equal(new[] { "3 movimientos", "1 movimiento Carga Inicial", "0 movimientos" }, counts);
    }

    [Fact]
    public void Hidden_products_leave_search_and_hiding_all_empties_the_carts()
    {
        using var data = new TestData();
        Add("7501234567890", "Martillo", 60m, 120m, 10m);
        Add("7501234567891", "Pinzas", 40m, 80m, 5m);
        using var form = OpenCounter("--no-seed");
        Search(form, "Martillo");
        // The context menu acts on the current search row and asks for a confirmation that names
        // the product.
        new Dialogs().OnBox("Yes", "Martillo").Run(() => ContextMenu(form, "Quitar del mostrador"));
        Assert.Equal(0, Search(form, "Martillo").Rows.Count);

        // Pinzas goes into the first cart. F7 opens another cart session, and Pinzas goes into
        // that one too, so two sessions hold lines before everything is hidden.
        Search(form, "Pinzas");
        Raise(F<DataGridView>(form, "dgvSearch"), "OnDoubleClick");
        Press(form, "Nueva venta (F7)");
        Raise(F<DataGridView>(form, "dgvSearch"), "OnDoubleClick");
        new Dialogs().OnBox("Yes", "Ocultar todo").Run(() => Menu(form, "Ocultar todo el inventario..."));

        // Hiding everything leaves no active product, empties the visible cart and every stored
        // session, and clears search results.
        Assert.Empty(Repo().ListActive());
        Assert.Equal(0, F<DataGridView>(form, "dgvCart").Rows.Count);
        Assert.All(F<List<CartSession>>(form, "_cartSessions"), s => Assert.Empty(s.Lines));
        Assert.Equal(0, Search(form, "Pinzas").Rows.Count);
    }

    [Fact]
    public void Inventory_filters_colours_counts_and_exports_the_visible_rows()
    {
        using var data = new TestData();
        // Cable is at 0 of its minimum 50, Cinta at 3 of 5, Cincel at 9 of 2, and Martillo has
        // stock 4 with no minimum.
        Add("7501", "Cable THW", 6m, 11m, 0m, min: 50m);
        Add("7502", "Cinta aislar", 8m, 15m, 3m, min: 5m);
        Add("7503", "Cincel", 30m, 45m, 9m, min: 2m);
        Add("7504", "Martillo", 60m, 120m, 4m);
        var file = Path.Combine(data.Folder, "inventario.xlsx");
        using var form = OpenCounter("--no-seed");
        string summary = "";
        var colours = new List<Color>();

        new Dialogs()
            .On<InventoryForm>(f =>
            {
                // Typing ci filters as the text changes and matches Cinta aislar and Cincel
                // despite their capital C. Cable is out of view, hence 0 agotado(s) in the
                // summary.
                F<TextBox>(f, "txtSearch").Text = "ci";
                summary = F<Label>(f, "lblSummary").Text;
                // Row colours are read in grid order.
                colours.AddRange(F<DataGridView>(f, "dgv").Rows.Cast<DataGridViewRow>().Select(r => r.DefaultCellStyle.BackColor));
                Press(f, "Exportar Excel");
            })
            .On<Form>(f => Drive.PickFile(f, file))
            .OnBox("OK", "exportado correctamente")
            .On<InventoryForm>(f => Press(f, "Cerrar"))
            .Run(() => Menu(form, "Inventario (F8)..."));

        Assert.Equal("2 de 4 producto(s) · 0 agotado(s) · 1 bajo mínimo", summary);
        // Cincel comes first on white. Cinta, below its minimum, comes second in the warning
        // colour.
        Assert.Equal(new[] { Color.White, UiTheme.StockWarn }, colours);
        using var book = new XLWorkbook(file);
        var sheet = book.Worksheet("Inventario");
        // A header plus the two visible rows ends at row 3, so the export holds only what the
        // filter shows.
        Assert.Equal(3, sheet.LastRowUsed()!.RowNumber());
        // Row 2 holds Cincel's code and name, with its stock of 9 in column 4.
        Assert.Equal(("7503", "Cincel", 9d), (sheet.Cell(2, 1).GetString(), sheet.Cell(2, 2).GetString(), sheet.Cell(2, 4).GetDouble()));
        // Cable, at zero stock, gets the danger colour when a fresh inventory window is filtered
        // to it.
        Assert.Equal(UiTheme.StockDanger, InventoryRowColour("Cable"));
    }

    [Fact]
    public void Csv_import_refuses_a_file_with_a_bad_row_and_loads_a_good_one()
    {
        using var data = new TestData();
        // The bad file differs from the good one only in its second row: cost 30 against retail
        // 22, and stock 10 instead of 1.5.
        var bad = Csv(data, "bad.csv", "7501,Cinta,8.50,15,20,Pieza,5,30", "7502,Clavos,30,22,10,Kilogramo,2,5");
        var good = Csv(data, "good.csv", "7501,Cinta,8.50,15,20,Pieza,5,30", "7502,Clavos,22,30,1.5,Kilogramo,2,5");
        using var form = OpenCounter("--no-seed");

        var dialogs = new Dialogs().On<Form>(f => Drive.PickFile(f, bad)).OnBox("OK", "línea 3");
        dialogs.Run(() => Menu(form, "Importar productos (CSV)..."));
        // Seen[0] is the file window and Seen[1] is the message box text.
        Assert.Contains("No se importó ningún producto", dialogs.Seen[1]);
        // The valid first row was not saved either, so a refused file imports nothing.
        Assert.Equal(0, Repo().GetTotalCount());

        new Dialogs().On<Form>(f => Drive.PickFile(f, good)).OnBox("OK", "2 productos")
            .Run(() => Menu(form, "Importar productos (CSV)..."));
        var loads = Repo().GetStockMovements(null, null, null, StockMovementKind.CargaInicial);
        // Each imported product gets an initial-load movement noted Importación CSV, with its
        // stock as the after quantity, including the fractional 1.5.
        Assert.Equal(new[] { ("7501", 20m, "Importación CSV"), ("7502", 1.5m, "Importación CSV") },
            loads.OrderBy(m => m.Barcode).Select(m => (m.Barcode, m.QuantityAfter, m.Notes)));
        Assert.Equal(UnitOfMeasure.Kilogramo, Repo().GetByBarcode("7502").Unit);
    }

    [Fact]
    public void Purchase_suggestion_lists_what_to_order_and_exports_it()
    {
        using var data = new TestData();
        // Cable is out of stock and has a comma in its name. Clavos holds 1.5 kg against a minimum
        // of 2. Martillo holds 9, above its minimum of 2, so it is not suggested.
        Add("7501", "Cable, THW", 6m, 11m, 0m, min: 50m, desired: 200m);
        Add("7502", "Clavos", 22m, 30m, 1.5m, UnitOfMeasure.Kilogramo, 2m, 5m);
        Add("7503", "Martillo", 60m, 120m, 9m, min: 2m, desired: 10m);
        var file = Path.Combine(data.Folder, "sugerido.csv");
        using var form = OpenCounter("--no-seed");
        string summary = "";

        new Dialogs()
            .On<PurchaseSuggestionForm>(f =>
            {
                summary = F<Label>(f, "lblSummary").Text;
                Press(f, "Exportar CSV");
            })
            .On<Form>(f => Drive.PickFile(f, file))
            .OnBox("OK", "CSV exportado")
            .On<PurchaseSuggestionForm>(f => Press(f, "Cerrar"))
            .Run(() => Menu(form, "Sugerido de compra..."));

        // The amount to order is desired less stock: 200 for Cable plus 3.5 for Clavos makes
        // 203.5.
        Assert.StartsWith("2 producto(s) · 1 agotado(s) · 1 bajo mínimo · Suma a pedir: 203.5", summary);
        var bytes = File.ReadAllBytes(file);
        // The file starts with three fixed bytes, which are skipped before the rest is decoded as
        // UTF-8.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
        // The name holding a comma is quoted, and Martillo's row is absent.
        Assert.Equal(new[] { "Codigo,Producto,Unidad,Stock,Minimo,Deseado,APedir", "7501,\"Cable, THW\",Pieza,0,50,200,200", "7502,Clavos,Kilogramo,1.5,2,5,3.5" },
            Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void Purchase_suggestion_document_pages_every_line_and_counts_its_pages()
    {
        // 100 lines with stock 0, 1 or 2 against a minimum of 5 and a desired 20.
        var lines = Enumerable.Range(0, 100).Select(i => new ReorderSuggestionLine($"75{i:D4}", $"Producto {i}", UnitOfMeasure.Pieza, i % 3, 5m, 20m)).ToList();
        // 40 lines fit on one page, while 100 need three: (100 + 42) / 43 is 3.
        foreach (var count in new[] { 40, 100 })
        {
            using var document = new ReorderSuggestionPrintDocument(new ReorderSuggestionsSummary(lines.Take(count).ToList()));
            // OnBeginPrint is raised once before any page, in the same order a print job uses.
            Raise(document, "OnBeginPrint", new System.Drawing.Printing.PrintEventArgs());
            var pages = 0;
            System.Drawing.Printing.PrintPageEventArgs page;
            // Pages are printed while HasMorePages stays true, capped at 10 so a document that
            // never stops asking for pages still ends the loop.
            do
            {
                using var bitmap = new Bitmap(850, 1100);
                using var graphics = Graphics.FromImage(bitmap);
                // Margins of 50 leave a 750 by 995 printing area on an 850 by 1100 page, drawn
                // onto a bitmap of the same size.
                page = new(graphics, new Rectangle(50, 50, 750, 995), new Rectangle(0, 0, 850, 1100), null!);
                Raise(document, "OnPrintPage", page);
                pages++;
            } while (page.HasMorePages && pages < 10);
            // Letter with these margins holds 43 rows a page.
            Assert.Equal((count + 42) / 43, pages);
            // The page total the document works out must match the pages actually printed.
            Assert.Equal(pages, F<int>(document, "_totalPages"));
        }
    }

    [Fact]
    public void Trial_caps_the_catalogue_at_100_products_with_its_message()
    {
        using var data = new TestData();
        var repo = Repo();
        // 98 products are saved straight into the repository, leaving room for two under the cap
        // of 100.
        repo.SaveBulk(Enumerable.Range(0, 98).Select(i => new Product(Guid.NewGuid(), $"76{i:D5}", $"Producto {i}", 1m, 2m, 1m)).ToList());
        var file = Csv(data, "more.csv", "7701,Uno,1,2,1,Pieza,0,0", "7702,Dos,1,2,1,Pieza,0,0", "7703,Tres,1,2,1,Pieza,0,0");

        var import = new ImportProductsUseCase(repo, new LocalSubscriptionService()).Execute(file);
        // The three-row file keeps two products and reports one skipped by the limit, rather than
        // throwing.
        Assert.Equal((2, 1), (import.Products.Count, import.SkippedByLimit));
        repo.SaveBulk(import.Products);
        // With 100 products saved, registering one more throws the trial message.
        var refused = Assert.Throws<InvalidOperationException>(() =>
            new AddProductUseCase(repo, new LocalSubscriptionService()).Execute(new Product(Guid.NewGuid(), "7704", "Cuatro", 1m, 2m, 1m)));
        Assert.Equal("Has alcanzado el límite de 100 productos de la prueba gratuita.\n\n" + FreeTierLimits.PremiumUpsell, refused.Message);
        Assert.Contains("Posly", refused.Message);
    }

    [Fact]
    public void Csv_rows_short_of_columns_or_repeating_a_code_stop_the_import()
    {
        using var data = new TestData();
        var import = new ImportProductsUseCase(Repo(), new LocalSubscriptionService());
        var shortRow = Assert.Throws<DataMisalignedException>(() => import.Execute(Csv(data, "a.csv", "7701,Uno,1,2")));
        Assert.Contains("línea 2", shortRow.Message);
        // A code repeated inside one file throws, with a message mentioning the duplicate.
        var repeated = Assert.Throws<InvalidOperationException>(() => import.Execute(Csv(data, "b.csv", "7701,Uno,1,2,1,Pieza,0,0", "7701,Otro,1,2,1,Pieza,0,0")));
        Assert.Contains("duplicado", repeated.Message);
    }

    [Fact]
    public void Pricing_window_refuses_what_the_product_refuses_and_cancel_keeps_the_old_values()
    {
        var product = new Product(Guid.NewGuid(), "7501", "Martillo", 60m, 120m, 10m);
        var end = new DateOnly(2026, 12, 31);
        // The window opens with cost 60, retail 120, a fixed 10 off ending on a set date, and no
        // wholesale price.
        using var form = new ProductPricingForm(product, 60m, 120m, UnitOfMeasure.Pieza, DiscountKind.FixedAmount, 10m, null, end, null, null);
        var dialogs = new Dialogs()
            .On<ProductPricingForm>(f =>
            {
                // A fixed 70 off leaves 50, below the cost of 60. Aceptar is refused with a
                // message and the window stays open.
                F<NumericUpDown>(f, "_value").Value = 70m;
                Press(f, "Aceptar");
            })
            .OnBox("OK", "El descuento deja el precio de venta por debajo del costo.")
            .On<ProductPricingForm>(f =>
            {
                // Wholesale is switched on at 100 with its quantity left at zero, which is refused
                // next.
                F<CheckBox>(f, "_hasWholesale").Checked = true;
                F<NumericUpDown>(f, "_wholesale").Value = 100m;
                Press(f, "Aceptar");
            })
            .OnBox("OK", "La cantidad de mayoreo debe ser mayor a cero.")
            .On<ProductPricingForm>(f => Press(f, "Cancelar"));
        // Cancel returns DialogResult.Cancel, and the properties keep the values passed in, not
        // the ones typed.
        Assert.Equal(DialogResult.Cancel, dialogs.Run(() => form.ShowDialog()));
        Assert.Equal((DiscountKind.FixedAmount, 10m, (DateOnly?)end, (decimal?)null), (form.DiscountKind, form.DiscountValue, form.DiscountEndsOn, form.WholesalePrice));

        // A fresh window on the same product checks that choosing None sets the value to 0 and
        // drops the end date.
        using var again = new ProductPricingForm(product, 60m, 120m, UnitOfMeasure.Pieza, DiscountKind.FixedAmount, 10m, null, end, null, null);
        new Dialogs().On<ProductPricingForm>(f =>
        {
            F<ComboBox>(f, "_kind").SelectedIndex = (int)DiscountKind.None;
            Press(f, "Aceptar");
        }).Run(() => again.ShowDialog());
        Assert.Equal((DiscountKind.None, 0m, (DateOnly?)null), (again.DiscountKind, again.DiscountValue, again.DiscountEndsOn));
    }

    // ── The counter window as StartupForm opens it for the admin ─────────────────────────────

    private static Form1 OpenCounter(params string[] args)
    {
        var users = new SqliteUserRepository(new SqliteDbContext());
        new EnsureAdminUserUseCase(users).Execute();
        // The admin account is created if needed, then signed in with its credentials to own the
        // counter.
        var admin = new AuthenticateUserUseCase(users).ExecuteCredentials("admin", "Admin123!");
        // With today's float on record the first show asks only about the sample catalogue.
        new SaveOpeningCashUseCase(Repo()).Execute(DateTime.Today, 500m);
        var form = new Form1(args, new LocalSubscriptionService(), admin);
        form.Show();
        // Messages are pumped for about 200 ms, so work the window queues while showing runs
        // before OpenCounter returns.
        for (var i = 0; i < 20; i++) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(10); }
        return form;
    }

    /// <summary>
    /// Each call builds a new context on the current data folder, so reads see what the forms have
    /// saved.
    /// </summary>
    private static SqliteProductRepository Repo() => new(new SqliteDbContext());

    private static Product Add(string code, string name, decimal cost, decimal retail, decimal stock,
        UnitOfMeasure unit = UnitOfMeasure.Pieza, decimal min = 0m, decimal desired = 0m)
    {
        var product = new Product(Guid.NewGuid(), code, name, cost, retail, stock, unit, min, desired);
        // Registering through AddProductUseCase applies the trial cap and records the initial-load
        // movement, as the other tests rely on.
        new AddProductUseCase(Repo(), new LocalSubscriptionService()).Execute(product);
        return product;
    }

    private static string Csv(TestData data, string name, params string[] rows)
    {
        var path = Path.Combine(data.Folder, name);
        File.WriteAllLines(path, new[] { "Barcode,Name,CostPrice,RetailPrice,Stock,Unit,MinStock,DesiredStock" }.Concat(rows));
        return path;
    }

    private static DataGridView Search(Form1 form, string term)
    {
        // Setting the text filters the grid at once. Making the first row current lets
        // context-menu and double-click actions act on it.
        F<TextBox>(form, "txtBuscador").Text = term;
        var grid = F<DataGridView>(form, "dgvSearch");
        if (grid.Rows.Count > 0) grid.CurrentCell = grid.Rows[0].Cells[1];
        return grid;
    }

    private static Color InventoryRowColour(string name)
    {
        // A separate inventory window is opened on the same database, and its first row's colour
        // is read after filtering by name.
        using var form = new InventoryForm(new ListInventoryUseCase(Repo()), Repo(), new UpdateProductUseCase(Repo()),
            new AdjustStockUseCase(Repo()), new DeactivateProductUseCase(Repo()), new GetStockMovementsUseCase(Repo()));
        F<TextBox>(form, "txtSearch").Text = name;
        return F<DataGridView>(form, "dgv").Rows[0].DefaultCellStyle.BackColor;
    }

    private static void ContextMenu(Form1 form, string text) =>
        F<DataGridView>(form, "dgvSearch").ContextMenuStrip!.Items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick();

    private static void Menu(Form form, string text)
    {
        // Menus are flattened depth first, with each item ahead of its own drop-down items.
        static IEnumerable<ToolStripItem> Items(ToolStripItemCollection items) =>
            items.Cast<ToolStripItem>().SelectMany(i => i is ToolStripMenuItem m ? Items(m.DropDownItems).Prepend(i) : [i]);
        // Ampersands are stripped so that mnemonic markers do not stop the text from matching.
        All(form).OfType<MenuStrip>().SelectMany(m => Items(m.Items)).First(i => i.Text.Replace("&", "") == text).PerformClick();
    }

    /// <summary>
    /// This presses the first button in the whole control tree whose trimmed text matches, and
    /// throws if there is none.
    /// </summary>
    private static void Press(Control root, string text) => All(root).OfType<Button>().First(b => b.Text.Trim() == text).PerformClick();

    /// <summary>
    /// This yields every descendant depth first, each control before its children. The root itself
    /// is left out.
    /// </summary>
    private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    private static T F<T>(object owner, string field) =>
        (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    private static void Raise(object target, string method, EventArgs? args = null) =>
        target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, [args?.GetType() ?? typeof(EventArgs)], null)!
            .Invoke(target, [args ?? EventArgs.Empty]);

    /// <summary>
    /// Answers the modal windows a job opens, in order, from a timer that ticks inside their modal
    /// loops. Each answer runs after the tick returns, so it may open the next modal window. A window
    /// no step expects is closed after a while and recorded, so a broken job fails instead of hanging.
    /// </summary>
    private sealed class Dialogs
    {
        /// <summary>
        /// Steps are consumed strictly in order, and only the head is ever tried against the top
        /// window.
        /// </summary>
        private readonly Queue<(Func<Form, bool> Match, Action<Form> Act)> _steps = new();
        /// <summary>
        /// Each window answered or closed is described here in order, for assertions and for the
        /// failure message.
        /// </summary>
        public readonly List<string> Seen = [];

        public Dialogs On<T>(Action<T> act) where T : Form
        {
            // Message boxes are excluded, so an On<Form> step never answers one by accident.
            _steps.Enqueue((f => f is T && !IsMessageBox(f), f => act((T)f)));
            return this;
        }

        public Dialogs OnBox(string button, string containing)
        {
            // A box matches when its title and text together contain the given substring.
            _steps.Enqueue((f => IsMessageBox(f) && Describe(f).Contains(containing), f => Press(f, button)));
            return this;
        }

        public T Run<T>(Func<T> start)
        {
            // last is the window already answered, and pending is the one seen on the previous
            // tick.
            Form? last = null, pending = null;
            // waiting marks the last answer or close and starts the 15 second grace period for an
            // unexpected window.
            var waiting = DateTime.Now;
            using var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                // The newest visible modal form in OpenForms is taken as the top window.
                var top = System.Windows.Forms.Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Modal);
                // A window already answered is skipped while it closes. The same form can be
                // answered again once another window has been handled in between, as
                // AddProductForm is in the special-price test.
                if (top is null || top == last) return;
                // A window is answered only once it is still on top a tick later, so a dialog that has
                // just closed has handed its result back before its owner is answered.
                if (top != pending)
                {
                    pending = top;
                    return;
                }
                // Only the head step is compared, so a top window that does not match it simply
                // waits.
                if (_steps.Count > 0 && _steps.Peek().Match(top))
                {
                    var act = _steps.Dequeue().Act;
                    (last, waiting) = (top, DateTime.Now);
                    Seen.Add(Describe(top));
                    // BeginInvoke queues the action so the tick returns first. The action may open
                    // another modal window, whose loop keeps the timer ticking.
                    top.BeginInvoke(new Action(() => act(top)));
                }
                else if (DateTime.Now - waiting > TimeSpan.FromSeconds(15))
                {
                    // After 15 seconds with no match, the window is recorded as unexpected and
                    // closed, so start can return and the run fails.
                    Seen.Add("no esperada: " + Describe(top));
                    (last, waiting) = (top, DateTime.Now);
                    top.Close();
                }
            };
            timer.Start();
            // start blocks inside the first modal loop, and the timer's ticks drive every window
            // until it returns.
            var result = start();
            timer.Stop();
            // The run fails if any step went unused or any window was unexpected, listing every
            // window seen.
            Assert.True(_steps.Count == 0 && !Seen.Any(s => s.StartsWith("no esperada")), "Ventanas vistas: " + string.Join(" / ", Seen));
            return result;
        }

        /// <summary>
        /// The action overload wraps start so both overloads share the same loop and check.
        /// </summary>
        public void Run(Action start) => Run(() => { start(); return 0; });

        /// <summary>
        /// Message boxes are recognised by their type name alone.
        /// </summary>
        private static bool IsMessageBox(Form form) => form.GetType().Name == "MessageBoxForm";

        private static string Describe(Form form) =>
            form.Text + ": " + form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form);
    }
}
