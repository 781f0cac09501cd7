/*
 * Pairs a JSON payload string with its signature string, both empty until set.
 */
namespace JalnoBex.Domain;

/// <summary>
/// Contenedor JSON del archivo de licencia: el contenido firmado y su firma.
/// </summary>
public sealed class SignedLicenseContainer
{
    public string JsonPayload { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
}
