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
