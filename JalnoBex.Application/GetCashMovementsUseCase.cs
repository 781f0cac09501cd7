/*
 * Returns the cash movements of one business day, truncating the given date-time to its date
 * before querying the repository.
 */
using JalnoBex.Domain;

namespace JalnoBex.Application;

public class GetCashMovementsUseCase
{
    private readonly IProductRepository _productRepository;

    public GetCashMovementsUseCase(IProductRepository productRepository) => _productRepository = productRepository;

    public List<CashMovement> Execute(DateTime businessDate) => _productRepository.GetCashMovements(businessDate.Date);
}
