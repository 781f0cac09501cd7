/*
 * Records one immutable inventory change as the stock before, the signed change and the stock
 * after. Entries whose three figures don't add up are rejected. Kinds are stored as fixed text
 * codes: ToKindCode writes them and ParseKind reads them back. KindDisplayName gives the label
 * shown to people.
 */
namespace JalnoBex.Domain;

/// <summary>
/// Un registro del kardex/libro de movimientos de inventario. Inmutable: toda
/// corrección posterior se registra como un movimiento nuevo de su propio tipo.
/// </summary>
public class StockMovement
{
    public Guid Id { get; }
    public Guid ProductId { get; }
    public string Barcode { get; }
    public string ProductName { get; }
    public DateTime OccurredAt { get; }
    public StockMovementKind Kind { get; }
    public decimal QuantityBefore { get; }
    public decimal QuantityDelta { get; }
    public decimal QuantityAfter { get; }
    public string Actor { get; }

    /// <summary>
    /// Referencia opcional al documento origen cuando el movimiento deriva de
    /// uno (por ejemplo, el id de la venta).
    /// </summary>
    public Guid? ReferenceId { get; }
    public string Notes { get; }

    public StockMovement(
        Guid id,
        Guid productId,
        string barcode,
        string productName,
        DateTime occurredAt,
        StockMovementKind kind,
        decimal quantityBefore,
        decimal quantityDelta,
        decimal quantityAfter,
        string actor,
        Guid? referenceId = null,
        string notes = "")
    {
        // Validation runs before any assignment. For the sum check below, a before value of 10
        // with a delta of -3 requires an after value of 7, and 7.5 is rejected.
        if (string.IsNullOrWhiteSpace(barcode))
            throw new ArgumentException("El código de barras es obligatorio.");
        if (string.IsNullOrWhiteSpace(productName))
            throw new ArgumentException("El nombre del producto es obligatorio.");
        // Tolerancia de redondeo igual a los límites de decimales del resto del dominio.
        if (Math.Abs((quantityBefore + quantityDelta) - quantityAfter) > 0.0000001m)
            throw new ArgumentException("El stock resultante no coincide con anterior + movimiento.");

        Id = id;
        ProductId = productId;
        Barcode = barcode.Trim();
        ProductName = productName.Trim();
        OccurredAt = occurredAt;
        Kind = kind;
        QuantityBefore = quantityBefore;
        QuantityDelta = quantityDelta;
        QuantityAfter = quantityAfter;
        // A blank or missing actor is recorded as "Sistema", so Actor is never empty.
        Actor = string.IsNullOrWhiteSpace(actor) ? "Sistema" : actor.Trim();
        ReferenceId = referenceId;
        // Null notes become an empty string, and surrounding spaces are removed.
        Notes = (notes ?? string.Empty).Trim();
    }

    /// <summary>
    /// Clave estable y consultable del tipo del movimiento. Nunca depende del
    /// nombre del miembro del enum en C#, que podría renombrarse.
    /// </summary>
    public string KindCode => ToKindCode(Kind);

    /// <summary>
    /// An unmapped kind throws here rather than receiving a code that ParseKind could not read
    /// back.
    /// </summary>
    public static string ToKindCode(StockMovementKind kind) => kind switch
    {
        StockMovementKind.Venta => "VENTA",
        StockMovementKind.AjusteAuditoria => "AJUSTE_AUDITORIA",
        StockMovementKind.CargaInicial => "CARGA_INICIAL",
        StockMovementKind.Devolucion => "DEVOLUCION",
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    /// <summary>
    /// Unlike ToKindCode, this falls back to the enum member name for an unmapped kind instead of
    /// throwing.
    /// </summary>
    public string KindDisplayName => Kind switch
    {
        StockMovementKind.Venta => "Venta",
        StockMovementKind.AjusteAuditoria => "Ajuste de Auditoría",
        StockMovementKind.CargaInicial => "Carga Inicial",
        StockMovementKind.Devolucion => "Devolución",
        _ => Kind.ToString()
    };

    /// <summary>
    /// Parsea la clave estable persistida. Lanza ArgumentException
    /// ante una clave desconocida.
    /// </summary>
    public static StockMovementKind ParseKind(string? kind) => kind?.Trim().ToUpperInvariant() switch
    {
        "VENTA" => StockMovementKind.Venta,
        "AJUSTE_AUDITORIA" => StockMovementKind.AjusteAuditoria,
        "CARGA_INICIAL" => StockMovementKind.CargaInicial,
        "DEVOLUCION" => StockMovementKind.Devolucion,
        _ => throw new ArgumentException("Tipo de movimiento de inventario inválido.")
    };
}
