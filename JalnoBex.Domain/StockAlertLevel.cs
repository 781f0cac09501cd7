/*
 * Stock alert severity, with explicit values rising from None to Critical.
 */
namespace JalnoBex.Domain;

public enum StockAlertLevel
{
    None = 0,

    Warning = 1,

    Critical = 2
}
