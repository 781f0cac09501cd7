/*
 * The cash record of one business day: the opening float and, once the Z cut is made, its figures.
 */
namespace JalnoBex.Domain;

public sealed class CashClose(
    DateTime businessDate,
    decimal openingCash,
    decimal? countedCash,
    DateTime? closedAt,
    decimal? cashSales,
    decimal? cardSales,
    decimal? cashEntries,
    decimal? cashExits,
    decimal? expectedCash,
    decimal? difference)
{
    public DateTime BusinessDate { get; } = businessDate;
    public decimal OpeningCash { get; } = openingCash;
    public decimal? CountedCash { get; } = countedCash;
    public DateTime? ClosedAt { get; } = closedAt;
    public decimal? CashSales { get; } = cashSales;
    public decimal? CardSales { get; } = cardSales;
    public decimal? CashEntries { get; } = cashEntries;
    public decimal? CashExits { get; } = cashExits;
    public decimal? ExpectedCash { get; } = expectedCash;
    public decimal? Difference { get; } = difference;
}

/// <summary>The figures a Z cut stores for its day.</summary>
public sealed record CashCloseReportSnapshot(
    decimal CashSales,
    decimal CardSales,
    decimal CashEntries,
    decimal CashExits,
    decimal ExpectedCash,
    decimal CountedCash,
    decimal Difference);

/// <summary>A day's sales by payment method.</summary>
public sealed record PaymentDayTotals(
    decimal CashAmount,
    int CashTicketCount,
    decimal CardAmount,
    int CardTicketCount,
    DateTime? LastSaleAt);

/// <summary>A day's cash entries and exits.</summary>
public sealed record CashMovementDayTotals(decimal Entries, decimal Exits);

/// <summary>What a period's sales brought in and what the goods sold cost.</summary>
public sealed record GrossProfitTotals(decimal TotalSold, decimal TotalCost);
