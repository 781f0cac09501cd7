using System.IO;
using System.Text;

namespace JalnoBex.Application;

/// <summary>
/// Construye bytes ESC/POS para impresoras térmicas de 58/80 mm, incluyendo
/// el pulso opcional de apertura del cajón de efectivo conectado a la impresora.
/// </summary>
public static class EscPosTicketBuilder
{
    private static readonly Encoding Latin1 = Encoding.Latin1;

    public static byte[] Build(string ticketText, bool openDrawer, int drawerPin) =>
        Build(new TicketDocument { Pieces = [TicketPiece.Lines(ticketText)] }, null, openDrawer, drawerPin);

    public static byte[] Build(TicketDocument document, byte[]? logoRaster, bool openDrawer, int drawerPin)
    {
        ArgumentNullException.ThrowIfNull(document);

        using var stream = new MemoryStream();
        // Reset y selección de página de códigos.
        stream.WriteByte(0x1B); // ESC
        stream.WriteByte(0x40); // @
        stream.Write([0x1B, 0x74, 0x10]); // ESC t 16

        var isHeader = true;
        foreach (var piece in document.Pieces)
        {
            if (piece.IsLogo)
            {
                if (logoRaster is not null && logoRaster.Length > 0)
                {
                    stream.Write([0x1B, 0x61, 0x01]); // justify center
                    stream.Write(logoRaster);
                    stream.WriteByte(0x0A);
                }

                continue;
            }

            if (string.IsNullOrEmpty(piece.Text))
                continue;

            WriteLines(stream, piece.Text, ref isHeader);
        }

        if (openDrawer)
            stream.Write(DrawerPulse(drawerPin));

        stream.Write([0x1B, 0x64, 0x03]);
        stream.Write([0x1D, 0x56, 0x42, 0x00]);
        return stream.ToArray();
    }

    private static void WriteLines(Stream stream, string ticketText, ref bool isHeader)
    {
        var lines = ticketText.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        foreach (var line in lines)
        {
            if (line.Length == 0)
                continue;

            if (isHeader && line.StartsWith('-'))
            {
                isHeader = false;
                stream.Write([0x1B, 0x45, 0x00]); // bold off
                stream.Write([0x1B, 0x61, 0x00]); // left
            }
            else if (isHeader)
            {
                stream.Write([0x1B, 0x61, 0x01]); // center
                stream.Write([0x1B, 0x45, 0x01]); // bold
            }
            else if (line.StartsWith('='))
            {
                stream.Write([0x1B, 0x61, 0x01]); // center totals
                stream.Write([0x1B, 0x45, 0x00]);
            }

            stream.Write(Latin1.GetBytes(line));
            stream.WriteByte(0x0A);
        }
    }

    /// <summary>ESC p m t1 t2 — pulso del pin 0 (típico) o pin 1 del puerto RJ-11/RJ-12.</summary>
    public static byte[] DrawerPulse(int drawerPin)
    {
        var pinByte = (byte)(drawerPin == 1 ? 0x01 : 0x00);
        // ~50 ms on, ~500 ms off.
        return [0x1B, 0x70, pinByte, 0x19, 0xFA];
    }
}
