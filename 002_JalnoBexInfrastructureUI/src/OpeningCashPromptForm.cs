// Placeholder until this window is written: opens empty.
using JalnoBex.Application;
namespace JalnoBex.Infrastructure.UI;

internal sealed class OpeningCashPromptForm : Form
{
    public OpeningCashPromptForm(SaveOpeningCashUseCase saveOpeningCash, DateTime businessDate)
    {
        Text = "OpeningCashPromptForm";
    }

}
