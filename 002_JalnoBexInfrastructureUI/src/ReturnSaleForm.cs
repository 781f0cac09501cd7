// Placeholder until this window is written: opens empty.
using JalnoBex.Application;
using JalnoBex.Domain;
namespace JalnoBex.Infrastructure.UI;

internal sealed class ReturnSaleForm : Form
{
    public ReturnSaleForm(ProcessSaleReturnUseCase processReturn, IProductRepository products, Guid saleId, string shortCode)
    {
        Text = "ReturnSaleForm";
    }

}
