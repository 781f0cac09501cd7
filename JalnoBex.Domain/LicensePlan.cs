/*
 * Billing period of a license: monthly, annual or lifetime.
 */
namespace JalnoBex.Domain;

public enum LicensePlan
{
    Monthly,

    Annual,

    Lifetime
}
