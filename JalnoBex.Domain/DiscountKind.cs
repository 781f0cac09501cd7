/*
 * How a discount applies: not at all, as a percentage, or as a fixed amount.
 */
namespace JalnoBex.Domain;

public enum DiscountKind
{
    None,
    Percent,
    FixedAmount
}
