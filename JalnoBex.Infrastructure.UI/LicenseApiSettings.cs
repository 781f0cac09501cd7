/*
 * Holds the licensing service's base address as one static read-only property, read from the
 * JALNOBEX_LICENSE_API_URL environment variable (empty when unset: no server).
 */
namespace JalnoBex.Infrastructure.UI;

/// <summary>
/// URL base de la API de licencias.
/// </summary>
internal static class LicenseApiSettings
{
    public static string BaseUrl => Environment.GetEnvironmentVariable("JALNOBEX_LICENSE_API_URL") ?? "";
}
