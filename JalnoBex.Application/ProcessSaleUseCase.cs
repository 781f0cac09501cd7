/*
 * Turns a cart of barcodes and quantities into a sale. Each product is looked up and its stock
 * reduced through RecordSale; a sale line is priced for the sale date and a stock movement
 * recorded. The sale, the changed products and the movements are then saved in one repository
 * call. One id and one timestamp are created first and shared by the sale, its prices and its
 * movements.
 */
using JalnoBex.Domain;

namespace JalnoBex.Application;

public class SaleItemDto
{
    public string Barcode { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
}

public class ProcessSaleUseCase
{
    private readonly IProductRepository _productRepository;

    public ProcessSaleUseCase(IProductRepository productRepository)
    {
        _productRepository = productRepository;
    }

    public Sale Execute(List<SaleItemDto> items, string paymentMethod, string cardReference, decimal amountReceived = 0, decimal cardAmount = 0, decimal discountAmount = 0)
    {
        if (items == null || items.Count == 0)
        {
            throw new ArgumentException("No hay productos en el carrito para realizar la venta.");
        }

        var productsToUpdate = new List<Product>();
        var saleItems = new List<SaleItem>();
        var movements = new List<StockMovement>();
        var saleId = Guid.NewGuid();
        var when = DateTime.Now;
        // A missing barcode throws before anything is saved, since saving happens only after the
        // loop.
        foreach (var dto in items)
        {
            var product = _productRepository.GetByBarcode(dto.Barcode);
            if (product == null)
            {
                throw new KeyNotFoundException($"El producto con código '{dto.Barcode}' no existe.");
            }

            var previousStock = product.Stock;
            product.RecordSale(dto.Quantity);
            productsToUpdate.Add(product);

            // Precio en la fecha de la venta: respeta un descuento/promoción vigente.
            saleItems.Add(new SaleItem(product.Id, product.Barcode, product.Name, dto.Quantity, product.ResolveUnitPrice(dto.Quantity, DateOnly.FromDateTime(when)), product.CostPrice, product.Unit));
            // The movement holds the stock read before RecordSale, the quantity as a negative
            // number, and the stock after it.
            movements.Add(StockMovementFactory.Create(
                product,
                StockMovementKind.Venta,
                previousStock,
                -dto.Quantity,
                product.Stock,
                saleId,
                string.Empty,
                when));
        }

        // Payment details and discount pass through as given; this method does not check them.
        var sale = new Sale(saleId, when, saleItems, paymentMethod, cardReference, amountReceived, cardAmount, discountAmount);
        _productRepository.SaveSaleWithInventory(sale, productsToUpdate, movements);
        return sale;
    }
}
