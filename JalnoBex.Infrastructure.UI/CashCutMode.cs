/*
 * The two cash cuts: X shows the day's state and leaves it open; Z counts the drawer and closes
 * the day.
 */
namespace JalnoBex.Infrastructure.UI;

public enum CashCutMode
{
    X,
    Z
}
