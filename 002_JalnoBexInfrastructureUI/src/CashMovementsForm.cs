// Placeholder until this window is written: opens empty.
using JalnoBex.Application;
namespace JalnoBex.Infrastructure.UI;

internal sealed class CashMovementsForm : Form
{
    public CashMovementsForm(GetCashMovementsUseCase getMovements, RegisterCashMovementUseCase registerMovement, GetDailyCashSummaryUseCase getSummary)
    {
        Text = "CashMovementsForm";
    }

}
