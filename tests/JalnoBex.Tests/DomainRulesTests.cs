/*
 * Checks domain rules without a database or a window, calling the domain and application types
 * directly and comparing their results with worked numbers. Hammer builds a product with cost 60,
 * price 120 and stock 10, plus whatever promotion or wholesale price a test asks for. Contains and
 * AddDaysForTest are small helpers for byte searches and date arithmetic.
 */
using JalnoBex.Application;
using JalnoBex.Domain;
using Xunit;

namespace JalnoBex.Tests;

public class DomainRulesTests
{
    private static Product Hammer(DiscountKind kind = DiscountKind.None, decimal value = 0m,
        DateOnly? from = null, DateOnly? to = null, decimal? wholesale = null, decimal? minQty = null) =>
        new(Guid.NewGuid(), "7501234567890", "Martillo", 60m, 120m, 10m,
            discountKind: kind, discountValue: value, discountStartsOn: from, discountEndsOn: to,
            wholesalePrice: wholesale, wholesaleMinQuantity: minQty);

    [Fact]
    public void Promotion_applies_inside_its_window_and_wholesale_from_its_minimum()
    {
        var day = new DateOnly(2026, 12, 18);
        // 10% off for three days starting on day, and a wholesale price of 100 from 10 units.
        var product = Hammer(DiscountKind.Percent, 10m, day, day.AddDaysForTest(2), wholesale: 100m, minQty: 10m);

        // 5 units in the window: 120 × 0.9 = 108. 12 units: the 10% comes off the wholesale 100,
        // giving 90. A day after the window: 120. The day before it: wholesale alone, 100.
        Assert.Equal(108.00m, product.ResolveUnitPrice(5m, day));
        Assert.Equal(90.00m, product.ResolveUnitPrice(12m, day));
        Assert.Equal(120.00m, product.ResolveUnitPrice(5m, day.AddDaysForTest(3)));
        Assert.Equal(100.00m, product.ResolveUnitPrice(12m, day.AddDaysForTest(-1)));
    }

    [Fact]
    public void Special_prices_that_sell_below_cost_are_refused()
    {
        // Against the cost of 60: 120 - 70 = 50 is below it, and so is a wholesale price of 50. A
        // wholesale price given without a minimum quantity is refused as well, and 100% off leaves
        // 0.
        Assert.Throws<ArgumentException>(() => Hammer(DiscountKind.FixedAmount, 70m));
        Assert.Throws<ArgumentException>(() => Hammer(wholesale: 50m, minQty: 10m));
        Assert.Throws<ArgumentException>(() => Hammer(wholesale: 100m));
        Assert.Throws<ArgumentException>(() => Hammer(DiscountKind.Percent, 100m));
    }

    [Fact]
    public void Change_is_broken_into_common_bills_and_a_remainder()
    {
        // 1755.50 takes one 1000, one 500 and one 200 bill; the remaining 55.50 is returned as
        // remainder, with no smaller bill taken from it.
        var breakdown = ChangeCalculator.BreakDown(1755.50m);

        Assert.Equal([(1000m, 1), (500m, 1), (200m, 1)], breakdown.Bills);
        Assert.Equal(55.50m, breakdown.Remainder);
    }

    [Fact]
    public void Password_hash_verifies_only_the_same_password()
    {
        var (salt, hash) = PasswordHasher.Hash("Secreta1!");

        Assert.True(PasswordHasher.Verify("Secreta1!", salt, hash));
        // Verification is case-sensitive: the same word with a lower-case first letter fails.
        Assert.False(PasswordHasher.Verify("secreta1!", salt, hash));
    }

    [Fact]
    public void Ticket_layout_round_trips_and_drops_unknown_or_repeated_keys()
    {
        // Keys are trimmed and matched regardless of case. The repeated name, the empty entry, the
        // unknown key and a key outside the header catalogue are dropped, and Format writes the
        // kept blocks back in lower case.
        var parsed = TicketLayout.Parse("name, LOGO ,name,,bogus,thanks", TicketLayout.HeaderCatalog);

        Assert.Equal([TicketBlock.Name, TicketBlock.Logo], parsed);
        Assert.Equal("name,logo", TicketLayout.Format(parsed));
    }

    [Fact]
    public void Stock_movement_kinds_round_trip_through_their_codes()
    {
        foreach (var kind in new[] { StockMovementKind.Venta, StockMovementKind.AjusteAuditoria, StockMovementKind.CargaInicial, StockMovementKind.Devolucion })
            Assert.Equal(kind, StockMovement.ParseKind(StockMovement.ToKindCode(kind)));
        Assert.Throws<ArgumentException>(() => StockMovement.ParseKind("EDICION"));
        // Cash kinds parse regardless of case and print back as an upper-case code.
        Assert.Equal("SALIDA", CashMovement.ToKindCode(CashMovement.ParseKind("salida")));
    }

    [Fact]
    public void Ticket_follows_the_layouts_and_its_bytes_pulse_the_drawer_only_when_asked()
    {
        var item = new SaleItem(Guid.NewGuid(), "750100", "Martillo", 2m, 120m, 60m, UnitOfMeasure.Pieza);
        var sale = new Sale(Guid.NewGuid(), new DateTime(2026, 12, 18, 10, 30, 0), [item], "EFECTIVO", "", amountReceived: 300m);
        var profile = BusinessTicketProfile.Default();
        profile.BusinessName = "Ferretería Luna";
        profile.Phone = "555 123";
        // The header shows only the name, so the phone is left out; the footer holds the logo and
        // the thanks line.
        profile.HeaderLayout = [TicketBlock.Name];
        profile.FooterLayout = [TicketBlock.Logo, TicketBlock.Thanks];

        var document = TicketFormatter.Generate(sale, profile);
        Assert.Contains("Ferretería Luna", document.Text);
        Assert.DoesNotContain("555 123", document.Text);
        Assert.Contains("¡Gracias por su compra!", document.Text);
        Assert.Contains(document.Pieces, piece => piece.IsLogo);
        // Every ticket line, carriage returns aside, fits in 32 characters.
        Assert.All(document.Text.Split('\n'), line => Assert.True(line.TrimEnd('\r').Length <= 32, line));

        var logo = new byte[] { 0x1D, 0x76, 0x30, 0x00 };
        // The drawer sequence for pin 1 appears only when openDrawer is set. The logo bytes are
        // copied in as given, and the ticket without the drawer ends with four fixed bytes.
        var withDrawer = EscPosTicketBuilder.Build(document, logo, openDrawer: true, drawerPin: 1);
        var withoutDrawer = EscPosTicketBuilder.Build(document, logo, openDrawer: false, drawerPin: 1);
        Assert.True(Contains(withDrawer, EscPosTicketBuilder.DrawerPulse(1)));
        Assert.False(Contains(withoutDrawer, EscPosTicketBuilder.DrawerPulse(1)));
        Assert.True(Contains(withoutDrawer, logo));
        Assert.Equal(new byte[] { 0x1D, 0x56, 0x42, 0x00 }, withoutDrawer.Skip(withoutDrawer.Length - 4));
    }

    [Fact]
    public void Units_parse_by_name_and_fall_back_to_piece()
    {
        // Names are trimmed and matched regardless of case. A number is not taken as a unit and
        // falls back to piece, and TryParse refuses an empty name.
        Assert.Equal(UnitOfMeasure.Metro, UnitOfMeasureExtensions.ParseOrDefault(" metro "));
        Assert.Equal(UnitOfMeasure.Pieza, UnitOfMeasureExtensions.ParseOrDefault("7"));
        Assert.False(UnitOfMeasureExtensions.TryParse("", out _));
        // Kilograms allow three decimal places and pieces allow none.
        Assert.Equal(3, UnitOfMeasure.Kilogramo.MaxDecimalPlaces());
        Assert.Equal(0, UnitOfMeasure.Pieza.MaxDecimalPlaces());
    }

    /// <summary>
    /// A simple search from every start position. A needle more than one byte longer than the
    /// haystack makes the Range count negative, and Range throws.
    /// </summary>
    private static bool Contains(byte[] haystack, byte[] needle) =>
        Enumerable.Range(0, haystack.Length - needle.Length + 1).Any(i => haystack.Skip(i).Take(needle.Length).SequenceEqual(needle));
}

internal static class DateOnlyTestExtensions
{
    /// <summary>
    /// Adds days by going through midnight of that date as a DateTime.
    /// </summary>
    public static DateOnly AddDaysForTest(this DateOnly date, int days) =>
        DateOnly.FromDateTime(date.ToDateTime(TimeOnly.MinValue).AddDays(days));
}
