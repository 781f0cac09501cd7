/*
 * The two ticket paper widths, 58 mm and 80 mm.
 */
namespace JalnoBex.Domain;

public enum TicketPaperWidth
{
    Mm58 = 32,

    Mm80 = 48
}
