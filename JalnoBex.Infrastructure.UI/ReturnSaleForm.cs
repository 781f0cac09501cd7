/*
 * Returns part or all of one ticket. The grid holds one row per product of the sale (its lines
 * merged by product) with the quantity sold, what earlier returns took back and what remains; only
 * the "A devolver" column is editable. Every edit is rounded to the unit's decimals and capped at
 * the remaining quantity, then the refund is quoted live through ProcessSaleReturnUseCase.Quote.
 * "Confirmar devolución" commits the cell being edited, runs Execute with the restore-stock choice and closes with OK, so the
 * caller reloads the ticket. The refund leaves the drawer as a cash withdrawal dated today.
 */
using JalnoBex.Application;
using JalnoBex.Domain;

namespace JalnoBex.Infrastructure.UI;

internal sealed class ReturnSaleForm : Form
{
    private readonly ProcessSaleReturnUseCase _processReturn;
    private readonly IProductRepository _products;
    private readonly Guid _saleId;
    private readonly string _shortCode;
    private DataGridView dgvLines = null!;
    private CheckBox chkRestoreStock = null!;
    private Label lblRefund = null!;
    /// <summary>Set while the form itself fills or rewrites cells, so the change handler stays out.</summary>
    private bool _normalizing;

    public ReturnSaleForm(ProcessSaleReturnUseCase processReturn, IProductRepository products, Guid saleId, string shortCode)
    {
        _processReturn = processReturn;
        _products = products;
        _saleId = saleId;
        _shortCode = shortCode;
        InitializeComponent();
        LoadLines();
        RefreshQuote();
    }

    private void InitializeComponent()
    {
        Text = $"Devolución ticket {_shortCode} - Posly";
        Size = new Size(760, 480);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = UiTheme.Ui;
        BackColor = UiTheme.WindowBg;

        var group = UiHelp.CreateGroupBox($"Productos del ticket {_shortCode}",
            "Escribe en \"A devolver\" la cantidad que regresa el cliente (no más de lo pendiente).\n\n"
            + "• El reembolso se calcula con el precio cobrado, descuento del ticket incluido.\n"
            + "• El reembolso sale del cajón como salida de efectivo de hoy.\n"
            + "• Reponer inventario regresa las piezas al stock.");
        dgvLines = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.CellSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = Color.White,
            Font = UiTheme.Ui,
            ForeColor = UiTheme.Text,
            EditMode = DataGridViewEditMode.EditOnEnter
        };
        dgvLines.Columns.Add("ProductId", "Id");
        dgvLines.Columns.Add("Barcode", "Código");
        dgvLines.Columns.Add("Name", "Producto");
        dgvLines.Columns.Add("Sold", "Vendido");
        dgvLines.Columns.Add("Returned", "Devuelto");
        dgvLines.Columns.Add("Remaining", "Pendiente");
        dgvLines.Columns.Add("Return", "A devolver");
        foreach (DataGridViewColumn column in dgvLines.Columns)
            column.ReadOnly = column.Name != "Return";
        dgvLines.Columns["ProductId"]!.Visible = false;
        dgvLines.Columns["Name"]!.FillWeight = 200;
        dgvLines.Columns["Return"]!.DefaultCellStyle.BackColor = Color.LightYellow;
        dgvLines.Columns["Return"]!.DefaultCellStyle.Font = UiTheme.UiBold;
        dgvLines.CellValueChanged += (_, e) =>
        {
            if (!_normalizing && e.RowIndex >= 0 && dgvLines.Columns[e.ColumnIndex].Name == "Return")
                NormalizeRow(dgvLines.Rows[e.RowIndex]);
        };
        group.Controls.Add(dgvLines);

        var btnAll = new Button { Text = "Devolver todo", Size = new Size(120, 30) };
        btnAll.Click += (_, _) =>
        {
            foreach (DataGridViewRow row in dgvLines.Rows)
                row.Cells["Return"].Value = ((LineInfo)row.Tag).Remaining;
        };
        chkRestoreStock = new CheckBox { Text = "Reponer inventario", Checked = true, AutoSize = true, Margin = new Padding(12, 8, 0, 0) };
        lblRefund = new Label { AutoSize = true, Font = UiTheme.Search, ForeColor = UiTheme.Total, Margin = new Padding(16, 7, 0, 0) };
        var options = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(8, 6, 8, 0) };
        options.Controls.AddRange(new Control[] { btnAll, chkRestoreStock, lblRefund });

        var btnConfirm = new Button { Text = "Confirmar devolución", Size = new Size(170, 32), Font = UiTheme.UiBold, BackColor = Color.LightSalmon };
        btnConfirm.Click += BtnConfirm_Click;
        var btnCancel = new Button { Text = "Cancelar", Size = new Size(100, 32), DialogResult = DialogResult.Cancel };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 6, 8, 6) };
        actions.Controls.Add(btnCancel);
        actions.Controls.Add(btnConfirm);

        var host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 8, 10, 0) };
        host.Controls.Add(group);
        Controls.Add(host);
        Controls.Add(options);
        Controls.Add(actions);
        CancelButton = btnCancel;
    }

    /// <summary>
    /// One row per product, in the order the ticket first lists it; sold and returned are rounded to
    /// the unit as the use case rounds them, so the remaining shown is the one it will accept.
    /// </summary>
    private void LoadLines()
    {
        var returned = _products.GetSaleReturnTotals(_saleId);
        // Adding a row raises CellValueChanged here, before the row has its Tag.
        _normalizing = true;
        foreach (var group in _products.GetSaleDetails(_saleId).GroupBy(item => item.ProductId))
        {
            var first = group.First();
            var sold = Round(group.Sum(item => item.Quantity), first.Unit);
            var back = Round(returned.QuantityFor(group.Key), first.Unit);
            var info = new LineInfo(first.Unit, sold - back);
            int index = dgvLines.Rows.Add(group.Key, first.Barcode, first.ProductName,
                first.Unit.FormatQuantity(sold), first.Unit.FormatQuantity(back),
                first.Unit.FormatQuantity(info.Remaining), 0m);
            var row = dgvLines.Rows[index];
            row.Tag = info;
            if (info.Remaining <= 0m)
            {
                row.Cells["Return"].ReadOnly = true;
                row.DefaultCellStyle.ForeColor = Color.Gray;
            }
        }
        _normalizing = false;
    }

    /// <summary>
    /// Text that does not read as a number becomes 0; anything else is rounded to the unit and kept
    /// between 0 and the remaining quantity. The quote is refreshed afterwards.
    /// </summary>
    private void NormalizeRow(DataGridViewRow row)
    {
        var info = (LineInfo)row.Tag;
        var text = Convert.ToString(row.Cells["Return"].Value)?.Trim() ?? string.Empty;
        if (!decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out var quantity)
            && !decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out quantity))
            quantity = 0m;
        quantity = Math.Min(Math.Max(Round(quantity, info.Unit), 0m), info.Remaining);
        _normalizing = true;
        row.Cells["Return"].Value = quantity;
        _normalizing = false;
        RefreshQuote();
    }

    private List<SaleReturnLineRequest> Requests() => dgvLines.Rows.Cast<DataGridViewRow>()
        .Select(row => new SaleReturnLineRequest { ProductId = (Guid)row.Cells["ProductId"].Value, Quantity = Convert.ToDecimal(row.Cells["Return"].Value) })
        .Where(request => request.Quantity > 0m)
        .ToList();

    private void RefreshQuote()
    {
        var requests = Requests();
        lblRefund.ForeColor = UiTheme.Total;
        if (requests.Count == 0)
        {
            lblRefund.Text = $"Reembolso: {0m:C2}";
            return;
        }

        try
        {
            lblRefund.Text = $"Reembolso: {_processReturn.Quote(_saleId, requests).Amount:C2}";
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or KeyNotFoundException)
        {
            lblRefund.Text = ex.Message;
            lblRefund.ForeColor = UiTheme.StatusDanger;
        }
    }

    private void BtnConfirm_Click(object? sender, EventArgs e)
    {
        dgvLines.EndEdit();
        try
        {
            _processReturn.Execute(_saleId, Requests(), chkRestoreStock.Checked);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or KeyNotFoundException)
        {
            MessageBox.Show(ex.Message, "Devolución", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        DialogResult = DialogResult.OK;
        Close();
    }

    private static decimal Round(decimal quantity, UnitOfMeasure unit) =>
        decimal.Round(quantity, unit.MaxDecimalPlaces(), MidpointRounding.AwayFromZero);

    private sealed record LineInfo(UnitOfMeasure Unit, decimal Remaining);
}
