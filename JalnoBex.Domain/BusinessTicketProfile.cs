/*
 * The business data printed on a ticket, the paper width and the order of the header and footer
 * blocks. Stored as the ticket.* settings.
 */
namespace JalnoBex.Domain;

public sealed class BusinessTicketProfile
{
    public string BusinessName { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Rfc { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string ThankYouMessage { get; set; } = string.Empty;
    public string ReturnPolicy { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Website { get; set; } = string.Empty;
    public string FooterNote { get; set; } = string.Empty;
    public string LogoFile { get; set; } = string.Empty;
    public TicketPaperWidth PaperWidth { get; set; } = TicketPaperWidth.Mm58;
    public IReadOnlyList<TicketBlock> HeaderLayout { get; set; } = TicketLayout.DefaultHeader;
    public IReadOnlyList<TicketBlock> FooterLayout { get; set; } = TicketLayout.DefaultFooter;

    /// <summary>Characters per line: the paper width's value.</summary>
    public int Columns => (int)PaperWidth;

    /// <summary>The logo is printed only when the header or the footer layout holds it.</summary>
    public bool ShowsLogo => HeaderLayout.Contains(TicketBlock.Logo) || FooterLayout.Contains(TicketBlock.Logo);

    /// <summary>The same fallbacks the settings store uses when nothing is saved.</summary>
    public static BusinessTicketProfile Default() => new()
    {
        Address = "Calle Principal #123",
        ThankYouMessage = "¡Gracias por su compra!",
        ReturnPolicy = "Conserve su ticket para cualquier aclaración."
    };
}
