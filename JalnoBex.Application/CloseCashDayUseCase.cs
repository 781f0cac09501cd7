/*
 * Closes a business day by computing the cash expected in the drawer and storing it with the
 * counted cash; a day without a saved opening float cannot be closed.
 */
using JalnoBex.Domain;

namespace JalnoBex.Application;

public class CloseCashDayUseCase
{
    private readonly IProductRepository _productRepository;

    public CloseCashDayUseCase(IProductRepository productRepository) =>
        _productRepository = productRepository;

    public CashCloseReportSnapshot Execute(DateTime businessDate, decimal countedCash)
    {
        if (countedCash < 0) throw new ArgumentException("El efectivo contado no puede ser negativo.");
        var day = businessDate.Date;
        var cashClose = _productRepository.GetCashClose(day) ??
            throw new InvalidOperationException("Guarda el fondo de caja antes de cerrar el día.");
        var totals = _productRepository.GetPaymentTotals(day);
        var movements = _productRepository.GetCashMovementTotals(day);

        // Expected cash is opening + cash sales + entries − exits; 500 + 2,000 + 100 − 300 =
        // 2,300, so counting 2,250 records a difference of −50.
        var expectedCash = cashClose.OpeningCash + totals.CashAmount + movements.Entries - movements.Exits;
        var snapshot = new CashCloseReportSnapshot(
            totals.CashAmount, totals.CardAmount, movements.Entries, movements.Exits,
            expectedCash, countedCash, countedCash - expectedCash);
        _productRepository.CloseCashDay(day, snapshot);
        return snapshot;
    }
}
