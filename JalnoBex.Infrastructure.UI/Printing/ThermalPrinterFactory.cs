/*
 * Builds the printer implementation that matches the configured transport, passing only the
 * settings that transport uses. Any other transport value throws InvalidOperationException.
 */
using JalnoBex.Application;
using JalnoBex.Domain;

namespace JalnoBex.Infrastructure.UI.Printing;

/// <summary>Construye la impresora térmica según el canal configurado en el equipo.</summary>
internal static class ThermalPrinterFactory
{
    public static IThermalPrinter Create(PeripheralSettings settings) =>
        settings.PrinterTransport switch
        {
            PrinterTransport.Windows => new WindowsRawPrinter(settings.WindowsPrinterName),
            PrinterTransport.Serial => new SerialThermalPrinter(settings.PrinterSerialPort, settings.PrinterBaudRate),
            PrinterTransport.Network => new NetworkThermalPrinter(settings.NetworkHost, settings.NetworkPort),
            _ => throw new InvalidOperationException("No hay impresora térmica configurada."),
        };
}
