/*
 * Searches the catalog for a typed term. A numeric term of five or more characters is first tried
 * as an exact barcode. Any other term, or a barcode with no match, falls back to a name search.
 */
using JalnoBex.Domain;
using System.Collections.Generic;

namespace JalnoBex.Application
{
    public class SearchProductsUseCase
    {
        private readonly IProductRepository _productRepository;

        public SearchProductsUseCase(IProductRepository productRepository)
        {
            _productRepository = productRepository;
        }

        public List<Product> Execute(string searchTerm)
        {
            if (string.IsNullOrWhiteSpace(searchTerm))
                return new List<Product>();

            if (searchTerm.Length >= 5 && long.TryParse(searchTerm, out _))
            {
                var productByBarcode = _productRepository.GetByBarcode(searchTerm);
                if (productByBarcode != null)
                {
                    // An inactive barcode match returns an empty list and does not fall back to
                    // the name search.
                    return productByBarcode.IsActive
                        ? new List<Product> { productByBarcode }
                        : new List<Product>();
                }
            }

            return _productRepository.SearchByName(searchTerm);
        }
    }
}
