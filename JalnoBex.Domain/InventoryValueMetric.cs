/*
 * Values inventory either at cost or at retail price.
 */
namespace JalnoBex.Domain;

public enum InventoryValueMetric
{
    Cost,

    Retail
}
