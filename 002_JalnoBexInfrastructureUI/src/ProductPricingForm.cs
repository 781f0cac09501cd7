// Placeholder until this window is written: opens empty.
using JalnoBex.Domain;
namespace JalnoBex.Infrastructure.UI;

internal sealed class ProductPricingForm : Form
{
    public ProductPricingForm(Product product, decimal costPrice, decimal retailPrice, UnitOfMeasure unit, DiscountKind discountKind, decimal discountValue, DateOnly? discountStartsOn, DateOnly? discountEndsOn, decimal? wholesalePrice, decimal? wholesaleMinQuantity)
    {
        Text = "ProductPricingForm";
    }

    public DiscountKind DiscountKind { get; }
    public decimal DiscountValue { get; }
    public DateOnly? DiscountStartsOn { get; }
    public DateOnly? DiscountEndsOn { get; }
    public decimal? WholesalePrice { get; }
    public decimal? WholesaleMinQuantity { get; }
}
