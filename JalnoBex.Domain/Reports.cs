/*
 * The report models that the report reader fills and the reports window shows, charts and exports.
 */
namespace JalnoBex.Domain;

/// <summary>
/// Totals for the Start to End range plus an optional breakdown in Series. The setters are
/// init-only, so every figure is fixed once the object initializer that builds the report has run.
/// </summary>
public sealed class SalesSummaryReport
{
    public DateTime Start { get; init; }
    public DateTime End { get; init; }
    public int Tickets { get; init; }
    public decimal Gross { get; init; }
    public decimal Discounts { get; init; }
    public decimal Returns { get; init; }
    public decimal Net { get; init; }
    public decimal Cash { get; init; }
    public decimal Card { get; init; }
    public int MixedTickets { get; init; }
    public decimal MixedAmount { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a report built without buckets has an empty series rather than
    /// a null one.
    /// </summary>
    public IReadOnlyList<SalesSeriesPoint> Series { get; init; } = [];
}

/// <summary>
/// One bucket of the summary's Series, labelled by Bucket and placed in time by BucketStart. It
/// repeats the summary's money columns but has no mixed-payment pair.
/// </summary>
public sealed class SalesSeriesPoint
{
    public string Bucket { get; init; } = string.Empty;
    public DateTime BucketStart { get; init; }
    public int Tickets { get; init; }
    public decimal Gross { get; init; }
    public decimal Discounts { get; init; }
    public decimal Returns { get; init; }
    public decimal Net { get; init; }
    public decimal Cash { get; init; }
    public decimal Card { get; init; }
}

public sealed class SalesDetailReport
{
    /// <summary>
    /// Defaults to a new, all-zero summary, so Summary is never null even when only Lines is set.
    /// </summary>
    public SalesSummaryReport Summary { get; init; } = new();
    public IReadOnlyList<SalesDetailLine> Lines { get; init; } = [];
}

/// <summary>
/// One product line of one ticket, with the sold and the returned figures side by side.
/// </summary>
public sealed class SalesDetailLine
{
    public string Ticket { get; init; } = string.Empty;
    public DateTime OccurredAt { get; init; }
    public string Barcode { get; init; } = string.Empty;
    public string ProductName { get; init; } = string.Empty;
    public decimal Quantity { get; init; }
    public decimal UnitPrice { get; init; }
    public decimal Amount { get; init; }
    /// <summary>
    /// Returns are kept apart from Quantity and Amount, so one line can show both what was sold and
    /// what came back.
    /// </summary>
    public decimal ReturnedQuantity { get; init; }
    public decimal ReturnedAmount { get; init; }
    /// <summary>A return in the period of a ticket sold before it: its sold figures read as zero.</summary>
    public bool SaleOutsidePeriod { get; init; }
}

/// <summary>
/// One business day's cash figures as the cash-close report lists them.
/// </summary>
public sealed class CashCloseReportDay
{
    public DateTime BusinessDate { get; init; }
    public decimal OpeningCash { get; init; }
    public decimal CashSales { get; init; }
    public decimal CardSales { get; init; }
    public decimal Entries { get; init; }
    public decimal Exits { get; init; }
    /// <summary>
    /// Cash that left the drawer for returns, kept apart from the other exits in Exits.
    /// </summary>
    public decimal ReturnExits { get; init; }
    public decimal ExpectedCash { get; init; }
    /// <summary>
    /// CountedCash and Difference are the only nullable figures, so a day can be listed without a
    /// count, next to its IsClosed flag.
    /// </summary>
    public decimal? CountedCash { get; init; }
    public decimal? Difference { get; init; }
    public bool IsClosed { get; init; }
}

/// <summary>
/// Counts by stock status and value totals, with one product per entry in Lines.
/// </summary>
public sealed class InventoryReport
{
    public int OkCount { get; init; }
    public int BelowMinimumCount { get; init; }
    public int OutOfStockCount { get; init; }
    public decimal CostValue { get; init; }
    public decimal RetailValue { get; init; }
    public IReadOnlyList<InventoryReportLine> Lines { get; init; } = [];
}

public sealed class InventoryReportLine
{
    public string Barcode { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Unit { get; init; } = string.Empty;
    public decimal Stock { get; init; }
    public decimal MinStock { get; init; }
    public decimal DesiredStock { get; init; }
    public decimal CostPrice { get; init; }
    public decimal RetailPrice { get; init; }
    /// <summary>
    /// Stock valued at cost, next to RetailValue for the same stock valued at the retail price.
    /// </summary>
    public decimal CostValue { get; init; }
    public decimal RetailValue { get; init; }
    /// <summary>"OK", "Bajo mínimo" or "En cero".</summary>
    public string Status { get; init; } = string.Empty;
}

/// <summary>
/// The best-seller ranking for the Start to End range. RankBy records which measure the lines were
/// ranked by.
/// </summary>
public sealed class BestSellersReport
{
    public DateTime Start { get; init; }
    public DateTime End { get; init; }
    public BestSellerRankBy RankBy { get; init; }
    public IReadOnlyList<BestSellerLine> Lines { get; init; } = [];
}

/// <summary>
/// One ranked product, with the quantity sold, the amount it brought in and its profit.
/// </summary>
public sealed class BestSellerLine
{
    public string Barcode { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public decimal Quantity { get; init; }
    public decimal Amount { get; init; }
    public decimal Profit { get; init; }
}
