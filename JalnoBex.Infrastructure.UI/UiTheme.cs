/*
 * Holds the colours and fonts shared by the screens and by UiHelp. Backgrounds and plain text
 * follow the Windows system colours, while titles, totals, status and stock highlights are fixed
 * RGB values. Each Font is created once and shared, so callers must not dispose it.
 */
using System.Drawing;

namespace JalnoBex.Infrastructure.UI;

internal static class UiTheme
{
    /// <summary>
    /// Both backgrounds are SystemColors.Control, so panels blend into windows under any Windows
    /// colour scheme.
    /// </summary>
    public static readonly Color WindowBg = SystemColors.Control;
    public static readonly Color PanelBg = SystemColors.Control;
    public static readonly Color GroupTitle = Color.FromArgb(0, 70, 180);
    public static readonly Color Text = SystemColors.ControlText;
    public static readonly Color Total = Color.FromArgb(0, 60, 140);
    public static readonly Color StatusOk = Color.FromArgb(0, 140, 40);
    public static readonly Color StatusWarn = Color.FromArgb(180, 110, 0);
    public static readonly Color StatusDanger = Color.FromArgb(170, 40, 40);
    public static readonly Color StockWarn = Color.FromArgb(255, 248, 200);
    public static readonly Color StockDanger = Color.FromArgb(255, 220, 220);

    public static readonly Font Ui = new("Tahoma", 8.25f);
    public static readonly Font UiBold = new("Tahoma", 8.25f, FontStyle.Bold);
    public static readonly Font GroupFont = new("Tahoma", 8.25f, FontStyle.Bold);
    public static readonly Font Toolbar = new("Tahoma", 8.25f);
    public static readonly Font Search = new("Tahoma", 11f);
    public static readonly Font TotalFont = new("Tahoma", 16f, FontStyle.Bold);
}
