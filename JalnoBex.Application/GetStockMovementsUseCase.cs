/*
 * Queries stock movements filtered by optional product, kind and day range, turning whole-day
 * inputs into inclusive timestamp bounds.
 */
using JalnoBex.Domain;

namespace JalnoBex.Application;

public class GetStockMovementsUseCase
{
    private readonly IProductRepository _productRepository;

    public GetStockMovementsUseCase(IProductRepository productRepository)
    {
        _productRepository = productRepository;
    }

    public List<StockMovement> Execute(
        Guid? productId = null,
        DateTime? fromInclusive = null,
        DateTime? toInclusive = null,
        StockMovementKind? kind = null)
    {
        // The upper bound is the last tick of the given day, so movements late on that day are
        // still included.
        var toUpperBound = toInclusive?.Date.AddDays(1).AddTicks(-1);
        var fromLowerBound = fromInclusive?.Date;
        return _productRepository.GetStockMovements(productId, fromLowerBound, toUpperBound, kind);
    }
}
