/*
 * Maps each unit to its decimal rule, short suffix and full name. FormatQuantity uses
 * AllowsDecimals to choose between up to three decimals and a whole number, then appends
 * DisplaySuffix. TryParse and ParseOrDefault fall back to Pieza on any unrecognized text.
 */
namespace JalnoBex.Domain;

public static class UnitOfMeasureExtensions
{
    public static bool AllowsDecimals(this UnitOfMeasure unit)
    {
        return unit is UnitOfMeasure.Metro or UnitOfMeasure.Kilogramo or UnitOfMeasure.Litro;
    }

    /// <summary>
    /// Metro, Kilogramo and Litro allow up to three decimal places, and every other unit allows
    /// none.
    /// </summary>
    public static int MaxDecimalPlaces(this UnitOfMeasure unit) => unit.AllowsDecimals() ? 3 : 0;

    public static string DisplaySuffix(this UnitOfMeasure unit) => unit switch
    {
        UnitOfMeasure.Pieza => "pza",
        UnitOfMeasure.Metro => "m",
        UnitOfMeasure.Kilogramo => "kg",
        UnitOfMeasure.Litro => "L",
        UnitOfMeasure.Juego => "jg",
        UnitOfMeasure.Paquete => "paq",
        _ => "pza"
    };

    public static string DisplayName(this UnitOfMeasure unit) => unit switch
    {
        UnitOfMeasure.Pieza => "Pieza",
        UnitOfMeasure.Metro => "Metro",
        UnitOfMeasure.Kilogramo => "Kilogramo",
        UnitOfMeasure.Litro => "Litro",
        UnitOfMeasure.Juego => "Juego",
        UnitOfMeasure.Paquete => "Paquete",
        _ => "Pieza"
    };

    public static string FormatQuantity(this UnitOfMeasure unit, decimal quantity)
    {
        // Whole-number units truncate rather than round, so 2.9 pieces prints "2 pza". For 2.50
        // kilograms, "0.###" drops the trailing zero and prints "2.5 kg" with the current
        // culture's separator.
        var number = unit.AllowsDecimals() ? quantity.ToString("0.###") : ((int)quantity).ToString();
        return $"{number} {unit.DisplaySuffix()}";
    }

    public static bool TryParse(string? value, out UnitOfMeasure unit)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            unit = UnitOfMeasure.Pieza;
            return false;
        }

        // Enum.TryParse also accepts numeric text such as "7" that matches no member, so IsDefined
        // rejects it. Case is ignored, so " metro " parses to Metro.
        if (Enum.TryParse<UnitOfMeasure>(value.Trim(), ignoreCase: true, out unit) && Enum.IsDefined(unit))
        {
            return true;
        }

        unit = UnitOfMeasure.Pieza;
        return false;
    }

    public static UnitOfMeasure ParseOrDefault(string? value) =>
        TryParse(value, out var unit) ? unit : UnitOfMeasure.Pieza;
}
