/*
 * Models a sellable product and enforces its pricing and stock rules. The constructor validates
 * every input and normalizes the promotion and wholesale fields through ValidateSpecialPricing.
 * Only then does it assign state, so an invalid combination never produces an instance. After
 * creation, stock changes only through RecordSale, AddStock and AdjustStock, and each checks the
 * quantity against the unit of measure with ValidateQuantityForUnit. ResolveUnitPrice combines the
 * wholesale price and any active discount into the charged price. The alert properties derive
 * reorder signals from Stock, MinStock and DesiredStock, and ReorderSuggestionLine repeats those
 * alert rules on a detached snapshot.
 */
namespace JalnoBex.Domain;

/// <summary>
/// Raíz del agregado Producto — entidad del negocio.
/// Encapsula invariantes de precio, stock y estado activo/inactivo.
/// </summary>
public class Product
{
    public Guid             Id            { get; private set; }
    public string           Barcode       { get; private set; }
    public string           Name          { get; private set; }
    public decimal          CostPrice     { get; private set; }
    public decimal          RetailPrice   { get; private set; }
    public decimal          Stock         { get; private set; }
    public UnitOfMeasure    Unit          { get; private set; }
    /// <summary>
    /// Stock mínimo que define "cuándo pedir". 0 = sin alerta de mínimo
    /// (opt-in: un producto nuevo no brinca alertas falsas).
    /// </summary>
    public decimal MinStock     { get; private set; }
    /// <summary>Stock deseado del pedido.</summary>
    public decimal DesiredStock { get; private set; }
    public bool    IsActive      { get; private set; }
    /// <summary>Foto/logo del producto (PNG/JPEG en bytes), opcional.</summary>
    public byte[]? Image { get; private set; }

    /// <summary>Promoción vigente opcional sobre el precio de venta.</summary>
    public DiscountKind DiscountKind { get; private set; }
    /// <summary>
    /// DiscountValue is a percentage when DiscountKind is Percent and a money amount otherwise.
    /// When there is no discount, the constructor forces it to 0 and clears both dates.
    /// </summary>
    public decimal DiscountValue { get; private set; }
    /// <summary>
    /// Either date may be null, which leaves that side of the promotion window open. Both bounds
    /// count as inside the window in IsDiscountActive.
    /// </summary>
    public DateOnly? DiscountStartsOn { get; private set; }
    public DateOnly? DiscountEndsOn { get; private set; }

    /// <summary>Precio especial opcional para compras por mayoreo.</summary>
    public decimal? WholesalePrice { get; private set; }
    /// <summary>
    /// WholesalePrice and WholesaleMinQuantity are either both set or both null, because the
    /// constructor rejects supplying only one of them.
    /// </summary>
    public decimal? WholesaleMinQuantity { get; private set; }

    public Product(
        Guid id,
        string barcode,
        string name,
        decimal costPrice,
        decimal retailPrice,
        decimal stock,
        UnitOfMeasure  unit      = UnitOfMeasure.Pieza,
        decimal  minStock  = 0m,
        decimal  desiredStock = 0m,
        bool     isActive  = true,
        byte[]?  image     = null,
        DiscountKind discountKind = DiscountKind.None,
        decimal discountValue = 0m,
        DateOnly? discountStartsOn = null,
        DateOnly? discountEndsOn = null,
        decimal? wholesalePrice = null,
        decimal? wholesaleMinQuantity = null)
    {
        // All checks run before any property is assigned, so a failed construction never yields a
        // partly filled product.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("El nombre del producto no puede estar vacío.");

        // Equal prices pass, so a zero margin is accepted. Only a retail price below cost is
        // rejected.
        if (retailPrice < costPrice)
            throw new ArgumentException("El precio de venta no puede ser menor al precio de costo (perderías dinero).");

        if (stock < 0)
            throw new ArgumentException("El stock inicial no puede ser negativo.");

        if (minStock < 0)
            throw new ArgumentException("El stock mínimo no puede ser negativo.");
        if (desiredStock < 0)
            throw new ArgumentException("El stock deseado no puede ser negativo.");
        // A desired stock below the minimum is rejected only when both values are configured.
        // Leaving either at 0 skips this check.
        if (minStock > 0 && desiredStock > 0 && desiredStock < minStock)
            throw new ArgumentException("El stock deseado no puede ser menor al stock mínimo.");

        // Stock levels may be zero, but they must still fit the unit's integer and decimal-place
        // rules.
        ValidateQuantityForUnit(stock, unit, allowZero: true);
        ValidateQuantityForUnit(minStock, unit, allowZero: true);
        ValidateQuantityForUnit(desiredStock, unit, allowZero: true);
        // The arguments are passed by ref so that the normalized values are the ones assigned
        // below: cleared discount fields, money rounded to two decimals and the wholesale quantity
        // rounded to the unit's places.
        ValidateSpecialPricing(
            costPrice,
            retailPrice,
            unit,
            ref discountKind,
            ref discountValue,
            ref discountStartsOn,
            ref discountEndsOn,
            ref wholesalePrice,
            ref wholesaleMinQuantity);

        Id            = id;
        Barcode       = barcode;
        Name          = name;
        CostPrice     = costPrice;
        RetailPrice   = retailPrice;
        Stock         = stock;
        Unit          = unit;
        MinStock      = minStock;
        DesiredStock  = desiredStock;
        IsActive      = isActive;
        // Copia defensiva y null/empty normalizado: la entidad nunca guarda
        // un array vacío ni referencia compartida con el llamador.
        Image = image is { Length: > 0 } ? image.ToArray() : null;
        DiscountKind = discountKind;
        DiscountValue = discountValue;
        DiscountStartsOn = discountStartsOn;
        DiscountEndsOn = discountEndsOn;
        WholesalePrice = wholesalePrice;
        WholesaleMinQuantity = wholesaleMinQuantity;
    }

    /// <summary>
    /// Returns true only for a real promotion, meaning a kind other than None and a positive value,
    /// on a date inside the window. A date equal to either bound still counts as active.
    /// </summary>
    public bool IsDiscountActive(DateOnly on)
    {
        if (DiscountKind == DiscountKind.None || DiscountValue <= 0m)
            return false;
        if (DiscountStartsOn is { } start && on < start)
            return false;
        if (DiscountEndsOn is { } end && on > end)
            return false;
        return true;
    }

    /// <summary>
    /// The wholesale price replaces the retail price once quantity reaches WholesaleMinQuantity,
    /// and any active discount then applies to that base. Example: retail 120, wholesale 100 from
    /// 10 units and a 10% promotion. A quantity of 12 uses 100 and returns 90.00, while a quantity
    /// of 5 uses 120 and returns 108.00.
    /// </summary>
    public decimal ResolveUnitPrice(decimal quantity, DateOnly on)
    {
        var basePrice = RetailPrice;
        if (WholesalePrice is { } wholesale
            && WholesaleMinQuantity is { } minQty
            && quantity >= minQty)
        {
            basePrice = wholesale;
        }

        // Without an active promotion, the base price is still rounded to two decimals, so both
        // paths return money of the same precision.
        if (!IsDiscountActive(on))
            return RoundMoney(basePrice);

        // A fixed amount is subtracted from the unit price, not from the line. The constructor
        // already guaranteed that the result stays at or above cost for both the retail and the
        // wholesale base.
        var final = DiscountKind switch
        {
            DiscountKind.Percent => basePrice * (1m - DiscountValue / 100m),
            DiscountKind.FixedAmount => basePrice - DiscountValue,
            _ => basePrice,
        };
        return RoundMoney(final);
    }

    /// <summary>
    /// Marca el producto como inactivo (baja lógica).
    /// </summary>
    public void Deactivate()
    {
        IsActive = false;
    }

    // ── Indicadores expuestos (señales para la capa de presentación) ──────

    /// <summary>True cuando no queda stock.</summary>
    public bool IsOutOfStock => Stock <= 0m;

    /// <summary>
    /// True cuando MinStock está configurado (> 0) y el stock llegó al mínimo
    /// o por debajo. Con MinStock = 0 (no configurado) esto es siempre false:
    /// productos sin mínimo no generan alertas.
    /// </summary>
    public bool IsBelowMinimum => MinStock > 0m && Stock <= MinStock;

    /// <summary>
    /// Cuánto conviene pedir: DesiredStock - Stock, mínimo 0.
    /// </summary>
    public decimal SuggestedOrderQty => Math.Max(0m, DesiredStock - Stock);

    /// <summary>Nivel de alerta actual, en orden de severidad.</summary>
    public StockAlertLevel AlertLevel
    {
        get
        {
            // Out of stock is checked first, so a product at zero that has a minimum configured
            // reports Critical rather than Warning.
            if (IsOutOfStock)    return StockAlertLevel.Critical;
            if (IsBelowMinimum)  return StockAlertLevel.Warning;
            return StockAlertLevel.None;
        }
    }

    /// <summary>
    /// True cuando el producto debería aparecer en una sugerencia de pedido:
    /// sin stock o en/bajo su mínimo.
    /// </summary>
    public bool NeedsReorder => IsOutOfStock || IsBelowMinimum;

    // ── Operaciones de dominio (invariantes de stock) ─────────────────────

    /// <summary>
    /// Descuenta stock por una venta. Invariantes: la cantidad debe ser
    /// positiva y no puede exceder el stock disponible.
    /// </summary>
    public void RecordSale(decimal quantity)
    {
        if (quantity <= 0)
            throw new ArgumentException("La cantidad a vender debe ser mayor a cero.");

        // Rejects fractional quantities for units that don't accept them, and also rejects digits
        // beyond the unit's decimal places.
        ValidateQuantityForUnit(quantity, Unit);

        // Selling exactly the remaining stock is allowed. It leaves Stock at 0, which makes
        // IsOutOfStock and NeedsReorder true.
        if (quantity > Stock)
            throw new InvalidOperationException(
                $"Stock insuficiente para '{Name}'. Disponible: {Unit.FormatQuantity(Stock)}");

        Stock -= quantity;
    }

    /// <summary>
    /// Suma stock por recepción de compra. Invariante: la cantidad debe ser
    /// positiva. El stock es acumulable — no existe límite superior.
    /// </summary>
    public void AddStock(decimal quantity)
    {
        if (quantity <= 0)
            throw new ArgumentException("La cantidad a agregar debe ser mayor a cero.");

        ValidateQuantityForUnit(quantity, Unit);

        Stock += quantity;
    }

    /// <summary>
    /// Ajusta el stock a un valor contado por auditoría/inventario físico
    /// (puede subir o bajar). Invariante: nunca queda en negativo. A
    /// diferencia de la reposición (suma constante), acá el conteo es la
    /// verdad absoluta sobre el stock.
    /// </summary>
    public (decimal Antes, decimal Delta, decimal Despues) AdjustStock(decimal newStock)
    {
        if (newStock < 0)
            throw new ArgumentException("El stock de inventario no puede ser una cantidad negativa.");

        // Zero is allowed here, unlike in sales and receipts, so a physical count can empty the
        // product.
        ValidateQuantityForUnit(newStock, Unit, allowZero: true);

        var before = Stock;
        // The validation above already rejected extra decimals beyond a tiny tolerance, so this
        // rounding only removes that residue before storing.
        var after = Decimal.Round(newStock, Unit.MaxDecimalPlaces(), MidpointRounding.AwayFromZero);
        Stock = after;
        // Delta is signed. Counting 7 against a recorded 10 returns (10, -3, 7), which is the same
        // before + delta = after relation that the StockMovement constructor checks.
        return (before, after - before, after);
    }

    /// <summary>
    /// Validates the promotion and wholesale settings against the cost and retail prices, then
    /// writes the normalized values back through the ref parameters.
    /// </summary>
    private static void ValidateSpecialPricing(
        decimal costPrice,
        decimal retailPrice,
        UnitOfMeasure unit,
        ref DiscountKind discountKind,
        ref decimal discountValue,
        ref DateOnly? discountStartsOn,
        ref DateOnly? discountEndsOn,
        ref decimal? wholesalePrice,
        ref decimal? wholesaleMinQuantity)
    {
        if (discountKind == DiscountKind.None)
        {
            discountValue = 0m;
            discountStartsOn = null;
            discountEndsOn = null;
        }
        else
        {
            // The value is rounded before the range checks, so a percent of 99.999 becomes 100.00
            // and is rejected.
            discountValue = RoundMoney(discountValue);
            if (discountKind == DiscountKind.Percent)
            {
                if (discountValue <= 0m || discountValue >= 100m)
                    throw new ArgumentException("El porcentaje de descuento debe ser mayor a 0 y menor a 100.");
            }
            else if (discountValue <= 0m)
            {
                throw new ArgumentException("El monto de descuento debe ser mayor a cero.");
            }

            // The dates are compared only when both exist. An open-ended window always passes.
            if (discountStartsOn is { } start && discountEndsOn is { } end && end < start)
                throw new ArgumentException("La fecha final del descuento no puede ser anterior a la inicial.");
        }

        if (wholesalePrice.HasValue != wholesaleMinQuantity.HasValue)
            throw new ArgumentException("Indica el precio de mayoreo y a partir de cuántas unidades aplica.");

        if (wholesalePrice is { } wholesale && wholesaleMinQuantity is { } wholesaleMinQty)
        {
            // This rounds a local copy, and the rounded value reaches the caller only through the
            // assignments at the end of this block.
            wholesale = RoundMoney(wholesale);
            if (wholesale <= 0m)
                throw new ArgumentException("El precio de mayoreo debe ser mayor a cero.");
            if (wholesale < costPrice)
                throw new ArgumentException("El precio de mayoreo no puede ser menor al precio de costo.");
            // Together with the cost check above, this keeps the wholesale price in the range from
            // cost up to, but not including, the retail price.
            if (wholesale >= retailPrice)
                throw new ArgumentException("El precio de mayoreo debe ser menor al precio de venta.");
            if (wholesaleMinQty <= 0m)
                throw new ArgumentException("La cantidad de mayoreo debe ser mayor a cero.");
            ValidateQuantityForUnit(wholesaleMinQty, unit);
            // Rounded to the unit's decimal places so the stored threshold matches the precision
            // of quantities that pass validation.
            wholesaleMinQty = Decimal.Round(wholesaleMinQty, unit.MaxDecimalPlaces(), MidpointRounding.AwayFromZero);
            wholesalePrice = wholesale;
            wholesaleMinQuantity = wholesaleMinQty;
        }

        // The same promotion is checked against every base price ResolveUnitPrice can use. This
        // ensures that neither the retail path nor the wholesale path ends below cost once
        // discounted.
        EnsureDiscountKeepsMargin(costPrice, retailPrice, discountKind, discountValue, "venta");

        if (wholesalePrice is { } wholesaleBase)
            EnsureDiscountKeepsMargin(costPrice, wholesaleBase, discountKind, discountValue, "mayoreo");
    }

    /// <summary>
    /// Recomputes the discounted price exactly as ResolveUnitPrice does, including the two-decimal
    /// rounding. Example with cost 80 and retail 100: a fixed discount of 25 gives 75.00 and
    /// throws, while a 15 percent discount gives 85.00 and passes.
    /// </summary>
    private static void EnsureDiscountKeepsMargin(
        decimal costPrice,
        decimal basePrice,
        DiscountKind discountKind,
        decimal discountValue,
        string label)
    {
        if (discountKind == DiscountKind.None)
            return;

        decimal final = discountKind == DiscountKind.Percent
            ? basePrice * (1m - discountValue / 100m)
            : basePrice - discountValue;

        final = RoundMoney(final);
        if (final <= 0m || final < costPrice)
            throw new ArgumentException("El descuento deja el precio de " + label + " por debajo del costo.");
    }

    /// <summary>
    /// Midpoints round away from zero, so 10.005 becomes 10.01 and 10.004 becomes 10.00.
    /// </summary>
    private static decimal RoundMoney(decimal value)
        => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Valida una cantidad contra la unidad de medida del producto:
    /// descarta cantidades negativas, rechaza decimales en unidades que no
    /// los admiten y más decimales de los permitidos.
    /// </summary>
    private static void ValidateQuantityForUnit(decimal quantity, UnitOfMeasure unit, bool allowZero = false)
    {
        // When allowZero is false, zero and negatives are rejected here, so the next check matters
        // only when zero is allowed.
        if (!allowZero && quantity <= 0m)
            throw new ArgumentException("La cantidad debe ser mayor a cero.");

        if (quantity < 0m)
            throw new ArgumentException("La cantidad no puede ser negativa.");

        // Rounds to the unit's allowed places, and comparing against this rounded value reveals
        // extra digits. For a unit allowing two decimals, 1.255 rounds to 1.26 and is rejected,
        // while 1.25 passes.
        var rounded = decimal.Round(quantity, unit.MaxDecimalPlaces(), MidpointRounding.AwayFromZero);

        if (!unit.AllowsDecimals() && rounded != decimal.Truncate(rounded))
            throw new ArgumentException(
                $"La unidad '{unit.DisplayName()}' solo admite cantidades enteras.");

        // The small tolerance ignores negligible residue, so only real extra digits trigger the
        // error.
        if (Math.Abs(quantity - rounded) > 0.0000001m)
            throw new ArgumentException(
                $"La unidad '{unit.DisplayName()}' admite máximo {unit.MaxDecimalPlaces()} decimales.");
    }
}

/// <summary>
/// A read-only snapshot of a product's stock figures. Its SuggestedOrderQty and AlertLevel repeat
/// Product's rules, so a change to one needs the same change in the other.
/// </summary>
public sealed class ReorderSuggestionLine
{
    public ReorderSuggestionLine(
        string barcode,
        string name,
        UnitOfMeasure unit,
        decimal stock,
        decimal minStock,
        decimal desiredStock)
    {
        Barcode = barcode;
        Name = name;
        Unit = unit;
        Stock = stock;
        MinStock = minStock;
        DesiredStock = desiredStock;
    }

    public string Barcode { get; }
    public string Name { get; }
    public UnitOfMeasure Unit { get; }
    public decimal Stock { get; }
    public decimal MinStock { get; }
    public decimal DesiredStock { get; }
    /// <summary>
    /// Example: a desired stock of 50 with a stock of 12 suggests 38, and any stock above the
    /// desired level suggests 0.
    /// </summary>
    public decimal SuggestedOrderQty => Math.Max(0m, DesiredStock - Stock);
    public bool IsOutOfStock => Stock <= 0m;
    public StockAlertLevel AlertLevel => IsOutOfStock
        ? StockAlertLevel.Critical
        : (MinStock > 0m && Stock <= MinStock
            ? StockAlertLevel.Warning
            : StockAlertLevel.None);
}
