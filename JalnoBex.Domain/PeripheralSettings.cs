/*
 * Chooses how the scanner delivers input and how the ticket printer is reached.
 */
namespace JalnoBex.Domain;

public enum ScannerMode
{
    Keyboard,
    Serial
}

public enum PrinterTransport
{
    None,
    Windows,
    Serial,
    Network
}

/// <summary>
/// How the printer, the cash drawer, the scanner and the scale are reached. Stored as the
/// printer.*, scanner.* and scale.* settings.
/// </summary>
public sealed class PeripheralSettings
{
    public PrinterTransport PrinterTransport { get; set; } = PrinterTransport.None;
    public string WindowsPrinterName { get; set; } = string.Empty;
    public string PrinterSerialPort { get; set; } = string.Empty;
    public int PrinterBaudRate { get; set; } = 9600;
    public string NetworkHost { get; set; } = string.Empty;
    public int NetworkPort { get; set; } = 9100;
    public bool OpenDrawerOnCash { get; set; } = true;
    /// <summary>Drawer kick pin: 0 (pin 2) or 1 (pin 5).</summary>
    public int DrawerPin { get; set; }
    public ScannerMode ScannerMode { get; set; } = ScannerMode.Keyboard;
    public string ScannerSerialPort { get; set; } = string.Empty;
    public int ScannerBaudRate { get; set; } = 9600;
    public bool ScannerAddToCart { get; set; } = true;
    public bool ScaleEnabled { get; set; }
    public string ScaleSerialPort { get; set; } = string.Empty;
    public int ScaleBaudRate { get; set; } = 9600;

    /// <summary>True when the chosen transport has what it needs to reach the printer.</summary>
    public bool HasPrinterConfigured => PrinterTransport switch
    {
        PrinterTransport.Windows => !string.IsNullOrWhiteSpace(WindowsPrinterName),
        PrinterTransport.Serial => !string.IsNullOrWhiteSpace(PrinterSerialPort),
        PrinterTransport.Network => !string.IsNullOrWhiteSpace(NetworkHost) && NetworkPort > 0,
        _ => false
    };

    public bool HasScaleConfigured => ScaleEnabled && !string.IsNullOrWhiteSpace(ScaleSerialPort);
}
