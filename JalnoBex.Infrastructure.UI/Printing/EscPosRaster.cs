/*
 * Converts an image file into an ESC/POS GS v 0 raster bit-image command for a receipt printer.
 * The image is fitted to the paper's dot width and to at most 240 rows, flattened onto white, and
 * thresholded to one bit per pixel. TryEncode wraps Encode and returns null instead of throwing.
 */
using JalnoBex.Domain;

namespace JalnoBex.Infrastructure.UI.Printing;

internal static class EscPosRaster
{
    public static byte[]? TryEncode(string? path, TicketPaperWidth paper)
    {
        // A blank path, a missing file or any decoding failure yields null.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try { return Encode(path, paper); }
        catch (Exception) { return null; }
    }

    public static byte[] Encode(string path, TicketPaperWidth paper)
    {
        // Maximum printable width in dots: 576 for 80 mm paper, 384 otherwise.
        var maxDots = paper == TicketPaperWidth.Mm80 ? 576 : 384;
        using var stream = new MemoryStream(File.ReadAllBytes(path));
        using var source = Image.FromStream(stream);
        // Worked example for 80 mm paper with a 1000×500 source: the width is capped at 576,
        // giving a height of 288. That exceeds 240, so the height becomes 240 and the width
        // 1000·240/500 = 480.
        var logoWidth = Math.Min(maxDots, Math.Max(8, source.Width));
        var logoHeight = Math.Max(1, source.Height * logoWidth / Math.Max(1, source.Width));
        if (logoHeight > 240)
        {
            logoHeight = 240;
            logoWidth = Math.Max(8, source.Width * logoHeight / Math.Max(1, source.Height));
            logoWidth = Math.Min(maxDots, logoWidth);
        }
        // Rounds down to a multiple of 8 so each row fills whole bytes, e.g. 100 becomes 96.
        logoWidth = Math.Max(8, logoWidth / 8 * 8);
        using var bitmap = new Bitmap(logoWidth, logoHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.White);
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(source, new Rectangle(0, 0, logoWidth, logoHeight));
        }
        var bytesPerRow = logoWidth / 8;
        var pixels = new byte[bytesPerRow * logoHeight];
        for (var y = 0; y < logoHeight; y++)
            for (var x = 0; x < logoWidth; x++)
            {
                var color = bitmap.GetPixel(x, y);
                // Standard luma weights; pixels with a brightness below 160 on the 0–255 scale
                // print black.
                var gray = (color.R * 299 + color.G * 587 + color.B * 114) / 1000;
                // Most significant bit first, e.g. x = 13 sets bit 0x80 >> 5 = 0x04 in byte 1 of
                // the row.
                if (gray < 160) pixels[y * bytesPerRow + x / 8] |= (byte)(0x80 >> (x % 8));
            }
        // The width in bytes and the height in dots are written little-endian as low and high
        // bytes.
        var xl = (byte)(bytesPerRow & 0xff);
        var xh = (byte)((bytesPerRow >> 8) & 0xff);
        var yl = (byte)(logoHeight & 0xff);
        var yh = (byte)((logoHeight >> 8) & 0xff);
        var result = new byte[8 + pixels.Length];
        // GS 'v' '0' header with mode 0, followed by the size bytes and then the bitmap rows.
        result[0] = 0x1d; result[1] = (byte)'v'; result[2] = 0x30; result[3] = 0;
        result[4] = xl; result[5] = xh; result[6] = yl; result[7] = yh;
        Buffer.BlockCopy(pixels, 0, result, 8, pixels.Length);
        return result;
    }
}
