/*
 * One cash entry or exit of a business day, outside of sales. Kinds are stored as the fixed text
 * codes ENTRADA and SALIDA.
 */
namespace JalnoBex.Domain;

public sealed class CashMovement
{
    public Guid Id { get; }
    public DateTime BusinessDate { get; }
    public CashMovementKind Kind { get; }
    /// <summary>A positive magnitude; Kind says whether it enters or leaves the drawer.</summary>
    public decimal Amount { get; }
    public string Concept { get; }
    public DateTime CreatedAt { get; }

    public CashMovement(Guid id, DateTime businessDate, CashMovementKind kind, decimal amount, string concept, DateTime createdAt)
    {
        Id = id;
        BusinessDate = businessDate.Date;
        Kind = kind;
        Amount = amount;
        Concept = (concept ?? string.Empty).Trim();
        CreatedAt = createdAt;
    }

    public string KindCode => ToKindCode(Kind);

    public static string ToKindCode(CashMovementKind kind) => kind switch
    {
        CashMovementKind.Entrada => "ENTRADA",
        CashMovementKind.Salida => "SALIDA",
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    public static CashMovementKind ParseKind(string? kind) => kind?.Trim().ToUpperInvariant() switch
    {
        "ENTRADA" => CashMovementKind.Entrada,
        "SALIDA" => CashMovementKind.Salida,
        _ => throw new ArgumentException("Tipo de movimiento de caja inválido.")
    };
}
