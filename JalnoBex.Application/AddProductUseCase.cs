/*
 * Registers a new product after two guard checks: a barcode already in the repository, or a Free
 * tier that already holds 100 or more products, aborts with an InvalidOperationException.
 * Otherwise it builds an initial-load stock movement from zero to the product's current stock and
 * saves product and movement together through SaveWithStockMovement.
 */
using JalnoBex.Domain;

namespace JalnoBex.Application
{
    public class AddProductUseCase
    {
        private readonly IProductRepository _productRepository;
        private readonly ISubscriptionService _subscriptionService;

        public AddProductUseCase(IProductRepository productRepository, ISubscriptionService subscriptionService)
        {
            _productRepository = productRepository;
            _subscriptionService = subscriptionService;
        }

        public void Execute(Product newProduct)
        {
            var existing = _productRepository.GetByBarcode(newProduct.Barcode);
            if (existing != null)
            {
                throw new InvalidOperationException($"El código de barras '{newProduct.Barcode}' ya está registrado con el producto: {existing.Name}.");
            }

            // The limit applies only on the Free tier and counts products already stored, so with
            // 99 stored the hundredth is accepted and the next attempt throws.
            if (_subscriptionService.GetCurrentTier() == SubscriptionTier.Free)
            {
                var currentCount = _productRepository.GetTotalCount();
                if (currentCount >= 100)
                {
                    throw new InvalidOperationException(
                        "Has alcanzado el límite de 100 productos de la prueba gratuita.\n\n" +
                        FreeTierLimits.PremiumUpsell);
                }
            }

            var initialMovement = StockMovementFactory.Create(
                newProduct,
                StockMovementKind.CargaInicial,
                quantityBefore: 0m,
                quantityDelta: newProduct.Stock,
                quantityAfter: newProduct.Stock,
                notes: "Alta de producto");

            _productRepository.SaveWithStockMovement(newProduct, initialMovement);
        }
    }
}
