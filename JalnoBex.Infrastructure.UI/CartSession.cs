/*
 * One of the counter's carts: its tab label and the lines it keeps while another cart is shown.
 */
namespace JalnoBex.Infrastructure.UI;

internal sealed class CartSession
{
    public Guid Id { get; } = Guid.NewGuid();
    public string Label { get; set; } = string.Empty;
    public List<CartLineSnapshot> Lines { get; } = [];
}

/// <summary>One cart line as it stood in the grid.</summary>
internal sealed class CartLineSnapshot
{
    public string Barcode { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public decimal Quantity { get; set; }
    public decimal Subtotal { get; set; }
}
