/*
 * Reads the shop's SQLite sales, returns, cash and product tables and turns the rows into report
 * objects, with every amount rounded to two decimals. Each public method opens its own connection
 * and binds the start and end dates as yyyy-MM-dd text. Queries compare only the calendar date, so
 * both end days are included in full. The sales summary collects per-bucket totals in a dictionary
 * keyed by bucket label, and the returns query then adds to the same dictionary. Sales detail
 * builds on the summary, and best sellers nets returns against sales per product before ranking.
 */
using JalnoBex.Domain;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace JalnoBex.Infrastructure.Persistence;

public sealed class SqliteReportReader : IReportReader
{
    private readonly SqliteDbContext _context;

    public SqliteReportReader(SqliteDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Gross is rebuilt as Total plus DiscountAmount, so Total is treated as the amount after
    /// discount. Net is gross minus discounts minus returns. Returns are chosen by their own date,
    /// so a return of an earlier sale lowers this period's net.
    /// </summary>
    public SalesSummaryReport GetSalesSummary(DateTime start, DateTime end, ReportGrouping grouping)
    {
        var points = new Dictionary<string, MutablePoint>(StringComparer.Ordinal);
        var tickets = 0;
        decimal gross = 0;
        decimal discounts = 0;
        decimal cash = 0;
        decimal card = 0;
        var mixedTickets = 0;
        decimal mixedAmount = 0;

        using var connection = Open();
        using (var command = connection.CreateCommand())
        {
            // Payment split: EFECTIVO counts Total as cash. TARJETA counts CardAmount when it is
            // positive, otherwise Total. MIXTO puts CardAmount on card and the rest on cash; for
            // example Total 500 with CardAmount 200 gives card 200 and cash 300. Other methods
            // count in neither. Mixed tickets count in Cash and Card and also in MixedAmount at
            // their full Total.
            command.CommandText = $@"SELECT
    {BucketSql("CreatedAt")} AS Bucket,
    MIN(date(CreatedAt)) AS BucketStart,
    COUNT(*) AS Tickets,
    COALESCE(SUM(Total + COALESCE(DiscountAmount, 0)), 0) AS Gross,
    COALESCE(SUM(COALESCE(DiscountAmount, 0)), 0) AS Discounts,
    COALESCE(SUM(CASE
        WHEN PaymentMethod = 'EFECTIVO' THEN Total
        WHEN PaymentMethod = 'MIXTO' THEN Total - COALESCE(CardAmount, 0)
        ELSE 0 END), 0) AS Cash,
    COALESCE(SUM(CASE
        WHEN PaymentMethod = 'TARJETA' THEN CASE WHEN COALESCE(CardAmount, 0) > 0 THEN CardAmount ELSE Total END
        WHEN PaymentMethod = 'MIXTO' THEN COALESCE(CardAmount, 0)
        ELSE 0 END), 0) AS Card,
    COALESCE(SUM(CASE WHEN PaymentMethod = 'MIXTO' THEN 1 ELSE 0 END), 0) AS MixedTickets,
    COALESCE(SUM(CASE WHEN PaymentMethod = 'MIXTO' THEN Total ELSE 0 END), 0) AS MixedAmount
FROM Sales
WHERE date(CreatedAt) >= date(@Start) AND date(CreatedAt) <= date(@End)
GROUP BY Bucket
ORDER BY Bucket;";
            // The grouping is bound as @Grouping because BucketSql reads it; without it every
            // bucket would fall to the daily branch.
            BindRange(command, start, end, grouping);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Each bucket arrives once here, and the point is created from this row. The +=
                // still matters because ReadReturns later adds to the same points.
                var point = Point(points, reader.GetString(0), reader.GetString(1));
                point.Tickets += Convert.ToInt32(reader.GetValue(2));
                point.Gross += Money(reader, 3);
                point.Discounts += Money(reader, 4);
                point.Cash += Money(reader, 5);
                point.Card += Money(reader, 6);
                // Report totals are sums of the already rounded per-row values, so they match the
                // sum of the series.
                tickets += Convert.ToInt32(reader.GetValue(2));
                gross += Money(reader, 3);
                discounts += Money(reader, 4);
                cash += Money(reader, 5);
                card += Money(reader, 6);
                mixedTickets += Convert.ToInt32(reader.GetValue(7));
                mixedAmount += Money(reader, 8);
            }
        }

        // This runs after the sales reader's block has closed and reuses the same connection.
        // Buckets that hold only returns are added to points here, so they still show in the
        // series.
        var returns = ReadReturns(connection, start, end, grouping, points);
        var series = ToSeries(points);
        return new SalesSummaryReport
        {
            Start = start.Date,
            End = end.Date,
            Tickets = tickets,
            Gross = Round(gross),
            Discounts = Round(discounts),
            Returns = Round(returns),
            Net = Round(gross - discounts - returns),
            Cash = Round(cash),
            Card = Round(card),
            MixedTickets = mixedTickets,
            MixedAmount = Round(mixedAmount),
            Series = series
        };
    }

    /// <summary>
    /// Runs GetSalesSummary on its own connection. It then adds one line per ticket and product for
    /// sales in the period, with returns from the period nested in that line. Last come return
    /// lines for tickets sold outside the period, marked so that their sold quantity and amount
    /// read as zero.
    /// </summary>
    public SalesDetailReport GetSalesDetail(DateTime start, DateTime end, ReportGrouping grouping)
    {
        var summary = GetSalesSummary(start, end, grouping);
        var lines = new List<SalesDetailLine>();
        using var connection = Open();
        using (var command = connection.CreateCommand())
        {
            // Column order is fixed by MapDetail, which reads by ordinal. The unit price is a
            // weighted average with PriceSold as the fallback price: 2 units at 10 plus 1 at 13
            // gives 33 / 3 = 11. A zero total quantity yields 0 rather than a division.
            command.CommandText = @"SELECT
    s.Id,
    MIN(s.CreatedAt),
    MIN(d.Barcode),
    MIN(d.ProductName),
    SUM(d.Quantity),
    CASE WHEN SUM(d.Quantity) = 0 THEN 0
         ELSE SUM(d.Quantity * COALESCE(d.UnitPrice, d.PriceSold)) / SUM(d.Quantity) END,
    SUM(d.Quantity * COALESCE(d.UnitPrice, d.PriceSold)),
    COALESCE((
        SELECT SUM(rl.Quantity)
        FROM SaleReturnLines rl
        INNER JOIN SaleReturns r ON r.Id = rl.ReturnId
        WHERE r.SaleId = s.Id AND rl.ProductId = d.ProductId
          AND date(r.CreatedAt) >= date(@Start) AND date(r.CreatedAt) <= date(@End)
    ), 0),
    COALESCE((
        SELECT SUM(rl.LineAmount)
        FROM SaleReturnLines rl
        INNER JOIN SaleReturns r ON r.Id = rl.ReturnId
        WHERE r.SaleId = s.Id AND rl.ProductId = d.ProductId
          AND date(r.CreatedAt) >= date(@Start) AND date(r.CreatedAt) <= date(@End)
    ), 0)
FROM SaleDetails d
INNER JOIN Sales s ON s.Id = d.SaleId
WHERE date(s.CreatedAt) >= date(@Start) AND date(s.CreatedAt) <= date(@End)
GROUP BY s.Id, d.ProductId
ORDER BY MIN(s.CreatedAt), MIN(d.ProductName);";
            // No grouping is bound because these queries have no bucket expression.
            BindRange(command, start, end, null);
            using var reader = command.ExecuteReader();
            while (reader.Read()) lines.Add(MapDetail(reader, outside: false));
        }

        using (var command = connection.CreateCommand())
        {
            // Columns 4 and 6 are literal zeros so the rows line up with the first query's
            // ordinals. The unit price here is the returned amount per returned unit.
            command.CommandText = @"SELECT
    r.SaleId,
    MIN(r.CreatedAt),
    MIN(rl.Barcode),
    MIN(rl.ProductName),
    0,
    CASE WHEN SUM(rl.Quantity) = 0 THEN 0 ELSE SUM(rl.LineAmount) / SUM(rl.Quantity) END,
    0,
    SUM(rl.Quantity),
    SUM(rl.LineAmount)
FROM SaleReturnLines rl
INNER JOIN SaleReturns r ON r.Id = rl.ReturnId
INNER JOIN Sales s ON s.Id = r.SaleId
WHERE date(r.CreatedAt) >= date(@Start) AND date(r.CreatedAt) <= date(@End)
  AND (date(s.CreatedAt) < date(@Start) OR date(s.CreatedAt) > date(@End))
GROUP BY r.SaleId, rl.ProductId
ORDER BY MIN(r.CreatedAt);";
            BindRange(command, start, end, null);
            using var reader = command.ExecuteReader();
            while (reader.Read()) lines.Add(MapDetail(reader, outside: true));
        }

        return new SalesDetailReport { Summary = summary, Lines = lines };
    }

    /// <summary>
    /// The recursive CTE emits every day from start to end, so days with no activity still get a
    /// row of zeros. Its anchor row is always produced, so start after end still yields the start
    /// day once.
    /// </summary>
    public IReadOnlyList<CashCloseReportDay> GetCashClose(DateTime start, DateTime end)
    {
        var result = new List<CashCloseReportDay>();
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = @"WITH RECURSIVE dates(d) AS (
    SELECT date(@Start)
    UNION ALL
    SELECT date(d, '+1 day') FROM dates WHERE d < date(@End)
)
SELECT
    dates.d,
    COALESCE((SELECT OpeningCash FROM CashCloses c WHERE c.BusinessDate = dates.d), 0),
    COALESCE((SELECT SUM(CASE
        WHEN PaymentMethod = 'EFECTIVO' THEN Total
        WHEN PaymentMethod = 'MIXTO' THEN Total - COALESCE(CardAmount, 0)
        ELSE 0 END) FROM Sales WHERE date(CreatedAt) = dates.d), 0),
    COALESCE((SELECT SUM(CASE
        WHEN PaymentMethod = 'TARJETA' THEN CASE WHEN COALESCE(CardAmount, 0) > 0 THEN CardAmount ELSE Total END
        WHEN PaymentMethod = 'MIXTO' THEN COALESCE(CardAmount, 0)
        ELSE 0 END) FROM Sales WHERE date(CreatedAt) = dates.d), 0),
    COALESCE((SELECT SUM(Amount) FROM CashMovements WHERE BusinessDate = dates.d AND Kind = 'ENTRADA'), 0),
    COALESCE((SELECT SUM(Amount) FROM CashMovements WHERE BusinessDate = dates.d AND Kind = 'SALIDA'), 0),
    COALESCE((SELECT SUM(Amount) FROM CashMovements WHERE BusinessDate = dates.d AND Kind = 'SALIDA' AND Concept LIKE 'Devolución ticket %'), 0),
    (SELECT CountedCash FROM CashCloses c WHERE c.BusinessDate = dates.d),
    (SELECT ClosedAt FROM CashCloses c WHERE c.BusinessDate = dates.d)
FROM dates
ORDER BY dates.d;";
        // Bound inline with the same format as BindRange; this query has no bucket.
        command.Parameters.AddWithValue("@Start", start.ToString("yyyy-MM-dd"));
        command.Parameters.AddWithValue("@End", end.ToString("yyyy-MM-dd"));
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var opening = Money(reader, 1);
            var cashSales = Money(reader, 2);
            var entries = Money(reader, 4);
            var exits = Money(reader, 5);
            // Expected cash is opening plus cash sales plus entries minus exits. For example 500 +
            // 1200 + 100 − 300 = 1500. Card sales and ReturnExits are not applied, because return
            // exits are already included in exits.
            var expected = Round(opening + cashSales + entries - exits);
            var counted = reader.IsDBNull(7) ? (decimal?)null : Money(reader, 7);
            // A day counts as closed only when its close row has a ClosedAt value.
            var isClosed = !reader.IsDBNull(8);
            result.Add(new CashCloseReportDay
            {
                BusinessDate = DateTime.Parse(reader.GetString(0)),
                OpeningCash = opening,
                CashSales = cashSales,
                CardSales = Money(reader, 3),
                Entries = entries,
                Exits = exits,
                ReturnExits = Money(reader, 6),
                ExpectedCash = expected,
                CountedCash = isClosed ? counted : null,
                Difference = isClosed && counted.HasValue ? Round(counted.Value - expected) : null,
                IsClosed = isClosed
            });
        }

        return result;
    }

    /// <summary>
    /// Lists active products by name, compared case-insensitively, and tallies each stock status
    /// along with cost and retail value.
    /// </summary>
    public InventoryReport GetInventory()
    {
        var lines = new List<InventoryReportLine>();
        var ok = 0;
        var low = 0;
        var zero = 0;
        decimal costValue = 0;
        decimal retailValue = 0;

        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT Barcode, Name, Unit, Stock, MinStock, DesiredStock, CostPrice, RetailPrice
FROM Products
WHERE IsActive = 1
ORDER BY Name COLLATE NOCASE;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var stock = Convert.ToDecimal(reader.GetValue(3));
            var min = Convert.ToDecimal(reader.GetValue(4));
            var cost = Money(reader, 6);
            var retail = Money(reader, 7);
            // Values are rounded per line and then summed, so the totals equal the sum of the
            // shown lines. Negative stock gives negative values.
            var lineCost = Round(stock * cost);
            var lineRetail = Round(stock * retail);
            // Stock at or below zero is "En cero". Otherwise stock at or below a positive minimum
            // is "Bajo mínimo"; for example stock 3 with minimum 5. A minimum of 0 turns the low
            // check off. The counters below compare these exact strings, so the labels must stay
            // in step.
            var status = stock <= 0 ? "En cero" : min > 0 && stock <= min ? "Bajo mínimo" : "OK";
            if (status == "En cero") zero++;
            else if (status == "Bajo mínimo") low++;
            else ok++;
            costValue += lineCost;
            retailValue += lineRetail;
            lines.Add(new InventoryReportLine
            {
                Barcode = reader.GetString(0),
                Name = reader.GetString(1),
                Unit = reader.IsDBNull(2) ? "Pieza" : reader.GetString(2),
                Stock = stock,
                MinStock = min,
                DesiredStock = Convert.ToDecimal(reader.GetValue(5)),
                CostPrice = cost,
                RetailPrice = retail,
                CostValue = lineCost,
                RetailValue = lineRetail,
                Status = status
            });
        }

        return new InventoryReport
        {
            OkCount = ok,
            BelowMinimumCount = low,
            OutOfStockCount = zero,
            CostValue = Round(costValue),
            RetailValue = Round(retailValue),
            Lines = lines
        };
    }

    /// <summary>
    /// Sales and returns are each picked by their own date and merged per ProductId. A product can
    /// end with negative net figures or appear with returns only. A missing cost price counts as 0,
    /// which makes profit equal to revenue for that product. topN is clamped to 5..50, so 3 becomes
    /// 5 and 100 becomes 50.
    /// </summary>
    public BestSellersReport GetBestSellers(DateTime start, DateTime end, int topN, BestSellerRankBy rankBy)
    {
        var map = new Dictionary<string, MutableSeller>(StringComparer.Ordinal);
        using var connection = Open();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = @"SELECT d.ProductId, MIN(d.Barcode), MIN(d.ProductName),
       SUM(d.Quantity),
       SUM(d.Quantity * COALESCE(d.UnitPrice, d.PriceSold)),
       SUM(d.Quantity * COALESCE(d.CostPrice, 0))
FROM SaleDetails d
INNER JOIN Sales s ON s.Id = d.SaleId
WHERE date(s.CreatedAt) >= date(@Start) AND date(s.CreatedAt) <= date(@End)
GROUP BY d.ProductId;";
            BindRange(command, start, end, null);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Barcode and name come from whichever query first creates the entry for that
                // product.
                var row = Seller(map, reader.GetString(0), reader.GetString(1), reader.GetString(2));
                row.Quantity += Convert.ToDecimal(reader.GetValue(3));
                row.Amount += Money(reader, 4);
                // Cost is kept unrounded until profit is rounded below.
                row.Cost += Convert.ToDecimal(reader.GetValue(5));
            }
        }

        using (var command = connection.CreateCommand())
        {
            command.CommandText = @"SELECT rl.ProductId, MIN(rl.Barcode), MIN(rl.ProductName),
       SUM(rl.Quantity),
       SUM(rl.LineAmount),
       SUM(rl.Quantity * COALESCE(rl.CostPrice, 0))
FROM SaleReturnLines rl
INNER JOIN SaleReturns r ON r.Id = rl.ReturnId
WHERE date(r.CreatedAt) >= date(@Start) AND date(r.CreatedAt) <= date(@End)
GROUP BY rl.ProductId;";
            BindRange(command, start, end, null);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var row = Seller(map, reader.GetString(0), reader.GetString(1), reader.GetString(2));
                // Returns are subtracted from the same product entry, so quantity, amount and cost
                // are net figures.
                row.Quantity -= Convert.ToDecimal(reader.GetValue(3));
                row.Amount -= Money(reader, 4);
                row.Cost -= Convert.ToDecimal(reader.GetValue(5));
            }
        }

        var lines = map.Values
            .Select(row => new BestSellerLine
            {
                Barcode = row.Barcode,
                Name = row.Name,
                Quantity = row.Quantity,
                Amount = Round(row.Amount),
                Profit = Round(row.Amount - row.Cost)
            })
            .OrderByDescending(line => rankBy switch
            {
                BestSellerRankBy.Quantity => line.Quantity,
                BestSellerRankBy.Profit => line.Profit,
                _ => line.Amount
            })
            .ThenBy(line => line.Name, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Clamp(topN, 5, 50))
            .ToList();

        return new BestSellersReport { Start = start.Date, End = end.Date, RankBy = rankBy, Lines = lines };
    }

    /// <summary>
    /// Sums SaleReturns.Amount per bucket with the same bucket expression as the sales query, so
    /// the keys match. Each amount is added to its point and to the running total that is returned.
    /// </summary>
    private decimal ReadReturns(SqliteConnection connection, DateTime start, DateTime end,
        ReportGrouping grouping, Dictionary<string, MutablePoint> points)
    {
        decimal total = 0;
        using var command = connection.CreateCommand();
        command.CommandText = $@"SELECT {BucketSql("CreatedAt")}, MIN(date(CreatedAt)), COALESCE(SUM(Amount), 0)
FROM SaleReturns
WHERE date(CreatedAt) >= date(@Start) AND date(CreatedAt) <= date(@End)
GROUP BY 1;";
        BindRange(command, start, end, grouping);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var amount = Money(reader, 2);
            Point(points, reader.GetString(0), reader.GetString(1)).Returns += amount;
            total += amount;
        }

        return total;
    }

    /// <summary>
    /// Points are ordered by their bucket label. Day, week and month labels all begin with the
    /// year, so they sort in time order. Net is computed from the unrounded sums and then rounded.
    /// </summary>
    private static List<SalesSeriesPoint> ToSeries(Dictionary<string, MutablePoint> points)
        => points.Values.OrderBy(point => point.Bucket).Select(point => new SalesSeriesPoint
        {
            Bucket = point.Bucket,
            BucketStart = point.Start,
            Tickets = point.Tickets,
            Gross = Round(point.Gross),
            Discounts = Round(point.Discounts),
            Returns = Round(point.Returns),
            Net = Round(point.Gross - point.Discounts - point.Returns),
            Cash = Round(point.Cash),
            Card = Round(point.Card)
        }).ToList();

    /// <summary>
    /// The ticket is cut to its first 8 characters and upper-cased. Return rows for sales outside
    /// the period get zero quantity and amount, while their returned figures are kept.
    /// </summary>
    private static SalesDetailLine MapDetail(SqliteDataReader reader, bool outside)
    {
        var ticket = reader.GetString(0);
        var quantity = Convert.ToDecimal(reader.GetValue(4));
        var amount = Money(reader, 6);
        return new SalesDetailLine
        {
            Ticket = ticket.Length >= 8 ? ticket[..8].ToUpperInvariant() : ticket.ToUpperInvariant(),
            OccurredAt = DateTime.Parse(reader.GetString(1)),
            Barcode = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
            ProductName = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
            Quantity = outside ? 0 : quantity,
            UnitPrice = Round(Convert.ToDecimal(reader.GetValue(5))),
            Amount = outside ? 0 : Round(amount),
            ReturnedQuantity = Convert.ToDecimal(reader.GetValue(7)),
            ReturnedAmount = Money(reader, 8),
            SaleOutsidePeriod = outside
        };
    }

    /// <summary>
    /// The caller owns the opened connection and disposes it.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = _context.CreateConnection();
        connection.Open();
        return connection;
    }

    /// <summary>
    /// The grouping is passed as its enum name, and BucketSql compares it against 'Month' and
    /// 'Week'. Renaming those members would silently switch every report to daily buckets.
    /// </summary>
    private static void BindRange(SqliteCommand command, DateTime start, DateTime end, ReportGrouping? grouping)
    {
        command.Parameters.AddWithValue("@Start", start.ToString("yyyy-MM-dd"));
        command.Parameters.AddWithValue("@End", end.ToString("yyyy-MM-dd"));
        if (grouping.HasValue)
            command.Parameters.AddWithValue("@Grouping", grouping.Value.ToString());
    }

    /// <summary>
    /// Week labels are the year plus -W plus a two-digit %W week number, which starts weeks on
    /// Monday. Days before a year's first Monday fall in week 00 of that year. Monthly labels are
    /// year-month, and daily labels are the plain date.
    /// </summary>
    private static string BucketSql(string column)
        => $@"CASE
    WHEN @Grouping = 'Month' THEN strftime('%Y-%m', {column})
    WHEN @Grouping = 'Week' THEN strftime('%Y', {column}) || '-W' || printf('%02d', CAST(strftime('%W', {column}) AS INTEGER))
    ELSE date({column})
END";

    /// <summary>
    /// Gets or creates the bucket's point. Its start is the earliest active day in the first row
    /// that creates it, not the calendar start of the week or month.
    /// </summary>
    private static MutablePoint Point(Dictionary<string, MutablePoint> points, string bucket, string start)
    {
        if (!points.TryGetValue(bucket, out var point))
        {
            point = new MutablePoint(bucket, DateTime.Parse(start));
            points[bucket] = point;
        }

        return point;
    }

    /// <summary>
    /// Gets or creates the entry for a product id. Barcode and name are fixed at creation.
    /// </summary>
    private static MutableSeller Seller(Dictionary<string, MutableSeller> map, string id, string barcode, string name)
    {
        if (!map.TryGetValue(id, out var row))
        {
            row = new MutableSeller(barcode, name);
            map[id] = row;
        }

        return row;
    }

    /// <summary>
    /// Converts the SQLite value to decimal and rounds it. The queries COALESCE nullable sums
    /// because converting a database null throws.
    /// </summary>
    private static decimal Money(SqliteDataReader reader, int ordinal)
        => Round(Convert.ToDecimal(reader.GetValue(ordinal)));

    /// <summary>
    /// Rounds to two decimals with midpoints away from zero, so 2.345 becomes 2.35 and −2.345
    /// becomes −2.35.
    /// </summary>
    private static decimal Round(decimal value)
        => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Collects one bucket's running totals. Bucket and Start are fixed when the point is created.
    /// </summary>
    private sealed class MutablePoint(string bucket, DateTime start)
    {
        public string Bucket { get; } = bucket;
        public DateTime Start { get; } = start;
        public int Tickets { get; set; }
        public decimal Gross { get; set; }
        public decimal Discounts { get; set; }
        public decimal Returns { get; set; }
        public decimal Cash { get; set; }
        public decimal Card { get; set; }
    }

    /// <summary>
    /// Collects one product's net quantity, revenue and unrounded cost.
    /// </summary>
    private sealed class MutableSeller(string barcode, string name)
    {
        public string Barcode { get; } = barcode;
        public string Name { get; } = name;
        public decimal Quantity { get; set; }
        public decimal Amount { get; set; }
        public decimal Cost { get; set; }
    }
}
