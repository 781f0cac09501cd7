/*
 * Formats money, quantities and dates with es-MX conventions for report tables and totals.
 */
using System.Globalization;

namespace JalnoBex.Infrastructure.UI;

/// Formato consistente para tablas, totales y exportaciones.
internal static class ReportText
{
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-MX");

    public static string Money(decimal value) => value.ToString("C2", Es);

    /// <summary>
    /// Keeps up to three decimals and drops trailing zeros: 2.500 becomes 2.5, and 3 stays 3.
    /// </summary>
    public static string Qty(decimal value) => value.ToString("0.###", Es);

    public static string Timestamp(DateTime value) => value.ToString("dd/MM/yyyy HH:mm", Es);

    public static string Date(DateTime value) => value.ToString("dd/MM/yyyy", Es);

    public static string Period(DateTime start, DateTime end)
        => $"{start:dd/MM/yyyy} al {end:dd/MM/yyyy}";
}
