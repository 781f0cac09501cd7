/*
 * Hides products through the repository, either one by id (rejecting the empty Guid) or all at
 * once, returning the repository's count.
 */
using JalnoBex.Domain;

namespace JalnoBex.Application;

public class DeactivateProductUseCase
{
    private readonly IProductRepository _productRepository;

    public DeactivateProductUseCase(IProductRepository productRepository) => _productRepository = productRepository;

    public void Execute(Guid productId)
    {
        if (productId == Guid.Empty) throw new ArgumentException("El producto a ocultar no es válido.");
        _productRepository.Deactivate(productId);
    }

    public int ExecuteAll() => _productRepository.DeactivateAll();
}
