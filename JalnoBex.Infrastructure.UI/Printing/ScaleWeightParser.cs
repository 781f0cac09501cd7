/*
 * Turns one text line from a serial scale into a weight in kilograms plus a stability flag.
 * TryParse walks the line and, at each position, tries TryReadNumber, then looks for a "kg" or "g"
 * unit token after the number. Values in grams are divided by 1000, and the last number with a
 * unit wins over the last plain number.
 */
using System.Globalization;

namespace JalnoBex.Infrastructure.UI.Printing;

/// <summary>
/// Peso leído de una báscula por el puerto serie, en kilogramos, y si la
/// lectura es estable.
/// </summary>
public readonly record struct ScaleReading(decimal Kilograms, bool Stable);

/// <summary>Extrae el peso y la estabilidad de una trama numérica estilo báscula.</summary>
public static class ScaleWeightParser
{
    /// <summary>
    /// Toma el último número de la línea recibida; si alguno lleva unidad
    /// (<c>kg</c> o <c>g</c>), prefiere el último con unidad. Una trama que
    /// empieza por <c>US</c> se considera inestable.
    /// </summary>
    public static bool TryParse(string? line, out ScaleReading reading)
    {
        reading = default;
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        var text = line.Trim();
        // "US" counts only as a whole leading token, so "US,+1.2kg" is unstable while "USB 1.2"
        // stays stable.
        bool stable = !StartsWithToken(text, "US");

        decimal? last = null;
        decimal? withUnit = null;

        for (int i = 0; i < text.Length; i++)
        {
            if (!TryReadNumber(text, i, out var value, out var end))
            {
                continue;
            }

            // The scan resumes after the number and its unit, so digits inside an already-read
            // number are never parsed again. For example, "ST,GS,+0012.50kg" gives 12.50 with a
            // unit, and the result is 12.50.
            i = end;
            SkipSpaces(text, ref i);

            bool hasUnit = false;
            bool inGrams = false;

            if (StartsWithTokenAt(text, i, "kg"))
            {
                hasUnit = true;
                i += 2;
            }
            else if (StartsWithTokenAt(text, i, "g"))
            {
                // Gramos: se pasa a kilogramos.
                hasUnit = true;
                inGrams = true;
                i += 1;
            }

            // "250 g" gives 0.25, and "1 250 g" gives 1 then 0.25. Because the unit-tagged 0.25 is
            // the last value, it is returned.
            var kilos = inGrams ? value / 1000m : value;
            last = kilos;
            if (hasUnit)
            {
                withUnit = kilos;
            }

            i -= 1; // el for suma uno enseguida
        }

        // The unit-tagged value is preferred: "0.5kg 3" returns 0.5, not 3. A line with no digits
        // at all returns false.
        var resolved = withUnit ?? last;
        if (resolved is not { } weight)
        {
            return false;
        }

        reading = new ScaleReading(weight, stable);
        return true;
    }

    private static bool TryReadNumber(string text, int index, out decimal value, out int end)
    {
        value = 0m;
        end = index;

        int start = index;
        if (start >= text.Length)
        {
            return false;
        }

        int cursor = start;
        // A sign counts only when a digit follows it, so a lone "-" or "+" is skipped like any
        // other character.
        if (text[cursor] is '+' or '-')
        {
            if (cursor + 1 >= text.Length || !char.IsDigit(text[cursor + 1]))
            {
                return false;
            }

            cursor++;
        }
        else if (!char.IsDigit(text[cursor]))
        {
            return false;
        }

        int intStart = cursor;
        while (cursor < text.Length && char.IsDigit(text[cursor]))
        {
            cursor++;
        }

        if (cursor == intStart)
        {
            return false;
        }

        // At most one decimal separator, comma or dot, is accepted, and only when a digit follows
        // it. "12." reads as 12 and leaves the dot for the scan. A comma is replaced so the
        // invariant culture parses it.
        if (cursor < text.Length && text[cursor] is ',' or '.'
            && cursor + 1 < text.Length && char.IsDigit(text[cursor + 1]))
        {
            cursor++;
            while (cursor < text.Length && char.IsDigit(text[cursor]))
            {
                cursor++;
            }
        }

        var numeric = text.Substring(start, cursor - start).Replace(',', '.');
        if (!decimal.TryParse(numeric, NumberStyles.Number, CultureInfo.InvariantCulture, out value))
        {
            return false;
        }

        end = cursor;
        return true;
    }

    private static void SkipSpaces(string text, ref int index)
    {
        while (index < text.Length && char.IsWhiteSpace(text[index]))
        {
            index++;
        }
    }

    private static bool StartsWithToken(string text, string token) => StartsWithTokenAt(text, 0, token);

    private static bool StartsWithTokenAt(string text, int index, string token)
    {
        if (index < 0 || index + token.Length > text.Length)
        {
            return false;
        }

        if (!text.AsSpan(index, token.Length).Equals(token, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        int after = index + token.Length;
        // The token must not be followed by a letter or digit, so "kgs" and "gr" are not units,
        // and "5 gr" stays the plain number 5.
        return after >= text.Length || !char.IsLetterOrDigit(text[after]);
    }
}
