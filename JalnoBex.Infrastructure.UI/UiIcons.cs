/*
 * Draws small toolbar icons with GDI+ instead of loading image files. Each public method hands a
 * lambda to Draw, which makes a transparent square Bitmap, turns on antialiasing, runs the lambda
 * and returns the bitmap. Pens and brushes are disposed inside each lambda and the Graphics inside
 * Draw, while the returned bitmap belongs to the caller. Coordinates are fixed pixels laid out for
 * the default size, so another size changes the canvas but not the drawing, except in StatusDot.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace JalnoBex.Infrastructure.UI;

/// <summary>
/// Iconos vectoriales (GDI+) livianos, sin dependencias de assets externos.
/// Cada metodo devuelve un Bitmap nuevo (caller gestiona Dispose).
/// </summary>
internal static class UiIcons
{
    /// <summary>
    /// Draws a blue sheet spanning x 5–19 and y 4–20 of the 24-pixel canvas, with three ruled
    /// lines; the last one stops at x 13.
    /// </summary>
    public static Bitmap Sales(int size = 24)
    {
        return Draw(size, g =>
        {
            using var pen = new Pen(Color.FromArgb(60, 60, 60), 1.6f);
            using var body = new SolidBrush(Color.FromArgb(70, 130, 200));
            g.FillRectangle(body, 5, 4, 14, 16);
            g.DrawRectangle(pen, 5, 4, 14, 16);
            g.DrawLine(pen, 8, 8, 16, 8);
            g.DrawLine(pen, 8, 12, 16, 12);
            g.DrawLine(pen, 8, 16, 13, 16);
        });
    }

    /// <summary>
    /// Draws a white sheet ending at y 18 and a green triangle whose tip at (12,20) hangs below
    /// that edge, so the arrow overlaps the sheet's bottom.
    /// </summary>
    public static Bitmap Import(int size = 24)
    {
        return Draw(size, g =>
        {
            using var pen = new Pen(Color.FromArgb(60, 60, 60), 1.6f);
            using var archive = new SolidBrush(Color.White);
            using var arrow = new SolidBrush(Color.FromArgb(40, 150, 70));
            g.FillRectangle(archive, 6, 3, 11, 15);
            g.DrawRectangle(pen, 6, 3, 11, 15);
            var pts = new[] { new Point(12, 20), new Point(8, 14), new Point(16, 14) };
            g.FillPolygon(arrow, pts);
        });
    }

    /// <summary>
    /// The blue plus centred at (18,7) is drawn after the box. Its vertical stroke, y 4–10,
    /// therefore paints over the box's top edge at y 8.
    /// </summary>
    public static Bitmap AddProduct(int size = 24)
    {
        return Draw(size, g =>
        {
            using var pen = new Pen(Color.FromArgb(60, 60, 60), 1.6f);
            using var box = new SolidBrush(Color.FromArgb(220, 180, 80));
            g.FillRectangle(box, 4, 8, 16, 12);
            g.DrawRectangle(pen, 4, 8, 16, 12);
            g.DrawLine(pen, 4, 12, 20, 12);
            using var blue = new Pen(Color.FromArgb(0, 100, 180), 2.2f);
            g.DrawLine(blue, 18, 4, 18, 10);
            g.DrawLine(blue, 15, 7, 21, 7);
        });
    }

    /// <summary>
    /// Two 12-pixel strokes cross at (10,10), the centre of the default 20-pixel canvas. On a
    /// canvas smaller than 17 their ends are cut off.
    /// </summary>
    public static Bitmap Plus(int size = 20)
    {
        return Draw(size, g =>
        {
            using var pen = new Pen(Color.FromArgb(0, 90, 160), 2.4f);
            g.DrawLine(pen, 10, 4, 10, 16);
            g.DrawLine(pen, 4, 10, 16, 10);
        });
    }

    /// <summary>
    /// Uses the same horizontal stroke as Plus, so the two icons line up side by side.
    /// </summary>
    public static Bitmap Minus(int size = 20)
    {
        return Draw(size, g =>
        {
            using var pen = new Pen(Color.FromArgb(120, 50, 50), 2.4f);
            g.DrawLine(pen, 4, 10, 16, 10);
        });
    }

    /// <summary>
    /// The diagonals (5,5)–(15,15) and (15,5)–(5,15) form an X centred on the 20-pixel canvas.
    /// </summary>
    public static Bitmap Clear(int size = 20)
    {
        return Draw(size, g =>
        {
            using var pen = new Pen(Color.FromArgb(150, 40, 40), 2f);
            g.DrawLine(pen, 5, 5, 15, 15);
            g.DrawLine(pen, 15, 5, 5, 15);
        });
    }

    /// <summary>
    /// The blue sheet is drawn second, so it covers part of the grey one behind it. In the plus,
    /// the horizontal stroke at y 16.5 crosses the vertical stroke (y 14–19) at its midpoint.
    /// </summary>
    public static Bitmap NewSale(int size = 20)
    {
        return Draw(size, g =>
        {
            using var pen = new Pen(Color.FromArgb(60, 60, 60), 1.4f);
            using var page = new SolidBrush(Color.FromArgb(200, 210, 225));
            using var blue = new SolidBrush(Color.FromArgb(70, 130, 200));
            g.FillRectangle(page, 3, 5, 10, 11);
            g.DrawRectangle(pen, 3, 5, 10, 11);
            g.FillRectangle(blue, 7, 3, 10, 11);
            g.DrawRectangle(pen, 7, 3, 10, 11);
            using var plus = new Pen(Color.FromArgb(0, 120, 70), 2f);
            g.DrawLine(plus, 16, 14, 16, 19);
            g.DrawLine(plus, 13.5f, 16.5f, 18.5f, 16.5f);
        });
    }

    /// <summary>
    /// The sheet ends at x 14 and y 16, while the red X spans 12–18. The X therefore sticks out
    /// past the sheet's lower-right corner.
    /// </summary>
    public static Bitmap CloseSale(int size = 20)
    {
        return Draw(size, g =>
        {
            using var pen = new Pen(Color.FromArgb(60, 60, 60), 1.4f);
            using var page = new SolidBrush(Color.FromArgb(180, 190, 205));
            g.FillRectangle(page, 3, 4, 11, 12);
            g.DrawRectangle(pen, 3, 4, 11, 12);
            g.DrawLine(pen, 3, 8, 14, 8);
            using var cross = new Pen(Color.FromArgb(160, 50, 50), 2f);
            g.DrawLine(cross, 12, 12, 18, 18);
            g.DrawLine(cross, 18, 12, 12, 18);
        });
    }

    /// <summary>
    /// The coin spans x 8–16, centred at 12, which is also the centre of the drawer (3 + 18 / 2).
    /// </summary>
    public static Bitmap CashClose(int size = 24)
    {
        return Draw(size, g =>
        {
            using var pen = new Pen(Color.FromArgb(60, 60, 60), 1.6f);
            using var body = new SolidBrush(Color.FromArgb(70, 140, 90));
            g.FillRectangle(body, 3, 9, 18, 11);
            g.DrawRectangle(pen, 3, 9, 18, 11);
            g.DrawLine(pen, 3, 14, 21, 14);
            using var coin = new SolidBrush(Color.FromArgb(220, 180, 60));
            g.FillEllipse(coin, 8, 2, 8, 8);
            g.DrawEllipse(pen, 8, 2, 8, 8);
        });
    }

    /// <summary>
    /// Two right-pointing arrows, green at the top (y 7) and red at the bottom (y 17), sit inside
    /// an 18-pixel frame. Each arrowhead is two short lines meeting at the shaft's right end.
    /// </summary>
    public static Bitmap CashMovements(int size = 24)
    {
        return Draw(size, g =>
        {
            using var pen = new Pen(Color.FromArgb(60, 60, 60), 1.5f);
            using var arrowIn = new Pen(Color.FromArgb(40, 140, 70), 2.2f);
            using var arrowOut = new Pen(Color.FromArgb(170, 60, 50), 2.2f);
            g.DrawLine(arrowIn, 4, 7, 11, 7);
            g.DrawLine(arrowIn, 8, 4, 11, 7);
            g.DrawLine(arrowIn, 8, 10, 11, 7);
            g.DrawLine(arrowOut, 13, 17, 20, 17);
            g.DrawLine(arrowOut, 17, 14, 20, 17);
            g.DrawLine(arrowOut, 17, 20, 20, 17);
            g.DrawRectangle(pen, 3, 3, 18, 18);
        });
    }

    /// <summary>
    /// Draws a pale sheet with three lines and a 3×2 blue block under the last line.
    /// </summary>
    public static Bitmap Kardex(int size = 24)
    {
        return Draw(size, g =>
        {
            using var pen = new Pen(Color.FromArgb(60, 60, 60), 1.5f);
            using var page = new SolidBrush(Color.FromArgb(245, 245, 240));
            g.FillRectangle(page, 4, 3, 16, 18);
            g.DrawRectangle(pen, 4, 3, 16, 18);
            g.DrawLine(pen, 7, 7, 17, 7);
            g.DrawLine(pen, 7, 11, 17, 11);
            g.DrawLine(pen, 7, 15, 14, 15);
            using var blue = new SolidBrush(Color.FromArgb(0, 70, 180));
            g.FillRectangle(blue, 7, 17, 3, 2);
        });
    }

    /// <summary>
    /// The bars are 6, 10 and 15 pixels tall and all end at y 20 (14+6, 10+10, 5+15). They
    /// therefore rest exactly on the axis line drawn there.
    /// </summary>
    public static Bitmap GrossProfit(int size = 24)
    {
        return Draw(size, g =>
        {
            using var pen = new Pen(Color.FromArgb(60, 60, 60), 1.6f);
            using var bar = new SolidBrush(Color.FromArgb(40, 140, 70));
            g.FillRectangle(bar, 5, 14, 4, 6);
            g.FillRectangle(bar, 11, 10, 4, 10);
            g.FillRectangle(bar, 17, 5, 4, 15);
            g.DrawLine(pen, 3, 20, 21, 20);
            g.DrawLine(pen, 3, 4, 3, 20);
        });
    }

    /// <summary>
    /// The downward arrow's tip at (12,9) stops one pixel above the box's top edge at y 10.
    /// </summary>
    public static Bitmap Reorder(int size = 24)
    {
        return Draw(size, g =>
        {
            using var pen = new Pen(Color.FromArgb(60, 60, 60), 1.5f);
            using var box = new SolidBrush(Color.FromArgb(230, 190, 70));
            g.FillRectangle(box, 4, 10, 16, 10);
            g.DrawRectangle(pen, 4, 10, 16, 10);
            g.DrawLine(pen, 4, 14, 20, 14);
            using var arrow = new Pen(Color.FromArgb(0, 100, 160), 2.1f);
            g.DrawLine(arrow, 12, 3, 12, 9);
            g.DrawLine(arrow, 9, 6, 12, 9);
            g.DrawLine(arrow, 15, 6, 12, 9);
        });
    }

    /// <summary>
    /// Default size is 22. A dark band at y 8–11 runs across the full width of the blue rectangle.
    /// </summary>
    public static Bitmap Checkout(int size = 22)
    {
        return Draw(size, g =>
        {
            using var pen = new Pen(Color.FromArgb(60, 60, 60), 1.5f);
            using var bill = new SolidBrush(Color.FromArgb(70, 130, 200));
            g.FillRectangle(bill, 3, 6, 16, 11);
            g.DrawRectangle(pen, 3, 6, 16, 11);
            using var notches = new SolidBrush(Color.FromArgb(40, 40, 40));
            g.FillRectangle(notches, 3, 8, 16, 3);
        });
    }

    /// <summary>
    /// The roof's base at y 11 is also the top of the front rectangle, so the two shapes meet. The
    /// door stripe at x 10–14 is centred on the roof apex at x 12.
    /// </summary>
    public static Bitmap Business(int size = 24)
    {
        return Draw(size, g =>
        {
            using var pen = new Pen(Color.FromArgb(60, 60, 60), 1.5f);
            using var body = new SolidBrush(Color.FromArgb(180, 70, 50));
            using var door = new SolidBrush(Color.FromArgb(230, 210, 170));
            var roof = new[] { new Point(3, 11), new Point(12, 3), new Point(21, 11) };
            g.FillPolygon(body, roof);
            g.DrawPolygon(pen, roof);
            g.FillRectangle(door, 6, 11, 12, 9);
            g.DrawRectangle(pen, 6, 11, 12, 9);
            using var stripe = new SolidBrush(Color.FromArgb(90, 60, 40));
            g.FillRectangle(stripe, 10, 14, 4, 6);
        });
    }

    /// <summary>
    /// The paper slot spans y 3–7 and overlaps the body's top at y 6. Two legs join the body to a
    /// base line at y 18.
    /// </summary>
    public static Bitmap Printer(int size = 24)
    {
        return Draw(size, g =>
        {
            using var pen = new Pen(Color.FromArgb(60, 60, 60), 1.5f);
            using var body = new SolidBrush(Color.FromArgb(90, 140, 190));
            g.FillRectangle(body, 4, 6, 16, 10);
            g.DrawRectangle(pen, 4, 6, 16, 10);
            g.DrawRectangle(pen, 7, 3, 10, 4);
            g.DrawLine(pen, 6, 18, 18, 18);
            g.DrawLine(pen, 8, 16, 8, 18);
            g.DrawLine(pen, 16, 16, 16, 18);
        });
    }

    /// <summary>
    /// This is the only icon that scales with size. The circle starts at 1 with diameter size − 3;
    /// at 12 it spans 1–10, leaving room for the outline. The fill colour comes from the caller.
    /// </summary>
    public static Bitmap StatusDot(Color color, int size = 12)
    {
        return Draw(size, g =>
        {
            using var brush = new SolidBrush(color);
            g.FillEllipse(brush, 1, 1, size - 3, size - 3);
            using var pen = new Pen(Color.FromArgb(80, 80, 80), 1f);
            g.DrawEllipse(pen, 1, 1, size - 3, size - 3);
        });
    }

    /// <summary>
    /// Every icon goes through this method. The Graphics is disposed before returning, but the
    /// Bitmap is not, so the caller must dispose it.
    /// </summary>
    private static Bitmap Draw(int size, Action<Graphics> paint)
    {
        var bmp = new Bitmap(size, size);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // A new Bitmap defaults to 32-bit ARGB, so clearing to Transparent leaves every pixel the
        // shapes don't paint see-through.
        g.Clear(Color.Transparent);
        paint(g);
        return bmp;
    }
}
