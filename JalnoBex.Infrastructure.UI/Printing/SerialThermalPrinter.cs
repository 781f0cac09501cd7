/*
 * Sends an already-built ESC/POS payload to a printer on a COM port. The port is opened for each
 * Write call and closed again by the using declaration. A device file the serial port cannot open
 * under Mono (a pseudo-terminal) is written as a plain file.
 */
using System.IO.Ports;
using JalnoBex.Application;

namespace JalnoBex.Infrastructure.UI.Printing;

/// <summary>
/// Impresora térmica ESC/POS conectada por puerto serie (COM por USB o
/// Bluetooth); el operador elige el puerto y la velocidad.
/// </summary>
internal sealed class SerialThermalPrinter : IThermalPrinter
{
    private readonly string _portName;
    private readonly int _baudRate;

    public SerialThermalPrinter(string portName, int baudRate)
    {
        if (string.IsNullOrWhiteSpace(portName))
        {
            throw new ArgumentException("Selecciona un puerto COM para la impresora.", nameof(portName));
        }

        _portName = portName.Trim();
        // A zero or negative baud rate falls back to 9600.
        _baudRate = baudRate > 0 ? baudRate : 9600;
    }

    public void Write(byte[] payload)
    {
        // If the payload is not sent within 4 seconds, Write throws. The port is still disposed
        // when the method exits.
        using var port = new SerialPort(_portName, _baudRate, Parity.None, 8, StopBits.One)
        {
            WriteTimeout = 4_000,
            Handshake = Handshake.None,
        };
        try
        {
            port.Open();
        }
        catch (IOException) when (File.Exists(_portName))
        {
            // Mono 6.8 cannot open a port without modem lines, such as a Linux pseudo-terminal
            // (setting DTR fails from kernel 5.13 on); that device takes the bytes as a file.
            using var device = new FileStream(_portName, FileMode.Open, FileAccess.Write);
            device.Write(payload, 0, payload.Length);
            return;
        }
        port.Write(payload, 0, payload.Length);
    }
}
