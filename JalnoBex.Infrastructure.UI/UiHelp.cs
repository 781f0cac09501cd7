/*
 * Adds a "?" button that opens a message box with a section's help text. CreateGroupBox builds a
 * themed GroupBox and passes it to Attach only when help text is given. Attach waits for the
 * host's handle, reuses any child button tagged with HelpTag, and moves it to the top-right on
 * every Layout. AttachToForm instead adds an anchored button placed once when the form is shown,
 * and every button comes from CreateHelpButton.
 */
using System.Windows.Forms;
using System.Drawing;

namespace JalnoBex.Infrastructure.UI;

/// <summary>
/// Helpers para agregar un botón de ayuda "?" en secciones críticas.
/// - En GroupBox: se inserta en el HEADER (junto al título).
/// - En cualquier otro control o Form: overlay flotante en esquina superior derecha.
/// </summary>
internal static class UiHelp
{
    /// <summary>
    /// Stored in Button.Tag. Attach and its Layout handler find the help button by this value, so
    /// any other child button given the same tag would be treated as the help button.
    /// </summary>
    private const string HelpTag = "section-help";

    /// <summary>
    /// Crea un GroupBox con la ayuda en el header (botón ? a la derecha del título).
    /// El botón se posiciona vía Layout event.
    /// </summary>
    public static GroupBox CreateGroupBox(string title, string? helpText = null, Padding? margin = null)
    {
        var g = new GroupBox
        {
            Text = " " + title + " ",
            Dock = DockStyle.Fill,
            Font = UiTheme.GroupFont,
            ForeColor = UiTheme.GroupTitle,
            BackColor = UiTheme.PanelBg,
            Padding = new Padding(8),
            Margin = margin ?? new Padding(0, 0, 0, 6)
        };
        // Null, empty or whitespace help text yields a plain GroupBox with no button.
        if (!string.IsNullOrWhiteSpace(helpText))
        {
            Attach(g, title, helpText);
        }
        return g;
    }

    /// <summary>
    /// Adjunta la ayuda a cualquier control. Mínimo invasivo: no cambia el Dock ni el tamaño.
    /// El botón se coloca en el borde superior derecho del host y se reposiciona en Layout.
    /// </summary>
    public static void Attach(Control host, string title, string helpText)
    {
        ArgumentNullException.ThrowIfNull(host);
        if (string.IsNullOrWhiteSpace(helpText)) return;

        // Without a handle, the button is added from HandleCreated. If the handle is re-created,
        // AttachOrMove runs again but finds the tagged button and only moves it.
        if (host.IsHandleCreated)
        {
            AttachOrMove();
        }
        else
        {
            host.HandleCreated += (_, _) => AttachOrMove();
        }

        void AttachOrMove()
        {
            // Reusar botón existente con el mismo tag si ya lo creamos.
            if (host.Controls.OfType<Button>().FirstOrDefault(b => Equals(b.Tag, HelpTag)) is { } existing)
            {
                existing.BringToFront();
                Position(host, existing);
                return;
            }
            var btn = CreateHelpButton(title, helpText);
            host.Controls.Add(btn);
            btn.BringToFront();
            Position(host, btn);
        }

        // This handler is subscribed on every Attach call. It keeps the button at the host's right
        // edge after resizes and in front of controls added later, and it does nothing until the
        // button exists.
        host.Layout += (_, _) =>
        {
            var btn = host.Controls.OfType<Button>().FirstOrDefault(b => Equals(b.Tag, HelpTag));
            if (btn is null) return;
            btn.BringToFront();
            Position(host, btn);
        };
    }

    /// <summary>
    /// Adjunta ayuda a un formulario entero (botón flotante arriba-derecha, anclado).
    /// </summary>
    public static void AttachToForm(Form form, string title, string helpText)
    {
        ArgumentNullException.ThrowIfNull(form);
        var btn = CreateHelpButton(title, helpText);
        btn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        form.Controls.Add(btn);
        form.Shown += (_, _) =>
        {
            // A client width of 800 puts the button at x 768 (800 − 22 − 10), y 8. The Top|Right
            // anchor then keeps that gap as the form resizes.
            btn.Location = new Point(form.ClientSize.Width - btn.Width - 10, 8);
            btn.BringToFront();
        };
    }

    private static Button CreateHelpButton(string title, string helpText)
    {
        var btn = new Button
        {
            Text = "?",
            Tag = HelpTag,
            Size = new Size(22, 22),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(230, 240, 255),
            ForeColor = UiTheme.GroupTitle,
            Font = new Font("Tahoma", 8.25f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            TabStop = false,
            Padding = new Padding(0),
            Margin = new Padding(0),
            UseVisualStyleBackColor = false
        };
        btn.FlatAppearance.BorderColor = Color.FromArgb(0, 90, 170);
        btn.FlatAppearance.BorderSize = 1;
        btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(200, 220, 250);
        var tip = new ToolTip { InitialDelay = 400, ReshowDelay = 100, AutoPopDelay = 5000 };
        tip.SetToolTip(btn, "Ayuda de esta sección");
        btn.Disposed += (_, _) => tip.Dispose();
        btn.Click += (_, _) => Show(title, helpText);
        return btn;
    }

    public static void Show(string title, string helpText)
    {
        MessageBox.Show(helpText.Trim(), "Ayuda: " + title, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static void Position(Control host, Control btn)
    {
        // A host 300 pixels wide gives x 272 (300 − 22 − 6). A host narrower than 32 would give
        // less than 4, so Math.Max holds the button at 4. A top of 0 puts it on a GroupBox's title
        // line.
        var x = Math.Max(4, host.ClientSize.Width - btn.Width - 6);
        var top = host is GroupBox ? 0 : 4;
        btn.Location = new Point(x, top);
    }
}
