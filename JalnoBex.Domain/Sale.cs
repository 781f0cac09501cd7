/*
 * Represents a completed sale and validates how it was paid. SaleItem keeps the quantity, price
 * and cost captured for each line. Sale sums the lines into Subtotal, then subtracts a single
 * sale-wide discount to get Total, rounded to cents as it is paid. The constructor checks items,
 * payment method and discount, then takes one of three branches, cash, card or mixed. Each branch
 * sets CardAmount and AmountReceived so that CashAmount and Change can be derived on read.
 */
namespace JalnoBex.Domain;

public class SaleItem
{
    public Guid ProductId { get; private set; }
    public string Barcode { get; private set; }
    public string ProductName { get; private set; }
    public decimal Quantity { get; private set; }
    public decimal UnitPrice { get; private set; }
    public decimal CostPrice { get; private set; } // Costo para calcular utilidad
    public UnitOfMeasure Unit { get; private set; }

    public decimal PriceSold => UnitPrice; // Alias para UI
    /// <summary>
    /// Not rounded here. Sale rounds only the discount, the total and payment amounts, never
    /// individual line totals.
    /// </summary>
    public decimal Subtotal => Quantity * UnitPrice;

    public SaleItem(
        Guid productId,
        string barcode,
        string productName,
        decimal quantity,
        decimal unitPrice,
        decimal costPrice,
        UnitOfMeasure unit = UnitOfMeasure.Pieza)
    {
        ProductId = productId;
        Barcode = barcode;
        ProductName = productName;
        Quantity = quantity;
        UnitPrice = unitPrice;
        CostPrice = costPrice;
        Unit = unit;
    }
}

public class Sale
{
    public Guid Id { get; private set; }
    public DateTime CreatedAt { get; private set; }
    public List<SaleItem> Items { get; private set; }

    /// <summary>
    /// Recomputed from Items on every read, so it always reflects the current list.
    /// </summary>
    public decimal Subtotal => Items.Sum(x => x.Subtotal);
    /// <summary>
    /// Descuento total aplicado a la venta, tratado como un monto único
    /// (no por artículo).
    /// </summary>
    public decimal DiscountAmount { get; private set; }
    /// <summary>
    /// Rounded to cents, as the payment amounts are: 0.333 kg at 25.50 gives 8.49.
    /// </summary>
    public decimal Total => Decimal.Round(Subtotal - DiscountAmount, 2, MidpointRounding.AwayFromZero);

    public string PaymentMethod { get; private set; }
    public string CardReference { get; private set; }
    public decimal AmountReceived { get; private set; }

    public decimal CardAmount { get; private set; }
    /// <summary>
    /// Derived rather than stored. In a card-only sale CardAmount equals Total, so this value is 0.
    /// </summary>
    public decimal CashAmount => Total - CardAmount;

    /// <summary>
    /// Example: a mixed sale with a total of 500 and 300 on card leaves 200 in cash, and receiving
    /// 250 gives change of 50. Card-only sales always report 0.
    /// </summary>
    public decimal Change => CashAmount > 0 ? AmountReceived - CashAmount : 0;

    public Sale(Guid id, DateTime createdAt, List<SaleItem> items, string paymentMethod, string cardReference,
        decimal amountReceived = 0, decimal cardAmount = 0, decimal discountAmount = 0)
    {
        if (items == null || items.Count == 0)
            throw new ArgumentException("Una venta debe contener al menos un producto.");

        // Codes are compared case-sensitively, so any other text, including lowercase versions, is
        // rejected.
        if (paymentMethod != "EFECTIVO" && paymentMethod != "TARJETA" && paymentMethod != "MIXTO")
            throw new ArgumentException("Método de pago inválido.");

        Id = id;
        CreatedAt = createdAt;
        Items = items;
        PaymentMethod = paymentMethod;
        CardReference = cardReference ?? string.Empty;

        DiscountAmount = Decimal.Round(discountAmount, 2, MidpointRounding.AwayFromZero);
        if (DiscountAmount < 0)
            throw new ArgumentException("El descuento de la venta no puede ser negativo.");
        // The discount must leave a positive total: a subtotal of 100 allows up to 99.99, while
        // 100 is rejected. This check reads Subtotal, so it must run after Items is assigned.
        if (DiscountAmount > 0 && DiscountAmount >= Subtotal)
            throw new ArgumentException("El descuento de la venta debe ser menor al subtotal.");

        var total = Total;
        var normalizedCardAmount = Decimal.Round(cardAmount, 2, MidpointRounding.AwayFromZero);
        // A received amount of zero or less is treated as not provided and becomes 0. The branches
        // below then replace it with the exact amount due.
        var normalizedReceived = amountReceived > 0
            ? Decimal.Round(amountReceived, 2, MidpointRounding.AwayFromZero)
            : 0m;

        if (paymentMethod == "EFECTIVO")
        {
            if (normalizedCardAmount != 0)
                throw new ArgumentException("Un pago en efectivo no puede incluir monto de tarjeta.");

            CardAmount = 0;
            // When no cash amount was entered, the sale is taken as paid exactly, so Change is 0.
            var receivedForTotal = normalizedReceived > 0 ? normalizedReceived : total;
            if (receivedForTotal < total)
                throw new ArgumentException("El efectivo recibido no cubre el total de la venta.");

            AmountReceived = receivedForTotal;
            return;
        }

        if (paymentMethod == "TARJETA")
        {
            // A missing card amount defaults to the total. Any other value must match the total
            // exactly after rounding.
            CardAmount = normalizedCardAmount > 0 ? normalizedCardAmount : total;
            if (CardAmount != total)
                throw new ArgumentException("El monto de tarjeta debe cubrir el total de la venta.");

            AmountReceived = 0;
            return;
        }

        // Only MIXTO reaches this point, since the method was validated above. The card must cover
        // part of the total but not all of it, so a total of 500 allows 0.01 to 499.99.
        if (normalizedCardAmount <= 0 || normalizedCardAmount >= total)
            throw new ArgumentException("En cobro mixto, el monto de tarjeta debe ser mayor a 0 y menor al total.");
        if (string.IsNullOrWhiteSpace(CardReference))
            throw new ArgumentException("El cobro mixto requiere referencia de tarjeta.");

        CardAmount = normalizedCardAmount;
        var cashTotal = total - CardAmount;
        // The received amount covers only the cash portion, so with a total of 500 and 300 on
        // card, at least 200 must be received.
        var receivedForCash = normalizedReceived > 0 ? normalizedReceived : cashTotal;
        if (receivedForCash < cashTotal)
            throw new ArgumentException("El efectivo recibido no cubre la parte en efectivo de la venta.");

        AmountReceived = receivedForCash;
    }
}
