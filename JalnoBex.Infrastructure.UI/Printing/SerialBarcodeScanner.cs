/*
 * Reads barcodes from a serial port. Start opens the port and subscribes to DataReceived. Each
 * received chunk is appended to a shared buffer, split at CR or LF, and every non-empty trimmed
 * code raises BarcodeReceived. Start replaces any earlier port, and Stop or Dispose releases it.
 * DataReceived is raised on a SerialPort worker thread, so BarcodeReceived handlers run there
 * rather than on the UI thread.
 */
using System.IO.Ports;
using System.Text;

namespace JalnoBex.Infrastructure.UI.Printing;

/// <summary>
/// Lector de código de barras que se conecta como dispositivo serie (aparece
/// como un puerto COM USB). El escáner transmite cada código terminado en
/// retorno de carro o salto de línea.
/// </summary>
internal sealed class SerialBarcodeScanner : IDisposable
{
    /// <summary>
    /// Holds a partial code until its terminator arrives. It is locked because the port thread
    /// appends to it while Stop clears it.
    /// </summary>
    private readonly StringBuilder _buffer = new();
    private SerialPort? _port;

    /// <summary>Se dispara con cada código de barras completo recibido.</summary>
    public event EventHandler<string>? BarcodeReceived;

    public void Start(string portName, int baudRate)
    {
        // Stopping first means a second Start never leaves the earlier port open.
        Stop();

        // A zero or negative baud rate falls back to 9600. The port uses 8 data bits, no parity,
        // one stop bit and no handshake.
        _port = new SerialPort(
            portName,
            baudRate > 0 ? baudRate : 9600,
            Parity.None,
            8,
            StopBits.One)
        {
            Encoding = Encoding.ASCII,
            NewLine = "\r",
            ReadTimeout = 500,
            Handshake = Handshake.None,
        };

        _port.DataReceived += OnDataReceived;
        // Open can throw. _port is already assigned by then, so a later Stop or Dispose still
        // disposes it.
        _port.Open();
    }

    public void Stop()
    {
        if (_port is null)
        {
            return;
        }

        try
        {
            _port.DataReceived -= OnDataReceived;
            if (_port.IsOpen)
            {
                _port.Close();
            }
        }
        catch (Exception)
        {
            // El puerto pudo haberse desconectado de forma abrupta; no es fatal.
        }
        finally
        {
            // The port is disposed even when Close throws, and the pending partial code is
            // discarded.
            _port.Dispose();
            _port = null;
            lock (_buffer)
            {
                _buffer.Clear();
            }
        }
    }

    public void Dispose() => Stop();

    private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (sender is not SerialPort port)
        {
            return;
        }

        string incoming;
        try
        {
            incoming = port.ReadExisting();
        }
        catch (Exception)
        {
            return;
        }

        if (string.IsNullOrEmpty(incoming))
        {
            return;
        }

        lock (_buffer)
        {
            _buffer.Append(incoming);
            var text = _buffer.ToString();
            int newline;
            // "123\r\n45" raises "123" and keeps "45" for the next chunk. TrimStart removes the LF
            // after the CR, so a CRLF pair ends a single code.
            while ((newline = text.IndexOfAny(['\r', '\n'])) >= 0)
            {
                var code = text[..newline].Trim();
                text = text[(newline + 1)..].TrimStart('\r', '\n');
                if (code.Length > 0)
                {
                    // The handler runs while the buffer lock is held, so chunks arriving meanwhile
                    // wait until it returns.
                    BarcodeReceived?.Invoke(this, code);
                }
            }

            _buffer.Clear();
            _buffer.Append(text);
        }
    }
}
