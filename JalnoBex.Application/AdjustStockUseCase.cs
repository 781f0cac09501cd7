using System.Collections.Generic;
using JalnoBex.Domain;

namespace JalnoBex.Application
{
    public class AdjustStockUseCase
    {
        private readonly IProductRepository _productRepository;

        public AdjustStockUseCase(IProductRepository productRepository)
        {
            _productRepository = productRepository;
        }

        /// <summary>
        /// Ajusta el stock actual del producto (entrada o salida) y registra el movimiento.
        /// </summary>
        /// <param name="barcode">Código de barras del producto</param>
        /// <param name="newStock">Nuevo stock total deseado</param>
        public void Execute(string barcode, decimal newStock, string notes = "")
        {
            var product = _productRepository.GetByBarcode(barcode);
            if (product == null)
            {
                throw new KeyNotFoundException($"No se encontró el producto con código '{barcode}' para ajustar stock.");
            }

            var (previousStock, quantityDelta, adjustedStock) = product.AdjustStock(newStock);

            var movement = StockMovementFactory.CreateIfChanged(
                product,
                StockMovementKind.AjusteAuditoria,
                previousStock,
                adjustedStock,
                notes: string.IsNullOrWhiteSpace(notes) ? "Ajuste de auditoría" : notes);

            // Persistir producto + movimiento en una sola operación para evitar
            // estado inconsistente (producto actualizado sin su movimiento).
            _productRepository.UpdateWithStockMovement(product, movement);
        }

    }
}
