/*
 * Modal prompt shown over an empty database that asks whether to load a sample catalog. The caller
 * reads LoadSampleCatalog after the dialog closes.
 */
namespace JalnoBex.Infrastructure.UI;

/// <summary>Pregunta si se cargan productos de ejemplo en una base vacía.</summary>
public class SeedOfferForm : Form
{
    private CheckBox chkLoad;

    /// <summary>
    /// Reads the checkbox directly, so it holds the user's choice however the dialog was closed. A
    /// caller that cares how it closed must check DialogResult itself.
    /// </summary>
    public bool LoadSampleCatalog => chkLoad.Checked;

    public SeedOfferForm()
    {
        Text = "Catálogo inicial";
        Size = new Size(480, 220);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = UiTheme.Ui;
        BackColor = UiTheme.WindowBg;
        ShowInTaskbar = false;

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(16, 14, 16, 14),
            BackColor = UiTheme.WindowBg,
        };
        // The message row and the button row share the leftover height 40/60 around a fixed
        // 48-pixel checkbox row.
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 60));

        var lbl = new Label
        {
            Text = "La base está vacía. Puedes empezar con un catálogo de ejemplo o registrar tus productos desde cero.",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = UiTheme.Ui,
            ForeColor = UiTheme.Text,
        };

        // Checked by default, so pressing Enter or Continuar accepts the sample catalog.
        chkLoad = new CheckBox
        {
            Text = "Cargar catálogo inicial de ejemplo (aproximadamente 150 productos frecuentes)",
            Dock = DockStyle.Fill,
            Checked = true,
            Font = UiTheme.Ui,
            ForeColor = UiTheme.Text,
        };

        // Right-to-left flow places the single button at the right edge.
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(0, 8, 0, 0),
        };

        var btnOk = new Button
        {
            Text = "Continuar",
            DialogResult = DialogResult.OK,
            Width = 110,
            Height = 34,
            Font = UiTheme.Ui,
        };

        buttons.Controls.Add(btnOk);
        root.Controls.Add(lbl, 0, 0);
        root.Controls.Add(chkLoad, 0, 1);
        root.Controls.Add(buttons, 0, 2);

        Controls.Add(root);
        // Enter triggers Continuar, which closes the dialog with OK.
        AcceptButton = btnOk;
    }
}
