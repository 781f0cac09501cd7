/*
 * Shared serializer settings, so that signing, saving and validating agree on property names
 * exactly as declared.
 */
using System.Text.Json;

namespace JalnoBex.Licensing
{
    public static class LicenseJson
    {
        public static readonly JsonSerializerOptions Options = new()
        {
            PropertyNamingPolicy = null,
            WriteIndented = false,
        };
    }
}
