/*
 * Fetches reorder suggestion lines from the repository and wraps them in a summary that counts
 * out-of-stock lines, lines below minimum and total suggested units once, at construction.
 */
using JalnoBex.Domain;

namespace JalnoBex.Application;

public sealed class ReorderSuggestionsSummary
{
    public IReadOnlyList<ReorderSuggestionLine> Lines { get; }
    public int OutOfStockCount { get; }
    public int BelowMinimumCount { get; }
    public int TotalItems => Lines.Count;
    public decimal TotalSuggestedUnits { get; }

    public ReorderSuggestionsSummary(IReadOnlyList<ReorderSuggestionLine> lines)
    {
        Lines = lines;
        OutOfStockCount = lines.Count(l => l.IsOutOfStock);
        // Out-of-stock lines are excluded here, so a line lands in at most one of the two counters
        // even if its alert level is Warning.
        BelowMinimumCount = lines.Count(l => !l.IsOutOfStock && l.AlertLevel == StockAlertLevel.Warning);
        TotalSuggestedUnits = lines.Sum(l => l.SuggestedOrderQty);
    }
}

public class GetReorderSuggestionsUseCase
{
    private readonly IProductRepository _productRepository;

    public GetReorderSuggestionsUseCase(IProductRepository productRepository)
    {
        _productRepository = productRepository;
    }

    public ReorderSuggestionsSummary Execute()
    {
        var lines = _productRepository.GetReorderSuggestions();
        return new ReorderSuggestionsSummary(lines);
    }
}
