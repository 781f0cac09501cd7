/*
 * Holds the licensing service's base address as one static read-only property.
 */
namespace JalnoBex.Infrastructure.UI;

/// <summary>
/// URL base de la API de licencias.
/// </summary>
internal static class LicenseApiSettings
{
    public static string BaseUrl => "";
}
