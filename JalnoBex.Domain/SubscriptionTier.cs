/*
 * The two tiers a subscription check can report.
 */
namespace JalnoBex.Domain;

public enum SubscriptionTier
{
    Free,

    Premium
}
