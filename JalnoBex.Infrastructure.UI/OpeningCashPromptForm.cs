/*
 * Asks for the day's opening float when the counter first opens. "Guardar fondo" saves it through
 * SaveOpeningCashUseCase and only then closes with OK; a refusal (negative amount, day already
 * closed) is shown and the prompt stays open. "Omitir", Escape or closing the window returns
 * Cancel, and the caller lets the counter go on without a float.
 */
using JalnoBex.Application;

namespace JalnoBex.Infrastructure.UI;

internal sealed class OpeningCashPromptForm : Form
{
    private readonly SaveOpeningCashUseCase _saveOpeningCash;
    private readonly DateTime _businessDate;
    private NumericUpDown numOpening = null!;
    private Button btnSave = null!;

    public OpeningCashPromptForm(SaveOpeningCashUseCase saveOpeningCash, DateTime businessDate)
    {
        _saveOpeningCash = saveOpeningCash;
        _businessDate = businessDate.Date;
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        Text = "Fondo inicial del día - Posly";
        Size = new Size(420, 240);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = UiTheme.Ui;
        BackColor = UiTheme.WindowBg;

        var group = UiHelp.CreateGroupBox($"Fondo inicial del {_businessDate:dd/MM/yyyy}",
            "Fondo inicial del día: efectivo en cajón al abrir (para dar cambio).\n\n"
            + "• Si omites este paso, igual puedes cobrar y declararlo después en Corte X.\n"
            + "• Debes guardar el fondo antes del Corte Z.");
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(8, 18, 8, 8),
            BackColor = UiTheme.PanelBg
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(new Label
        {
            Text = "¿Con cuánto efectivo abre el cajón hoy?",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = UiTheme.Ui,
            ForeColor = UiTheme.Text
        }, 0, 0);
        // Same range and decimals as the float input of Corte X.
        numOpening = new NumericUpDown
        {
            DecimalPlaces = 2,
            Maximum = 9_999_999.99m,
            Minimum = 0,
            ThousandsSeparator = true,
            Dock = DockStyle.Top,
            Font = UiTheme.Search
        };
        layout.Controls.Add(numOpening, 0, 1);
        group.Controls.Add(layout);

        btnSave = new Button { Text = "Guardar fondo", Size = new Size(130, 30), Font = UiTheme.UiBold };
        btnSave.Click += BtnSave_Click;
        var btnSkip = new Button { Text = "Omitir", Size = new Size(100, 30), DialogResult = DialogResult.Cancel };
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 44,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8, 6, 8, 6),
            BackColor = UiTheme.WindowBg
        };
        actions.Controls.Add(btnSkip);
        actions.Controls.Add(btnSave);

        var host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 8, 10, 0) };
        host.Controls.Add(group);
        Controls.Add(host);
        Controls.Add(actions);
        AcceptButton = btnSave;
        CancelButton = btnSkip;
        Shown += (_, _) =>
        {
            numOpening.Focus();
            numOpening.Select(0, numOpening.Text.Length);
        };
    }

    private void BtnSave_Click(object? sender, EventArgs e)
    {
        try
        {
            _saveOpeningCash.Execute(_businessDate, numOpening.Value);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Fondo de caja", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        DialogResult = DialogResult.OK;
        Close();
    }
}
