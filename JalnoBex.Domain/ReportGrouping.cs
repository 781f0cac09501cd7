/*
 * Period by which report rows are grouped: day, week or month.
 */
namespace JalnoBex.Domain;

public enum ReportGrouping
{
    Day,

    Week,

    Month
}
