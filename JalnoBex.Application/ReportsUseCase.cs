/*
 * Each period report first passes its dates through Normalize, which cuts them to whole days and
 * rejects a reversed or over-long range, and only then calls the reader with the normalized dates.
 * Inventory takes no period and goes straight to the reader.
 */
using System;
using System.Collections.Generic;
using JalnoBex.Domain;

namespace JalnoBex.Application
{
    /// <summary>
    /// Builds the read-only reports. Validates the period (start &lt;= end, and a maximum
    /// length so a sloppy query can't scan years of history) then delegates to the reader.
    /// </summary>
    public class ReportsUseCase
    {
        /// <summary>Longest period a report may cover.</summary>
        public const int MaxRangeDays = 366;

        private readonly IReportReader _reader;

        public ReportsUseCase(IReportReader reader)
        {
            _reader = reader;
        }

        public SalesSummaryReport SalesSummary(DateTime start, DateTime end, ReportGrouping grouping)
        {
            Normalize(ref start, ref end);
            return _reader.GetSalesSummary(start, end, grouping);
        }

        public SalesDetailReport SalesDetail(DateTime start, DateTime end, ReportGrouping grouping)
        {
            Normalize(ref start, ref end);
            return _reader.GetSalesDetail(start, end, grouping);
        }

        public IReadOnlyList<CashCloseReportDay> CashClose(DateTime start, DateTime end)
        {
            Normalize(ref start, ref end);
            return _reader.GetCashClose(start, end);
        }

        public InventoryReport Inventory() => _reader.GetInventory();

        public BestSellersReport BestSellers(DateTime start, DateTime end, int topN, BestSellerRankBy rankBy)
        {
            Normalize(ref start, ref end);
            return _reader.GetBestSellers(start, end, topN, rankBy);
        }

        /// <summary>
        /// Uses ref parameters so the caller goes on with the truncated dates. Because times are
        /// dropped before comparing, one day with the end earlier in the day than the start is
        /// allowed. Range example: 1 Jan to 2 Jan of the next year, starting in a non-leap year, is
        /// 366 days and passes; 3 Jan is 367 days and throws.
        /// </summary>
        private static void Normalize(ref DateTime start, ref DateTime end)
        {
            start = start.Date;
            end = end.Date;

            if (end < start)
                throw new ArgumentException("La fecha final no puede ser anterior a la inicial.");

            if ((end - start).TotalDays > MaxRangeDays)
                throw new ArgumentException($"El periodo no puede ser mayor a {MaxRangeDays} días.");
        }
    }
}
