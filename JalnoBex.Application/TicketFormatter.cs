/*
 * Renders a sale or a sample into a ticket made of ordered pieces. Text builds up in a
 * StringBuilder and is flushed into a text piece whenever a logo block appears, so the logo marker
 * lands between the text around it. Header blocks, the fixed sale body and footer blocks are
 * written in that order, and every line is padded or cut to the profile's column count.
 * GenerateTest and GeneratePreview use the same layout helpers, and the Text properties join the
 * pieces for plain-text use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JalnoBex.Domain;

namespace JalnoBex.Application
{
    /// <summary>
    /// One slice of a ticket: either a run of plain text, or a point where the logo bitmap
    /// is printed. Keeping the logo out of the string lets the same document feed both ESC/POS
    /// printing and the on-screen preview.
    /// </summary>
    public sealed class TicketPiece
    {
        /// <summary>
        /// Null for logo pieces; the document's Text treats it as empty.
        /// </summary>
        public string? Text { get; init; }
        public bool IsLogo { get; init; }

        public static TicketPiece Logo() => new()
        {
            IsLogo = true
        };

        public static TicketPiece Lines(string text) => new()
        {
            Text = text
        };
    }

    /// <summary>A ticket as an ordered run of text and logo pieces. Columns are baked into the text.</summary>
    public sealed class TicketDocument
    {
        public required IReadOnlyList<TicketPiece> Pieces { get; init; }

        /// <summary>The text alone, in order — handy for plain-text previews.</summary>
        public string Text => string.Concat(Pieces.Select(piece => piece.Text ?? string.Empty));
    }

    public static class TicketFormatter
    {
        /// <summary>
        /// Returns only the document's text, with the logo positions dropped.
        /// </summary>
        public static string GenerateTicketText(Sale sale, BusinessTicketProfile? profile = null)
            => Generate(sale, profile).Text;

        public static TicketDocument Generate(Sale sale, BusinessTicketProfile? profile = null)
        {
            // A null profile falls back to the default profile, so callers may leave it out.
            profile ??= BusinessTicketProfile.Default();
            int w = profile.Columns;

            var pieces = new List<TicketPiece>();
            var buf = new StringBuilder();

            AppendLayout(pieces, buf, profile.HeaderLayout, profile, w);

            buf.AppendLine(new string('-', w));
            buf.AppendLine($"Fecha: {sale.CreatedAt:dd/MM/yyyy HH:mm}");
            // Shows the first eight characters of the Guid's default hyphenated form in upper
            // case, for example 1A2B3C4D.
            buf.AppendLine($"Ticket ID: {sale.Id.ToString().Substring(0, 8).ToUpper()}");
            buf.AppendLine(new string('-', w));
            buf.AppendLine(FormatLine("Cant. Producto", "Total", w));
            buf.AppendLine(new string('-', w));

            foreach (var item in sale.Items)
            {
                // On narrow paper, names over 18 characters become their first 15 plus an
                // ellipsis. At 48 columns or more, names over 28 become 25 plus an ellipsis, and
                // shorter names print whole. A 20-character name is therefore cut on narrow paper
                // but shown in full on wide paper.
                string productName = item.ProductName.Length > 18
                    ? item.ProductName[..15] + "..."
                    : item.ProductName;

                if (w >= 48 && item.ProductName.Length > 28)
                    productName = item.ProductName[..25] + "...";
                else if (w >= 48)
                    productName = item.ProductName;

                var quantityAndName = item.Unit.FormatQuantity(item.Quantity) + " " + productName;
                var itemTotal = $"${item.Subtotal:N2}";
                // FormatLine pushes the total to the right edge and shortens the name part if both
                // do not fit.
                buf.AppendLine(FormatLine(quantityAndName, itemTotal, w));
            }

            buf.AppendLine(new string('-', w));
            // Subtotal and discount lines appear only when a discount was applied; otherwise TOTAL
            // stands alone.
            if (sale.DiscountAmount > 0)
            {
                buf.AppendLine(FormatLine("SUBTOTAL:", $"${sale.Subtotal:N2}", w));
                buf.AppendLine(FormatLine("DESCUENTO:", $"${sale.DiscountAmount:N2}", w));
            }

            buf.AppendLine(FormatLine("TOTAL:", $"${sale.Total:N2}", w));

            // Payment method strings are compared exactly, and any value other than EFECTIVO or
            // MIXTO prints as a card payment.
            if (sale.PaymentMethod == "EFECTIVO")
            {
                buf.AppendLine(FormatLine("RECIBIDO:", $"${sale.AmountReceived:N2}", w));
                buf.AppendLine(FormatLine("CAMBIO:", $"${sale.Change:N2}", w));
            }
            else if (sale.PaymentMethod == "MIXTO")
            {
                // Mixed payments show both parts plus received and change, and a card reference
                // only when one was entered.
                buf.AppendLine(FormatLine("EFECTIVO:", $"${sale.CashAmount:N2}", w));
                buf.AppendLine(FormatLine("TARJETA:", $"${sale.CardAmount:N2}", w));
                buf.AppendLine(FormatLine("RECIBIDO:", $"${sale.AmountReceived:N2}", w));
                buf.AppendLine(FormatLine("CAMBIO:", $"${sale.Change:N2}", w));

                if (!string.IsNullOrWhiteSpace(sale.CardReference))
                    buf.AppendLine(FormatLine("REF:", sale.CardReference, w));
            }
            else
            {
                // Card-only payments print no amounts beyond the total.
                buf.AppendLine(FormatLine("PAGO:", "TARJETA", w));

                if (!string.IsNullOrWhiteSpace(sale.CardReference))
                    buf.AppendLine(FormatLine("REF:", sale.CardReference, w));
            }

            buf.AppendLine(new string('=', w));

            AppendLayout(pieces, buf, profile.FooterLayout, profile, w);

            // This final flush emits all text after the last logo; without it the body and footer
            // would never become a piece.
            Flush(pieces, buf);
            return new TicketDocument { Pieces = pieces };
        }

        /// <summary>
        /// Sample ticket printed from Settings to verify paper width, alignment, and that the
        /// configured business details render correctly.
        /// </summary>
        public static TicketDocument GenerateTest(BusinessTicketProfile profile)
        {
            int w = profile.Columns;
            var pieces = new List<TicketPiece>();
            var buf = new StringBuilder();

            AppendLayout(pieces, buf, profile.HeaderLayout, profile, w);
            buf.AppendLine(new string('-', w));
            AppendCentered(buf, "PRUEBA DE IMPRESION", w);
            AppendCentered(buf, DateTime.Now.ToString("dd/MM/yyyy HH:mm"), w);
            AppendCentered(buf, profile.PaperWidth == TicketPaperWidth.Mm80 ? "Papel 80 mm" : "Papel 58 mm", w);
            buf.AppendLine(new string('-', w));
            AppendLayout(pieces, buf, profile.FooterLayout, profile, w);

            Flush(pieces, buf);
            return new TicketDocument { Pieces = pieces };
        }

        /// <summary>Plain-text convenience — tests and diagnostics only, never the printer path.</summary>
        public static string GenerateTestText(BusinessTicketProfile profile) => GenerateTest(profile).Text;

        /// <summary>
        /// Sample sale rendered with the current unsaved layout — backing the Settings preview.
        /// </summary>
        public static TicketDocument GeneratePreview(BusinessTicketProfile profile)
        {
            // The fixed id keeps the preview's ticket id the same on every refresh, while the date
            // is the current time.
            var fixedSaleId = Guid.Parse("11111111-2222-3333-4444-555555555555");
            var createdAt = DateTime.Now;
            var items = new List<SaleItem>
            {
                new(Guid.NewGuid(), "750100000001", "Clavo 2 pulgadas", 2m, 15.50m, 8m),
                new(Guid.NewGuid(), "750100000002", "Cinta de aislar", 1m, 28m, 12m)
            };

            // The EFECTIVO method makes the preview include the received and change lines.
            var sale = new Sale(fixedSaleId, createdAt, items, "EFECTIVO", string.Empty, 100m);
            return Generate(sale, profile);
        }

        /// <summary>Prints each block's content, in order; blank blocks and Logo never emit lines.</summary>
        private static void AppendLayout(
            List<TicketPiece> pieces,
            StringBuilder buffer,
            IReadOnlyList<TicketBlock> layout,
            BusinessTicketProfile profile,
            int width)
        {
            // Blocks are emitted in layout order, and a block listed twice in the layout prints
            // twice.
            foreach (var block in layout)
            {
                if (block == TicketBlock.Logo)
                {
                    // The logo is the one piece that isn't text: splitting around it lets the
                    // printer drop the bitmap in at exactly this point while the ticket stays
                    // a single in-order consumer of the layout.
                    Flush(pieces, buffer);
                    pieces.Add(TicketPiece.Logo());
                    continue;
                }

                AppendBlock(buffer, block, profile, width);
            }
        }

        /// <summary>Text lines a block contributes. Blank input means no line, not an empty one.</summary>
        private static void AppendBlock(
            StringBuilder buffer, TicketBlock block, BusinessTicketProfile profile, int width)
        {
            // Each text block is trimmed, then wrapped and centered; RFC and phone blocks get
            // their prefix before wrapping. Any block not listed here, including Logo, writes
            // nothing.
            switch (block)
            {
                case TicketBlock.Name:
                    if (!string.IsNullOrWhiteSpace(profile.BusinessName))
                        AppendCentered(buffer, profile.BusinessName.Trim(), width);
                    break;
                case TicketBlock.Rfc:
                    if (!string.IsNullOrWhiteSpace(profile.Rfc))
                        AppendCentered(buffer, "RFC: " + profile.Rfc.Trim(), width);
                    break;
                case TicketBlock.Address:
                    if (!string.IsNullOrWhiteSpace(profile.Address))
                        AppendCentered(buffer, profile.Address.Trim(), width);
                    break;
                case TicketBlock.Phone:
                    if (!string.IsNullOrWhiteSpace(profile.Phone))
                        AppendCentered(buffer, "Tel: " + profile.Phone.Trim(), width);
                    break;
                case TicketBlock.Email:
                    if (!string.IsNullOrWhiteSpace(profile.Email))
                        AppendCentered(buffer, profile.Email.Trim(), width);
                    break;
                case TicketBlock.Website:
                    if (!string.IsNullOrWhiteSpace(profile.Website))
                        AppendCentered(buffer, profile.Website.Trim(), width);
                    break;
                case TicketBlock.Thanks:
                    if (!string.IsNullOrWhiteSpace(profile.ThankYouMessage))
                        AppendCentered(buffer, profile.ThankYouMessage.Trim(), width);
                    break;
                case TicketBlock.Policy:
                    if (!string.IsNullOrWhiteSpace(profile.ReturnPolicy))
                        AppendCentered(buffer, profile.ReturnPolicy.Trim(), width);
                    break;
                case TicketBlock.Note:
                    if (!string.IsNullOrWhiteSpace(profile.FooterNote))
                        AppendCentered(buffer, profile.FooterNote.Trim(), width);
                    break;
            }
        }

        private static void Flush(List<TicketPiece> pieces, StringBuilder buffer)
        {
            // An empty buffer produces no piece, so a logo at the very start, or two logos in a
            // row, adds no empty text piece.
            if (buffer.Length == 0)
                return;

            pieces.Add(TicketPiece.Lines(buffer.ToString()));
            // Clearing keeps the same text from being emitted again at the next flush.
            buffer.Clear();
        }

        private static void AppendCentered(StringBuilder sb, string text, int width)
        {
            foreach (var line in Wrap(text, width))
                sb.AppendLine(CenterText(line, width));
        }

        private static IEnumerable<string> Wrap(string text, int width)
        {
            if (string.IsNullOrEmpty(text))
                yield break;

            // Runs of spaces collapse because empty entries are dropped.
            var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Reached only when the text is all spaces; those spaces are returned as they are, cut
            // to the width.
            if (words.Length == 0)
            {
                yield return text.Length <= width ? text : text[..width];
                yield break;
            }

            var current = new StringBuilder();
            foreach (var word in words)
            {
                // A single word longer than the line is cut to the width, and the rest is dropped
                // rather than carried to the next line; at width 32, a 40-character word keeps its
                // first 32 characters.
                var piece = word.Length > width ? word[..width] : word;
                if (current.Length == 0)
                {
                    current.Append(piece);
                    continue;
                }

                // The +1 is the joining space. At width 10 with current "abc def" (7), adding "gh"
                // needs 10 and fits; adding "ghi" needs 11 and starts a new line.
                if (current.Length + 1 + piece.Length > width)
                {
                    yield return current.ToString();
                    current.Clear();
                    current.Append(piece);
                }
                else
                {
                    current.Append(' ').Append(piece);
                }
            }

            if (current.Length > 0)
                yield return current.ToString();
        }

        private static string CenterText(string text, int width)
        {
            // Text at or over the width comes back cut to the width, with no padding.
            if (text.Length >= width)
                return text[..width];

            // Only left padding is added, and an odd remainder rounds down: text of 5 in width 12
            // gets 3 spaces and no right padding.
            int pad = (width - text.Length) / 2;
            return new string(' ', pad) + text;
        }

        /// <summary>Aligns <paramref name="left"/> and <paramref name="right"/> as far apart as the width allows.</summary>
        private static string FormatLine(string left, string right, int width)
        {
            // At width 32, left "TOTAL:" (6) and right "$1,234.50" (9) leave a gap of 17 spaces.
            var gap = width - left.Length - right.Length;
            if (gap <= 0)
            {
                // When the two sides would touch, left is shortened so that one space and the
                // whole right side fit; right is never cut. At width 32 with a left of 30 and a
                // right of 9, left is cut to 22 and the gap is 1. A right side as wide as the line
                // still gets one left character and a space, so that line ends up longer than the
                // width.
                var maxLeft = Math.Max(1, width - right.Length - 1);
                left = left.Length > maxLeft ? left[..maxLeft] : left;
                gap = Math.Max(1, width - left.Length - right.Length);
            }

            return left + new string(' ', gap) + right;
        }
    }
}
