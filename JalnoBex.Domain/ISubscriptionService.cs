/*
 * Reports the current subscription tier and the premium license id, if any.
 */
namespace JalnoBex.Domain;

public interface ISubscriptionService
{
    SubscriptionTier GetCurrentTier();

    string? PremiumLicenseId { get; }
}
