/*
 * Sends a finished print payload to a receipt printer over a raw TCP connection, using a host and
 * port validated when the printer is constructed. Each Write opens its own connection, waits up to
 * four seconds for it, sends the whole buffer, and closes.
 */
using System.Net.Sockets;
using JalnoBex.Application;

namespace JalnoBex.Infrastructure.UI.Printing;

internal sealed class NetworkThermalPrinter : IThermalPrinter
{
    private readonly string _host;
    private readonly int _port;

    public NetworkThermalPrinter(string host, int port)
    {
        if (string.IsNullOrWhiteSpace(host))
            throw new ArgumentException("Escribe la IP o el nombre de la impresora de red.", nameof(host));
        if (port is < 1 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(port), "El puerto de red debe estar entre 1 y 65535.");
        // The host is stored trimmed, so surrounding spaces from a settings field are ignored.
        _host = host.Trim();
        _port = port;
    }

    public void Write(byte[] payload)
    {
        using var client = new TcpClient();
        var connection = client.ConnectAsync(_host, _port);
        // Blocks the calling thread for up to four seconds. On timeout it throws, and disposing
        // the client abandons the pending connect.
        if (!connection.Wait(TimeSpan.FromSeconds(4)))
            throw new TimeoutException($"No hubo respuesta de {_host}:{_port}.");
        connection.GetAwaiter().GetResult();
        using var stream = client.GetStream();
        // Writes the whole buffer in one call; socket errors propagate to the caller.
        stream.Write(payload, 0, payload.Length);
        stream.Flush();
    }
}
