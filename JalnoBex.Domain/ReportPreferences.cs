/*
 * Holds the report screen settings as one mutable document that System.Text.Json can serialize.
 * Out-of-range values are kept as stored and corrected only when read through NormalizedTopN.
 */
using System.Text.Json.Serialization;

namespace JalnoBex.Domain;

/// <summary>
/// Preferencias persistidas de reportes — un único documento con la
/// configuración del reporte activo.
/// </summary>
public sealed class ReportPreferences
{
    public ReportPreferences()
    {
        // Series keys are matched ignoring case, so "Sales" and "sales" find the same entry while
        // this constructor's dictionary is the one in use.
        Series = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Reporte activo al abrir la pantalla: <c>sales-summary</c> u <c>inventory-summary</c>.</summary>
    public string ReportId { get; set; } = "sales-summary";

    public ReportGrouping Grouping { get; set; }

    public int TopN { get; set; } = 10;

    /// <summary>
    /// Criterio del ranking de ventas: <c>Amount</c> (ingresos por valor) o
    /// <c>Quantity</c> (unidades vendidas). Por defecto, Amount.
    /// </summary>
    public string RankBy { get; set; } = "Amount";

    /// <summary>
    /// Métrica de valor del reporte de inventario: <c>Retail</c> (precio de
    /// venta — valor de reposición a precio actual), <c>Cost</c> (costo de
    /// compra — capital invertido) o <c>Margin</c> (utilidad potencial si se
    /// vende todo). Por defecto, Retail.
    /// </summary>
    public string InventoryMetric { get; set; } = "Retail";

    /// <summary>
    /// Columnas visibles por serie (clave ReportSeries.Value). Ausencia = todas visibles.
    /// </summary>
    public Dictionary<string, List<string>> Series { get; set; }

    /// <summary>
    /// Excluded from serialization. Any TopN outside 5 to 50 falls back to 10 rather than being
    /// clamped: 3 and 60 both give 10, while 25 stays 25.
    /// </summary>
    [JsonIgnore]
    public int NormalizedTopN => TopN is >= 5 and <= 50 ? TopN : 10;
}
