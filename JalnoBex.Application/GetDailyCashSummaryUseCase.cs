/*
 * Builds a read model of one business day's cash position by combining the stored cash close
 * record, payment totals and cash movement totals into DailyCashSummary. Its derived properties
 * compute expected cash, differences and staleness. The summary works before any opening float is
 * saved, in which case the fields taken from the close record default to zero or null.
 */
using JalnoBex.Domain;

namespace JalnoBex.Application;

public class DailyCashSummary
{
    public DateTime BusinessDate { get; init; }
    public bool HasOpeningCash { get; init; }
    public decimal OpeningCash { get; init; }
    public decimal CashSales { get; init; }
    public decimal CardSales { get; init; }
    public int CashTicketCount { get; init; }
    public int CardTicketCount { get; init; }
    public decimal CashEntries { get; init; }
    public decimal CashExits { get; init; }
    public decimal? CountedCash { get; init; }
    public DateTime? ClosedAt { get; init; }
    public DateTime? LastSaleAt { get; init; }
    public decimal? LastCloseCashSales { get; init; }
    public decimal? LastCloseCardSales { get; init; }
    public decimal? LastCloseCashEntries { get; init; }
    public decimal? LastCloseCashExits { get; init; }
    public decimal? LastCloseExpectedCash { get; init; }
    public decimal? LastCloseCountedCash { get; init; }
    public decimal? LastCloseDifference { get; init; }

    public decimal TotalSales => CashSales + CardSales;
    public decimal CashMovementsNet => CashEntries - CashExits;
    /// <summary>
    /// Live expected cash, recomputed from current totals; opening 500, cash sales 1,200, entries
    /// 100 and exits 50 give 1,750.
    /// </summary>
    public decimal ExpectedCash => OpeningCash + CashSales + CashEntries - CashExits;
    /// <summary>
    /// Null until cash has been counted, otherwise counted minus the live expected value.
    /// </summary>
    public decimal? Difference => CountedCash.HasValue ? CountedCash.Value - ExpectedCash : null;
    /// <summary>
    /// True only when the day has a close timestamp plus stored expected and counted amounts.
    /// </summary>
    public bool HasLastCloseReport => ClosedAt.HasValue && LastCloseExpectedCash.HasValue && LastCloseCountedCash.HasValue;
    /// <summary>
    /// Signals that a sale happened after the close, so the stored close report no longer reflects
    /// the day's full totals.
    /// </summary>
    public bool IsStale => ClosedAt.HasValue && LastSaleAt.HasValue && LastSaleAt.Value > ClosedAt.Value;
}

public class GetDailyCashSummaryUseCase
{
    private readonly IProductRepository _productRepository;

    public GetDailyCashSummaryUseCase(IProductRepository productRepository) =>
        _productRepository = productRepository;

    public DailyCashSummary Execute(DateTime businessDate)
    {
        var day = businessDate.Date;
        var cashClose = _productRepository.GetCashClose(day);
        var paymentTotals = _productRepository.GetPaymentTotals(day);
        var movementTotals = _productRepository.GetCashMovementTotals(day);

        return new DailyCashSummary
        {
            BusinessDate = day,
            HasOpeningCash = cashClose is not null,
            OpeningCash = cashClose?.OpeningCash ?? 0m,
            CashSales = paymentTotals.CashAmount,
            CardSales = paymentTotals.CardAmount,
            CashTicketCount = paymentTotals.CashTicketCount,
            CardTicketCount = paymentTotals.CardTicketCount,
            CashEntries = movementTotals.Entries,
            CashExits = movementTotals.Exits,
            CountedCash = cashClose?.CountedCash,
            ClosedAt = cashClose?.ClosedAt,
            LastSaleAt = paymentTotals.LastSaleAt,
            LastCloseCashSales = cashClose?.CashSales,
            LastCloseCardSales = cashClose?.CardSales,
            LastCloseCashEntries = cashClose?.CashEntries,
            LastCloseCashExits = cashClose?.CashExits,
            LastCloseExpectedCash = cashClose?.ExpectedCash,
            LastCloseCountedCash = cashClose?.CountedCash,
            LastCloseDifference = cashClose?.Difference
        };
    }
}
