/*
 * Validates and prices a partial or full return of an earlier sale, and can record it. Build
 * merges the sale's lines per product, checks each requested quantity against what earlier returns
 * left unreturned, and spreads the refund over the lines. Quote returns that result without side
 * effects. Execute recomputes it, optionally restores stock with return movements, and saves the
 * return with a cash withdrawal in one repository call. The refund is kept to two decimals and
 * capped at what remains of the sale total.
 */
using JalnoBex.Domain;

namespace JalnoBex.Application;

public class SaleReturnLineRequest
{
    public Guid ProductId { get; set; }
    public decimal Quantity { get; set; }
}

/// <summary>
/// Amount is the rounded sum of the line amounts; ReturnsAllRemaining is true when the request
/// empties every product of the sale.
/// </summary>
public class SaleReturnQuote
{
    public decimal Amount { get; }
    public bool ReturnsAllRemaining { get; }
    public IReadOnlyList<SaleReturnLine> Lines { get; }

    public SaleReturnQuote(decimal amount, bool returnsAllRemaining, IReadOnlyList<SaleReturnLine> lines)
    {
        Amount = amount;
        ReturnsAllRemaining = returnsAllRemaining;
        Lines = lines;
    }
}

public class ProcessSaleReturnUseCase
{
    private readonly IProductRepository _productRepository;

    public ProcessSaleReturnUseCase(IProductRepository productRepository)
    {
        _productRepository = productRepository;
    }

    /// <summary>
    /// Runs the same checks and arithmetic as Execute, so a preview matches the saved return as
    /// long as no other return is recorded in between.
    /// </summary>
    public SaleReturnQuote Quote(Guid saleId, IReadOnlyList<SaleReturnLineRequest> requested) =>
        Build(saleId, requested).Quote;

    public SaleReturn Execute(Guid saleId, IReadOnlyList<SaleReturnLineRequest> requested, bool restoreStock)
    {
        var built = Build(saleId, requested);
        // Build runs again rather than reusing a quote, so limits are checked against the prior
        // returns as they stand now.
        var saleReturn = new SaleReturn(Guid.NewGuid(), saleId, DateTime.Now, built.Quote.Lines, restoreStock);
        var productsToUpdate = new List<Product>();
        var movements = new List<StockMovement>();
        if (restoreStock)
        {
            foreach (var line in saleReturn.Lines)
            {
                // A product removed since the sale throws here, before anything is saved.
                var product = _productRepository.GetById(line.ProductId)
                    ?? throw new InvalidOperationException($"No se puede reponer '{line.ProductName}' porque el producto ya no existe.");
                var previous = product.Stock;
                product.AddStock(line.Quantity);
                productsToUpdate.Add(product);
                // Each movement is tied to the sale id and labeled with the first eight characters
                // of the return id in upper case.
                movements.Add(StockMovementFactory.Create(
                    product,
                    StockMovementKind.Devolucion,
                    previous,
                    line.Quantity,
                    product.Stock,
                    saleId,
                    $"Devolución {saleReturn.Id.ToString()[..8].ToUpperInvariant()}"));
            }
        }

        var reference = saleId.ToString()[..8].ToUpperInvariant();
        // The refund always leaves the cash box as a withdrawal dated today, whether or not stock
        // is restored, and uses the return's own Amount.
        var movement = new CashMovement(
            Guid.NewGuid(),
            DateTime.Today,
            CashMovementKind.Salida,
            saleReturn.Amount,
            $"Devolución ticket {reference}",
            saleReturn.CreatedAt);

        // Products, movements, the return and the withdrawal all go to one repository call; with
        // restoreStock false, the product and movement lists are empty.
        _productRepository.SaveSaleReturn(saleReturn, movement, productsToUpdate, movements);
        return saleReturn;
    }

    private BuiltReturn Build(Guid saleId, IReadOnlyList<SaleReturnLineRequest> requested)
    {
        if (requested == null || requested.Count == 0)
        {
            throw new ArgumentException("Selecciona al menos un producto para devolver.");
        }

        var sale = _productRepository.FindSale(saleId)
            ?? throw new KeyNotFoundException("La venta no existe.");
        var originalItems = _productRepository.GetSaleDetails(saleId);
        if (originalItems.Count == 0)
        {
            throw new InvalidOperationException("El ticket no tiene productos.");
        }

        // A product sold on several lines becomes one entry with summed quantity, gross and cost.
        // It keeps the first non-blank barcode and name, falling back to the id text and
        // "Producto".
        var soldByProduct = originalItems.GroupBy(item => item.ProductId).ToDictionary(
            group => group.Key,
            group => new SoldProduct(
                group.Key,
                FirstText(group.Select(item => item.Barcode), group.Key.ToString()),
                FirstText(group.Select(item => item.ProductName), "Producto"),
                group.First().Unit,
                group.Sum(item => item.Quantity),
                group.Sum(item => item.Quantity * item.UnitPrice),
                group.Sum(item => item.Quantity * item.CostPrice)));

        var prior = _productRepository.GetSaleReturnTotals(saleId);
        // Requests for the same product are summed before any check, so lines of 2 and 3 count as
        // a single return of 5.
        var requestedByProduct = requested
            .GroupBy(line => line.ProductId)
            .ToDictionary(group => group.Key, group => group.Sum(line => line.Quantity));
        var drafts = new List<DraftLine>();
        foreach (var (productId, rawQuantity) in requestedByProduct)
        {
            if (!soldByProduct.TryGetValue(productId, out var product))
            {
                throw new ArgumentException("El producto no pertenece a esta venta.");
            }

            // The quantity must already fit the unit's allowed decimals. For a unit allowing none,
            // 1.5 rounds to 2, differs by more than 0.0000001, and is rejected.
            var quantity = RoundQuantity(rawQuantity, product.Unit);
            if (Math.Abs(quantity - rawQuantity) > 0.0000001m)
            {
                throw new ArgumentException(
                    $"La cantidad de '{product.Name}' no es válida para la unidad {product.Unit.DisplayName()}.");
            }

            if (quantity <= 0m)
            {
                throw new ArgumentException("La cantidad a devolver debe ser mayor a cero.");
            }

            // Remaining is the quantity sold minus what earlier returns took back, both rounded to
            // the unit.
            var remaining = Remaining(product, prior);
            if (quantity > remaining)
            {
                throw new ArgumentException(
                    $"No se puede devolver más de lo pendiente de '{product.Name}'. Pendiente: {product.Unit.FormatQuantity(remaining)}.");
            }

            // Prices are averages over the product's sale lines, so 2 at 10 and 1 at 13 give a
            // unit price of 33 / 3 = 11.
            drafts.Add(new DraftLine(product, quantity, product.Gross / product.Quantity, product.Cost / product.Quantity));
        }

        // Products missing from the request count as zero. So this is true only when each
        // product's request equals its remaining quantity, including products already fully
        // returned, whose remaining is zero.
        bool returnsAllRemaining = soldByProduct.Values.All(product =>
        {
            decimal remaining = Remaining(product, prior);
            return (requestedByProduct.TryGetValue(product.ProductId, out decimal requestedQuantity)
                ? RoundQuantity(requestedQuantity, product.Unit)
                : 0m) == remaining;
        });
        // prior.Amount is the money already refunded, which AllocateAmounts subtracts from the
        // sale total.
        decimal[] lineAmounts = AllocateAmounts(sale, prior.Amount, drafts, returnsAllRemaining);
        var lines = new List<SaleReturnLine>(drafts.Count);
        for (int i = 0; i < drafts.Count; i++)
        {
            DraftLine draft = drafts[i];
            // Unit price is stored rounded to 2 decimals and cost to 4, but the line amounts were
            // computed from the unrounded draft values.
            lines.Add(new SaleReturnLine(
                draft.Product.ProductId,
                draft.Product.Barcode,
                draft.Product.Name,
                draft.Quantity,
                decimal.Round(draft.UnitPrice, 2, MidpointRounding.AwayFromZero),
                decimal.Round(draft.UnitCost, 4, MidpointRounding.AwayFromZero),
                lineAmounts[i]));
        }

        return new BuiltReturn(new SaleReturnQuote(
            decimal.Round(lines.Sum(line => line.LineAmount), 2, MidpointRounding.AwayFromZero),
            returnsAllRemaining,
            lines));
    }

    private static decimal[] AllocateAmounts(
        Sale sale,
        decimal alreadyReturned,
        List<DraftLine> drafts,
        bool returnsAllRemaining)
    {
        decimal[] amounts = new decimal[drafts.Count];
        decimal remainingSaleAmount = decimal.Round(sale.Total - alreadyReturned, 2, MidpointRounding.AwayFromZero);
        // A sale whose total has already been refunded is refused even if some quantities remain.
        if (remainingSaleAmount <= 0m)
        {
            throw new InvalidOperationException("Esta venta ya no tiene monto pendiente por devolver.");
        }

        // When everything left is returned, the whole remaining amount is split by each line's
        // share of gross. For example, 100.00 over three equal lines gives 33.33, 33.33 and 33.34.
        if (returnsAllRemaining)
        {
            decimal returnDenominator = drafts.Sum(draft => draft.Quantity * draft.UnitPrice);
            decimal allocated = 0m;
            for (int i = 0; i < drafts.Count - 1; i++)
            {
                decimal part = returnDenominator == 0m
                    ? 0m
                    : decimal.Round(remainingSaleAmount * (drafts[i].Quantity * drafts[i].UnitPrice) / returnDenominator, 2, MidpointRounding.AwayFromZero);
                amounts[i] = part;
                allocated += part;
            }
            // The last line absorbs all rounding, so the sum equals the remaining amount exactly;
            // if earlier parts overshot, it can come out negative and is corrected below.
            amounts[^1] = decimal.Round(remainingSaleAmount - allocated, 2, MidpointRounding.AwayFromZero);
            CorrectNegativeRemainder(amounts);
            return amounts;
        }

        if (sale.Subtotal <= 0m)
        {
            throw new InvalidOperationException("No se pudo calcular el monto de la devolución.");
        }
        // Each line is scaled by Total/Subtotal, passing any sale-level discount on: with subtotal
        // 200 and total 180, a return of 50 gross becomes 45.00.
        for (int i = 0; i < drafts.Count; i++)
        {
            decimal grossReturned = drafts[i].Quantity * drafts[i].UnitPrice;
            amounts[i] = decimal.Round(grossReturned * sale.Total / sale.Subtotal, 2, MidpointRounding.AwayFromZero);
        }

        decimal scaledTotal = amounts.Sum();
        // If the scaled amounts exceed what is left, the excess is taken from the last lines
        // first, and no line goes below zero.
        if (scaledTotal > remainingSaleAmount)
        {
            decimal excess = scaledTotal - remainingSaleAmount;
            for (int i = amounts.Length - 1; i >= 0 && excess > 0m; i--)
            {
                decimal adjustment = Math.Min(amounts[i], excess);
                amounts[i] -= adjustment;
                excess -= adjustment;
            }
        }

        if (amounts.Sum() <= 0m)
        {
            throw new InvalidOperationException("El monto a devolver debe ser mayor a cero.");
        }
        return amounts;
    }

    /// <summary>
    /// Sets a negative last amount to zero and takes the same sum from the first lines, front to
    /// back, lowering each to no less than zero.
    /// </summary>
    private static void CorrectNegativeRemainder(decimal[] lineAmounts)
    {
        if (lineAmounts[^1] >= 0m)
        {
            return;
        }
        decimal deficit = -lineAmounts[^1];
        lineAmounts[^1] = 0m;
        for (int i = 0; i < lineAmounts.Length - 1 && deficit > 0m; i++)
        {
            decimal adjustment = Math.Min(lineAmounts[i], deficit);
            lineAmounts[i] -= adjustment;
            deficit -= adjustment;
        }
    }

    private static decimal Remaining(SoldProduct product, SaleReturnTotals prior)
    {
        decimal sold = RoundQuantity(product.Quantity, product.Unit);
        decimal returned = RoundQuantity(prior.QuantityFor(product.ProductId), product.Unit);
        return sold - returned;
    }

    private static decimal RoundQuantity(decimal quantity, UnitOfMeasure unit) =>
        decimal.Round(quantity, unit.MaxDecimalPlaces(), MidpointRounding.AwayFromZero);

    /// <summary>
    /// Returns the first non-blank value trimmed, or the fallback when every value is blank or
    /// there are none.
    /// </summary>
    private static string FirstText(IEnumerable<string> values, string fallback)
    {
        foreach (string value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }
        return fallback;
    }

    private sealed class BuiltReturn
    {
        public SaleReturnQuote Quote { get; }

        public BuiltReturn(SaleReturnQuote quote)
        {
            Quote = quote;
        }
    }

    private sealed class SoldProduct
    {
        public Guid ProductId { get; }
        public string Barcode { get; }
        public string Name { get; }
        public UnitOfMeasure Unit { get; }
        public decimal Quantity { get; }
        public decimal Gross { get; }
        public decimal Cost { get; }

        public SoldProduct(Guid productId, string barcode, string name, UnitOfMeasure unit, decimal quantity, decimal gross, decimal cost)
        {
            ProductId = productId;
            Barcode = barcode;
            Name = name;
            Unit = unit;
            Quantity = quantity;
            Gross = gross;
            Cost = cost;
        }
    }

    private sealed class DraftLine
    {
        public SoldProduct Product { get; }
        public decimal Quantity { get; }
        public decimal UnitPrice { get; }
        public decimal UnitCost { get; }

        public DraftLine(SoldProduct product, decimal quantity, decimal unitPrice, decimal unitCost)
        {
            Product = product;
            Quantity = quantity;
            UnitPrice = unitPrice;
            UnitCost = unitCost;
        }
    }
}
