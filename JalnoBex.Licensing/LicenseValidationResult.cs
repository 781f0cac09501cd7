/*
 * Validation outcome: Payload is set only when IsValid is true.
 */
using JalnoBex.Domain;

namespace JalnoBex.Licensing
{
    public sealed record LicenseValidationResult(
        bool IsValid,
        LicensePayload? Payload,
        string Error);
}
