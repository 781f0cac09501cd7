/*
 * The signed content of a licence file. Property names and the numeric plan are the wire format.
 */
namespace JalnoBex.Domain;

public sealed class LicensePayload
{
    public string LicenseId { get; set; } = string.Empty;
    public string HardwareId { get; set; } = string.Empty;
    public string CustomerEmail { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public LicensePlan Plan { get; set; }
    /// <summary>UTC.</summary>
    public DateTime ExpiresAt { get; set; }
    public int GraceDays { get; set; }
}

public static class LicensePlanInfo
{
    public static bool Expires(LicensePlan plan) => plan != LicensePlan.Lifetime;

    public static string DisplayName(LicensePlan plan) => plan switch
    {
        LicensePlan.Monthly => "Mensual",
        LicensePlan.Annual => "Anual",
        _ => "Vitalicia"
    };
}
