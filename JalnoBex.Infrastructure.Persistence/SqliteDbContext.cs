using Microsoft.Data.Sqlite;

namespace JalnoBex.Infrastructure.Persistence;

public class SqliteDbContext
{
    private readonly string _connectionString;

    public string DataFolder { get; }

    public string DatabasePath { get; }

    public SqliteDbContext()
    {
        var baseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalnoBex");
        DataFolder = baseFolder;
        if (!Directory.Exists(baseFolder))
            Directory.CreateDirectory(baseFolder);
        DatabasePath = Path.Combine(baseFolder, "jalnobex.db");
        _connectionString = $"Data Source={DatabasePath};";
        InitializeDatabase();
    }

    /// <summary>
    /// Returns a new connection that is not yet open on every call, so the caller must Open it and
    /// dispose it. Disposed connections go back to the Microsoft.Data.Sqlite pool, which is why
    /// RestoreFrom clears all pools before replacing the file.
    /// </summary>
    public SqliteConnection CreateConnection() => new(_connectionString);

    /// <summary>Crea un respaldo consistente de la base (stream backup) en la ruta indicada.</summary>
    public void BackupTo(string destinationPath)
    {
        var dir = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        using var src = CreateConnection();
        src.Open();
        using var dst = new SqliteConnection($"Data Source={destinationPath};Pooling=False");
        dst.Open();
        src.BackupDatabase(dst);
    }

    /// <summary>Sustituye la base en uso por un respaldo. Cierra conexiones del pool y elimina WAL.</summary>
    public void RestoreFrom(string backupPath)
    {
        if (string.IsNullOrWhiteSpace(backupPath) || !File.Exists(backupPath))
            throw new FileNotFoundException("No se encontró el respaldo.", backupPath);
        var sourcePath = Path.GetFullPath(backupPath);
        var destPath = Path.GetFullPath(DatabasePath);
        if (string.Equals(sourcePath, destPath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("El archivo elegido es la base en uso.");
        using (var con = CreateConnection())
        {
            con.Open();
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                cmd.ExecuteNonQuery();
            }
        }

        SqliteConnection.ClearAllPools();
        File.Copy(sourcePath, destPath, overwrite: true);
        TryDelete(destPath + "-wal");
        TryDelete(destPath + "-shm");
    }

    /// <summary>
    /// Deletes only when the file exists, so a -wal or -shm file that is already gone after the
    /// checkpoint is simply skipped. Any other IO error is not caught and reaches the caller of
    /// RestoreFrom.
    /// </summary>
    private static void TryDelete(string path)
    {
        if (File.Exists(path))
            File.Delete(path);
    }

    /// <summary>
    /// Sets WAL first, and that journal mode is stored in the file itself. Every CREATE uses IF NOT
    /// EXISTS, so a table that already exists keeps its old shape. That is why the Ensure calls must
    /// follow, in this order, on every start. They also matter for a brand new file: the script creates
    /// Products without the discount and wholesale columns and Sales without DiscountAmount, so those
    /// columns come only from EnsureProductPricingColumns and EnsureSaleDiscountColumn. The try/finally
    /// disposes the schema command even when a migration throws.
    /// </summary>
    private void InitializeDatabase()
    {
        using var connection = CreateConnection();
        connection.Open();
        using (var pragmaCommand = new SqliteCommand("PRAGMA journal_mode=WAL;", connection))
            pragmaCommand.ExecuteNonQuery();
        var command = new SqliteCommand(@"
        CREATE TABLE IF NOT EXISTS Products (
            Id TEXT PRIMARY KEY,
            Barcode TEXT NOT NULL UNIQUE,
            Name TEXT NOT NULL,
            CostPrice REAL NOT NULL,
            RetailPrice REAL NOT NULL,
            Stock REAL NOT NULL,
            Unit TEXT NOT NULL DEFAULT 'Pieza',
            MinStock REAL NOT NULL DEFAULT 0,
            DesiredStock REAL NOT NULL DEFAULT 0,
            IsActive INTEGER NOT NULL DEFAULT 1,
            ImageBlob BLOB
        );
        CREATE INDEX IF NOT EXISTS idx_products_barcode ON Products(Barcode);

        CREATE TABLE IF NOT EXISTS Sales (
            Id TEXT PRIMARY KEY,
            CreatedAt TEXT NOT NULL,
            Total REAL NOT NULL,
            PaymentMethod TEXT NOT NULL DEFAULT 'EFECTIVO',
            CardReference TEXT NOT NULL DEFAULT '',
            AmountReceived REAL NOT NULL DEFAULT 0,
            CardAmount REAL NOT NULL DEFAULT 0
        );

        CREATE TABLE IF NOT EXISTS SaleDetails (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            SaleId TEXT NOT NULL,
            ProductId TEXT NOT NULL,
            Barcode TEXT NOT NULL,
            ProductName TEXT NOT NULL,
            Quantity REAL NOT NULL,
            PriceSold REAL NOT NULL,
            UnitPrice REAL,
            CostPrice REAL,
            Unit TEXT NOT NULL DEFAULT 'Pieza',
            FOREIGN KEY(SaleId) REFERENCES Sales(Id)
        );

        CREATE TABLE IF NOT EXISTS CashCloses (
            BusinessDate TEXT PRIMARY KEY,
            OpeningCash REAL NOT NULL,
            CountedCash REAL,
            ClosedAt TEXT,
            CashSales REAL,
            CardSales REAL,
            CashEntries REAL,
            CashExits REAL,
            ExpectedCash REAL,
            Difference REAL
        );

        CREATE TABLE IF NOT EXISTS CashMovements (
            Id TEXT PRIMARY KEY,
            BusinessDate TEXT NOT NULL,
            Kind TEXT NOT NULL,
            Amount REAL NOT NULL,
            Concept TEXT NOT NULL,
            CreatedAt TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS IX_CashMovements_BusinessDate ON CashMovements(BusinessDate);

        CREATE TABLE IF NOT EXISTS StockMovements (
            Id TEXT PRIMARY KEY,
            ProductId TEXT NOT NULL,
            Barcode TEXT NOT NULL,
            ProductName TEXT NOT NULL,
            OccurredAt TEXT NOT NULL,
            Kind TEXT NOT NULL,
            QuantityBefore REAL NOT NULL,
            QuantityDelta REAL NOT NULL,
            QuantityAfter REAL NOT NULL,
            Actor TEXT NOT NULL,
            ReferenceId TEXT,
            Notes TEXT NOT NULL DEFAULT ''
        );
        CREATE INDEX IF NOT EXISTS IX_StockMovements_ProductId_OccurredAt
            ON StockMovements(ProductId, OccurredAt);
        CREATE INDEX IF NOT EXISTS IX_StockMovements_OccurredAt
            ON StockMovements(OccurredAt);

        CREATE TABLE IF NOT EXISTS SaleReturns (
            Id TEXT PRIMARY KEY,
            SaleId TEXT NOT NULL,
            CreatedAt TEXT NOT NULL,
            Amount REAL NOT NULL,
            RestoreStock INTEGER NOT NULL,
            Notes TEXT NOT NULL DEFAULT '',
            FOREIGN KEY(SaleId) REFERENCES Sales(Id)
        );
        CREATE INDEX IF NOT EXISTS IX_SaleReturns_SaleId ON SaleReturns(SaleId);

        CREATE TABLE IF NOT EXISTS SaleReturnLines (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            ReturnId TEXT NOT NULL,
            ProductId TEXT NOT NULL,
            Barcode TEXT NOT NULL,
            ProductName TEXT NOT NULL,
            Quantity REAL NOT NULL,
            UnitPrice REAL NOT NULL,
            CostPrice REAL NOT NULL,
            LineAmount REAL NOT NULL,
            FOREIGN KEY(ReturnId) REFERENCES SaleReturns(Id)
        );
        CREATE INDEX IF NOT EXISTS IX_SaleReturnLines_ReturnId ON SaleReturnLines(ReturnId);

        CREATE TABLE IF NOT EXISTS AppSettings (
            Key TEXT PRIMARY KEY,
            Value TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS Users (
            Id TEXT PRIMARY KEY,
            EmployeeNumber TEXT NOT NULL UNIQUE,
            Username TEXT NOT NULL COLLATE NOCASE UNIQUE,
            PasswordSalt BLOB NOT NULL,
            PasswordHash BLOB NOT NULL,
            FirstName TEXT NOT NULL,
            LastName TEXT NOT NULL,
            BirthDate TEXT NOT NULL,
            JobTitle TEXT NOT NULL DEFAULT '',
            Phone TEXT NOT NULL DEFAULT '',
            Email TEXT NOT NULL DEFAULT '',
            HireDate TEXT,
            Notes TEXT NOT NULL DEFAULT '',
            PhotoBlob BLOB,
            IsActive INTEGER NOT NULL DEFAULT 1,
            Permissions INTEGER NOT NULL
        );
    ", connection);
        try
        {
            command.ExecuteNonQuery();
            EnsureSalesPaymentColumns(connection);
            EnsureSaleDetailPriceColumns(connection);
            EnsureProductUnitColumn(connection);
            EnsureProductReorderColumns(connection);
            EnsureProductIsActiveColumn(connection);
            EnsureProductImageColumn(connection);
            EnsureProductPricingColumns(connection);
            EnsureSaleDiscountColumn(connection);
            EnsureSaleDetailUnitColumn(connection);
            EnsureCashCloseReportColumns(connection);
        }
        finally
        {
            command.Dispose();
        }
    }

    private static void EnsureCashCloseReportColumns(SqliteConnection connection)
    {
        using var cmd = new SqliteCommand("PRAGMA table_info(CashCloses);", connection);
        using var reader = cmd.ExecuteReader();
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
            columns.Add(reader.GetString(1));
        reader.Close();

        void AddColumnIfMissing(string name)
        {
            if (columns.Contains(name))
                return;
            using var alter = new SqliteCommand($"ALTER TABLE CashCloses ADD COLUMN {name} REAL;", connection);
            alter.ExecuteNonQuery();
        }

        AddColumnIfMissing("CashSales");
        AddColumnIfMissing("CardSales");
        AddColumnIfMissing("CashEntries");
        AddColumnIfMissing("CashExits");
        AddColumnIfMissing("ExpectedCash");
        AddColumnIfMissing("Difference");
    }

    /// <summary>
    /// The new columns are NOT NULL, so each carries a default that SQLite writes into existing rows.
    /// For example, a sale saved before this step reads PaymentMethod 'EFECTIVO', CardReference '' and
    /// AmountReceived and CardAmount 0. Each ALTER runs only when its own column is absent, so a file
    /// that has some of the columns gets only the rest.
    /// </summary>
    private static void EnsureSalesPaymentColumns(SqliteConnection connection)
    {
        using var pragma = new SqliteCommand("PRAGMA table_info(Sales);", connection);
        using var reader = pragma.ExecuteReader();
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
            columns.Add(reader.GetString(1));
        reader.Close();
        if (!columns.Contains("PaymentMethod"))
        {
            using var alter = new SqliteCommand("ALTER TABLE Sales ADD COLUMN PaymentMethod TEXT NOT NULL DEFAULT 'EFECTIVO';", connection);
            alter.ExecuteNonQuery();
        }

        if (!columns.Contains("CardReference"))
        {
            using var alter = new SqliteCommand("ALTER TABLE Sales ADD COLUMN CardReference TEXT NOT NULL DEFAULT '';", connection);
            alter.ExecuteNonQuery();
        }

        if (!columns.Contains("AmountReceived"))
        {
            using var alter = new SqliteCommand("ALTER TABLE Sales ADD COLUMN AmountReceived REAL NOT NULL DEFAULT 0;", connection);
            alter.ExecuteNonQuery();
        }

        if (!columns.Contains("CardAmount"))
        {
            using var alter = new SqliteCommand("ALTER TABLE Sales ADD COLUMN CardAmount REAL NOT NULL DEFAULT 0;", connection);
            alter.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// UnitPrice and CostPrice are added as nullable. The backfill then runs on every start, whether or
    /// not a column was just added. A line with PriceSold 12.5 and UnitPrice NULL becomes UnitPrice
    /// 12.5, while lines that already have a value are untouched, so later runs change nothing.
    /// CostPrice gets no backfill and stays NULL on old lines.
    /// </summary>
    private static void EnsureSaleDetailPriceColumns(SqliteConnection connection)
    {
        using var pragma = new SqliteCommand("PRAGMA table_info(SaleDetails);", connection);
        using var reader = pragma.ExecuteReader();
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
            columns.Add(reader.GetString(1));
        reader.Close();
        if (!columns.Contains("UnitPrice"))
        {
            using var alterUnit = new SqliteCommand("ALTER TABLE SaleDetails ADD COLUMN UnitPrice REAL;", connection);
            alterUnit.ExecuteNonQuery();
        }

        if (!columns.Contains("CostPrice"))
        {
            using var alterCost = new SqliteCommand("ALTER TABLE SaleDetails ADD COLUMN CostPrice REAL;", connection);
            alterCost.ExecuteNonQuery();
        }

        using var backfill = new SqliteCommand("UPDATE SaleDetails SET UnitPrice = PriceSold WHERE UnitPrice IS NULL;", connection);
        backfill.ExecuteNonQuery();
    }

    /// <summary>
    /// Existing products receive the default unit 'Pieza', the same default the create script gives the
    /// column.
    /// </summary>
    private static void EnsureProductUnitColumn(SqliteConnection connection)
    {
        using var pragma = new SqliteCommand("PRAGMA table_info(Products);", connection);
        using var reader = pragma.ExecuteReader();
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
            columns.Add(reader.GetString(1));
        reader.Close();
        if (!columns.Contains("Unit"))
        {
            using var alter = new SqliteCommand("ALTER TABLE Products ADD COLUMN Unit TEXT NOT NULL DEFAULT 'Pieza';", connection);
            alter.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Adds each reorder column on its own, so a file that has MinStock but not DesiredStock gains only
    /// DesiredStock. Old products get 0 for both.
    /// </summary>
    private static void EnsureProductReorderColumns(SqliteConnection connection)
    {
        using var pragma = new SqliteCommand("PRAGMA table_info(Products);", connection);
        using var reader = pragma.ExecuteReader();
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
            columns.Add(reader.GetString(1));
        reader.Close();
        if (!columns.Contains("MinStock"))
        {
            using var alter = new SqliteCommand("ALTER TABLE Products ADD COLUMN MinStock REAL NOT NULL DEFAULT 0;", connection);
            alter.ExecuteNonQuery();
        }

        if (!columns.Contains("DesiredStock"))
        {
            using var alter = new SqliteCommand("ALTER TABLE Products ADD COLUMN DesiredStock REAL NOT NULL DEFAULT 0;", connection);
            alter.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The default of 1 makes every product that existed before the column appeared active, instead of
    /// hiding it.
    /// </summary>
    private static void EnsureProductIsActiveColumn(SqliteConnection connection)
    {
        using var pragma = new SqliteCommand("PRAGMA table_info(Products);", connection);
        using var reader = pragma.ExecuteReader();
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
            columns.Add(reader.GetString(1));
        reader.Close();
        if (!columns.Contains("IsActive"))
        {
            using var alter = new SqliteCommand("ALTER TABLE Products ADD COLUMN IsActive INTEGER NOT NULL DEFAULT 1;", connection);
            alter.ExecuteNonQuery();
        }

        // Creates the IsActive index only after the column is sure to exist, or the index
        // statement would fail on an older file. The create script has no such index, so fresh
        // files get it here too, and IF NOT EXISTS makes the repeat on each start harmless.
        using var index = new SqliteCommand("CREATE INDEX IF NOT EXISTS IX_Products_IsActive ON Products (IsActive);", connection);
        index.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns early when ImageBlob exists. Otherwise it adds the column as a nullable BLOB, so
    /// existing products have no image.
    /// </summary>
    private static void EnsureProductImageColumn(SqliteConnection connection)
    {
        using var pragma = new SqliteCommand("PRAGMA table_info(Products);", connection);
        using var reader = pragma.ExecuteReader();
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
            columns.Add(reader.GetString(1));
        reader.Close();
        if (columns.Contains("ImageBlob"))
            return;
        using var alter = new SqliteCommand("ALTER TABLE Products ADD COLUMN ImageBlob BLOB;", connection);
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs on every start and is the only place any database, new or old, gets the discount and
    /// wholesale columns on Products.
    /// </summary>
    private static void EnsureProductPricingColumns(SqliteConnection connection)
    {
        using var pragma = new SqliteCommand("PRAGMA table_info(Products);", connection);
        using var reader = pragma.ExecuteReader();
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
            columns.Add(reader.GetString(1));
        reader.Close();

        // The set is filled once and never refreshed, which is enough because each name is passed only
        // once. Name and definition are pasted straight into the SQL text, so both must be fixed literals
        // like the ones below.
        void AddColumnIfMissing(string name, string definition)
        {
            if (columns.Contains(name))
                return;
            using var alter = new SqliteCommand($"ALTER TABLE Products ADD COLUMN {name} {definition};", connection);
            alter.ExecuteNonQuery();
        }

        // Old and new products start with DiscountKind 'None' and DiscountValue 0, so no product carries a
        // discount until one is set.
        AddColumnIfMissing("DiscountKind", "TEXT NOT NULL DEFAULT 'None'");
        AddColumnIfMissing("DiscountValue", "REAL NOT NULL DEFAULT 0");
        // The discount window dates are nullable TEXT, so products without a window read NULL for both.
        AddColumnIfMissing("DiscountStartsOn", "TEXT");
        AddColumnIfMissing("DiscountEndsOn", "TEXT");
        // The wholesale price and its minimum quantity are nullable, so products without wholesale terms
        // read NULL for both.
        AddColumnIfMissing("WholesalePrice", "REAL");
        AddColumnIfMissing("WholesaleMinQuantity", "REAL");
    }

    /// <summary>
    /// Like the pricing columns, DiscountAmount exists only through this step, including on a fresh
    /// file. Every sale that existed before it was added reads 0.
    /// </summary>
    private static void EnsureSaleDiscountColumn(SqliteConnection connection)
    {
        using var pragma = new SqliteCommand("PRAGMA table_info(Sales);", connection);
        using var reader = pragma.ExecuteReader();
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
            columns.Add(reader.GetString(1));
        reader.Close();
        if (columns.Contains("DiscountAmount"))
            return;
        using var alter = new SqliteCommand("ALTER TABLE Sales ADD COLUMN DiscountAmount REAL NOT NULL DEFAULT 0;", connection);
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// The create script already defines Unit on SaleDetails, so this changes only files made before
    /// that column existed. Their detail lines then read 'Pieza'.
    /// </summary>
    private static void EnsureSaleDetailUnitColumn(SqliteConnection connection)
    {
        using var pragma = new SqliteCommand("PRAGMA table_info(SaleDetails);", connection);
        using var reader = pragma.ExecuteReader();
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
            columns.Add(reader.GetString(1));
        reader.Close();
        if (!columns.Contains("Unit"))
        {
            using var alter = new SqliteCommand("ALTER TABLE SaleDetails ADD COLUMN Unit TEXT NOT NULL DEFAULT 'Pieza';", connection);
            alter.ExecuteNonQuery();
        }
    }
}
