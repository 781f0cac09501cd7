/*
 * Records merchandise returned from a sale as immutable values. Each SaleReturnLine validates its
 * data, trims its text and rounds its amount. SaleReturn sums the lines into Amount and requires
 * that total to be positive. SaleReturnTotals carries the returned amount and per-product
 * quantities, and its lookup answers zero for products not present.
 */
namespace JalnoBex.Domain;

/// <summary>
/// Una línea de una devolución (parcial o total). Inmutable.
/// </summary>
public class SaleReturnLine
{
    public Guid ProductId { get; }
    public string Barcode { get; }
    public string ProductName { get; }
    public decimal Quantity { get; }
    public decimal UnitPrice { get; }
    public decimal CostPrice { get; }
    public decimal LineAmount { get; }

    public SaleReturnLine(
        Guid productId,
        string barcode,
        string productName,
        decimal quantity,
        decimal unitPrice,
        decimal costPrice,
        decimal lineAmount)
    {
        if (productId == Guid.Empty)
            throw new ArgumentException("El producto de la devolución es obligatorio.");
        if (string.IsNullOrWhiteSpace(barcode))
            throw new ArgumentException("El código de barras es obligatorio.");
        if (string.IsNullOrWhiteSpace(productName))
            throw new ArgumentException("El nombre del producto es obligatorio.");
        if (quantity <= 0)
            throw new ArgumentException("La cantidad devuelta debe ser mayor a cero.");
        // The line amount is taken as given and is not recomputed from quantity and unit price.
        // Zero is allowed for each amount.
        if (unitPrice < 0 || costPrice < 0 || lineAmount < 0)
            throw new ArgumentException("Los importes de la devolución no pueden ser negativos.");

        ProductId = productId;
        Barcode = barcode.Trim();
        // Trimming happens after the whitespace checks, so the stored values are never empty.
        ProductName = productName.Trim();
        Quantity = quantity;
        UnitPrice = unitPrice;
        CostPrice = costPrice;
        LineAmount = Decimal.Round(lineAmount, 2, MidpointRounding.AwayFromZero);
    }
}

/// <summary>
/// Devolución de mercancía ligada a una venta — agregado con vida propia
/// (acumula varias devoluciones por venta). Inmutable: registrar otra devolución
/// crea un registro nuevo, nunca modifica este.
/// </summary>
public class SaleReturn
{
    public Guid Id { get; }
    public Guid SaleId { get; }
    public DateTime CreatedAt { get; }
    public IReadOnlyList<SaleReturnLine> Lines { get; }
    public decimal Amount { get; }

    // Si la mercancía física regresa al inventario.
    public bool RestoreStock { get; }
    public string Notes { get; }

    public SaleReturn(Guid id, Guid saleId, DateTime createdAt, IReadOnlyList<SaleReturnLine> lines, bool restoreStock, string notes = "")
    {
        if (id == Guid.Empty)
            throw new ArgumentException("La devolución necesita un identificador.");
        if (saleId == Guid.Empty)
            throw new ArgumentException("La devolución debe estar ligada a una venta.");
        if (lines == null || lines.Count == 0)
            throw new ArgumentException("La devolución debe incluir al menos un producto.");

        Id = id;
        SaleId = saleId;
        CreatedAt = createdAt;
        Lines = lines;
        // Sums the already rounded line amounts and keeps two decimals. Example: lines of 10.50
        // and 4.25 give 14.75.
        Amount = Decimal.Round(lines.Sum(line => line.LineAmount), 2, MidpointRounding.AwayFromZero);
        RestoreStock = restoreStock;
        // Null notes become an empty string, so Notes is never null.
        Notes = (notes ?? string.Empty).Trim();

        // Checked after the sum because individual lines may be zero. A return whose lines total 0
        // is rejected even though each line passed its own checks.
        if (Amount <= 0)
            throw new ArgumentException("El monto a devolver debe ser mayor a cero.");
    }
}

public class SaleReturnTotals
{
    public decimal Amount { get; }
    public IReadOnlyDictionary<Guid, decimal> QuantityByProductId { get; }

    public SaleReturnTotals(decimal amount, IReadOnlyDictionary<Guid, decimal> quantityByProductId)
    {
        Amount = amount;
        QuantityByProductId = quantityByProductId;
    }

    /// <summary>
    /// A product absent from the dictionary yields 0 instead of a missing-key error.
    /// </summary>
    public decimal QuantityFor(Guid productId)
        => QuantityByProductId.TryGetValue(productId, out var quantity) ? quantity : 0m;
}
