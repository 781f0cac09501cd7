/*
 * Storage contract for the catalog, sales, stock movements, cash-register days and returns.
 * Several methods take a sale, return or product change together with its stock movements in a
 * single call, so the caller must build both before saving.
 */
namespace JalnoBex.Domain;

public interface IProductRepository
{
    void Save(Product product);

    Product? GetByBarcode(string barcode);

    Product? GetById(Guid productId);

    List<Product> SearchByName(string term);

    List<Product> ListActive();

    int GetTotalCount();

    void Update(Product product);

    void Deactivate(Guid productId);

    int DeactivateAll();

    void SaveSale(Sale sale);

    /// <summary>
    /// The sale is passed with the affected products and their stock movements in one call rather
    /// than through separate saves.
    /// </summary>
    void SaveSaleWithInventory(
        Sale sale,
        IReadOnlyList<Product> products,
        IReadOnlyList<StockMovement> movements);

    void SaveStockMovement(StockMovement movement);

    void SaveStockMovements(IReadOnlyList<StockMovement> movements);

    void SaveBulkWithStockMovements(List<Product> products, IReadOnlyList<StockMovement> movements);

    void UpdateWithStockMovement(Product product, StockMovement movement);

    void SaveWithStockMovement(Product product, StockMovement movement);

    /// <summary>
    /// The date bounds are named inclusive at both ends, and each filter may be null.
    /// </summary>
    List<StockMovement> GetStockMovements(
        Guid? productId,
        DateTime? fromInclusive,
        DateTime? toInclusive,
        StockMovementKind? kind);

    List<Sale> GetSalesHistory();

    List<Sale> GetSalesHistory(string? filterType = null);

    List<SaleItem> GetSaleDetails(Guid saleId);

    void SaveBulk(List<Product> products);

    List<Sale> GetSalesHistoryAdvanced(DateTime startDate, DateTime endDate, string? ticketIdFilter);

    /// <summary>
    /// Cash-register data is keyed by business date: opening cash, cash movements, payment totals
    /// and the close all take the same date, and a day with no record yields null here.
    /// </summary>
    CashClose? GetCashClose(DateTime businessDate);

    void SaveOpeningCash(DateTime businessDate, decimal openingCash);

    void CloseCashDay(DateTime businessDate, CashCloseReportSnapshot report);

    PaymentDayTotals GetPaymentTotals(DateTime businessDate);

    GrossProfitTotals GetGrossProfitTotals(DateTime startDate, DateTime endDate);

    void SaveCashMovement(CashMovement movement);

    List<CashMovement> GetCashMovements(DateTime businessDate);

    CashMovementDayTotals GetCashMovementTotals(DateTime businessDate);

    List<ReorderSuggestionLine> GetReorderSuggestions();

    Sale? FindSale(Guid saleId);

    SaleReturnTotals GetSaleReturnTotals(Guid saleId);

    /// <summary>
    /// A return comes with an optional cash movement plus the affected products and stock
    /// movements, all in one call.
    /// </summary>
    void SaveSaleReturn(
        SaleReturn saleReturn,
        CashMovement? cashMovement,
        IReadOnlyList<Product> products,
        IReadOnlyList<StockMovement> movements);
}
