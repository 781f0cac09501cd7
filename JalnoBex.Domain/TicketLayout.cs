/*
 * Converts printable receipt sections between the TicketBlock enum, display labels and stable
 * lowercase keys. It also turns a saved comma-separated key list back into an ordered list of
 * blocks. Format and Parse reverse each other for valid input, and Parse restricts its result to
 * whichever header or footer catalog it receives.
 */
namespace JalnoBex.Domain;

/// <summary>
/// Catálogo de los bloques imprimibles de la comanda y orden de cada uno.
/// El admin elige cuáles se imprimen y en qué orden.
/// </summary>
public static class TicketLayout
{
    /// <summary>
    /// The defaults are the whole catalogs in catalog order, and they return the same list
    /// instances.
    /// </summary>
    public static IReadOnlyList<TicketBlock> DefaultHeader => HeaderCatalog;
    public static IReadOnlyList<TicketBlock> DefaultFooter => FooterCatalog;

    public static string Label(TicketBlock block) => block switch
    {
        TicketBlock.Logo => "Logo",
        TicketBlock.Name => "Nombre",
        TicketBlock.Rfc => "RFC",
        TicketBlock.Address => "Dirección",
        TicketBlock.Phone => "Teléfono",
        TicketBlock.Email => "Correo",
        TicketBlock.Website => "Sitio web",
        TicketBlock.Thanks => "Agradecimiento",
        TicketBlock.Policy => "Política de devolución",
        TicketBlock.Note => "Nota al pie",
        _ => block.ToString()
    };

    public static string Key(TicketBlock block) => block switch
    {
        TicketBlock.Logo => "logo",
        TicketBlock.Name => "name",
        TicketBlock.Rfc => "rfc",
        TicketBlock.Address => "address",
        TicketBlock.Phone => "phone",
        TicketBlock.Email => "email",
        TicketBlock.Website => "website",
        TicketBlock.Thanks => "thanks",
        TicketBlock.Policy => "policy",
        TicketBlock.Note => "note",
        _ => block.ToString().ToLowerInvariant()
    };

    /// <summary>
    /// Example: Logo followed by Phone becomes "logo,phone", and an empty sequence gives an empty
    /// string.
    /// </summary>
    public static string Format(IEnumerable<TicketBlock> blocks)
        => string.Join(',', blocks.Select(Key));

    /// <summary>
    /// Parsea una lista guardada ("logo,name,phone"), descartando claves
    /// desconocidas y respetando que un bloque no se repita.
    /// </summary>
    public static IReadOnlyList<TicketBlock> Parse(string text, IReadOnlyList<TicketBlock> catalog)
    {
        var known = new HashSet<TicketBlock>(catalog);
        var seen = new HashSet<TicketBlock>();
        var result = new List<TicketBlock>();
        // Empty tokens and spaces around keys are dropped, so "logo, ,name" yields two tokens.
        foreach (var token in text.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0))
        {
            // Skips keys that match no block, blocks outside the given catalog and repeated
            // blocks, and the first occurrence keeps its position. With HeaderCatalog,
            // "name,LOGO,name,thanks" gives Name and then Logo.
            if (!TryKey(token, out var block) || !known.Contains(block) || !seen.Add(block))
                continue;
            result.Add(block);
        }
        return result;
    }

    private static bool TryKey(string token, out TicketBlock block)
    {
        // Scans every enum value through Key, so matching ignores case and uses the same keys
        // Format writes.
        foreach (var candidate in Enum.GetValues<TicketBlock>())
            if (string.Equals(Key(candidate), token, StringComparison.OrdinalIgnoreCase))
            {
                block = candidate;
                return true;
            }

        // This out value has no meaning when false is returned.
        block = TicketBlock.Logo;
        return false;
    }

    public static IReadOnlyList<TicketBlock> HeaderCatalog { get; } =
        [
            TicketBlock.Logo,
            TicketBlock.Name,
            TicketBlock.Rfc,
            TicketBlock.Address,
            TicketBlock.Phone,
            TicketBlock.Email,
            TicketBlock.Website
        ];

    public static IReadOnlyList<TicketBlock> FooterCatalog { get; } =
        [
            TicketBlock.Thanks,
            TicketBlock.Policy,
            TicketBlock.Note
        ];
}
