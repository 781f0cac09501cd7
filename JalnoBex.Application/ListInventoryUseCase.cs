/*
 * Returns the active products straight from the product repository, adding no filtering or
 * ordering of its own.
 */
using JalnoBex.Domain;

namespace JalnoBex.Application;

public class ListInventoryUseCase
{
    private readonly IProductRepository _productRepository;

    public ListInventoryUseCase(IProductRepository productRepository)
    {
        _productRepository = productRepository;
    }

    public List<Product> Execute()
    {
        return _productRepository.ListActive();
    }
}
