/*
 * Turns a text value into PNG bytes of a Code128 barcode. ZXing computes raw 32-bit pixel data,
 * the rows are copied into a locked System.Drawing bitmap, and the bitmap is encoded to PNG in
 * memory.
 */
namespace JalnoBex.Infrastructure.UI;

/// <summary>Renders a Code128 barcode of the given content as a PNG, using ZXing.Net's pixel-data writer
/// and System.Drawing to encode the image.</summary>
internal static class CredentialBarcode
{
    public static byte[] Png(string content)
    {
        ZXing.BarcodeWriterPixelData writer = new()
        {
            Format = ZXing.BarcodeFormat.CODE_128,
            Options = new ZXing.Common.EncodingOptions { Width = 380, Height = 90, Margin = 0, PureBarcode = false }
        };
        ZXing.Rendering.PixelData data = writer.Write(content);
        using var bitmap = new System.Drawing.Bitmap(data.Width, data.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        System.Drawing.Imaging.BitmapData locked = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, data.Width, data.Height),
            System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // ZXing packs 4 bytes per pixel with no row padding, but the bitmap's Stride may be wider,
        // so each row is copied to its own offset. For example, a 380-pixel row is 1520 bytes.
        int rowBytes = data.Width * 4;
        for (int row = 0; row < data.Height; row++)
        {
            System.Runtime.InteropServices.Marshal.Copy(data.Pixels, row * rowBytes,
                System.IntPtr.Add(locked.Scan0, row * locked.Stride), rowBytes);
        }

        // The bitmap is unlocked before saving so that the copied pixels are written into it.
        bitmap.UnlockBits(locked);
        using var buffer = new System.IO.MemoryStream();
        bitmap.Save(buffer, System.Drawing.Imaging.ImageFormat.Png);
        return buffer.ToArray();
    }
}
