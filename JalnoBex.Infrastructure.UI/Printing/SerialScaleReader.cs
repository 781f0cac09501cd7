/*
 * Reads weights from a serial scale with the same port lifecycle and line buffering as
 * SerialBarcodeScanner. Each complete line is trimmed and passed to ScaleWeightParser.TryParse.
 * Lines that parse raise WeightReceived, and lines that do not parse are dropped without notice.
 * The event is raised on the SerialPort worker thread, with the buffer lock held.
 */
using System.IO.Ports;
using System.Text;

namespace JalnoBex.Infrastructure.UI.Printing;

/// <summary>
/// Lector de báscula conectada como dispositivo serie. Cada línea recibida se
/// interpreta con <see cref="ScaleWeightParser"/>; el operador solo elige el
/// COM y la velocidad.
/// </summary>
internal sealed class SerialScaleReader : IDisposable
{
    /// <summary>
    /// Holds an unterminated frame between DataReceived calls. It is shared with Stop, hence the
    /// lock.
    /// </summary>
    private readonly StringBuilder _buffer = new();
    private SerialPort? _port;

    /// <summary>Se dispara por cada pesada enviada por la báscula.</summary>
    public event EventHandler<ScaleReading>? WeightReceived;

    public void Start(string portName, int baudRate)
    {
        // Start can be called again to change the port or speed, because the previous port is
        // closed first.
        Stop();

        // A zero or negative baud rate falls back to 9600, with 8N1 framing and no handshake.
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
            // The port is disposed even when Close throws, and any partial frame is cleared so it
            // cannot join data from a later Start.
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
            // Each CR or LF ends a frame, and a CRLF pair ends only one. The text after the last
            // terminator stays buffered.
            while ((newline = text.IndexOfAny(['\r', '\n'])) >= 0)
            {
                var frame = text[..newline].Trim();
                text = text[(newline + 1)..].TrimStart('\r', '\n');
                if (ScaleWeightParser.TryParse(frame, out var reading))
                {
                    WeightReceived?.Invoke(this, reading);
                }
            }

            _buffer.Clear();
            _buffer.Append(text);
        }
    }
}
