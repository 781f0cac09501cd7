/*
 * Builds reports over a start–end range: sales summary and detail grouped by period, daily cash
 * closes and top-N best sellers by a chosen measure. The inventory report takes no range.
 */
namespace JalnoBex.Domain;

public interface IReportReader
{
    SalesSummaryReport GetSalesSummary(DateTime start, DateTime end, ReportGrouping grouping);

    SalesDetailReport GetSalesDetail(DateTime start, DateTime end, ReportGrouping grouping);

    IReadOnlyList<CashCloseReportDay> GetCashClose(DateTime start, DateTime end);

    InventoryReport GetInventory();

    BestSellersReport GetBestSellers(DateTime start, DateTime end, int topN, BestSellerRankBy rankBy);
}
