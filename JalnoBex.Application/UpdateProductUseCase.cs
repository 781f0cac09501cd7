/*
 * Saves an edited product. It loads the stored version by barcode, derives an audit adjustment (AjusteAuditoria) stock
 * movement from the stock difference, and passes both to one repository update; when stock is
 * unchanged, the movement is null.
 */
using JalnoBex.Domain;
using System.Collections.Generic;

namespace JalnoBex.Application
{
    public class UpdateProductUseCase
    {
        private readonly IProductRepository _productRepository;

        public UpdateProductUseCase(IProductRepository productRepository)
        {
            _productRepository = productRepository;
        }

        public void Execute(Product updatedProduct)
        {
            // The barcode is the lookup key, so an edit that also changes the barcode finds no
            // original and throws.
            var original = _productRepository.GetByBarcode(updatedProduct.Barcode);
            if (original == null)
            {
                throw new KeyNotFoundException($"No se encontró el producto con el código de barras '{updatedProduct.Barcode}' para actualizar.");
            }

            var movement = StockMovementFactory.CreateIfChanged(
                updatedProduct,
                StockMovementKind.AjusteAuditoria,
                original.Stock,
                updatedProduct.Stock,
                notes: "Edición de producto");

            _productRepository.UpdateWithStockMovement(updatedProduct, movement);
        }
    }
}
