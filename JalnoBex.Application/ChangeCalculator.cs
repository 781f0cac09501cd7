/*
 * Splits a change amount greedily into $1,000, $500, $200 and $100 bills, largest first, and
 * leaves anything below $100 as a remainder; FormatLines renders that breakdown as display
 * strings.
 */
namespace JalnoBex.Application;

public sealed class ChangeBreakdown
{
    public ChangeBreakdown(decimal totalChange, IReadOnlyList<(decimal Bill, int Count)> bills, decimal remainder)
    {
        TotalChange = totalChange;
        Bills = bills;
        Remainder = remainder;
    }

    public decimal TotalChange { get; }
    public IReadOnlyList<(decimal Bill, int Count)> Bills { get; }
    public decimal Remainder { get; }
}

/// <summary>
/// Calculadora simple de cambio para facilitar al cajero armar las
/// denominaciones más comunes en México ($1,000, $500, $200 y $100).
/// </summary>
public static class ChangeCalculator
{
    private static readonly decimal[] CommonBills = [1000m, 500m, 200m, 100m];

    public static ChangeBreakdown BreakDown(decimal change)
    {
        // Negative change is clamped to zero, and the amount is rounded to cents before splitting.
        change = decimal.Round(Math.Max(0m, change), 2, MidpointRounding.AwayFromZero);

        var bills = new List<(decimal Bill, int Count)>();
        var remainder = change;
        foreach (var bill in CommonBills)
        {
            // Example: 1,850 yields 1×1000, 1×500, 1×200 and 1×100 with a remainder of 50; a bill
            // whose count is zero is skipped entirely.
            var count = (int)(remainder / bill);
            if (count <= 0)
                continue;

            bills.Add((bill, count));
            remainder -= bill * count;
        }

        remainder = decimal.Round(remainder, 2, MidpointRounding.AwayFromZero);
        return new ChangeBreakdown(change, bills, remainder);
    }

    public static IEnumerable<string> FormatLines(decimal change)
    {
        var breakdown = BreakDown(change);
        foreach (var (bill, count) in breakdown.Bills)
            yield return $"{count} × ${bill:0}";

        // The remainder line appears only when something below $100 is left.
        if (breakdown.Remainder > 0m)
            yield return $"Resto: ${breakdown.Remainder:N2}";
    }
}
