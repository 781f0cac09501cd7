/*
 * Builds the ticket text from the sale and profile. When a printer is set up, it then turns that
 * text into printer bytes, with an optional logo and drawer opening, and writes them. Formatting
 * runs before any printer check, so the text comes back in every result. Printer errors are caught
 * and reported in the result, while an error from formatting itself still propagates.
 */
using JalnoBex.Domain;

namespace JalnoBex.Application;

/// <summary>
/// Resultado de la impresión del ticket tras cobrar. El ticket va en texto tanto si se imprimió
/// como si no, para mostrárselo al cajero y que no se pierda el comprobante.
/// </summary>
public sealed class PrintSaleTicketResult
{
    /// <summary>True si se intentó imprimir en físico (había impresora).</summary>
    public bool Attempted { get; init; }

    /// <summary>
    /// With Attempted true, false here means building or writing the bytes failed, and Error holds
    /// the exception message.
    /// </summary>
    public bool Success { get; init; }

    public string? Error { get; init; }

    public string TicketText { get; init; } = string.Empty;
}

/// <summary>
/// Formatea e imprime el ticket de una venta. Un fallo de impresión NO revierte
/// la venta (el stock ya salió). Por eso el resultado separa "cobrada" de "impresa"
/// y siempre devuelve el ticket en texto.
/// </summary>
public class PrintSaleTicketUseCase
{
    public PrintSaleTicketResult Execute(
        Sale sale,
        BusinessTicketProfile profile,
        PeripheralSettings peripherals,
        IThermalPrinter? printer,
        byte[]? logoRaster = null,
        bool openCashDrawer = true)
    {
        var document = TicketFormatter.Generate(sale, profile);
        var ticketText = document.Text;

        // A null printer and unconfigured settings both return Attempted false without throwing.
        if (printer == null || !peripherals.HasPrinterConfigured)
        {
            return new PrintSaleTicketResult
            {
                Attempted = false,
                Success = false,
                TicketText = ticketText,
                Error = "No hay impresora térmica configurada."
            };
        }

        try
        {
            // El cajón solo abre con efectivo involucrado: con tarjeta no se toca la caja.
            bool drawer = openCashDrawer
                && peripherals.OpenDrawerOnCash
                && (sale.PaymentMethod == "EFECTIVO" || sale.PaymentMethod == "MIXTO");
            // The drawer choice needs the caller's flag, the drawer setting and a payment method
            // of exactly EFECTIVO or MIXTO. It goes with the configured pin to the byte builder,
            // and the resulting buffer is sent in a single Write call.
            var bytes = EscPosTicketBuilder.Build(document, logoRaster, drawer, peripherals.DrawerPin);
            printer.Write(bytes);
            return new PrintSaleTicketResult { Attempted = true, Success = true, TicketText = ticketText };
        }
        catch (Exception ex)
        {
            return new PrintSaleTicketResult
            {
                Attempted = true,
                Success = false,
                TicketText = ticketText,
                Error = ex.Message
            };
        }
    }
}
