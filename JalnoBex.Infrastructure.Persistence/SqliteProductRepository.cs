/*
 * Maps the point-of-sale domain objects to and from SQLite tables with hand-written, parameterized
 * SQL, opening and disposing one connection per public call. Some writes span several tables: a
 * sale with its lines, product stock and stock movements, or a return with its lines, cash
 * movement and stock. Each of these shares one transaction that is rolled back and rethrown on any
 * error. Products and sale headers are read back by column position through private mappers tied
 * to the two select constants. Every product write binds the same full parameter set through one
 * helper. Day and range reports are computed in SQL aggregates that compare stored date-time text
 * through date().
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using JalnoBex.Domain;

namespace JalnoBex.Infrastructure.Persistence
{
    /// <summary>
    /// The only field is _context, so no state is carried from one call to the next. Each public
    /// method builds its SQL, runs it and releases the command, reader, transaction and connection
    /// through using declarations before it returns.
    /// </summary>
    public class SqliteProductRepository : IProductRepository
    {
        /// <summary>
        /// Column order here is a contract with MapProduct, which reads by ordinal: Id 0, Barcode
        /// 1, Name 2, CostPrice 3, RetailPrice 4, Stock 5, Unit 6, MinStock 7, DesiredStock 8,
        /// IsActive 9, ImageBlob 10, the discount columns 11 to 14, WholesalePrice 15 and
        /// WholesaleMinQuantity 16. A new column must be appended at the end, or every ordinal
        /// passed in MapProduct and its helpers shifts. Callers append WHERE and ORDER BY text
        /// directly after this string.
        /// </summary>
        private const string ProductSelect = "SELECT Id, Barcode, Name, CostPrice, RetailPrice, Stock, Unit, MinStock, DesiredStock, IsActive, ImageBlob, DiscountKind, DiscountValue, DiscountStartsOn, DiscountEndsOn, WholesalePrice, WholesaleMinQuantity FROM Products";
        /// <summary>
        /// MapSaleHeader reads these eight columns by ordinal 0 to 7. GetSalesHistoryAdvanced
        /// spells out the same list in its own SQL, so the two must change together.
        /// </summary>
        private const string SaleHeaderSelect = "SELECT Id, CreatedAt, Total, PaymentMethod, CardReference, AmountReceived, CardAmount, DiscountAmount FROM Sales";

        /// <summary>
        /// Each method asks it for a connection and disposes that connection before returning, so
        /// no connection or transaction spans two repository calls.
        /// </summary>
        private readonly SqliteDbContext _context;

        public SqliteProductRepository(SqliteDbContext context)
        {
            _context = context;
        }

        #region Escritura y actualización

        /// <summary>
        /// Plain insert outside any transaction that never touches an existing row, so changes to a
        /// known product must go through Update. IsActive is not in the column list, so a new row
        /// gets whatever the table itself assigns. No stock movement is written here;
        /// SaveWithStockMovement does the insert and the movement together.
        /// </summary>
        public void Save(Product product)
        {
            using var connection = _context.CreateConnection();
            connection.Open();

            var sql = @"
            INSERT INTO Products (Id, Barcode, Name, CostPrice, RetailPrice, Stock, Unit, MinStock, DesiredStock, ImageBlob, DiscountKind, DiscountValue, DiscountStartsOn, DiscountEndsOn, WholesalePrice, WholesaleMinQuantity)
            VALUES (@Id, @Barcode, @Name, @CostPrice, @RetailPrice, @Stock, @Unit, @MinStock, @DesiredStock, @Image, @DiscountKind, @DiscountValue, @DiscountStartsOn, @DiscountEndsOn, @WholesalePrice, @WholesaleMinQuantity);";

            using var command = new SqliteCommand(sql, connection);
            BindProductParameters(command, product);

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns null when nothing matches. LIMIT 1 means only one row is read even if several
        /// share the barcode. Inactive products are returned as well, unlike SearchByName and
        /// ListActive.
        /// </summary>
        public Product GetByBarcode(string barcode)
        {
            using var connection = _context.CreateConnection();
            connection.Open();

            var sql = $"{ProductSelect} WHERE Barcode = @Barcode LIMIT 1;";
            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@Barcode", barcode);
            using var reader = command.ExecuteReader();
            return reader.Read() ? MapProduct(reader) : null;
        }

        /// <summary>
        /// Ids are stored as Guid.ToString() text, the same form every writer in this class uses,
        /// so the equality match depends on that format. Inactive products are returned too.
        /// </summary>
        public Product GetById(Guid productId)
        {
            using var connection = _context.CreateConnection();
            connection.Open();

            var sql = $"{ProductSelect} WHERE Id = @Id LIMIT 1;";
            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@Id", productId.ToString());
            using var reader = command.ExecuteReader();
            return reader.Read() ? MapProduct(reader) : null;
        }

        /// <summary>
        /// Active-only substring search: a term of drill becomes '%drill%'. A null term
        /// interpolates to '%%', which matches every active product. SQLite LIKE ignores case only
        /// for ASCII letters, so accented capitals and lower-case letters do not match each other.
        /// There is no ORDER BY, so rows come in whatever order SQLite returns them.
        /// </summary>
        public List<Product> SearchByName(string term)
        {
            var lista = new List<Product>();
            using var connection = _context.CreateConnection();
            connection.Open();

            var sql = $"{ProductSelect} WHERE Name LIKE @Term AND IsActive = 1;";
            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@Term", $"%{term}%");

            using var reader = command.ExecuteReader();
            while (reader.Read()) lista.Add(MapProduct(reader));
            return lista;
        }

        public List<Product> ListActive()
        {
            var lista = new List<Product>();
            using var connection = _context.CreateConnection();
            connection.Open();

            // Solo cuentan los productos activos, en orden alfabético.
            var sql = $"{ProductSelect} WHERE IsActive = 1 ORDER BY Name;";
            using var command = new SqliteCommand(sql, connection);

            using var reader = command.ExecuteReader();
            while (reader.Read()) lista.Add(MapProduct(reader));
            return lista;
        }

        /// <summary>
        /// Counts every row, inactive ones included, so it can be larger than ListActive().Count.
        /// The Int64 that ExecuteScalar returns is narrowed with Convert.ToInt32.
        /// </summary>
        public int GetTotalCount()
        {
            using var connection = _context.CreateConnection();
            connection.Open();

            var sql = "SELECT COUNT(*) FROM Products;";
            using var command = new SqliteCommand(sql, connection);
            return Convert.ToInt32(command.ExecuteScalar());
        }

        /// <summary>
        /// Overwrites every editable column from the object, so the caller must pass a fully loaded
        /// Product; a field left at its default writes that default over the stored value. The
        /// affected row count is not checked: an Id that matches no row updates nothing and raises
        /// no error. IsActive is not in the SET list, so Update never reactivates a deactivated
        /// product.
        /// </summary>
        public void Update(Product product)
        {
            using var connection = _context.CreateConnection();
            connection.Open();

            // El barcode y el ID no se actualizan; el registro se localiza por ID.
            var sql = @"
            UPDATE Products 
            SET Name = @Name, CostPrice = @CostPrice, RetailPrice = @RetailPrice, Stock = @Stock,
                Unit = @Unit, MinStock = @MinStock, DesiredStock = @DesiredStock, ImageBlob = @Image,
                DiscountKind = @DiscountKind, DiscountValue = @DiscountValue,
                DiscountStartsOn = @DiscountStartsOn, DiscountEndsOn = @DiscountEndsOn,
                WholesalePrice = @WholesalePrice, WholesaleMinQuantity = @WholesaleMinQuantity
            WHERE Id = @Id;";

            using var command = new SqliteCommand(sql, connection);
            BindProductParameters(command, product);

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// An Id that matches no row changes nothing and does not throw. Deactivated rows stay
        /// readable through GetById and GetByBarcode, and sale details keep their own copy of name
        /// and barcode.
        /// </summary>
        public void Deactivate(Guid productId)
        {
            using var connection = _context.CreateConnection();
            connection.Open();

            // Al ser un Soft Delete, cambiamos el IsActive a falso para no perder historial
            var sql = "UPDATE Products SET IsActive = 0 WHERE Id = @Id;";
            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@Id", productId.ToString());

            command.ExecuteNonQuery();
        }

        public int DeactivateAll()
        {
            using var connection = _context.CreateConnection();
            connection.Open();

            // Mismo criterio que Deactivate pero sobre todos los productos activos.
            // Ningún registro se borra físicamente. El WHERE IsActive = 1
            // hace el UPDATE idempotente.
            var sql = "UPDATE Products SET IsActive = 0 WHERE IsActive = 1;";
            using var command = new SqliteCommand(sql, connection);
            // Returns the number of rows switched off; because of the IsActive filter, a second
            // call in a row returns 0.
            return command.ExecuteNonQuery();
        }

        #endregion

        #region Ventas

        /// <summary>
        /// Stores the header and one SaleDetails row per item in one transaction. Product stock and
        /// stock movements are not touched here, unlike SaveSaleWithInventory. An empty Items list
        /// still stores the header.
        /// </summary>
        public void SaveSale(Sale sale)
        {
            using var connection = _context.CreateConnection();
            connection.Open();

            // Usamos transaccion porque son dos tablas distintas
            using var transaction = connection.BeginTransaction();

            try
            {
                // 1. Guardar Cabecera
                var sqlSale = "INSERT INTO Sales (Id, CreatedAt, Total, PaymentMethod, CardReference, AmountReceived, CardAmount, DiscountAmount) VALUES (@Id, @CreatedAt, @Total, @PaymentMethod, @CardReference, @AmountReceived, @CardAmount, @DiscountAmount);";
                using var cmdSale = new SqliteCommand(sqlSale, connection, transaction);
                cmdSale.Parameters.AddWithValue("@Id", sale.Id.ToString());
                // CreatedAt is stored as year-first 'yyyy-MM-dd HH:mm:ss' text. That lets SQLite's
                // date() and datetime() read it, and lets ORDER BY CreatedAt sort chronologically
                // in the history queries.
                cmdSale.Parameters.AddWithValue("@CreatedAt", sale.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"));
                cmdSale.Parameters.AddWithValue("@Total", sale.Total);
                cmdSale.Parameters.AddWithValue("@PaymentMethod", sale.PaymentMethod);
                cmdSale.Parameters.AddWithValue("@CardReference", sale.CardReference);
                cmdSale.Parameters.AddWithValue("@AmountReceived", sale.AmountReceived);
                cmdSale.Parameters.AddWithValue("@CardAmount", sale.CardAmount);
                cmdSale.Parameters.AddWithValue("@DiscountAmount", sale.DiscountAmount);
                cmdSale.ExecuteNonQuery();

                // 2. Guardar Detalles
                var sqlDetail = @"
            INSERT INTO SaleDetails (SaleId, ProductId, Barcode, ProductName, Quantity, PriceSold, UnitPrice, CostPrice, Unit)
            VALUES (@SaleId, @ProductId, @Barcode, @ProductName, @Quantity, @PriceSold, @UnitPrice, @CostPrice, @Unit);";

                // Each item gets its own command on the shared transaction, so a failure on the
                // third item also discards the header and the first two lines. Unit is stored by
                // enum name and read back in GetSaleDetails through ParseOrDefault.
                foreach (var item in sale.Items)
                {
                    using var cmdDetail = new SqliteCommand(sqlDetail, connection, transaction);
                    cmdDetail.Parameters.AddWithValue("@SaleId", sale.Id.ToString());
                    cmdDetail.Parameters.AddWithValue("@ProductId", item.ProductId.ToString());
                    cmdDetail.Parameters.AddWithValue("@Barcode", item.Barcode);
                    cmdDetail.Parameters.AddWithValue("@ProductName", item.ProductName);
                    cmdDetail.Parameters.AddWithValue("@Quantity", item.Quantity);
                    cmdDetail.Parameters.AddWithValue("@PriceSold", item.UnitPrice); // heredado: NOT NULL histórico
                    cmdDetail.Parameters.AddWithValue("@UnitPrice", item.UnitPrice);
                    cmdDetail.Parameters.AddWithValue("@CostPrice", item.CostPrice);
                    cmdDetail.Parameters.AddWithValue("@Unit", item.Unit.ToString());
                    cmdDetail.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch
            {
                // Rolling back before rethrowing leaves no half-written sale, and the original
                // exception reaches the caller unchanged; every multi-table write in this class
                // follows the same pattern.
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Records a sale and its inventory effect atomically, in this order: product rows with
        /// stock already recalculated by the caller, the header, the detail lines and the stock
        /// movements. Any exception rolls back all four, so stock never changes without a recorded
        /// sale and a sale is never stored without its stock change. Product updates do not check
        /// the affected row count, so a product whose Id is not stored is skipped without error,
        /// unlike in SaveSaleReturn.
        /// </summary>
        public void SaveSaleWithInventory(Sale sale, IReadOnlyList<Product> products, IReadOnlyList<StockMovement> movements)
        {
            using var connection = _context.CreateConnection();
            connection.Open();
            using var transaction = connection.BeginTransaction();
            try
            {
                var sqlProduct = @"
                UPDATE Products
                SET Name = @Name, CostPrice = @CostPrice, RetailPrice = @RetailPrice, Stock = @Stock,
                    Unit = @Unit, MinStock = @MinStock, DesiredStock = @DesiredStock, ImageBlob = @Image,
                    DiscountKind = @DiscountKind, DiscountValue = @DiscountValue,
                    DiscountStartsOn = @DiscountStartsOn, DiscountEndsOn = @DiscountEndsOn,
                    WholesalePrice = @WholesalePrice, WholesaleMinQuantity = @WholesaleMinQuantity
                WHERE Id = @Id;";

                foreach (var item in products)
                {
                    using var cmdProduct = new SqliteCommand(sqlProduct, connection, transaction);
                    BindProductParameters(cmdProduct, item);
                    cmdProduct.ExecuteNonQuery();
                }

                var sqlSale = "INSERT INTO Sales (Id, CreatedAt, Total, PaymentMethod, CardReference, AmountReceived, CardAmount, DiscountAmount) VALUES (@Id, @CreatedAt, @Total, @PaymentMethod, @CardReference, @AmountReceived, @CardAmount, @DiscountAmount);";
                using var cmdSale = new SqliteCommand(sqlSale, connection, transaction);
                cmdSale.Parameters.AddWithValue("@Id", sale.Id.ToString());
                cmdSale.Parameters.AddWithValue("@CreatedAt", sale.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"));
                cmdSale.Parameters.AddWithValue("@Total", sale.Total);
                cmdSale.Parameters.AddWithValue("@PaymentMethod", sale.PaymentMethod);
                cmdSale.Parameters.AddWithValue("@CardReference", sale.CardReference);
                cmdSale.Parameters.AddWithValue("@AmountReceived", sale.AmountReceived);
                cmdSale.Parameters.AddWithValue("@CardAmount", sale.CardAmount);
                cmdSale.Parameters.AddWithValue("@DiscountAmount", sale.DiscountAmount);
                cmdSale.ExecuteNonQuery();

                var sqlDetail = @"
                INSERT INTO SaleDetails (SaleId, ProductId, Barcode, ProductName, Quantity, PriceSold, UnitPrice, CostPrice, Unit)
                VALUES (@SaleId, @ProductId, @Barcode, @ProductName, @Quantity, @PriceSold, @UnitPrice, @CostPrice, @Unit);";

                foreach (var item in sale.Items)
                {
                    using var cmdDetail = new SqliteCommand(sqlDetail, connection, transaction);
                    cmdDetail.Parameters.AddWithValue("@SaleId", sale.Id.ToString());
                    cmdDetail.Parameters.AddWithValue("@ProductId", item.ProductId.ToString());
                    cmdDetail.Parameters.AddWithValue("@Barcode", item.Barcode);
                    cmdDetail.Parameters.AddWithValue("@ProductName", item.ProductName);
                    cmdDetail.Parameters.AddWithValue("@Quantity", item.Quantity);
                    cmdDetail.Parameters.AddWithValue("@PriceSold", item.UnitPrice); // heredado: NOT NULL histórico
                    cmdDetail.Parameters.AddWithValue("@UnitPrice", item.UnitPrice);
                    cmdDetail.Parameters.AddWithValue("@CostPrice", item.CostPrice);
                    cmdDetail.Parameters.AddWithValue("@Unit", item.Unit.ToString());
                    cmdDetail.ExecuteNonQuery();
                }

                // Movements go last on the same transaction; a null or empty list adds nothing,
                // and the sale still commits.
                InsertStockMovements(connection, transaction, movements);

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        #endregion

        #region Movimientos de inventario y carga bulk

        /// <summary>
        /// movement must not be null: it becomes a one-element array, passes the empty check in
        /// SaveStockMovements, and fails inside the transaction, which is then rolled back.
        /// </summary>
        public void SaveStockMovement(StockMovement movement)
        {
            SaveStockMovements(new[] { movement });
        }

        public void SaveStockMovements(IReadOnlyList<StockMovement> movements)
        {
            // A null or empty list returns before a connection is even opened, so nothing is
            // written and no error is raised.
            if (movements == null || movements.Count == 0) return;

            using var connection = _context.CreateConnection();
            connection.Open();
            using var transaction = connection.BeginTransaction();
            try
            {
                InsertStockMovements(connection, transaction, movements);
                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Inserts all products and then all movements in one transaction, so each new product can
        /// arrive together with its initial stock movement. One failing insert discards the whole
        /// batch, products and movements alike. An empty product list still saves the movements,
        /// and a null one throws inside the try and rolls back.
        /// </summary>
        public void SaveBulkWithStockMovements(List<Product> products, IReadOnlyList<StockMovement> movements)
        {
            using var connection = _context.CreateConnection();
            connection.Open();
            using var transaction = connection.BeginTransaction();
            try
            {
                var sqlProduct = @"
                INSERT INTO Products (Id, Barcode, Name, CostPrice, RetailPrice, Stock, Unit, MinStock, DesiredStock, ImageBlob, DiscountKind, DiscountValue, DiscountStartsOn, DiscountEndsOn, WholesalePrice, WholesaleMinQuantity)
                VALUES (@Id, @Barcode, @Name, @CostPrice, @RetailPrice, @Stock, @Unit, @MinStock, @DesiredStock, @Image, @DiscountKind, @DiscountValue, @DiscountStartsOn, @DiscountEndsOn, @WholesalePrice, @WholesaleMinQuantity);";

                foreach (var item in products)
                {
                    using var command = new SqliteCommand(sqlProduct, connection, transaction);
                    BindProductParameters(command, item);
                    command.ExecuteNonQuery();
                }

                InsertStockMovements(connection, transaction, movements);
                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Updates one product and optionally logs its movement atomically; with a null movement it
        /// is Update wrapped in a transaction. As with Update, an Id that matches no row changes
        /// nothing, and the movement is still inserted.
        /// </summary>
        public void UpdateWithStockMovement(Product product, StockMovement movement)
        {
            using var connection = _context.CreateConnection();
            connection.Open();
            using var transaction = connection.BeginTransaction();
            try
            {
                var sqlProduct = @"
                UPDATE Products
                SET Name = @Name, CostPrice = @CostPrice, RetailPrice = @RetailPrice, Stock = @Stock,
                    Unit = @Unit, MinStock = @MinStock, DesiredStock = @DesiredStock, ImageBlob = @Image,
                    DiscountKind = @DiscountKind, DiscountValue = @DiscountValue,
                    DiscountStartsOn = @DiscountStartsOn, DiscountEndsOn = @DiscountEndsOn,
                    WholesalePrice = @WholesalePrice, WholesaleMinQuantity = @WholesaleMinQuantity
                WHERE Id = @Id;";

                using (var command = new SqliteCommand(sqlProduct, connection, transaction))
                {
                    BindProductParameters(command, product);
                    command.ExecuteNonQuery();
                }

                if (movement != null)
                {
                    InsertStockMovements(connection, transaction, new[] { movement });
                }

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Insert counterpart of UpdateWithStockMovement: the new product row and its optional
        /// opening movement commit together or not at all.
        /// </summary>
        public void SaveWithStockMovement(Product product, StockMovement movement)
        {
            using var connection = _context.CreateConnection();
            connection.Open();
            using var transaction = connection.BeginTransaction();
            try
            {
                var sqlProduct = @"
                INSERT INTO Products (Id, Barcode, Name, CostPrice, RetailPrice, Stock, Unit, MinStock, DesiredStock, ImageBlob, DiscountKind, DiscountValue, DiscountStartsOn, DiscountEndsOn, WholesalePrice, WholesaleMinQuantity)
                VALUES (@Id, @Barcode, @Name, @CostPrice, @RetailPrice, @Stock, @Unit, @MinStock, @DesiredStock, @Image, @DiscountKind, @DiscountValue, @DiscountStartsOn, @DiscountEndsOn, @WholesalePrice, @WholesaleMinQuantity);";

                using (var command = new SqliteCommand(sqlProduct, connection, transaction))
                {
                    BindProductParameters(command, product);
                    command.ExecuteNonQuery();
                }

                if (movement != null)
                {
                    InsertStockMovements(connection, transaction, new[] { movement });
                }

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Each filter is optional and joined with AND; with all four null, every movement is
        /// returned. Both bounds are inclusive and keep their time part, so a toInclusive at
        /// 00:00:00 excludes the rest of that day. Results come newest first, with Id as a
        /// tie-breaker for movements stamped in the same second.
        /// </summary>
        public List<StockMovement> GetStockMovements(
            Guid? productId,
            DateTime? fromInclusive,
            DateTime? toInclusive,
            StockMovementKind? kind)
        {
            using var connection = _context.CreateConnection();
            connection.Open();

            // Only fixed condition text is concatenated into the SQL, and every value goes through
            // a parameter. The parameter block below must add exactly the parameters whose
            // conditions were added here.
            var conditions = new List<string>();
            if (productId.HasValue) conditions.Add("ProductId = @ProductId");
            if (fromInclusive.HasValue) conditions.Add("datetime(OccurredAt) >= datetime(@From)");
            if (toInclusive.HasValue) conditions.Add("datetime(OccurredAt) <= datetime(@To)");
            if (kind.HasValue) conditions.Add("Kind = @Kind");

            var whereClause = conditions.Count > 0
                ? " WHERE " + string.Join(" AND ", conditions)
                : string.Empty;

            var sql = @"
            SELECT Id, ProductId, Barcode, ProductName, OccurredAt, Kind,
                   QuantityBefore, QuantityDelta, QuantityAfter, Actor, ReferenceId, Notes
            FROM StockMovements
            " + whereClause + @"
            ORDER BY OccurredAt DESC, Id DESC;";

            using var command = new SqliteCommand(sql, connection);
            if (productId.HasValue) command.Parameters.AddWithValue("@ProductId", productId.Value.ToString());
            if (fromInclusive.HasValue) command.Parameters.AddWithValue("@From", fromInclusive.Value.ToString("yyyy-MM-dd HH:mm:ss"));
            if (toInclusive.HasValue) command.Parameters.AddWithValue("@To", toInclusive.Value.ToString("yyyy-MM-dd HH:mm:ss"));
            // Matches only rows whose stored Kind, written from KindCode by InsertStockMovements,
            // equals the code that ToKindCode gives for the requested kind.
            if (kind.HasValue) command.Parameters.AddWithValue("@Kind", StockMovement.ToKindCode(kind.Value));

            var lista = new List<StockMovement>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                Guid? refId = null;
                // ReferenceId is optional: NULL or blank text maps to null. Any other text must be
                // a Guid, or Guid.Parse throws and the whole read fails.
                if (!reader.IsDBNull(10))
                {
                    var refStr = reader.GetString(10);
                    if (!string.IsNullOrWhiteSpace(refStr))
                    {
                        refId = Guid.Parse(refStr);
                    }
                }

                // Quantities are read through Convert.ToDecimal on the raw value, so integer or
                // real storage both work; unlike in MapProduct, they are not rounded to a unit
                // scale. A NULL Notes becomes an empty string.
                lista.Add(new StockMovement(
                    Guid.Parse(reader.GetString(0)),
                    Guid.Parse(reader.GetString(1)),
                    reader.GetString(2),
                    reader.GetString(3),
                    DateTime.Parse(reader.GetString(4)),
                    StockMovement.ParseKind(reader.GetString(5)),
                    Convert.ToDecimal(reader.GetValue(6)),   // cantidades fraccionarias
                    Convert.ToDecimal(reader.GetValue(7)),
                    Convert.ToDecimal(reader.GetValue(8)),
                    reader.GetString(9),
                    refId,
                    reader.IsDBNull(11) ? string.Empty : reader.GetString(11)));
            }
            return lista;
        }

        #endregion

        #region Historico de Ventas

        /// <summary>
        /// Returns every sale header, newest first. Each sale carries only the summary line built
        /// by MapSaleHeader; the per-product lines come from GetSaleDetails.
        /// </summary>
        public List<Sale> GetSalesHistory()
        {
            var lista = new List<Sale>();
            using var connection = _context.CreateConnection();
            connection.Open();

            // Traemos las ventas ordenadas por fecha descendente
            var sql = $"{SaleHeaderSelect} ORDER BY CreatedAt DESC;";

            using var command = new SqliteCommand(sql, connection);
            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                lista.Add(MapSaleHeader(reader));
            }

            return lista;
        }

        /// <summary>
        /// 'TODAY' keeps sales whose date part equals SQLite's current local date, and 'MONTH'
        /// keeps those in the current local year and month. Any other value, including null or a
        /// lower-case 'today', applies no filter and returns every sale, because the comparison is
        /// exact string equality.
        /// </summary>
        public List<Sale> GetSalesHistory(string filterType = null)
        {
            var lista = new List<Sale>();
            using var connection = _context.CreateConnection();
            connection.Open();

            var sql = SaleHeaderSelect;

            if (filterType == "TODAY")
            {
                sql += " WHERE date(CreatedAt) = date('now', 'localtime')";
            }
            else if (filterType == "MONTH")
            {
                sql += " WHERE strftime('%Y-%m', CreatedAt) = strftime('%Y-%m', 'now', 'localtime')";
            }

            sql += " ORDER BY CreatedAt DESC;";

            using var command = new SqliteCommand(sql, connection);
            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                lista.Add(MapSaleHeader(reader));
            }

            return lista;
        }

        /// <summary>
        /// Reads the stored lines of one sale; an unknown saleId yields an empty list.
        /// COALESCE(UnitPrice, PriceSold) prefers UnitPrice and falls back to PriceSold where
        /// UnitPrice is NULL; the sale writers in this class store the same value in both. A NULL
        /// Unit reads as Pza, and any text goes through ParseOrDefault.
        /// </summary>
        public List<SaleItem> GetSaleDetails(Guid saleId)
        {
            var lista = new List<SaleItem>();
            using var connection = _context.CreateConnection();
            connection.Open();

            // Se desglosa la venta trayendo los códigos y volúmenes exactos
            var sql = @"
            SELECT ProductId, Barcode, ProductName, Quantity, COALESCE(UnitPrice, PriceSold), CostPrice, Unit
            FROM SaleDetails WHERE SaleId = @SaleId;";

            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@SaleId", saleId.ToString());

            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                // CostPrice nullable: las ventas antiguas lo traen NULL.
                lista.Add(new SaleItem(
                    Guid.Parse(reader.GetString(0)),
                    reader.GetString(1),
                    reader.GetString(2),
                    Convert.ToDecimal(reader.GetValue(3)),   // cantidades fraccionarias
                    reader.GetDecimal(4),
                    reader.IsDBNull(5) ? 0m : reader.GetDecimal(5),
                    reader.IsDBNull(6) ? UnitOfMeasure.Pieza : UnitOfMeasureExtensions.ParseOrDefault(reader.GetString(6))
                ));
            }

            return lista;
        }

        /// <summary>
        /// Inserts products only, without stock movements; SaveBulkWithStockMovements writes both.
        /// If any single insert fails, every insert in the list is rolled back and the table is
        /// left as it was.
        /// </summary>
        public void SaveBulk(List<Product> products)
        {
            using var connection = _context.CreateConnection();
            connection.Open();

            // Envolvemos todo en una transacción para que sea ultra-rápido
            using var transaction = connection.BeginTransaction();

            try
            {
                var sql = @"
            INSERT INTO Products (Id, Barcode, Name, CostPrice, RetailPrice, Stock, Unit, MinStock, DesiredStock, ImageBlob, DiscountKind, DiscountValue, DiscountStartsOn, DiscountEndsOn, WholesalePrice, WholesaleMinQuantity)
            VALUES (@Id, @Barcode, @Name, @CostPrice, @RetailPrice, @Stock, @Unit, @MinStock, @DesiredStock, @Image, @DiscountKind, @DiscountValue, @DiscountStartsOn, @DiscountEndsOn, @WholesalePrice, @WholesaleMinQuantity);";

                foreach (var product in products)
                {
                    using var command = new SqliteCommand(sql, connection, transaction);
                    BindProductParameters(command, product);

                    command.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        #endregion

        #region Ventas avanzadas (filtro por rango de fechas y búsqueda por Ticket ID)

        /// <summary>
        /// The range covers whole days: the 'yyyy-MM-dd' formatting drops the time parts of
        /// startDate and endDate. If startDate is after endDate, no row can meet both bounds and
        /// the list is empty. The optional ticket filter narrows the result further by partial Id
        /// match.
        /// </summary>
        public List<Sale> GetSalesHistoryAdvanced(DateTime startDate, DateTime endDate, string ticketIdFilter)
        {
            var lista = new List<Sale>();
            using var connection = _context.CreateConnection();
            connection.Open();

            // Usamos date() en caso de que el CreatedAt en la base de datos sea datetime
            // con la hora (ej. '2025-12-31 15:00:00'). Esto asegura que se incluya todo el día final.
            var sql = @"
        SELECT Id, CreatedAt, Total, PaymentMethod, CardReference, AmountReceived, CardAmount, DiscountAmount
        FROM Sales 
        WHERE date(CreatedAt) >= date(@StartDate) 
          AND date(CreatedAt) <= date(@EndDate)";

            // Si hay filtro por Ticket ID, se agrega con LIKE (búsqueda parcial)
            if (!string.IsNullOrWhiteSpace(ticketIdFilter))
            {
                sql += " AND Id LIKE @TicketId";
            }

            sql += " ORDER BY CreatedAt DESC;";

            using var command = new SqliteCommand(sql, connection);
            // Formateamos las fechas a formato ISO compatible con SQLite ('yyyy-MM-dd')
            command.Parameters.AddWithValue("@StartDate", startDate.ToString("yyyy-MM-dd"));
            command.Parameters.AddWithValue("@EndDate", endDate.ToString("yyyy-MM-dd"));
            if (!string.IsNullOrWhiteSpace(ticketIdFilter))
            {
                // Trimmed and wrapped in % so that any fragment of the Guid text matches, e.g.
                // '3f2a' finds every sale whose Id contains it. SQLite LIKE ignores ASCII case, so
                // an upper-case fragment still matches the stored lower-case Guid.
                command.Parameters.AddWithValue("@TicketId", $"%{ticketIdFilter.Trim()}%");
            }

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                lista.Add(MapSaleHeader(reader));
            }

            return lista;
        }

        #endregion

        #region Corte de caja

        /// <summary>
        /// Returns null when the day has no row, meaning its opening cash was never saved. The
        /// snapshot columns 4 to 9 stay NULL until CloseCashDay fills them, so for an open day they
        /// map to null rather than zero.
        /// </summary>
        public CashClose GetCashClose(DateTime businessDate)
        {
            using var connection = _context.CreateConnection();
            connection.Open();

            var sql = @"
            SELECT BusinessDate, OpeningCash, CountedCash, ClosedAt,
                   CashSales, CardSales, CashEntries, CashExits, ExpectedCash, Difference
            FROM CashCloses
            WHERE BusinessDate = @BusinessDate;";
            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@BusinessDate", businessDate.ToString("yyyy-MM-dd"));

            using var reader = command.ExecuteReader();
            if (!reader.Read()) return null;

            // CountedCash y ClosedAt son NULL hasta que ocurre el corte del día.
            decimal? countedCash = reader.IsDBNull(2) ? (decimal?)null : ReadMoney(reader, 2);
            DateTime? closedAt = reader.IsDBNull(3) ? (DateTime?)null : DateTime.Parse(reader.GetString(3));
            return new CashClose(
                DateTime.Parse(reader.GetString(0)),                                   // BusinessDate
                ReadMoney(reader, 1),                                                  // OpeningCash
                countedCash,                                                           // CountedCash (NULL hasta el corte)
                closedAt,                                                              // ClosedAt
                reader.IsDBNull(4) ? (decimal?)null : ReadMoney(reader, 4),            // CashSales
                reader.IsDBNull(5) ? (decimal?)null : ReadMoney(reader, 5),            // CardSales
                reader.IsDBNull(6) ? (decimal?)null : ReadMoney(reader, 6),            // CashEntries
                reader.IsDBNull(7) ? (decimal?)null : ReadMoney(reader, 7),            // CashExits
                reader.IsDBNull(8) ? (decimal?)null : ReadMoney(reader, 8),            // ExpectedCash
                reader.IsDBNull(9) ? (decimal?)null : ReadMoney(reader, 9));           // Difference
        }

        /// <summary>
        /// Upsert keyed on BusinessDate. The first call creates the day with NULL close fields. A
        /// later call for the same day replaces only OpeningCash and leaves CountedCash, ClosedAt
        /// and the snapshot untouched, even after the day was closed. The ON CONFLICT target needs
        /// a unique constraint on BusinessDate.
        /// </summary>
        public void SaveOpeningCash(DateTime businessDate, decimal openingCash)
        {
            using var connection = _context.CreateConnection();
            connection.Open();

            var sql = @"
            INSERT INTO CashCloses (BusinessDate, OpeningCash, CountedCash, ClosedAt)
            VALUES (@BusinessDate, @OpeningCash, NULL, NULL)
            ON CONFLICT(BusinessDate) DO UPDATE SET OpeningCash = excluded.OpeningCash;";

            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@BusinessDate", businessDate.ToString("yyyy-MM-dd"));
            command.Parameters.AddWithValue("@OpeningCash", openingCash);

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Copies the counted cash and the report figures onto the existing day row. ClosedAt is
        /// the machine's current local time, not businessDate, so closing a past day records when
        /// the close was actually done. Calling it again for the same day overwrites the earlier
        /// close.
        /// </summary>
        public void CloseCashDay(DateTime businessDate, CashCloseReportSnapshot report)
        {
            using var connection = _context.CreateConnection();
            connection.Open();

            // Solo acepta un día ya abierto (UPDATE no-op sobre una fila inexistente):
            // el repositorio nunca puede crear/cerrar un día desde cero.
            var sql = @"
            UPDATE CashCloses
            SET CountedCash = @CountedCash,
                ClosedAt = @ClosedAt,
                CashSales = @CashSales,
                CardSales = @CardSales,
                CashEntries = @CashEntries,
                CashExits = @CashExits,
                ExpectedCash = @ExpectedCash,
                Difference = @Difference
            WHERE BusinessDate = @BusinessDate;";

            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@BusinessDate", businessDate.ToString("yyyy-MM-dd"));
            command.Parameters.AddWithValue("@CountedCash", report.CountedCash);
            command.Parameters.AddWithValue("@ClosedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            command.Parameters.AddWithValue("@CashSales", report.CashSales);
            command.Parameters.AddWithValue("@CardSales", report.CardSales);
            command.Parameters.AddWithValue("@CashEntries", report.CashEntries);
            command.Parameters.AddWithValue("@CashExits", report.CashExits);
            command.Parameters.AddWithValue("@ExpectedCash", report.ExpectedCash);
            command.Parameters.AddWithValue("@Difference", report.Difference);

            // No-op silencioso sobre un día inexistente: lo convertimos en un error explícito.
            if (command.ExecuteNonQuery() == 0)
            {
                throw new InvalidOperationException("Guarda el fondo de caja antes de cerrar el día.");
            }
        }

        /// <summary>
        /// Splits the day's sales by where the money went. Example: EFECTIVO 100, MIXTO with Total
        /// 300 and CardAmount 120, and TARJETA 50 give cash 100 + 180 = 280 over 2 sales and card
        /// 120 + 50 = 170 over 2 sales. A MIXTO sale paid entirely by card adds 0 to cash and is
        /// not counted as a cash sale. Any other PaymentMethod, NULL included, adds to neither
        /// side.
        /// </summary>
        public PaymentDayTotals GetPaymentTotals(DateTime businessDate)
        {
            using var connection = _context.CreateConnection();
            connection.Open();

            // Efectivo de una venta: para EFECTIVO es el Total; para MIXTO,
            // Total - CardAmount. Tarjeta: Total para TARJETA, CardAmount para MIXTO.
            var sql = @"
            SELECT
                COALESCE(SUM(
                    CASE
                        WHEN PaymentMethod = 'EFECTIVO' THEN Total
                        WHEN PaymentMethod = 'MIXTO' THEN Total - COALESCE(CardAmount, 0)
                        ELSE 0
                    END), 0),
                COALESCE(SUM(
                    CASE
                        WHEN PaymentMethod = 'EFECTIVO' THEN 1
                        WHEN PaymentMethod = 'MIXTO' AND (Total - COALESCE(CardAmount, 0)) > 0 THEN 1
                        ELSE 0
                    END), 0),
                COALESCE(SUM(
                    CASE
                        WHEN PaymentMethod = 'TARJETA' THEN Total
                        WHEN PaymentMethod = 'MIXTO' THEN COALESCE(CardAmount, 0)
                        ELSE 0
                    END), 0),
                COALESCE(SUM(
                    CASE
                        WHEN PaymentMethod = 'TARJETA' THEN 1
                        WHEN PaymentMethod = 'MIXTO' AND COALESCE(CardAmount, 0) > 0 THEN 1
                        ELSE 0
                    END), 0),
                MAX(CreatedAt)
            FROM Sales
            WHERE date(CreatedAt) = date(@BusinessDate);";

            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@BusinessDate", businessDate.ToString("yyyy-MM-dd"));

            using var reader = command.ExecuteReader();
            // An aggregate without GROUP BY always returns exactly one row, even on a day with no
            // sales, so the result of Read() is not checked; the COALESCE wrappers turn those
            // empty sums into 0.
            reader.Read();

            // MAX() sobre un día sin ventas devuelve NULL, nunca una fila de ceros.
            DateTime? lastSaleAt = reader.IsDBNull(4) ? (DateTime?)null : DateTime.Parse(reader.GetString(4));
            return new PaymentDayTotals(
                ReadMoney(reader, 0),
                Convert.ToInt32(reader.GetValue(1)),                                  // COUNT -> cualquier tipo numérico SQLite
                ReadMoney(reader, 2),
                Convert.ToInt32(reader.GetValue(3)),
                lastSaleAt);
        }

        #endregion

        #region Devoluciones de venta y utilidad bruta

        /// <summary>
        /// Header only, mapped through MapSaleHeader, so the returned Sale has just the summary
        /// line; null when the Id is not stored.
        /// </summary>
        public Sale FindSale(Guid saleId)
        {
            using var connection = _context.CreateConnection();
            connection.Open();

            var sql = $"{SaleHeaderSelect} WHERE Id = @Id;";
            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@Id", saleId.ToString());
            using var reader = command.ExecuteReader();
            return reader.Read() ? MapSaleHeader(reader) : null;
        }

        /// <summary>
        /// Rebuilds a Sale from the SaleHeaderSelect columns without reading SaleDetails. Missing
        /// payment data falls back to EFECTIVO, an empty reference and zero amounts, and the
        /// FieldCount checks let a reader with only six columns still map.
        /// </summary>
        private static Sale MapSaleHeader(SqliteDataReader reader)
        {
            // CardReference, AmountReceived y CardAmount pueden ser NULL en ventas viejas.
            var total = ReadMoney(reader, 2);
            var paymentMethod = reader.IsDBNull(3) ? "EFECTIVO" : reader.GetString(3);
            var cardReference = reader.IsDBNull(4) ? string.Empty : reader.GetString(4);
            var amountReceived = reader.IsDBNull(5) ? 0m : reader.GetDecimal(5);
            var cardAmount = reader.FieldCount > 6 && !reader.IsDBNull(6) ? reader.GetDecimal(6) : 0m;
            var discountAmount = reader.FieldCount > 7 && !reader.IsDBNull(7) ? ReadMoney(reader, 7) : 0m;
            // Example: a stored Total of 90 with DiscountAmount 10 gives one line of quantity 1
            // priced at 100, so the line holds the amount before the discount and the Sale
            // receives the 10 as its discount.
            return new Sale(
                Guid.Parse(reader.GetString(0)),
                DateTime.Parse(reader.GetString(1)),
                new List<SaleItem>
                {
                    // DiscountAmount se aplica a nivel de venta, no de línea:
                    // se pliega en el único renglón de resumen para que el historial muestre
                    // el total correcto sin inventar un detalle por línea.
                    new SaleItem(Guid.Empty, "", "Resumen", 1, total + discountAmount, 0, UnitOfMeasure.Pieza)
                },
                paymentMethod,
                cardReference,
                amountReceived,
                cardAmount,
                discountAmount);
        }

        /// <summary>
        /// Maps one ProductSelect row to a Product. Columns after Stock are read defensively: when
        /// the reader has fewer columns or the value is NULL, Unit defaults to Pza, MinStock and
        /// DesiredStock to 0, IsActive to true, the image to null, and the discount to None and 0.
        /// The dates, wholesale price and wholesale quantity then become null.
        /// </summary>
        private static Product MapProduct(SqliteDataReader reader)
        {
            // La unidad se lee primero porque decide los decimales máximos de
            // la cantidad: toda lectura de Stock/MinStock/DesiredStock debe
            // quedar redondeada a esa escala.
            var unit = reader.FieldCount > 6 && !reader.IsDBNull(6)
                ? UnitOfMeasureExtensions.ParseOrDefault(reader.GetString(6))
                : UnitOfMeasure.Pieza;
            var decimals = UnitOfMeasureExtensions.MaxDecimalPlaces(unit);
            // Rounds to the unit's MaxDecimalPlaces, with halves going away from zero: with 3
            // places 2.4565 becomes 2.457, and with 0 places 2.5 becomes 3. Convert.ToDecimal
            // accepts both integer and real storage.
            decimal stock = decimal.Round(Convert.ToDecimal(reader.GetValue(5)), decimals, MidpointRounding.AwayFromZero);
            decimal minStock = 0;
            if (reader.FieldCount > 7 && !reader.IsDBNull(7))
            {
                minStock = decimal.Round(Convert.ToDecimal(reader.GetValue(7)), decimals, MidpointRounding.AwayFromZero);
            }

            decimal desiredStock = 0;
            if (reader.FieldCount > 8 && !reader.IsDBNull(8))
            {
                desiredStock = decimal.Round(Convert.ToDecimal(reader.GetValue(8)), decimals, MidpointRounding.AwayFromZero);
            }

            // Any non-zero integer counts as active; a NULL value or a missing column also counts
            // as active.
            var isActive = reader.FieldCount <= 9 || reader.IsDBNull(9) || Convert.ToInt64(reader.GetValue(9)) != 0;
            byte[] image = reader.FieldCount > 10 && !reader.IsDBNull(10) ? (byte[])reader.GetValue(10) : null;
            var discountKind = DiscountKind.None;
            // Parsed case-insensitively from the enum name that BindProductParameters writes;
            // unrecognised text falls back to None instead of throwing.
            if (reader.FieldCount > 11 && !reader.IsDBNull(11) &&
                Enum.TryParse(reader.GetString(11), true, out DiscountKind parsed))
            {
                discountKind = parsed;
            }
            decimal discountValue = reader.FieldCount > 12 && !reader.IsDBNull(12) ? ReadMoney(reader, 12) : 0m;

            return new Product(
                Guid.Parse(reader.GetString(0)),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetDecimal(3),
                reader.GetDecimal(4),
                stock,
                unit,
                minStock: minStock,
                desiredStock: desiredStock,
                isActive: isActive,
                image: image,
                discountKind: discountKind,
                discountValue: discountValue,
                discountStartsOn: ReadDateOnly(reader, 13),
                discountEndsOn: ReadDateOnly(reader, 14),
                wholesalePrice: ReadNullableMoney(reader, 15),
                wholesaleMinQuantity: ReadNullableQuantity(reader, 16, unit));
        }

        /// <summary>
        /// Two reads on one connection: the money already refunded for the sale, then the quantity
        /// refunded per product across all its returns. A sale with no returns gives 0 and an empty
        /// dictionary. GROUP BY adds up repeated products, so two returns of 1 and 2 units of the
        /// same product give 3.
        /// </summary>
        public SaleReturnTotals GetSaleReturnTotals(Guid saleId)
        {
            using var connection = _context.CreateConnection();
            connection.Open();

            decimal refundedTotal;
            using (var command = new SqliteCommand(
                "SELECT COALESCE(SUM(Amount), 0) FROM SaleReturns WHERE SaleId = @SaleId;", connection))
            {
                command.Parameters.AddWithValue("@SaleId", saleId.ToString());
                using var reader = command.ExecuteReader();
                reader.Read();
                refundedTotal = ReadMoney(reader, 0);
            }

            var refundedByProduct = new Dictionary<Guid, decimal>();
            using (var command = new SqliteCommand(
                @"SELECT l.ProductId, COALESCE(SUM(l.Quantity), 0)
                  FROM SaleReturnLines l
                  INNER JOIN SaleReturns r ON r.Id = l.ReturnId
                  WHERE r.SaleId = @SaleId
                  GROUP BY l.ProductId;", connection))
            {
                command.Parameters.AddWithValue("@SaleId", saleId.ToString());
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    refundedByProduct[Guid.Parse(reader.GetString(0))] = Convert.ToDecimal(reader.GetValue(1));
                }
            }

            return new SaleReturnTotals(refundedTotal, refundedByProduct);
        }

        /// <summary>
        /// Records a return atomically in this order: product stock, return header, return lines,
        /// the cash movement and the stock movements. cashMovement, products and saleReturn.Lines
        /// must not be null, because they are read inside the transaction and a null throws and
        /// rolls back everything. movements may be null or empty.
        /// </summary>
        public void SaveSaleReturn(SaleReturn saleReturn, CashMovement cashMovement, IReadOnlyList<Product> products, IReadOnlyList<StockMovement> movements)
        {
            using var connection = _context.CreateConnection();
            connection.Open();
            using var transaction = connection.BeginTransaction();
            try
            {
                // El stock de la devolucion llega ya recalculado en cada Product;
                // aqui solo se persiste, igual que toda venta.
                var sqlProduct = @"
                UPDATE Products
                SET Name = @Name, CostPrice = @CostPrice, RetailPrice = @RetailPrice, Stock = @Stock,
                    Unit = @Unit, MinStock = @MinStock, DesiredStock = @DesiredStock, ImageBlob = @Image,
                    DiscountKind = @DiscountKind, DiscountValue = @DiscountValue,
                    DiscountStartsOn = @DiscountStartsOn, DiscountEndsOn = @DiscountEndsOn,
                    WholesalePrice = @WholesalePrice, WholesaleMinQuantity = @WholesaleMinQuantity
                WHERE Id = @Id;";

                foreach (var product in products)
                {
                    using var cmdProduct = new SqliteCommand(sqlProduct, connection, transaction);
                    BindProductParameters(cmdProduct, product);
                    // Each product must match exactly one row. Otherwise the exception thrown here
                    // reaches the catch below, which also undoes the product updates already made
                    // in this loop.
                    if (cmdProduct.ExecuteNonQuery() != 1)
                    {
                        throw new InvalidOperationException($"No se pudo actualizar el stock de '{product.Name}'.");
                    }
                }

                // RestoreStock is stored as 1 or 0. CreatedAt uses the same text format as sales,
                // so the date() bounds in GetGrossProfitTotals apply to returns as well.
                var sqlReturn = @"
                INSERT INTO SaleReturns (Id, SaleId, CreatedAt, Amount, RestoreStock, Notes)
                VALUES (@Id, @SaleId, @CreatedAt, @Amount, @RestoreStock, @Notes);";
                using (var cmdReturn = new SqliteCommand(sqlReturn, connection, transaction))
                {
                    cmdReturn.Parameters.AddWithValue("@Id", saleReturn.Id.ToString());
                    cmdReturn.Parameters.AddWithValue("@SaleId", saleReturn.SaleId.ToString());
                    cmdReturn.Parameters.AddWithValue("@CreatedAt", saleReturn.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmdReturn.Parameters.AddWithValue("@Amount", saleReturn.Amount);
                    cmdReturn.Parameters.AddWithValue("@RestoreStock", saleReturn.RestoreStock ? 1 : 0);
                    cmdReturn.Parameters.AddWithValue("@Notes", saleReturn.Notes);
                    cmdReturn.ExecuteNonQuery();
                }

                var sqlReturnLine = @"
                INSERT INTO SaleReturnLines (ReturnId, ProductId, Barcode, ProductName, Quantity, UnitPrice, CostPrice, LineAmount)
                VALUES (@ReturnId, @ProductId, @Barcode, @ProductName, @Quantity, @UnitPrice, @CostPrice, @LineAmount);";

                foreach (var line in saleReturn.Lines)
                {
                    using var cmdLine = new SqliteCommand(sqlReturnLine, connection, transaction);
                    cmdLine.Parameters.AddWithValue("@ReturnId", saleReturn.Id.ToString());
                    cmdLine.Parameters.AddWithValue("@ProductId", line.ProductId.ToString());
                    cmdLine.Parameters.AddWithValue("@Barcode", line.Barcode);
                    cmdLine.Parameters.AddWithValue("@ProductName", line.ProductName);
                    cmdLine.Parameters.AddWithValue("@Quantity", line.Quantity);
                    cmdLine.Parameters.AddWithValue("@UnitPrice", line.UnitPrice);
                    cmdLine.Parameters.AddWithValue("@CostPrice", line.CostPrice);
                    cmdLine.Parameters.AddWithValue("@LineAmount", line.LineAmount);
                    cmdLine.ExecuteNonQuery();
                }

                // The refund is stored with the movement's own BusinessDate and KindCode, so it
                // appears in GetCashMovements for that day, and in GetCashMovementTotals when its
                // code is 'ENTRADA' or 'SALIDA'.
                var sqlCash = @"
                INSERT INTO CashMovements (Id, BusinessDate, Kind, Amount, Concept, CreatedAt)
                VALUES (@Id, @BusinessDate, @Kind, @Amount, @Concept, @CreatedAt);";
                using (var cmdCash = new SqliteCommand(sqlCash, connection, transaction))
                {
                    cmdCash.Parameters.AddWithValue("@Id", cashMovement.Id.ToString());
                    cmdCash.Parameters.AddWithValue("@BusinessDate", cashMovement.BusinessDate.ToString("yyyy-MM-dd"));
                    cmdCash.Parameters.AddWithValue("@Kind", cashMovement.KindCode);
                    cmdCash.Parameters.AddWithValue("@Amount", cashMovement.Amount);
                    cmdCash.Parameters.AddWithValue("@Concept", cashMovement.Concept);
                    cmdCash.Parameters.AddWithValue("@CreatedAt", cashMovement.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmdCash.ExecuteNonQuery();
                }

                InsertStockMovements(connection, transaction, movements);

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Returns revenue and cost for the sales and returns whose date part falls in the
        /// inclusive day range; profit, their difference, is left to GrossProfitTotals. Returns are
        /// matched by the return's own date, not the sale's, so a return in the range lowers the
        /// totals even when its sale lies outside it.
        /// </summary>
        public GrossProfitTotals GetGrossProfitTotals(DateTime startDate, DateTime endDate)
        {
            using var connection = _context.CreateConnection();
            connection.Open();

            // SQL plano: una consulta agregada sobre SaleDetails,
            // descontando las devoluciones de SaleReturnLines dentro del mismo
            // rango de fechas. CostPrice es nullable en SQL (ventas previas a la
            // captura del costo): COALESCE(CostPrice, 0).
            var sql = @"
            SELECT
                COALESCE(SUM(lineRevenue - discount), 0)
                    - COALESCE((
                        SELECT SUM(l.LineAmount)
                        FROM SaleReturnLines l
                        INNER JOIN SaleReturns r ON r.Id = l.ReturnId
                        WHERE date(r.CreatedAt) >= date(@StartDate)
                          AND date(r.CreatedAt) <= date(@EndDate)
                    ), 0),
                COALESCE(SUM(cost), 0)
                    - COALESCE((
                        SELECT SUM(l.Quantity * l.CostPrice)
                        FROM SaleReturnLines l
                        INNER JOIN SaleReturns r ON r.Id = l.ReturnId
                        WHERE date(r.CreatedAt) >= date(@StartDate)
                          AND date(r.CreatedAt) <= date(@EndDate)
                    ), 0)
            FROM (
                SELECT
                    SUM(d.Quantity * COALESCE(d.UnitPrice, d.PriceSold)) AS lineRevenue,
                    SUM(d.Quantity * COALESCE(d.CostPrice, 0)) AS cost,
                    COALESCE(s.DiscountAmount, 0) AS discount
                FROM SaleDetails d
                INNER JOIN Sales s ON s.Id = d.SaleId
                WHERE date(s.CreatedAt) >= date(@StartDate)
                  AND date(s.CreatedAt) <= date(@EndDate)
                GROUP BY s.Id
            );";

            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@StartDate", startDate.ToString("yyyy-MM-dd"));
            command.Parameters.AddWithValue("@EndDate", endDate.ToString("yyyy-MM-dd"));

            using var reader = command.ExecuteReader();
            reader.Read();
            // ReadMoney rounds both figures to 2 decimals after the SQL arithmetic; the single
            // aggregate row always exists, so Read() is not checked.
            return new GrossProfitTotals(ReadMoney(reader, 0), ReadMoney(reader, 1));
        }

        #endregion

        #region Movimientos de caja (entrada/salida no ligada a venta/devolución)

        /// <summary>
        /// Stand-alone insert outside any transaction. BusinessDate keeps only the date part, which
        /// is the text that GetCashMovements and GetCashMovementTotals compare against.
        /// </summary>
        public void SaveCashMovement(CashMovement movement)
        {
            using var connection = _context.CreateConnection();
            connection.Open();

            var sql = @"
            INSERT INTO CashMovements (Id, BusinessDate, Kind, Amount, Concept, CreatedAt)
            VALUES (@Id, @BusinessDate, @Kind, @Amount, @Concept, @CreatedAt);";

            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@Id", movement.Id.ToString());
            command.Parameters.AddWithValue("@BusinessDate", movement.BusinessDate.ToString("yyyy-MM-dd"));
            command.Parameters.AddWithValue("@Kind", movement.KindCode);
            command.Parameters.AddWithValue("@Amount", movement.Amount);
            command.Parameters.AddWithValue("@Concept", movement.Concept);
            command.Parameters.AddWithValue("@CreatedAt", movement.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"));

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the day's movements newest first, with Id breaking ties between equal timestamps
        /// so the order is stable from call to call. The day is matched by exact equality on the
        /// 'yyyy-MM-dd' text.
        /// </summary>
        public List<CashMovement> GetCashMovements(DateTime businessDate)
        {
            using var connection = _context.CreateConnection();
            connection.Open();

            var sql = @"
            SELECT Id, BusinessDate, Kind, Amount, Concept, CreatedAt
            FROM CashMovements
            WHERE BusinessDate = @BusinessDate
            ORDER BY CreatedAt DESC, Id DESC;";

            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@BusinessDate", businessDate.ToString("yyyy-MM-dd"));

            var lista = new List<CashMovement>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                lista.Add(new CashMovement(
                    Guid.Parse(reader.GetString(0)),
                    DateTime.Parse(reader.GetString(1)),
                    CashMovement.ParseKind(reader.GetString(2)),
                    ReadMoney(reader, 3),
                    reader.GetString(4),
                    DateTime.Parse(reader.GetString(5))));
            }

            return lista;
        }

        public CashMovementDayTotals GetCashMovementTotals(DateTime businessDate)
        {
            using var connection = _context.CreateConnection();
            connection.Open();

            // Only Kind values 'ENTRADA' and 'SALIDA' are summed, each into its own column, and
            // any other code counts in neither. A day with no rows gives 0 and 0.
            var sql = @"
            SELECT
                COALESCE(SUM(CASE WHEN Kind = 'ENTRADA' THEN Amount ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN Kind = 'SALIDA' THEN Amount ELSE 0 END), 0)
            FROM CashMovements
            WHERE BusinessDate = @BusinessDate;";

            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@BusinessDate", businessDate.ToString("yyyy-MM-dd"));

            using var reader = command.ExecuteReader();
            reader.Read();
            return new CashMovementDayTotals(ReadMoney(reader, 0), ReadMoney(reader, 1));
        }

        #endregion

        #region Reorden

        /// <summary>
        /// Lists active products that are out of stock or at or below a positive MinStock,
        /// out-of-stock rows first and then by name, ignoring case. Example: stock 0 with MinStock
        /// 5 falls in the first group and stock 3 with MinStock 5 in the second. Stock 3 with
        /// MinStock 0 is left out, since a zero minimum sets no threshold.
        /// </summary>
        public List<ReorderSuggestionLine> GetReorderSuggestions()
        {
            var lista = new List<ReorderSuggestionLine>();
            using var connection = _context.CreateConnection();
            connection.Open();

            var sql = ProductSelect + @"
            WHERE IsActive = 1
              AND (Stock <= 0
               OR (MinStock > 0 AND Stock <= MinStock))
            ORDER BY
                CASE WHEN Stock <= 0 THEN 0 ELSE 1 END,
                Name COLLATE NOCASE;";

            using var command = new SqliteCommand(sql, connection);
            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                // The full row goes through MapProduct, so Stock, MinStock and DesiredStock are
                // rounded to the unit's scale before they reach the suggestion line.
                var product = MapProduct(reader);
                lista.Add(new ReorderSuggestionLine(
                    product.Barcode,
                    product.Name,
                    product.Unit,
                    product.Stock,
                    product.MinStock,
                    product.DesiredStock));
            }

            return lista;
        }

        #endregion

        #region Helpers

        // Batch insert de movimientos de inventario sobre una transacción existente.
        // El Id de cada movimiento lo genera el dominio.
        private static void InsertStockMovements(SqliteConnection connection,
            SqliteTransaction transaction,
            IReadOnlyList<StockMovement> movements)
        {
            // Never commits or rolls back itself: the caller's commit or rollback decides whether
            // these rows persist, and each caller runs it after its other writes.
            if (movements == null || movements.Count == 0) return;
            foreach (var movement in movements)
            {
                var sql = @"
            INSERT INTO StockMovements (
                Id, ProductId, Barcode, ProductName, OccurredAt, Kind,
                QuantityBefore, QuantityDelta, QuantityAfter, Actor, ReferenceId, Notes)
            VALUES (
                @Id, @ProductId, @Barcode, @ProductName, @OccurredAt, @Kind,
                @QuantityBefore, @QuantityDelta, @QuantityAfter, @Actor, @ReferenceId, @Notes);";

                using var command = new SqliteCommand(sql, connection, transaction);
                command.Parameters.AddWithValue("@Id", movement.Id.ToString());
                command.Parameters.AddWithValue("@ProductId", movement.ProductId.ToString());
                command.Parameters.AddWithValue("@Barcode", movement.Barcode);
                command.Parameters.AddWithValue("@ProductName", movement.ProductName);
                command.Parameters.AddWithValue("@OccurredAt", movement.OccurredAt.ToString("yyyy-MM-dd HH:mm:ss"));
                command.Parameters.AddWithValue("@Kind", movement.KindCode);
                command.Parameters.AddWithValue("@QuantityBefore", movement.QuantityBefore);
                command.Parameters.AddWithValue("@QuantityDelta", movement.QuantityDelta);
                command.Parameters.AddWithValue("@QuantityAfter", movement.QuantityAfter);
                command.Parameters.AddWithValue("@Actor", movement.Actor);
                // A missing ReferenceId is stored as NULL, which GetStockMovements reads back as
                // null.
                command.Parameters.AddWithValue("@ReferenceId", movement.ReferenceId.HasValue ? movement.ReferenceId.Value.ToString() : (object)DBNull.Value);
                command.Parameters.AddWithValue("@Notes", movement.Notes);

                command.ExecuteNonQuery();
            }
        }

        // Todos los campos editables de un Product van siempre.
        // DiscountKind + DiscountValue (promoción por producto).
        // Fechas opcionales de vigencia de la promoción.
        // Precio mayoreo + cantidad mínima.
        private static void BindProductParameters(SqliteCommand command, Product product)
        {
            // One parameter set serves both the INSERT and the UPDATE statements. The UPDATE
            // statements do not reference @Barcode, so a barcode changed on the object is never
            // written by them.
            command.Parameters.AddWithValue("@Id", product.Id.ToString());
            command.Parameters.AddWithValue("@Barcode", product.Barcode);
            command.Parameters.AddWithValue("@Name", product.Name);
            command.Parameters.AddWithValue("@CostPrice", product.CostPrice);
            command.Parameters.AddWithValue("@RetailPrice", product.RetailPrice);
            command.Parameters.AddWithValue("@Stock", product.Stock);
            command.Parameters.AddWithValue("@Unit", product.Unit.ToString());
            command.Parameters.AddWithValue("@MinStock", product.MinStock);
            command.Parameters.AddWithValue("@DesiredStock", product.DesiredStock);
            // Typed explicitly as a Blob. An empty array is stored as NULL, the same as no image,
            // and MapProduct reads NULL back as a null image.
            command.Parameters.Add("@Image", SqliteType.Blob).Value =
                product.Image != null && product.Image.Length > 0 ? (object)product.Image : DBNull.Value;
            command.Parameters.AddWithValue("@DiscountKind", product.DiscountKind.ToString());
            command.Parameters.AddWithValue("@DiscountValue", product.DiscountValue);
            // Promotion dates are stored as 'yyyy-MM-dd' text, the form ReadDateOnly parses back,
            // and a null date is stored as NULL.
            command.Parameters.AddWithValue("@DiscountStartsOn",
                product.DiscountStartsOn is { } starts ? (object)starts.ToString("yyyy-MM-dd") : DBNull.Value);
            command.Parameters.AddWithValue("@DiscountEndsOn",
                product.DiscountEndsOn is { } ends ? (object)ends.ToString("yyyy-MM-dd") : DBNull.Value);
            command.Parameters.AddWithValue("@WholesalePrice",
                product.WholesalePrice is { } wholesalePrice ? (object)wholesalePrice : DBNull.Value);
            command.Parameters.AddWithValue("@WholesaleMinQuantity",
                product.WholesaleMinQuantity is { } wholesaleMinQuantity ? (object)wholesaleMinQuantity : DBNull.Value);
        }

        private static DateOnly? ReadDateOnly(SqliteDataReader reader, int ordinal)
        {
            // Returns null for a missing column or a NULL value; text that is not a valid date
            // makes DateOnly.Parse throw.
            if (reader.FieldCount <= ordinal || reader.IsDBNull(ordinal)) return null;
            return DateOnly.Parse(reader.GetString(ordinal));
        }

        // Columnas nullable (precio mayoreo / cantidad mínima).
        private static decimal? ReadNullableMoney(SqliteDataReader reader, int ordinal)
        {
            // Applies the same missing-or-NULL rule as ReadDateOnly, then ReadMoney's rounding to
            // 2 decimals.
            if (reader.FieldCount <= ordinal || reader.IsDBNull(ordinal)) return null;
            return ReadMoney(reader, ordinal);
        }

        // Cantidad fraccionaria redondeada a la escala de la unidad del producto,
        // coherente con Stock/MinStock/DesiredStock.
        private static decimal? ReadNullableQuantity(SqliteDataReader reader, int ordinal, UnitOfMeasure unit)
        {
            // The unit is passed in because MapProduct has already read it; this rounding
            // therefore matches the rounding applied to Stock, MinStock and DesiredStock.
            if (reader.FieldCount <= ordinal || reader.IsDBNull(ordinal)) return null;
            var value = Convert.ToDecimal(reader.GetValue(ordinal));
            return decimal.Round(value, UnitOfMeasureExtensions.MaxDecimalPlaces(unit), MidpointRounding.AwayFromZero);
        }

        // Helper para leer dinero desde Sqlite, redondeado a 2 decimales.
        private static decimal ReadMoney(SqliteDataReader reader, int ordinal)
        {
            // Convert.ToDecimal accepts integer, real or decimal storage. Rounding halves away
            // from zero reads 12.345 back as 12.35 and −12.345 as −12.35. NULL is not handled
            // here, so callers that expect NULL check IsDBNull before calling.
            var value = Convert.ToDecimal(reader.GetValue(ordinal));
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        #endregion
    }
}
