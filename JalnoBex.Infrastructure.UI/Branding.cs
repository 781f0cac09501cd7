/*
 * Loads the embedded logo and icon once, when Branding is first used, and exposes the logo at full
 * size, 48x48 and 16x16. Static initializers run in the order written, so IconStream and Logo
 * exist before the scaled copies and the icon are built. If a resource is missing, Open throws,
 * and the error surfaces as a type initialization failure on first access.
 */
using System.Drawing.Drawing2D;
using System.Reflection;

namespace JalnoBex.Infrastructure.UI;

/// <summary>
/// Logo of Posly, embedded as transparent PNG/ICO.
/// </summary>
internal static class Branding
{
    /// <summary>
    /// Stays open for the life of the app; the AppIcon initializer below reads it.
    /// </summary>
    private static readonly Stream IconStream = Open("JalnoBex.Infrastructure.UI.Assets.posly.ico");

    /// <summary>Logo loaded from the embedded transparent PNG.</summary>
    public static Image Logo { get; } = LoadLogo();

    /// <summary>Same logo scaled to 48x48.</summary>
    public static Image ToolbarLogo { get; } = Scale(Logo, 48);

    /// <summary>Same logo scaled to 16x16.</summary>
    public static Image Mark { get; } = Scale(Logo, 16);

    /// <summary>Application icon from the embedded ICO.</summary>
    public static Icon AppIcon { get; } = new(IconStream);

    private static Image LoadLogo()
    {
        using var stream = Open("JalnoBex.Infrastructure.UI.Assets.posly.png");
        using var source = Image.FromStream(stream);
        // Copying into a new Bitmap detaches the image from the stream, so the stream can be
        // disposed; an image from Image.FromStream needs its stream kept open.
        return new Bitmap(source);
    }

    private static Bitmap Scale(Image source, int size)
    {
        // The result is always square, so a non-square logo is stretched to size x size.
        var bitmap = new Bitmap(size, size);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graphics.DrawImage(source, 0, 0, size, size);
        return bitmap;
    }

    private static Stream Open(string name)
    {
        var stream = typeof(Branding).Assembly.GetManifestResourceStream(name);
        return stream ?? throw new InvalidOperationException($"No se encontró el recurso {name}.");
    }
}
