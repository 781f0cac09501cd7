/*
 * Reason recorded on a stock movement: sale, audit adjustment, initial load or return.
 */
namespace JalnoBex.Domain;

public enum StockMovementKind
{
    Venta = 0,

    AjusteAuditoria = 1,

    CargaInicial = 2,

    Devolucion = 3
}
