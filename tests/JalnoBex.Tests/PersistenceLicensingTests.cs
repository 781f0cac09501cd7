/*
 * Runs the use cases over the SQLite repositories in a fresh TestData folder per test. Results are
 * checked both through return values and by reading the stores back. P and Shop build products and
 * add them through AddProductUseCase, so each gets its opening stock movement and the trial
 * product limit applies. Sell runs one-line sales through ProcessSaleUseCase. Later tests cover
 * local and cloud backups, the trial clock and signed licence validation, the last two through the
 * licensing classes with injected clocks and machine ids.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using JalnoBex.Application;
using JalnoBex.Domain;
using JalnoBex.Infrastructure.Persistence;
using JalnoBex.Infrastructure.UI;
using JalnoBex.Licensing;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;

namespace JalnoBex.Tests;

/// <summary>003 Persistence and 004 Licensing, through the use cases and SQLite classes as the program joins them.</summary>
public class PersistenceLicensingTests
{
    /// <summary>
    /// Read once when the class is first used, so every test and its assertions share the same day.
    /// </summary>
    private static readonly DateTime Today = DateTime.Today;

    /// <summary>
    /// Defaults are cost 4, price 10, and no minimum or desired stock.
    /// </summary>
    private static Product P(string code, decimal stock, decimal cost = 4m, decimal price = 10m, decimal min = 0m, decimal desired = 0m) =>
        new(Guid.NewGuid(), code, "Producto " + code, cost, price, stock, minStock: min, desiredStock: desired);

    private static (SqliteProductRepository Repo, LocalSubscriptionService Sub) Shop(TestData data, params Product[] products)
    {
        var repo = new SqliteProductRepository(data.NewContext());
        var sub = new LocalSubscriptionService();
        foreach (var product in products)
            new AddProductUseCase(repo, sub).Execute(product);
        return (repo, sub);
    }

    private static Sale Sell(SqliteProductRepository repo, string code, decimal qty, string method = "EFECTIVO", decimal card = 0m, decimal discount = 0m) =>
        new ProcessSaleUseCase(repo).Execute([new SaleItemDto { Barcode = code, Quantity = qty }], method, method == "MIXTO" ? "4321" : "", 1000m, card, discount);

    [Fact]
    public void Sale_is_saved_with_stock_down_and_a_sale_movement()
    {
        using var data = new TestData();
        var (repo, _) = Shop(data, P("A", 10m));

        var sale = Sell(repo, "A", 2m);

        var product = repo.GetByBarcode("A");
        // 10 - 2 = 8 left and a total of 2 × 10 = 20. The sale movement records before, delta and
        // after, with the sale as its reference.
        Assert.Equal(8m, product.Stock);
        Assert.Equal(20m, repo.FindSale(sale.Id).Total);
        Assert.Equal(2m, Assert.Single(repo.GetSaleDetails(sale.Id)).Quantity);
        var movement = Assert.Single(repo.GetStockMovements(product.Id, null, null, StockMovementKind.Venta));
        Assert.Equal((10m, -2m, 8m, sale.Id), (movement.QuantityBefore, movement.QuantityDelta, movement.QuantityAfter, movement.ReferenceId));
    }

    [Fact]
    public void Return_is_quoted_then_executed_with_stock_back_and_a_cash_withdrawal()
    {
        using var data = new TestData();
        var (repo, _) = Shop(data, P("A", 10m));
        var sale = Sell(repo, "A", 3m);
        var productId = repo.GetByBarcode("A").Id;
        var returns = new ProcessSaleReturnUseCase(repo);
        var one = new[] { new SaleReturnLineRequest { ProductId = productId, Quantity = 1m } };

        // Quoting a return of 1 of 3 gives an amount of 10 with two units still returnable, and
        // leaves the stock untouched at 7.
        var quote = returns.Quote(sale.Id, one);
        Assert.Equal(10m, quote.Amount);
        Assert.False(quote.ReturnsAllRemaining);
        Assert.Equal(7m, repo.GetByBarcode("A").Stock);

        // Executing with restoreStock puts the unit back (8), records the return and pays it out
        // as a cash withdrawal of 10 today.
        returns.Execute(sale.Id, one, restoreStock: true);

        Assert.Equal(8m, repo.GetByBarcode("A").Stock);
        var totals = repo.GetSaleReturnTotals(sale.Id);
        Assert.Equal((10m, 1m), (totals.Amount, totals.QuantityFor(productId)));
        var withdrawal = Assert.Single(repo.GetCashMovements(Today));
        Assert.Equal((CashMovementKind.Salida, 10m), (withdrawal.Kind, withdrawal.Amount));
        Assert.Single(repo.GetStockMovements(productId, null, null, StockMovementKind.Devolucion));
        // Only 2 remain returnable, so quoting 3 is refused.
        Assert.Throws<ArgumentException>(() => returns.Quote(sale.Id, [new SaleReturnLineRequest { ProductId = productId, Quantity = 3m }]));
    }

    [Fact]
    public void Opening_float_movements_and_Z_close_then_the_day_refuses_changes()
    {
        using var data = new TestData();
        var (repo, _) = Shop(data, P("A", 10m));
        var opening = new SaveOpeningCashUseCase(repo);
        var register = new RegisterCashMovementUseCase(repo);
        opening.Execute(Today, 500m);
        register.Execute(Today, CashMovementKind.Entrada, 100m, "Cambio");
        register.Execute(Today, CashMovementKind.Salida, 30m, "Garrafón");
        Sell(repo, "A", 2m);

        // Expected cash is 500 opening + 20 cash sale + 100 in - 30 out = 590; counting 585 leaves
        // -5.
        var close = new CloseCashDayUseCase(repo).Execute(Today, 585m);

        Assert.Equal((20m, 100m, 30m, 590m, -5m), (close.CashSales, close.CashEntries, close.CashExits, close.ExpectedCash, close.Difference));
        var stored = repo.GetCashClose(Today);
        Assert.NotNull(stored.ClosedAt);
        Assert.Equal((500m, 585m, -5m), (stored.OpeningCash, stored.CountedCash, stored.Difference));
        Assert.Equal(2, new GetCashMovementsUseCase(repo).Execute(Today).Count);
        // Once closed, the day takes no movement and no new opening float. Closing the day before,
        // which never had an opening float saved, also throws.
        Assert.Throws<InvalidOperationException>(() => register.Execute(Today, CashMovementKind.Entrada, 1m, "Tarde"));
        Assert.Throws<InvalidOperationException>(() => opening.Execute(Today, 1m));
        Assert.Throws<InvalidOperationException>(() => new CloseCashDayUseCase(repo).Execute(Today.AddDays(-1), 0m));
    }

    [Fact]
    public void X_figures_split_cash_card_and_mixed_sales()
    {
        using var data = new TestData();
        var (repo, _) = Shop(data, P("A", 50m));
        new SaveOpeningCashUseCase(repo).Execute(Today, 200m);
        Sell(repo, "A", 10m);
        Sell(repo, "A", 5m, "TARJETA", card: 50m);
        Sell(repo, "A", 8m, "MIXTO", card: 30m);
        new RegisterCashMovementUseCase(repo).Execute(Today, CashMovementKind.Salida, 20m, "Pago");

        // Cash is 100 from the cash sale + 50 from the cash part of the mixed 80 = 150, and card
        // is 50 + 30 = 80. The mixed sale counts as one ticket on each side. Expected cash is 200
        // + 150 - 20 = 330, and all sales are 100 + 50 + 80 = 230.
        var x = new GetDailyCashSummaryUseCase(repo).Execute(Today);

        Assert.True(x.HasOpeningCash);
        Assert.Equal((150m, 80m, 2, 2), (x.CashSales, x.CardSales, x.CashTicketCount, x.CardTicketCount));
        Assert.Equal((0m, 20m, 330m, 230m), (x.CashEntries, x.CashExits, x.ExpectedCash, x.TotalSales));
        Assert.NotNull(x.LastSaleAt);
        Assert.Null(x.ClosedAt);
    }

    [Fact]
    public void Add_product_records_its_opening_movement_and_stops_at_the_trial_cap()
    {
        using var data = new TestData();
        var (repo, sub) = Shop(data);
        // 99 rows are saved in bulk, bypassing the use case, so the next add reaches exactly 100.
        repo.SaveBulk(Enumerable.Range(1, 99).Select(i => P("B" + i, 1m)).ToList());
        var add = new AddProductUseCase(repo, sub);

        add.Execute(P("NEW", 5m));

        var opening = Assert.Single(repo.GetStockMovements(repo.GetByBarcode("NEW").Id, null, null, null));
        Assert.Equal((StockMovementKind.CargaInicial, 5m), (opening.Kind, opening.QuantityAfter));
        Assert.Equal(SubscriptionTier.Free, sub.GetCurrentTier());
        // The 101st product is refused with the limit in its message. Adding NEW again is refused
        // too, and the count stays at 100.
        Assert.Contains("límite de 100", Assert.Throws<InvalidOperationException>(() => add.Execute(P("OVER", 1m))).Message);
        Assert.Throws<InvalidOperationException>(() => add.Execute(P("NEW", 1m)));
        Assert.Equal(100, repo.GetTotalCount());
    }

    [Fact]
    public void Update_product_saves_fields_special_prices_and_an_audit_movement()
    {
        using var data = new TestData();
        var (repo, _) = Shop(data, P("A", 10m));
        var id = repo.GetByBarcode("A").Id;
        DateOnly from = new(2026, 1, 5), to = new(2026, 2, 4);

        // The positional values after the unit are minimum 2 and desired 20. Stock rises from 10
        // to 12, which the update logs as an audit movement of +2.
        new UpdateProductUseCase(repo).Execute(new Product(id, "A", "Martillo", 6m, 15m, 12m, UnitOfMeasure.Pieza, 2m, 20m,
            discountKind: DiscountKind.Percent, discountValue: 10m, discountStartsOn: from, discountEndsOn: to,
            wholesalePrice: 12m, wholesaleMinQuantity: 6m));

        var saved = repo.GetById(id);
        Assert.Equal(("Martillo", 6m, 15m, 12m, 2m, 20m), (saved.Name, saved.CostPrice, saved.RetailPrice, saved.Stock, saved.MinStock, saved.DesiredStock));
        Assert.Equal((DiscountKind.Percent, 10m, from, to, 12m, 6m),
            (saved.DiscountKind, saved.DiscountValue, saved.DiscountStartsOn.Value, saved.DiscountEndsOn.Value, saved.WholesalePrice.Value, saved.WholesaleMinQuantity.Value));
        var audit = Assert.Single(repo.GetStockMovements(id, null, null, StockMovementKind.AjusteAuditoria));
        Assert.Equal((10m, 2m, 12m), (audit.QuantityBefore, audit.QuantityDelta, audit.QuantityAfter));
    }

    [Fact]
    public void Csv_import_reads_optional_columns_and_refuses_a_bad_file_whole()
    {
        using var data = new TestData();
        var (repo, sub) = Shop(data, P("OLD", 1m));
        var import = new ImportProductsUseCase(repo, sub);
        var csv = Path.Combine(data.Folder, "p.csv");
        // The header names the optional Unit and MinStock columns; C1 is weighed, with stock 2.5
        // and minimum 1.
        File.WriteAllText(csv, "Barcode,Name,CostPrice,RetailPrice,Stock,Unit,MinStock\nC1,Clavo,1.5,3,2.5,Kilogramo,1\nC2,Taquete,0.5,1,40,Pieza,10\n");

        var result = import.Execute(csv);
        // The import only parses; the products and their opening movements are saved here in one
        // call.
        repo.SaveBulkWithStockMovements(result.Products, result.Products
            .Select(p => StockMovementFactory.Create(p, StockMovementKind.CargaInicial, 0m, p.Stock, p.Stock, null, "Importación CSV")).ToList());

        Assert.Equal(0, result.SkippedByLimit);
        var clavo = repo.GetByBarcode("C1");
        Assert.Equal((UnitOfMeasure.Kilogramo, 2.5m, 1m, 3m), (clavo.Unit, clavo.Stock, clavo.MinStock, clavo.RetailPrice));
        Assert.Single(repo.GetStockMovements(clavo.Id, null, null, StockMovementKind.CargaInicial));
        // A row whose barcode already exists rejects the whole file with a message naming it, so
        // C3 is not saved either. Unknown header names fail with FormatException. The count stays
        // at 3: OLD, C1 and C2.
        File.WriteAllText(csv, "Barcode,Name,CostPrice,RetailPrice,Stock\nC3,Pija,1,2,5\nOLD,Repetido,1,2,5\n");
        Assert.Contains("OLD", Assert.Throws<InvalidOperationException>(() => import.Execute(csv)).Message);
        File.WriteAllText(csv, "Codigo,Nombre\nX,Y\n");
        Assert.Throws<FormatException>(() => import.Execute(csv));
        Assert.Equal(3, repo.GetTotalCount());
    }

    [Fact]
    public void Stock_adjustment_shows_in_the_kardex_by_product_date_and_kind()
    {
        using var data = new TestData();
        var (repo, _) = Shop(data, P("A", 10m), P("B", 3m));
        var id = repo.GetByBarcode("A").Id;

        // Counting 7 against 10 gives an audit movement of -3 that carries the note.
        new AdjustStockUseCase(repo).Execute("A", 7m, "Conteo físico");

        Assert.Equal(7m, repo.GetByBarcode("A").Stock);
        var kardex = new GetStockMovementsUseCase(repo);
        var adjustment = Assert.Single(kardex.Execute(id, Today, Today, StockMovementKind.AjusteAuditoria));
        Assert.Equal((10m, -3m, 7m, "Conteo físico"), (adjustment.QuantityBefore, adjustment.QuantityDelta, adjustment.QuantityAfter, adjustment.Notes));
        // A has its opening movement and the adjustment (2); B's opening makes 3 across all
        // products; a range ending yesterday finds none.
        Assert.Equal(2, kardex.Execute(id).Count);
        Assert.Equal(3, kardex.Execute().Count);
        Assert.Empty(kardex.Execute(id, Today.AddDays(-3), Today.AddDays(-1)));
    }

    [Fact]
    public void Hide_one_then_hide_all_keeps_the_rows()
    {
        using var data = new TestData();
        var (repo, _) = Shop(data, P("A", 1m), P("B", 1m), P("C", 1m));
        var hide = new DeactivateProductUseCase(repo);

        // Hiding keeps the row: the product leaves the inventory list and name search but is still
        // found by barcode, marked inactive.
        hide.Execute(repo.GetByBarcode("A").Id);

        Assert.Equal(new[] { "B", "C" }, new ListInventoryUseCase(repo).Execute().Select(p => p.Barcode));
        Assert.Empty(repo.SearchByName("Producto A"));
        Assert.False(repo.GetByBarcode("A").IsActive);
        // Hiding all returns 2, the products still active, and every row remains, 3 in total.
        Assert.Equal(2, hide.ExecuteAll());
        Assert.Empty(repo.ListActive());
        Assert.Equal(3, repo.GetTotalCount());
    }

    [Fact]
    public void Reorder_suggestions_list_out_of_stock_first_then_below_minimum()
    {
        using var data = new TestData();
        var (repo, _) = Shop(data, P("LOW", 2m, min: 5m, desired: 12m), P("OK", 10m, min: 5m), P("ZERO", 0m, desired: 4m), P("HID", 0m));
        new DeactivateProductUseCase(repo).Execute(repo.GetByBarcode("HID").Id);

        // ZERO (stock 0, desired 4) suggests 4 and comes first as out of stock. LOW (2, below its
        // minimum 5, desired 12) suggests 12 - 2 = 10. OK is above its minimum and HID is
        // inactive, so neither is listed. Total 14.
        var summary = new GetReorderSuggestionsUseCase(repo).Execute();

        Assert.Equal(new[] { "ZERO", "LOW" }, summary.Lines.Select(l => l.Barcode));
        Assert.Equal((1, 1, 14m), (summary.OutOfStockCount, summary.BelowMinimumCount, summary.TotalSuggestedUnits));
    }

    [Fact]
    public void Gross_profit_nets_discounts_and_returns()
    {
        using var data = new TestData();
        var (repo, _) = Shop(data, P("A", 10m));
        // 2 × 10 with 2 off is 18, and returning 1 refunds half, 9. Cost is 2 × 4 - 4 = 4, so
        // profit is 9 - 4 = 5.
        var sale = Sell(repo, "A", 2m, discount: 2m);
        new ProcessSaleReturnUseCase(repo).Execute(sale.Id, [new SaleReturnLineRequest { ProductId = repo.GetByBarcode("A").Id, Quantity = 1m }], true);

        // The range is given with its end two days before its start and still covers today's sale.
        var profit = new GetGrossProfitSummaryUseCase(repo).Execute(Today, Today.AddDays(-2));

        Assert.Equal((9m, 4m, 5m), (profit.TotalSold, profit.TotalCost, profit.NetProfit));
        Assert.Equal(0m, new GetGrossProfitSummaryUseCase(repo).Execute(Today.AddDays(-9), Today.AddDays(-8)).TotalSold);
    }

    [Fact]
    public void The_five_reports_read_sales_returns_cash_and_stock()
    {
        using var data = new TestData();
        var (repo, _) = Shop(data, P("A", 10m, min: 9m), P("B", 5m, price: 20m), P("C", 0m));
        new SaveOpeningCashUseCase(repo).Execute(Today, 100m);
        var sale = Sell(repo, "A", 2m);
        Sell(repo, "B", 1m, "TARJETA", card: 20m);
        new ProcessSaleReturnUseCase(repo).Execute(sale.Id, [new SaleReturnLineRequest { ProductId = repo.GetByBarcode("A").Id, Quantity = 1m }], false);
        var reports = new ReportsUseCase(new SqliteReportReader(data.NewContext()));

        // Gross is 2 × 10 + 20 = 40, and the return of 10 leaves net 30; cash 20 and card 20; one
        // day in the series.
        var summary = reports.SalesSummary(Today, Today, ReportGrouping.Day);
        Assert.Equal((2, 40m, 10m, 30m, 20m, 20m), (summary.Tickets, summary.Gross, summary.Returns, summary.Net, summary.Cash, summary.Card));
        Assert.Single(summary.Series);
        var detail = reports.SalesDetail(Today, Today, ReportGrouping.Week);
        Assert.Equal(1m, detail.Lines.Single(l => l.Barcode == "A" && !l.SaleOutsidePeriod).ReturnedQuantity);
        // Today's cash: 100 opening + 20 cash sale - 10 return paid out = 110 expected, and the
        // day is not closed yet.
        var day = Assert.Single(reports.CashClose(Today, Today));
        Assert.Equal((100m, 20m, 10m, 110m, false), (day.OpeningCash, day.CashSales, day.ReturnExits, day.ExpectedCash, day.IsClosed));
        // A at 8 is below its minimum of 9 because the return did not restore stock; B at 4 is
        // fine and C at 0 is out of stock.
        var stock = reports.Inventory();
        Assert.Equal((1, 1, 1, 3), (stock.OkCount, stock.BelowMinimumCount, stock.OutOfStockCount, stock.Lines.Count));
        Assert.Equal("B", reports.BestSellers(Today, Today, 5, BestSellerRankBy.Amount).Lines[0].Barcode);
        // Unlike the profit summary, a sales summary whose end comes before its start is refused.
        Assert.Throws<ArgumentException>(() => reports.SalesSummary(Today, Today.AddDays(-1), ReportGrouping.Month));
    }

    [Fact]
    public void Users_are_saved_and_authenticated_by_password_and_badge_and_admin_is_ensured()
    {
        using var data = new TestData();
        var users = new SqliteUserRepository(data.NewContext());
        new EnsureAdminUserUseCase(users).Execute();
        var auth = new AuthenticateUserUseCase(users);
        // The admin username matches regardless of case and gets every permission.
        Assert.Equal(UserPermission.All, auth.ExecuteCredentials("ADMIN", User.AdminPassword).Permissions);

        // Saved through the repository Composition creates and read back through this test's
        // repository, so both reach the same data.
        var ana = new SaveUserUseCase(Composition.CreateUserRepository()).Execute(new UserDraft
        {
            Username = "ana", Password = "clave1", FirstName = "Ana", LastName = "Ruiz", BirthDate = new DateOnly(1995, 3, 4),
            HireDate = new DateOnly(2024, 6, 1), JobTitle = "Cajera", Photo = [1, 2, 3], Permissions = UserPermission.Sell | UserPermission.Cash,
        });

        // Employee numbers are assigned in sequence, stored in upper case and found in any case;
        // usernames are trimmed at login.
        var stored = users.GetByEmployeeNumber("fs000002");
        Assert.Equal(("FS000002", "Cajera", new DateOnly(1995, 3, 4), new DateOnly(2024, 6, 1)), (stored.EmployeeNumber, stored.JobTitle, stored.BirthDate, stored.HireDate.Value));
        Assert.Equal(new byte[] { 1, 2, 3 }, stored.Photo);
        Assert.Equal(ana.Id, auth.ExecuteCredentials(" ana ", "clave1").Id);
        Assert.Equal(ana.Id, auth.ExecuteBarcode("fs000002").Id);
        Assert.Equal("Usuario o contraseña incorrectos.", Assert.Throws<InvalidOperationException>(() => auth.ExecuteCredentials("ana", "otra")).Message);
        Assert.Throws<InvalidOperationException>(() => auth.ExecuteBarcode("FS000099"));
        // Saving the profile with false passed makes badge login report the employee as inactive.
        stored.UpdateProfile(stored.FirstName, stored.LastName, stored.BirthDate, stored.JobTitle, "", "", null, "", null, false, stored.Permissions);
        users.Save(stored);
        Assert.Equal("Este empleado está inactivo.", Assert.Throws<InvalidOperationException>(() => auth.ExecuteBarcode("FS000002")).Message);
        // Numbers keep counting after the inactive employee, and ensuring the admin again adds no
        // second admin.
        Assert.Equal("FS000003", users.NextEmployeeNumber());
        new EnsureAdminUserUseCase(users).Execute();
        Assert.Equal(2, users.List().Count);

        // A shop that sets its own administrator password gets it at each start in place of the built-in one.
        Environment.SetEnvironmentVariable("JALNOBEX_ADMIN_PASSWORD", "Tienda#2026");
        // The variable is cleared in finally, so later tests see the built-in password again.
        try { new EnsureAdminUserUseCase(users).Execute(); }
        finally { Environment.SetEnvironmentVariable("JALNOBEX_ADMIN_PASSWORD", null); }
        Assert.Equal(User.AdminId, auth.ExecuteCredentials("admin", "Tienda#2026").Id);
        Assert.Throws<InvalidOperationException>(() => auth.ExecuteCredentials("admin", User.AdminPassword));
    }

    [Fact]
    public void Local_backup_is_made_listed_and_restored()
    {
        using var data = new TestData();
        var context = data.NewContext();
        var (repo, _) = Shop(data, P("A", 1m));
        var backups = new LocalBackupService(context, new SqliteAppSettingsStore(context));
        // Copies already in the backup folder are noted so the new one can be found by its path.
        var earlier = backups.ListRecent().Select(c => c.Path).ToList();
        backups.CreateBackup();
        var copy = backups.ListRecent().Single(c => !earlier.Contains(c.Path));
        try
        {
            Assert.StartsWith("posly_", Path.GetFileName(copy.Path));
            Assert.True(copy.SizeBytes > 0);
            Assert.NotNull(new SqliteAppSettingsStore(context).GetLocalBackupSettings().LastBackupUtc);
            Assert.False(backups.IsDue(DateTime.UtcNow));
            // A product added after the backup disappears on restore, leaving 1.
            repo.Save(P("B", 1m));

            backups.Restore(copy.Path);

            Assert.Equal(1, new SqliteProductRepository(data.NewContext()).GetTotalCount());
        }
        finally
        {
            // The copy is removed whether or not the asserts pass.
            File.Delete(copy.Path);
        }
    }

    [Fact]
    public void Sample_catalogue_is_applied_only_once()
    {
        using var data = new TestData();
        var (repo, _) = Shop(data);

        // An empty catalogue gets 150 sample products, each with an opening movement; a second
        // call finds it not empty and adds 0.
        Assert.Equal(150, HardwareSeedCatalog.ApplyIfEmpty(repo));
        Assert.Equal(0, HardwareSeedCatalog.ApplyIfEmpty(repo));

        Assert.Equal(150, repo.GetTotalCount());
        Assert.Equal(150, repo.GetStockMovements(null, null, null, StockMovementKind.CargaInicial).Count);
        Assert.NotNull(repo.GetByBarcode("7501234500150"));
    }

    [Fact]
    public void Cloud_package_has_its_header_and_decrypts_with_the_licence_key()
    {
        using var data = new TestData();
        var context = data.NewContext();
        Shop(data, P("A", 1m));
        // With an unconfigured store the upload cannot happen, so the package stays in the pending
        // folder for inspection.
        var cloud = new CloudBackupService(context, new UnconfiguredCloudBackupStore());

        cloud.TryEnqueuePackage(" LIC-2026/ab ");
        cloud.TryUploadPendingAsync().Wait();

        var file = Assert.Single(Directory.GetFiles(cloud.PendingFolder));
        // The file name starts with the licence id trimmed and with its slash dropped.
        Assert.StartsWith("LIC-2026ab__", Path.GetFileName(file));
        var package = File.ReadAllBytes(file);
        // Header layout: a 4-byte ASCII marker, version byte 1, then 16 bytes of salt, 12 of nonce
        // and 16 of tag. The ciphertext starts at 5 + 16 + 12 + 16 = 49.
        Assert.Equal("FSBK", Encoding.ASCII.GetString(package, 0, 4));
        Assert.Equal(1, package[4]);
        byte[] Part(int from, int count) => package.Skip(from).Take(count).ToArray();
        byte[] salt = Part(5, 16), nonce = Part(21, 12), tag = Part(33, 16);
        byte[] key;
        // The key is PBKDF2 with SHA-256 over the trimmed licence id, 100000 rounds and 32 bytes,
        // used for AES-GCM with a 128-bit tag.
        using (var derive = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes("LIC-2026/ab"), salt, 100_000, HashAlgorithmName.SHA256))
            key = derive.GetBytes(32);
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(false, new AeadParameters(new KeyParameter(key), 128, nonce));
        // BouncyCastle's GCM expects the tag after the ciphertext, so it is appended before
        // decrypting; a wrong key fails the tag check in DoFinal.
        var input = package.Skip(49).Concat(tag).ToArray();
        var zip = new byte[gcm.GetOutputSize(input.Length)];
        gcm.DoFinal(zip, gcm.ProcessBytes(input, 0, input.Length, zip, 0));
        using var archive = new ZipArchive(new MemoryStream(zip));
        using var db = new MemoryStream();
        // The plaintext is a zip whose database entry begins with the SQLite file header.
        archive.GetEntry("jalnobex.db").Open().CopyTo(db);
        Assert.Equal("SQLite format 3", Encoding.ASCII.GetString(db.ToArray(), 0, 15));
    }

    [Fact]
    public void Trial_clock_starts_ends_after_14_days_and_catches_a_clock_rollback()
    {
        using var data = new TestData();
        var subscription = new LocalSubscriptionService();

        // The first read with true starts the trial and writes its start marker in the app folder.
        // The trial ends 14 days from now, checked to within a minute.
        var first = subscription.ReadTrial(true);

        Assert.True(first.IsActive);
        Assert.InRange(first.ExpiresAt.Value, DateTime.UtcNow.AddDays(14).AddMinutes(-1), DateTime.UtcNow.AddDays(14));
        Assert.True(File.Exists(Path.Combine(data.AppFolder, "trial.started")));
        var store = new LicenseFileStore();
        // A clock 15 days ahead sees the trial as ended. Afterwards a read with the real clock is
        // reported as a clock rollback, and the tier is Free.
        var later = new TrialClock(store, () => DateTime.UtcNow.AddDays(15)).Evaluate();
        Assert.Equal((false, TrialClock.EndedMessage), (later.IsActive, later.Error));
        var back = subscription.ReadTrial(true);
        Assert.Equal((false, LicenseValidator.ClockRollbackMessage), (back.IsActive, back.Error));
        Assert.Equal(SubscriptionTier.Free, subscription.GetCurrentTier());
    }

    [Fact]
    public void Validator_refuses_tampered_other_machine_and_expired_licences_and_the_shipped_key_refuses_ours()
    {
        using var data = new TestData();
        // A fresh key pair, so the signatures are made and checked with a test key.
        var (privateXml, publicXml) = LicenseSigner.CreateKeyPair();
        var now = DateTime.UtcNow;
        SignedLicenseContainer Sign(LicensePlan plan, DateTime expires) => LicenseSigner.Sign(new LicensePayload
        {
            LicenseId = "L-1", HardwareId = "PC-1", CustomerEmail = "a@b.mx", Plan = plan, ExpiresAt = expires, GraceDays = 3,
        }, privateXml);
        // This validator is fixed to machine PC-1 and the current time, and keeps a file for the
        // last time it saw.
        var validator = new LicenseValidator(publicXml, () => "PC-1", () => now, Path.Combine(data.Folder, "seen"));
        var good = Sign(LicensePlan.Annual, now.AddDays(30));
        Assert.True(validator.ValidateContainer(good).IsValid);

        // Changing the machine in the payload while keeping the old signature fails the signature
        // check.
        var tampered = new SignedLicenseContainer { JsonPayload = good.JsonPayload.Replace("PC-1", "PC-2"), Signature = good.Signature };
        Assert.Equal("Licencia alterada o apócrifa.", validator.ValidateContainer(tampered).Error);
        Assert.Equal("Esta licencia no corresponde a esta computadora.",
            new LicenseValidator(publicXml, () => "PC-2", () => now).ValidateContainer(good).Error);
        // A Monthly licence expired 4 days ago is past its 3 grace days, while a Lifetime one is
        // valid even 400 days after its date.
        Assert.Equal("Su suscripción ha expirado.", validator.ValidateContainer(Sign(LicensePlan.Monthly, now.AddDays(-4))).Error);
        Assert.True(validator.ValidateContainer(Sign(LicensePlan.Lifetime, now.AddDays(-400))).IsValid);
        // A validator sharing the seen file but reading an hour earlier reports a rollback,
        // because the first validator used that file at the later time.
        Assert.Equal(LicenseValidator.ClockRollbackMessage,
            new LicenseValidator(publicXml, () => "PC-1", () => now.AddHours(-1), Path.Combine(data.Folder, "seen")).ValidateContainer(good).Error);

        // The installed service checks with its built-in public key, so the test-signed licence is
        // refused as altered and no licence file is written.
        var installed = new LocalSubscriptionService();
        Assert.False(installed.TryInstall(good, out var error));
        Assert.Equal("Licencia alterada o apócrifa.", error);
        Assert.False(File.Exists(Path.Combine(data.AppFolder, "license.lic")));
    }
}
