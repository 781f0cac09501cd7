/*
 * Lists the manual cash movements of one business day (refund withdrawals from returns included)
 * with the day's totals, and registers new entries and exits. Every change of date and every saved
 * movement goes through LoadDay, which refills the grid from GetCashMovementsUseCase and the totals
 * from GetDailyCashSummaryUseCase. A day that already has its Corte Z is shown read-only: the
 * register section is disabled, and the use case refuses as well.
 */
using JalnoBex.Application;
using JalnoBex.Domain;

namespace JalnoBex.Infrastructure.UI;

internal sealed class CashMovementsForm : Form
{
    private readonly GetCashMovementsUseCase _getMovements;
    private readonly RegisterCashMovementUseCase _registerMovement;
    private readonly GetDailyCashSummaryUseCase _getSummary;

    private DateTimePicker dtpDate = null!;
    private DataGridView dgvMovements = null!;
    private Label lblEntries = null!, lblExits = null!, lblNet = null!, lblExpected = null!;
    private RadioButton rbEntry = null!, rbExit = null!;
    private NumericUpDown numAmount = null!;
    private TextBox txtConcept = null!;
    private Button btnRegister = null!;
    private GroupBox _registerSection = null!;
    private Label lblStatus = null!;

    public CashMovementsForm(GetCashMovementsUseCase getMovements, RegisterCashMovementUseCase registerMovement, GetDailyCashSummaryUseCase getSummary)
    {
        _getMovements = getMovements;
        _registerMovement = registerMovement;
        _getSummary = getSummary;
        InitializeComponent();
        LoadDay();
    }

    private void InitializeComponent()
    {
        Text = "Movimientos de caja - Posly";
        Size = new Size(640, 680);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = UiTheme.Ui;
        BackColor = UiTheme.WindowBg;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(10, 8, 10, 10),
            BackColor = UiTheme.WindowBg
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 120));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));

        var dateRow = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = UiTheme.PanelBg };
        dateRow.Controls.Add(new Label { Text = "Fecha", AutoSize = true, Font = UiTheme.UiBold, Margin = new Padding(4, 9, 8, 0) });
        dtpDate = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 140, Margin = new Padding(0, 5, 0, 0) };
        dtpDate.ValueChanged += (_, _) => LoadDay();
        dateRow.Controls.Add(dtpDate);

        var listSection = UiHelp.CreateGroupBox("Movimientos del día",
            "Entradas y salidas de efectivo ajenas a las ventas.\n\n"
            + "• Las devoluciones de tickets aparecen aquí como salidas.\n"
            + "• Entran en el efectivo esperado: Fondo + Ventas en efectivo + Entradas − Salidas.");
        dgvMovements = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            ReadOnly = true,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = Color.White,
            Font = UiTheme.Ui,
            ForeColor = UiTheme.Text
        };
        dgvMovements.Columns.Add("Time", "Hora");
        dgvMovements.Columns.Add("Kind", "Tipo");
        dgvMovements.Columns.Add("Amount", "Monto");
        dgvMovements.Columns.Add("Concept", "Concepto");
        dgvMovements.Columns["Time"]!.FillWeight = 45;
        dgvMovements.Columns["Kind"]!.FillWeight = 45;
        dgvMovements.Columns["Amount"]!.FillWeight = 55;
        dgvMovements.Columns["Amount"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        dgvMovements.Columns["Concept"]!.FillWeight = 160;
        listSection.Controls.Add(dgvMovements);

        var totalsSection = UiHelp.CreateGroupBox("Totales del día");
        var totals = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(8, 16, 8, 4), BackColor = UiTheme.PanelBg };
        totals.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        totals.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        lblEntries = AmountLabel();
        lblExits = AmountLabel();
        lblNet = AmountLabel();
        lblExpected = AmountLabel();
        lblExpected.Font = UiTheme.UiBold;
        totals.Controls.Add(lblEntries, 0, 0);
        totals.Controls.Add(lblExits, 1, 0);
        totals.Controls.Add(lblNet, 0, 1);
        totals.Controls.Add(lblExpected, 1, 1);
        totalsSection.Controls.Add(totals);

        layout.Controls.Add(dateRow, 0, 0);
        layout.Controls.Add(listSection, 0, 1);
        layout.Controls.Add(totalsSection, 0, 2);
        layout.Controls.Add(CreateRegisterSection(), 0, 3);
        lblStatus = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = UiTheme.Ui };
        layout.Controls.Add(lblStatus, 0, 4);
        Controls.Add(layout);
    }

    private GroupBox CreateRegisterSection()
    {
        _registerSection = UiHelp.CreateGroupBox("Registrar movimiento",
            "• Entrada: efectivo que se agrega al cajón (p. ej. más cambio).\n"
            + "• Salida: efectivo que se retira (p. ej. pago a proveedor).\n"
            + "• No se puede registrar en un día con Corte Z.");
        // Inner controls take the plain font and colour, not the group title's.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2, Padding = new Padding(8, 16, 8, 4), BackColor = UiTheme.PanelBg, Font = UiTheme.Ui, ForeColor = UiTheme.Text };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        rbEntry = new RadioButton { Text = "Entrada", Checked = true, Dock = DockStyle.Fill };
        rbExit = new RadioButton { Text = "Salida", Dock = DockStyle.Fill };
        numAmount = new NumericUpDown
        {
            DecimalPlaces = 2,
            Minimum = 0.01m,
            Maximum = 9_999_999.99m,
            ThousandsSeparator = true,
            Dock = DockStyle.Fill
        };
        txtConcept = new TextBox { Dock = DockStyle.Fill, MaxLength = 120 };
        btnRegister = new Button { Text = "Registrar", Dock = DockStyle.Fill, Font = UiTheme.UiBold };
        btnRegister.Click += BtnRegister_Click;

        layout.Controls.Add(rbEntry, 0, 0);
        layout.Controls.Add(rbExit, 0, 1);
        layout.Controls.Add(new Label { Text = "Monto", Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft }, 1, 0);
        layout.Controls.Add(numAmount, 1, 1);
        layout.Controls.Add(new Label { Text = "Concepto", Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft }, 2, 0);
        layout.Controls.Add(txtConcept, 2, 1);
        layout.Controls.Add(btnRegister, 3, 1);
        _registerSection.Controls.Add(layout);
        AcceptButton = btnRegister;
        return _registerSection;
    }

    private void LoadDay()
    {
        dgvMovements.Rows.Clear();
        foreach (var movement in _getMovements.Execute(dtpDate.Value))
        {
            var entry = movement.Kind == CashMovementKind.Entrada;
            int index = dgvMovements.Rows.Add(
                movement.CreatedAt.ToString("HH:mm"),
                entry ? "Entrada" : "Salida",
                (entry ? movement.Amount : -movement.Amount).ToString("C2"),
                movement.Concept);
            dgvMovements.Rows[index].DefaultCellStyle.ForeColor = entry ? UiTheme.StatusOk : UiTheme.StatusDanger;
        }

        var summary = _getSummary.Execute(dtpDate.Value);
        lblEntries.Text = $"Entradas: {summary.CashEntries:C2}";
        lblExits.Text = $"Salidas: {summary.CashExits:C2}";
        lblNet.Text = $"Neto movimientos: {summary.CashMovementsNet:C2}";
        lblExpected.Text = $"Efectivo esperado: {summary.ExpectedCash:C2}";

        var closed = summary.ClosedAt.HasValue;
        _registerSection.Enabled = !closed;
        lblStatus.Text = closed
            ? $"Día cerrado con Corte Z ({summary.ClosedAt:dd/MM HH:mm}): no se pueden registrar movimientos."
            : "Registra entradas y salidas de efectivo del día.";
        lblStatus.ForeColor = closed ? UiTheme.StatusWarn : UiTheme.Text;
    }

    private void BtnRegister_Click(object? sender, EventArgs e)
    {
        var concept = txtConcept.Text.Trim();
        if (concept.Length == 0)
        {
            MessageBox.Show("Escribe el concepto del movimiento.", "Movimientos de caja", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtConcept.Focus();
            return;
        }

        var kind = rbExit.Checked ? CashMovementKind.Salida : CashMovementKind.Entrada;
        try
        {
            _registerMovement.Execute(dtpDate.Value, kind, numAmount.Value, concept);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Movimientos de caja", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            LoadDay();
            return;
        }

        txtConcept.Clear();
        numAmount.Value = numAmount.Minimum;
        LoadDay();
        lblStatus.Text = $"{(kind == CashMovementKind.Entrada ? "Entrada" : "Salida")} registrada.";
        lblStatus.ForeColor = UiTheme.StatusOk;
    }

    private static Label AmountLabel() => new()
    {
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        Font = UiTheme.Ui,
        ForeColor = UiTheme.Text
    };
}
