/*
 * Chooses whether best sellers rank by quantity, sales amount or profit.
 */
namespace JalnoBex.Domain;

public enum BestSellerRankBy
{
    Quantity,

    Amount,

    Profit
}
