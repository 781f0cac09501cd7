/*
 * Sections that can appear on a printed ticket, from logo to note.
 */
namespace JalnoBex.Domain;

public enum TicketBlock
{
    Logo = 0,

    Name = 1,

    Rfc = 2,

    Address = 3,

    Phone = 4,

    Email = 5,

    Website = 6,

    Thanks = 7,

    Policy = 8,

    Note = 9
}
