/*
 * Windows Forms dialog that takes payment for one sale. It keeps three pieces of shared state: the
 * fixed subtotal, the net total after the ticket discount (_totalAmount), and a flag that blocks
 * re-entry. Every edit to the discount, payment mode, card amount or received cash runs
 * ApplyTicketDiscount, UpdatePaymentState or RefreshChange, which recompute the payable total, the
 * enabled controls and the change from the current control values. Confirming recommits the
 * discount, checks the amounts for the chosen mode, writes the public result properties and closes
 * with DialogResult.OK. Escape closes with Cancel. The caller reads the properties after the
 * dialog closes.
 */
using JalnoBex.Application;
using JalnoBex.Domain;

namespace JalnoBex.Infrastructure.UI;

/// <summary>
/// Pago con giro de caja: efectivo/tarjeta/mixto, descuento de ticket y cambio por corte.
/// </summary>
public class CheckoutForm : Form
{
    /// <summary>
    /// Values for the quick bill buttons, one button per entry after "Exacto". A click replaces the
    /// received amount with the bill value; it does not add to it.
    /// </summary>
    private static readonly decimal[] Bills = [20m, 50m, 100m, 200m, 500m, 1000m];

    /// <summary>
    /// Gross amount passed to the constructor. It never changes and is the base for both discount
    /// kinds.
    /// </summary>
    private readonly decimal _subtotal;
    /// <summary>
    /// Net amount to collect. ApplyTicketDiscount rewrites it live and TryCommitTicketDiscount
    /// rewrites it on confirm. GetCashNeeded, RefreshChange and the confirm checks all read it.
    /// </summary>
    private decimal _totalAmount;
    /// <summary>
    /// Set while ApplyTicketDiscount runs. That method may assign numTicketDiscount.Value, which
    /// raises ValueChanged and calls it again; the nested call sees the flag and returns at once.
    /// </summary>
    private bool _syncingDiscount;

    private RadioButton rbCash = null!;
    private RadioButton rbCard = null!;
    private RadioButton rbMixed = null!;
    private TextBox txtCardRef = null!;
    private Label lblRef = null!;
    private TextBox txtCardAmount = null!;
    private Label lblCardAmount = null!;
    private Label lblCashNeeded = null!;
    private TextBox txtReceived = null!;
    private Label lblChangeCaption = null!;
    private Label lblChange = null!;
    private Label lblChangeBreakdown = null!;
    private Button btnConfirm = null!;
    private ComboBox cboTicketDiscount = null!;
    private NumericUpDown numTicketDiscount = null!;
    private Label lblSubtotal = null!;
    private Label lblTicketDiscount = null!;
    private Label lblPayable = null!;
    /// <summary>
    /// Every button built by CreateBillButton, including "Exacto", so that UpdatePaymentState can
    /// enable or disable them together.
    /// </summary>
    private readonly List<Button> _billButtons = [];

    /// <summary>
    /// Cash handed over by the customer, which can exceed what is due. It is 0 for card payments
    /// and the cash part for mixed ones. It starts at the total, so it holds that value if the
    /// dialog is cancelled.
    /// </summary>
    public decimal AmountReceived { get; private set; }
    /// <summary>
    /// Whole net total for card payments, the card part for mixed ones, and 0 for cash.
    /// </summary>
    public decimal CardAmount { get; private set; }
    /// <summary>
    /// Written only by TryCommitTicketDiscount on confirm; it stays 0 when no discount is chosen.
    /// </summary>
    public decimal DiscountAmount { get; private set; }
    public string SelectedPaymentMethod { get; private set; } = "EFECTIVO";
    public string CardReference { get; private set; } = string.Empty;

    /// <summary>
    /// The received field is seeded with the total, so an exact cash payment can be confirmed with
    /// a single Enter.
    /// </summary>
    public CheckoutForm(decimal totalAmount)
    {
        // Charged in cents, as Sale rounds its total: a weighed line of 8.4915 is paid with 8.49.
        totalAmount = decimal.Round(totalAmount, 2, MidpointRounding.AwayFromZero);
        _subtotal = totalAmount;
        _totalAmount = totalAmount;
        AmountReceived = totalAmount;
        // The fields must be set before this call, because the discount section prints _subtotal
        // and the final UpdatePaymentState call reads _totalAmount.
        InitializeComponent(totalAmount);
    }

    /// <summary>
    /// Builds five stacked rows: total, discount, payment mode, cash and actions. The payment
    /// section must exist before the cash section's events can fire, because RefreshChange reads
    /// rbCard. KeyPreview routes F1–F3, Enter and Escape to the form even while a text box has
    /// focus. The received box is filled and UpdatePaymentState runs once to set the initial
    /// enabled state. Focus is applied again in Shown because the controls cannot take focus before
    /// the window is visible.
    /// </summary>
    private void InitializeComponent(decimal totalAmount)
    {
        Text = "Procesar Pago - Posly";
        Size = new Size(520, 760);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = UiTheme.Ui;
        BackColor = UiTheme.WindowBg;
        KeyPreview = true;
        KeyDown += CheckoutForm_KeyDown;

        var main = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(10, 8, 10, 10),
            BackColor = UiTheme.WindowBg
        };
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 118));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));

        main.Controls.Add(CreateTotalSection(totalAmount), 0, 0);
        main.Controls.Add(CreateDiscountSection(), 0, 1);
        main.Controls.Add(CreatePaymentSection(), 0, 2);
        main.Controls.Add(CreateCashSection(), 0, 3);
        main.Controls.Add(CreateActionsSection(), 0, 4);

        Controls.Add(main);

        txtReceived.Text = totalAmount.ToString("N2");
        UpdatePaymentState();

        Shown += (_, _) =>
        {
            if (rbCash.Checked)
            {
                txtReceived.Focus();
                txtReceived.SelectAll();
            }
        };
    }

    /// <summary>
    /// The big label built here is the one ApplyTicketDiscount rewrites. It is always formatted
    /// with es-MX currency, while the other amounts use "$" plus N2 in the current culture.
    /// </summary>
    private GroupBox CreateTotalSection(decimal totalAmount)
    {
        var group = UiHelp.CreateGroupBox(
            "Total a cobrar",
            "Total a cobrar de la venta actual.\n\nSi hay descuento de ticket, este monto ya es el neto.\nNo incluye movimientos de caja ajenos a la venta.");
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(8, 2, 8, 2),
            BackColor = UiTheme.PanelBg
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 18));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var lblTag = new Label
        {
            Text = "TOTAL",
            Dock = DockStyle.Fill,
            Font = UiTheme.UiBold,
            ForeColor = UiTheme.Total,
            BackColor = UiTheme.PanelBg,
            TextAlign = ContentAlignment.MiddleCenter,
            Margin = new Padding(0)
        };
        lblPayable = new Label
        {
            Text = totalAmount.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX")),
            Dock = DockStyle.Fill,
            Font = UiTheme.TotalFont,
            ForeColor = UiTheme.Total,
            BackColor = UiTheme.PanelBg,
            TextAlign = ContentAlignment.MiddleCenter,
            AutoEllipsis = false,
            Margin = new Padding(0)
        };
        layout.Controls.Add(lblTag, 0, 0);
        layout.Controls.Add(lblPayable, 0, 1);
        group.Controls.Add(layout);
        return group;
    }

    /// <summary>
    /// The combo's item order is a contract: index 0 is none, 1 is percentage and 2 is a fixed
    /// amount. ApplyTicketDiscount and TryCommitTicketDiscount both map it with the same switch.
    /// </summary>
    private GroupBox CreateDiscountSection()
    {
        var group = UiHelp.CreateGroupBox(
            "Descuento del ticket",
            "Descuento sobre el total del ticket, aparte del descuento de cada producto.\n\n" +
            "• Porcentaje: baja el subtotal ese tanto por ciento.\n" +
            "• Monto fijo: resta esa cantidad al subtotal.\n" +
            "• El total a cobrar no puede quedar en cero.");
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 3,
            Padding = new Padding(8, 6, 8, 4),
            BackColor = UiTheme.PanelBg
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));

        cboTicketDiscount = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Dock = DockStyle.Fill
        };
        cboTicketDiscount.Items.AddRange(["Ninguno", "Porcentaje", "Monto fijo"]);
        // The index is set before the handler is attached, so no discount calculation runs during
        // construction.
        cboTicketDiscount.SelectedIndex = 0;
        cboTicketDiscount.SelectedIndexChanged += (_, _) => ApplyTicketDiscount();

        // Disabled until a discount kind is chosen. ApplyTicketDiscount narrows the maximum to
        // 99.99 for percentage.
        numTicketDiscount = new NumericUpDown
        {
            DecimalPlaces = 2,
            Maximum = 99999,
            Dock = DockStyle.Fill,
            Enabled = false
        };
        numTicketDiscount.ValueChanged += (_, _) => ApplyTicketDiscount();

        lblSubtotal = new Label
        {
            Text = $"Subtotal: ${_subtotal:N2}",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = UiTheme.Text
        };
        // Shows either the applied discount or, in the danger colour, the warning that the
        // discount reaches the subtotal.
        lblTicketDiscount = new Label
        {
            Text = "Sin descuento de ticket",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = UiTheme.Text
        };

        layout.Controls.Add(cboTicketDiscount, 0, 0);
        layout.Controls.Add(numTicketDiscount, 1, 0);
        layout.Controls.Add(lblSubtotal, 0, 1);
        layout.SetColumnSpan(lblSubtotal, 2);
        layout.Controls.Add(lblTicketDiscount, 0, 2);
        layout.SetColumnSpan(lblTicketDiscount, 2);
        group.Controls.Add(layout);
        return group;
    }

    /// <summary>
    /// Recalcula el total a cobrar según el descuento del ticket (en vivo).
    /// </summary>
    private void ApplyTicketDiscount()
    {
        // Returns on a nested call, or when an event fires before the controls it reads have been
        // built.
        if (_syncingDiscount || cboTicketDiscount == null || numTicketDiscount == null || lblPayable == null)
            return;

        _syncingDiscount = true;
        try
        {
            var kind = cboTicketDiscount.SelectedIndex switch
            {
                1 => DiscountKind.Percent,
                2 => DiscountKind.FixedAmount,
                _ => DiscountKind.None
            };

            numTicketDiscount.Enabled = kind != DiscountKind.None;
            // Percentage is capped at 99.99 so it can never remove the whole subtotal. The value
            // is clamped before the maximum is lowered. Example: switching from a fixed 150 to
            // percentage leaves 99.99. The ValueChanged this raises is absorbed by the flag.
            var maxDiscount = kind == DiscountKind.Percent ? 99.99m : 99999m;
            if (numTicketDiscount.Value > maxDiscount)
                numTicketDiscount.Value = maxDiscount;
            numTicketDiscount.Maximum = maxDiscount;

            var previousTotal = _totalAmount;
            // The percentage is taken of the subtotal and rounded half away from zero. Example:
            // 50% of 10.05 is 5.025, which becomes 5.03. A fixed amount is only rounded to cents.
            var discount = kind switch
            {
                DiscountKind.Percent => decimal.Round(
                    _subtotal * numTicketDiscount.Value / 100m, 2, MidpointRounding.AwayFromZero),
                DiscountKind.FixedAmount => decimal.Round(numTicketDiscount.Value, 2, MidpointRounding.AwayFromZero),
                _ => 0m
            };

            // A discount that reaches the subtotal is not applied: the total falls back to the
            // full subtotal and a warning is shown. Example: subtotal 80 with a fixed 80 leaves 80
            // to pay. Confirm rejects this state later.
            if (discount > 0 && discount >= _subtotal)
            {
                _totalAmount = _subtotal;
                lblTicketDiscount.Text = "El descuento debe ser menor al subtotal.";
                lblTicketDiscount.ForeColor = UiTheme.StatusDanger;
            }
            else
            {
                // Example: subtotal 250 at 10% gives a discount of 25.00 and a total of 225.00.
                _totalAmount = _subtotal - discount;
                lblTicketDiscount.Text = discount > 0
                    ? $"Descuento: ${discount:N2}"
                    : "Sin descuento de ticket";
                lblTicketDiscount.ForeColor = UiTheme.Text;
            }

            lblSubtotal.Text = $"Subtotal: ${_subtotal:N2}";
            lblPayable.Text = _totalAmount.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));

            // Si había marcado justo el total anterior en efectivo, acompaña el nuevo.
            if (rbCash != null && rbCash.Checked &&
                TryParseMoney(txtReceived.Text, out var received) &&
                received == previousTotal)
            {
                // Applies only when the received cash exactly matched the old total. Example:
                // 250.00 received on a 250 total becomes 225.00 after a 10% discount, but 300.00
                // received stays as typed. The assignment raises TextChanged, so RefreshChange
                // also runs here.
                txtReceived.Text = _totalAmount.ToString("N2");
            }
        }
        finally
        {
            // Clearing the flag in finally means a thrown exception cannot leave every later
            // discount edit ignored.
            _syncingDiscount = false;
        }

        // Runs after the flag is cleared so the change display reflects the new total. The null
        // check skips it while the payment section is not yet built.
        if (rbCash != null)
            RefreshChange();
    }

    /// <summary>
    /// Deja fija la selección actual como descuento del ticket para el cobro.
    /// </summary>
    private bool TryCommitTicketDiscount()
    {
        // Recomputes the discount from the current controls with the same formulas, instead of
        // trusting the last live result.
        var kind = cboTicketDiscount.SelectedIndex switch
        {
            1 => DiscountKind.Percent,
            2 => DiscountKind.FixedAmount,
            _ => DiscountKind.None
        };

        var discount = kind switch
        {
            DiscountKind.Percent => decimal.Round(
                _subtotal * numTicketDiscount.Value / 100m, 2, MidpointRounding.AwayFromZero),
            DiscountKind.FixedAmount => decimal.Round(numTicketDiscount.Value, 2, MidpointRounding.AwayFromZero),
            _ => 0m
        };

        // On failure DiscountAmount and _totalAmount are left untouched and confirm stops.
        if (discount > 0 && discount >= _subtotal)
        {
            MessageBox.Show("El descuento del ticket debe ser menor al subtotal.",
                "Descuento", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        DiscountAmount = discount;
        // _totalAmount is reset here so that every confirm check that follows uses the committed
        // net total.
        _totalAmount = _subtotal - discount;
        return true;
    }

    /// <summary>
    /// The three radio buttons share one parent panel, so Windows Forms keeps exactly one checked.
    /// Each CheckedChanged runs UpdatePaymentState, which derives everything from the current
    /// Checked states.
    /// </summary>
    private GroupBox CreatePaymentSection()
    {
        var group = UiHelp.CreateGroupBox(
            "Método de pago",
            "Elige cómo paga el cliente.\n\n" +
            "• Efectivo: se calcula cambio si recibe de más.\n" +
            "• Tarjeta: puedes capturar referencia opcional.\n" +
            "• Mixto: parte efectivo + parte tarjeta.");
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(8, 14, 8, 6),
            BackColor = UiTheme.PanelBg
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 18));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));

        var modes = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            Margin = new Padding(0),
            BackColor = UiTheme.PanelBg
        };
        modes.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        modes.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        modes.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));

        // Checked is set in the initializer before the handlers are attached, so no event fires
        // while the form is being built.
        rbCash = new RadioButton
        {
            Text = "Efectivo (F1)",
            Dock = DockStyle.Fill,
            Font = UiTheme.UiBold,
            ForeColor = UiTheme.Text,
            Checked = true,
            Margin = new Padding(0)
        };
        rbCard = new RadioButton
        {
            Text = "Tarjeta (F2)",
            Dock = DockStyle.Fill,
            Font = UiTheme.UiBold,
            ForeColor = UiTheme.Text,
            Margin = new Padding(0)
        };
        rbMixed = new RadioButton
        {
            Text = "Mixto (F3)",
            Dock = DockStyle.Fill,
            Font = UiTheme.UiBold,
            ForeColor = UiTheme.Text,
            Margin = new Padding(0)
        };

        rbCash.CheckedChanged += (_, _) => UpdatePaymentState();
        rbCard.CheckedChanged += (_, _) => UpdatePaymentState();
        rbMixed.CheckedChanged += (_, _) => UpdatePaymentState();

        modes.Controls.Add(rbCash, 0, 0);
        modes.Controls.Add(rbCard, 1, 0);
        modes.Controls.Add(rbMixed, 2, 0);

        lblCardAmount = new Label
        {
            Text = "Monto tarjeta:",
            Dock = DockStyle.Fill,
            Font = UiTheme.Ui,
            ForeColor = UiTheme.Text,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0)
        };

        txtCardAmount = new TextBox
        {
            Dock = DockStyle.Fill,
            Font = UiTheme.Search,
            ForeColor = UiTheme.Text,
            TextAlign = HorizontalAlignment.Right,
            Margin = new Padding(0, 2, 0, 0)
        };
        // Editing the card part changes the cash still due, so the change display is recomputed on
        // every keystroke.
        txtCardAmount.TextChanged += (_, _) => RefreshChange();

        var cardRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0),
            BackColor = UiTheme.PanelBg
        };
        cardRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        cardRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        cardRow.Controls.Add(lblCardAmount, 0, 0);
        cardRow.Controls.Add(txtCardAmount, 1, 0);

        lblRef = new Label
        {
            Text = "Últimos 4 dígitos / Folio terminal:",
            Dock = DockStyle.Fill,
            Font = UiTheme.Ui,
            ForeColor = UiTheme.Text,
            TextAlign = ContentAlignment.BottomLeft,
            Margin = new Padding(0, 2, 0, 0)
        };

        // Confirm requires this field to be non-empty for card and mixed payments; it is cleared
        // when the mode goes back to cash.
        txtCardRef = new TextBox
        {
            Dock = DockStyle.Fill,
            Font = UiTheme.Search,
            ForeColor = UiTheme.Text,
            MaxLength = 10,
            Margin = new Padding(0, 2, 0, 0),
            PlaceholderText = "Ej. 1234 o folio de terminal"
        };

        layout.Controls.Add(modes, 0, 0);
        layout.Controls.Add(cardRow, 0, 1);
        layout.Controls.Add(lblRef, 0, 2);
        layout.Controls.Add(txtCardRef, 0, 3);
        group.Controls.Add(layout);
        return group;
    }

    private GroupBox CreateCashSection()
    {
        var group = UiHelp.CreateGroupBox(
            "Cobro con cambio",
            "Monto recibido en efectivo y cambio a devolver.\n\n" +
            "• En mixto, el efectivo recibido debe cubrir al menos la parte en efectivo.\n" +
            "• El cambio no se registra como 'salida' de caja; es parte del ticket.");
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(8, 14, 8, 6),
            BackColor = UiTheme.PanelBg
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 18));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 18));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        lblCashNeeded = new Label
        {
            Text = "Efectivo a cubrir: —",
            Dock = DockStyle.Fill,
            Font = UiTheme.UiBold,
            ForeColor = UiTheme.Text,
            TextAlign = ContentAlignment.BottomLeft,
            Margin = new Padding(0)
        };

        var lblReceivedCaption = new Label
        {
            Text = "El cliente paga con:",
            Dock = DockStyle.Fill,
            Font = UiTheme.Ui,
            ForeColor = UiTheme.Text,
            TextAlign = ContentAlignment.BottomLeft,
            Margin = new Padding(0)
        };

        // The received box recomputes the change on every edit and selects its text on entry, so
        // typing replaces the old amount.
        txtReceived = new TextBox
        {
            Dock = DockStyle.Fill,
            Font = UiTheme.Search,
            ForeColor = UiTheme.Text,
            TextAlign = HorizontalAlignment.Right,
            Margin = new Padding(0, 2, 0, 0)
        };
        txtReceived.TextChanged += (_, _) => RefreshChange();
        txtReceived.Enter += (_, _) => txtReceived.SelectAll();

        var bills = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0, 4, 0, 0),
            BackColor = UiTheme.PanelBg,
            Padding = new Padding(0)
        };

        // Passing a null amount makes this button use GetCashNeeded at click time instead of a
        // fixed bill value.
        bills.Controls.Add(CreateBillButton("Exacto", null));
        foreach (var bill in Bills)
            bills.Controls.Add(CreateBillButton($"${bill:0}", bill));

        var changeStrip = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Margin = new Padding(0, 2, 0, 0),
            BackColor = UiTheme.PanelBg
        };
        changeStrip.RowStyles.Add(new RowStyle(SizeType.Absolute, 16));
        changeStrip.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        changeStrip.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        lblChangeCaption = new Label
        {
            Text = "CAMBIO",
            Dock = DockStyle.Fill,
            Font = UiTheme.UiBold,
            ForeColor = UiTheme.StatusOk,
            BackColor = UiTheme.PanelBg,
            TextAlign = ContentAlignment.BottomCenter,
            Margin = new Padding(0)
        };

        lblChange = new Label
        {
            Text = "$0.00",
            Dock = DockStyle.Fill,
            Font = UiTheme.TotalFont,
            ForeColor = UiTheme.StatusOk,
            BackColor = UiTheme.PanelBg,
            TextAlign = ContentAlignment.TopCenter,
            Margin = new Padding(0)
        };

        lblChangeBreakdown = new Label
        {
            Text = string.Empty,
            Dock = DockStyle.Fill,
            Font = UiTheme.Ui,
            ForeColor = UiTheme.Text,
            BackColor = UiTheme.PanelBg,
            TextAlign = ContentAlignment.TopCenter,
            Margin = new Padding(0)
        };

        changeStrip.Controls.Add(lblChangeCaption, 0, 0);
        changeStrip.Controls.Add(lblChange, 0, 1);
        changeStrip.Controls.Add(lblChangeBreakdown, 0, 2);

        layout.Controls.Add(lblCashNeeded, 0, 0);
        layout.Controls.Add(lblReceivedCaption, 0, 1);
        layout.Controls.Add(txtReceived, 0, 2);
        layout.Controls.Add(bills, 0, 3);
        layout.Controls.Add(changeStrip, 0, 4);
        group.Controls.Add(layout);
        return group;
    }

    /// <summary>
    /// The click writes the amount as N2 text, which raises TextChanged and updates the change.
    /// Example: a $500 click on a cash total of 425.50 shows 74.50 of change. "Exacto" in mixed
    /// mode with a total of 350 and 100 on card writes 250.00.
    /// </summary>
    private Button CreateBillButton(string text, decimal? amount)
    {
        var btn = new Button
        {
            Text = text,
            Width = 58,
            Height = 28,
            Margin = new Padding(0, 0, 4, 0)
        };
        btn.FlatStyle = FlatStyle.Standard;
        btn.UseVisualStyleBackColor = true;
        btn.Font = UiTheme.Ui;
        btn.Tag = amount;
        btn.Click += (_, _) =>
        {
            var needed = amount ?? GetCashNeeded();
            txtReceived.Text = needed.ToString("N2");
            txtReceived.Focus();
            txtReceived.SelectAll();
        };
        _billButtons.Add(btn);
        return btn;
    }

    private Panel CreateActionsSection()
    {
        var host = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = UiTheme.WindowBg,
            Padding = new Padding(0, 6, 0, 0)
        };

        btnConfirm = new Button
        {
            Text = "  Confirmar y emitir ticket (Enter)",
            Image = UiIcons.Checkout(22),
            ImageAlign = ContentAlignment.MiddleLeft,
            TextAlign = ContentAlignment.MiddleLeft,
            TextImageRelation = TextImageRelation.ImageBeforeText,
            Dock = DockStyle.Fill,
            FlatStyle = FlatStyle.Standard,
            UseVisualStyleBackColor = true,
            Font = UiTheme.UiBold,
            ForeColor = UiTheme.Text,
            Padding = new Padding(10, 0, 10, 0)
        };
        // Enter anywhere in the form reaches this handler through CheckoutForm_KeyDown.
        btnConfirm.Click += BtnConfirm_Click;

        host.Controls.Add(btnConfirm);
        return host;
    }

    /// <summary>
    /// Mixed counts as both card and cash, so it enables the reference field and the cash controls.
    /// </summary>
    private bool UsesCard => rbCard.Checked || rbMixed.Checked;
    private bool UsesCash => rbCash.Checked || rbMixed.Checked;

    /// <summary>
    /// Returns the whole total in cash mode. In mixed mode it returns the remainder only when the
    /// card part is strictly between 0 and the total; example: total 350 with card 100 gives
    /// 250.00. Card mode, an unreadable card part or an out-of-range one gives 0.
    /// </summary>
    private decimal GetCashNeeded()
    {
        if (rbCash.Checked)
            return _totalAmount;

        if (rbMixed.Checked && TryParseMoney(txtCardAmount.Text, out var cardPart))
        {
            cardPart = decimal.Round(cardPart, 2, MidpointRounding.AwayFromZero);
            if (cardPart > 0m && cardPart < _totalAmount)
                return decimal.Round(_totalAmount - cardPart, 2, MidpointRounding.AwayFromZero);
        }

        return 0m;
    }

    private void UpdatePaymentState()
    {
        var card = rbCard.Checked;
        var mixed = rbMixed.Checked;
        var cash = rbCash.Checked;

        txtCardRef.Enabled = UsesCard;
        lblRef.ForeColor = UsesCard ? UiTheme.Text : Color.DimGray;

        // Monto tarjeta (en mixto) habilitado
        txtCardAmount.Enabled = mixed;
        lblCardAmount.ForeColor = mixed ? UiTheme.Text : Color.DimGray;

        // Leaving mixed mode discards the card part, so returning to mixed proposes a fresh
        // suggestion.
        if (!mixed)
        {
            txtCardAmount.Clear();
        }
        else
        {
            // Sugerencia por defecto: hasta $100 por tarjeta, sin llegar al total
            if (string.IsNullOrWhiteSpace(txtCardAmount.Text))
            {
                // The suggestion is the smaller of 100 and one less than the total, floored at 0.
                // Example: a total of 350 gives 100.00 and a total of 60 gives 59.00. A total of
                // 0.50 gives 0.00, which RefreshChange then reports as out of range.
                var suggested = Math.Min(100m, Math.Max(0m, _totalAmount - 1m));
                txtCardAmount.Text = suggested.ToString("N2");
            }
        }

        // Efectivo y billetes
        var cashEnabled = UsesCash;
        txtReceived.Enabled = cashEnabled;
        foreach (var btn in _billButtons)
            btn.Enabled = cashEnabled;

        // Card mode returns before RefreshChange, which itself exits in card mode, so the change
        // labels are set to fixed text here.
        if (card)
        {
            txtCardRef.Focus();
            lblCashNeeded.Text = "Efectivo a cubrir: $0.00";
            lblChangeCaption.Text = "TARJETA";
            lblChangeCaption.ForeColor = UiTheme.Text;
            lblChange.Text = "Sin cambio";
            lblChange.ForeColor = UiTheme.Text;
            lblChangeBreakdown.Text = string.Empty;
            return;
        }

        // Restores the total as the received amount when cash is chosen and the box is empty.
        if (cash && string.IsNullOrWhiteSpace(txtReceived.Text))
            txtReceived.Text = _totalAmount.ToString("N2");

        // Reached only in cash or mixed mode, and UsesCard is false only in cash mode, so any card
        // reference is discarded.
        if (!UsesCard)
            txtCardRef.Clear();

        if (cashEnabled)
        {
            txtReceived.Focus();
            txtReceived.SelectAll();
        }

        RefreshChange();
    }

    /// <summary>
    /// Validation runs in order: card mode exits, then the mixed card part is checked, then the
    /// received cash. The first failure shows a red dash and stops. Change is received minus cash
    /// needed, rounded to cents. Example: 500 received on 425.50 shows CAMBIO $74.50; 400 received
    /// shows FALTA $25.50.
    /// </summary>
    private void RefreshChange()
    {
        if (rbCard.Checked)
            return;

        var needed = GetCashNeeded();
        lblCashNeeded.Text = $"Efectivo a cubrir: ${needed:N2}";

        if (rbMixed.Checked)
        {
            if (!TryParseMoney(txtCardAmount.Text, out var cardPart))
            {
                SetChangeError("CAMBIO", "—");
                lblChangeBreakdown.Text = "Indica el monto de tarjeta";
                return;
            }

            cardPart = decimal.Round(cardPart, 2, MidpointRounding.AwayFromZero);
            if (cardPart <= 0m || cardPart >= _totalAmount)
            {
                SetChangeError("CAMBIO", "—");
                lblChangeBreakdown.Text = "Tarjeta debe ser > 0 y < total";
                return;
            }
        }

        if (!TryParseMoney(txtReceived.Text, out var received))
        {
            SetChangeError("CAMBIO", "—");
            lblChangeBreakdown.Text = string.Empty;
            return;
        }

        var change = decimal.Round(received - needed, 2, MidpointRounding.AwayFromZero);
        if (change < 0m)
        {
            SetChangeError("FALTA", $"${Math.Abs(change):N2}");
            lblChangeBreakdown.Text = string.Empty;
            return;
        }

        lblChangeCaption.Text = "CAMBIO";
        lblChangeCaption.ForeColor = UiTheme.StatusOk;
        lblChange.Text = $"${change:N2}";
        lblChange.ForeColor = UiTheme.StatusOk;
        // The breakdown lines are joined on one line with three spaces between them; exact cash
        // shows "Sin cambio".
        lblChangeBreakdown.Text = change > 0m
            ? string.Join("   ", ChangeCalculator.FormatLines(change))
            : "Sin cambio";
    }

    /// <summary>
    /// Sets only the caption and amount in a fixed red. Each caller sets the breakdown text itself.
    /// </summary>
    private void SetChangeError(string caption, string amount)
    {
        lblChangeCaption.Text = caption;
        lblChangeCaption.ForeColor = Color.FromArgb(180, 40, 40);
        lblChange.Text = amount;
        lblChange.ForeColor = Color.FromArgb(180, 40, 40);
    }

    /// <summary>
    /// Because of KeyPreview this runs before the focused control. SuppressKeyPress keeps F-keys
    /// and Enter out of the text boxes, so Enter confirms even while typing an amount.
    /// </summary>
    private void CheckoutForm_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.F1)
        {
            rbCash.Checked = true;
            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }

        if (e.KeyCode == Keys.F2)
        {
            rbCard.Checked = true;
            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }

        if (e.KeyCode == Keys.F3)
        {
            rbMixed.Checked = true;
            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }

        if (e.KeyCode == Keys.Enter)
        {
            btnConfirm.PerformClick();
            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }

        if (e.KeyCode == Keys.Escape)
        {
            // Cancel leaves the result properties as they were; AmountReceived still holds the
            // total set in the constructor.
            DialogResult = DialogResult.Cancel;
            Close();
            e.Handled = true;
        }
    }

    /// <summary>
    /// The discount is committed first so that every amount check below uses the final net total.
    /// Each mode validates its inputs and moves focus to the first bad field; only a full pass sets
    /// OK and closes.
    /// </summary>
    private void BtnConfirm_Click(object? sender, EventArgs e)
    {
        if (!TryCommitTicketDiscount())
            return;

        if (rbCard.Checked)
        {
            SelectedPaymentMethod = "TARJETA";
            CardReference = txtCardRef.Text.Trim();
            AmountReceived = 0m;
            CardAmount = _totalAmount;

            // A card payment needs a reference. If it is empty the dialog stays open.
            if (string.IsNullOrWhiteSpace(CardReference))
            {
                MessageBox.Show("Por seguridad, introduce los últimos 4 dígitos o folio de la terminal para pagos con tarjeta.", "Datos Faltantes", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtCardRef.Focus();
                return;
            }
        }
        else if (rbMixed.Checked)
        {
            // Mixed checks run in order: a readable card part, a card part strictly between 0 and
            // the total, a reference, readable cash, and enough cash for the remainder.
            if (!TryParseMoney(txtCardAmount.Text, out var cardPart))
            {
                MessageBox.Show("Escribe el monto que se cobra con tarjeta.", "Cobro mixto", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtCardAmount.Focus();
                return;
            }

            cardPart = decimal.Round(cardPart, 2, MidpointRounding.AwayFromZero);
            if (cardPart <= 0m || cardPart >= _totalAmount)
            {
                MessageBox.Show("En cobro mixto, el monto de tarjeta debe ser mayor a $0 y menor al total.", "Cobro mixto", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtCardAmount.Focus();
                txtCardAmount.SelectAll();
                return;
            }

            CardReference = txtCardRef.Text.Trim();
            if (string.IsNullOrWhiteSpace(CardReference))
            {
                MessageBox.Show("Por seguridad, introduce los últimos 4 dígitos o folio de la terminal para la parte con tarjeta.", "Datos Faltantes", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtCardRef.Focus();
                return;
            }

            if (!TryParseMoney(txtReceived.Text, out var received))
            {
                MessageBox.Show("Escribe con cuánto efectivo paga el cliente, o elige el billete.", "Cobro mixto", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtReceived.Focus();
                txtReceived.SelectAll();
                return;
            }

            received = decimal.Round(received, 2, MidpointRounding.AwayFromZero);
            var cashNeeded = decimal.Round(_totalAmount - cardPart, 2, MidpointRounding.AwayFromZero);
            // Example: total 350, card 100 and 200 received leaves 250 due, so the message reports
            // $50.00 missing.
            if (received < cashNeeded)
            {
                var shortfall = cashNeeded - received;
                MessageBox.Show($"El efectivo no alcanza. Faltan ${shortfall:N2}.", "Cobro con cambio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtReceived.Focus();
                txtReceived.SelectAll();
                return;
            }

            SelectedPaymentMethod = "MIXTO";
            CardAmount = cardPart;
            // AmountReceived keeps the cash actually handed over, so the change is AmountReceived
            // minus (total − CardAmount).
            AmountReceived = received;
        }
        else
        {
            if (!TryParseMoney(txtReceived.Text, out var received))
            {
                MessageBox.Show("Escribe con cuánto paga el cliente, o elige el billete.", "Efectivo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtReceived.Focus();
                txtReceived.SelectAll();
                return;
            }

            // Rounding to cents before comparing means that, for example, 99.995 received on a
            // 100.00 total counts as 100.00 and passes.
            received = decimal.Round(received, 2, MidpointRounding.AwayFromZero);
            if (received < _totalAmount)
            {
                var shortfall = _totalAmount - received;
                MessageBox.Show($"El efectivo no alcanza. Faltan ${shortfall:N2}.", "Cobro con cambio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtReceived.Focus();
                txtReceived.SelectAll();
                return;
            }

            SelectedPaymentMethod = "EFECTIVO";
            CardReference = string.Empty;
            AmountReceived = received;
            CardAmount = 0m;
        }

        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Strips surrounding spaces and any leading '$' signs, then parses with the current culture
    /// and falls back to the invariant culture. Text written with N2 by this form therefore reads
    /// back with the current culture. Empty text returns false with 0. NumberStyles.Number accepts
    /// a leading sign, so negative amounts parse, and the callers' range checks must reject them.
    /// </summary>
    private static bool TryParseMoney(string? text, out decimal value)
    {
        text = (text ?? string.Empty).Trim().TrimStart('$').Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            value = 0m;
            return false;
        }

        return decimal.TryParse(text, System.Globalization.NumberStyles.Number,
                   System.Globalization.CultureInfo.CurrentCulture, out value)
               || decimal.TryParse(text, System.Globalization.NumberStyles.Number,
                   System.Globalization.CultureInfo.InvariantCulture, out value);
    }
}
