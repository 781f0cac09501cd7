// Placeholder until this window is written: opens empty.
using JalnoBex.Domain;
namespace JalnoBex.Infrastructure.UI;

internal sealed class ReprintTicketForm : Form
{
    public ReprintTicketForm(Sale sale, IAppSettingsStore settings)
    {
        Text = "ReprintTicketForm";
    }

}
