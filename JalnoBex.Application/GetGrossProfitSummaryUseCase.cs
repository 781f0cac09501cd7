/*
 * Summarises gross profit over a date range: the use case normalises the bounds and fetches sold
 * and cost totals from the repository, and GrossProfitSummary derives net profit and margin from
 * them.
 */
using JalnoBex.Domain;

namespace JalnoBex.Application;

public class GrossProfitSummary
{
    public DateTime StartDate { get; init; }
    public DateTime EndDate { get; init; }
    public decimal TotalSold { get; init; }
    public decimal TotalCost { get; init; }
    public decimal NetProfit => TotalSold - TotalCost;

    /// <summary>
    /// Margen bruto = (Ventas - Costos) / Ventas. Retorna el porcentaje
    /// (0–100) o cero cuando no hay ventas que evaluar.
    /// </summary>
    public decimal MarginPercent =>
        TotalSold == 0m
            ? 0m
            : Math.Round(NetProfit / TotalSold * 100m, 2, MidpointRounding.AwayFromZero);
}

public class GetGrossProfitSummaryUseCase
{
    private readonly IProductRepository _productRepository;

    public GetGrossProfitSummaryUseCase(IProductRepository productRepository)
    {
        _productRepository = productRepository;
    }

    public GrossProfitSummary Execute(DateTime startDate, DateTime endDate)
    {
        var start = startDate.Date;
        var end = endDate.Date;
        // Dates are reduced to whole days and swapped when reversed, so callers may pass the range
        // in either order.
        if (end < start)
        {
            (start, end) = (end, start);
        }

        var totals = _productRepository.GetGrossProfitTotals(start, end);

        return new GrossProfitSummary
        {
            StartDate = start,
            EndDate = end,
            TotalSold = totals.TotalSold,
            TotalCost = totals.TotalCost
        };
    }
}
