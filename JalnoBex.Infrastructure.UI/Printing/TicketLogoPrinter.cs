/*
 * Returns ESC/POS logo bytes only when the ticket profile shows a logo, and null otherwise. The
 * logo path from the settings store and the paper width are passed to EscPosRaster.TryEncode,
 * whose result is returned unchanged.
 */
using JalnoBex.Application;
using JalnoBex.Domain;

namespace JalnoBex.Infrastructure.UI.Printing;

/// <summary>
/// Resuelve el logo del membrete a bytes ESC/POS para la impresora del equipo.
/// </summary>
internal static class TicketLogoPrinter
{
    /// <summary>
    /// El logo solo se intenta cuando el formato lo lleva; si no, devuelve
    /// <see langword="null"/>.
    /// </summary>
    public static byte[]? TryEncode(IAppSettingsStore settings, BusinessTicketProfile profile)
    {
        if (!profile.ShowsLogo)
        {
            return null;
        }

        return EscPosRaster.TryEncode(settings.ResolveTicketLogoPath(), profile.PaperWidth);
    }
}
