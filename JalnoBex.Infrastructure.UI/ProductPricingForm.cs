/*
 * Edits a product's special prices in memory: a promotion (none, percent or fixed amount, with an
 * optional start and end date) and a wholesale price with the quantity it starts from. Aceptar
 * checks them against the cost, retail price and unit passed in by building a trial Product, so
 * the product's own rules decide and their message is shown; only then does it close with OK and
 * expose the normalized values through the six properties. Cancelar leaves them as they came in.
 */
using JalnoBex.Domain;

namespace JalnoBex.Infrastructure.UI;

internal sealed class ProductPricingForm : Form
{
    private readonly Product _product;
    private readonly decimal _costPrice;
    private readonly decimal _retailPrice;
    private readonly UnitOfMeasure _unit;

    private readonly ComboBox _kind = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly NumericUpDown _value = new() { Dock = DockStyle.Fill, DecimalPlaces = 2, Maximum = 99999 };
    private readonly CheckBox _hasStart = new() { Text = "Desde", AutoSize = true };
    private readonly DateTimePicker _start = new() { Format = DateTimePickerFormat.Short, Width = 120, Enabled = false };
    private readonly CheckBox _hasEnd = new() { Text = "Hasta", AutoSize = true };
    private readonly DateTimePicker _end = new() { Format = DateTimePickerFormat.Short, Width = 120, Enabled = false };
    private readonly CheckBox _hasWholesale = new() { Text = "Vender a precio de mayoreo", AutoSize = true };
    private readonly NumericUpDown _wholesale = new() { Dock = DockStyle.Fill, DecimalPlaces = 2, Maximum = 99999, Enabled = false };
    private readonly NumericUpDown _minQty = new() { Dock = DockStyle.Fill, Maximum = 999999, Enabled = false };

    public ProductPricingForm(Product product, decimal costPrice, decimal retailPrice, UnitOfMeasure unit, DiscountKind discountKind, decimal discountValue, DateOnly? discountStartsOn, DateOnly? discountEndsOn, decimal? wholesalePrice, decimal? wholesaleMinQuantity)
    {
        _product = product;
        _costPrice = costPrice;
        _retailPrice = retailPrice;
        _unit = unit;
        DiscountKind = discountKind;
        DiscountValue = discountValue;
        DiscountStartsOn = discountStartsOn;
        DiscountEndsOn = discountEndsOn;
        WholesalePrice = wholesalePrice;
        WholesaleMinQuantity = wholesaleMinQuantity;

        Text = "Precios especiales - " + product.Name;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new(460, 390);
        Font = UiTheme.Ui;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;

        // The combo order follows the DiscountKind values, so the index and the enum convert
        // directly.
        _kind.Items.AddRange(new object[] { "Sin promoción", "Porcentaje (%)", "Monto fijo ($)" });
        _kind.SelectedIndex = (int)discountKind;
        _value.Value = Math.Min(_value.Maximum, Math.Max(0m, discountValue));
        if (discountStartsOn is { } start)
        {
            _hasStart.Checked = true;
            _start.Value = start.ToDateTime(TimeOnly.MinValue);
        }
        if (discountEndsOn is { } end)
        {
            _hasEnd.Checked = true;
            _end.Value = end.ToDateTime(TimeOnly.MinValue);
        }
        _minQty.DecimalPlaces = unit.MaxDecimalPlaces();
        _minQty.Increment = unit.AllowsDecimals() ? 0.001m : 1m;
        _hasWholesale.Checked = wholesalePrice.HasValue;
        _wholesale.Value = Math.Min(_wholesale.Maximum, wholesalePrice ?? 0m);
        _minQty.Value = Math.Min(_minQty.Maximum, wholesaleMinQuantity ?? 0m);

        _kind.SelectedIndexChanged += (_, _) => ApplyEnabled();
        _hasStart.CheckedChanged += (_, _) => ApplyEnabled();
        _hasEnd.CheckedChanged += (_, _) => ApplyEnabled();
        _hasWholesale.CheckedChanged += (_, _) => ApplyEnabled();
        ApplyEnabled();

        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new(12) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var row = 0;
        var info = new Label
        {
            Text = $"{product.Name}\nCosto {costPrice:C2} · Venta {retailPrice:C2} · {unit.DisplayName()}",
            Dock = DockStyle.Fill,
            Font = UiTheme.UiBold,
        };
        Add(grid, ref row, "Producto", info, 44);
        Add(grid, ref row, "Promoción", _kind);
        Add(grid, ref row, "Valor", _value);
        Add(grid, ref row, "Vigencia", Flow(_hasStart, _start));
        Add(grid, ref row, "", Flow(_hasEnd, _end));
        Add(grid, ref row, "Mayoreo", _hasWholesale);
        Add(grid, ref row, "Precio de mayoreo", _wholesale);
        Add(grid, ref row, $"A partir de ({unit.DisplaySuffix()})", _minQty);
        // A last empty row takes the spare height, so the rows above keep theirs.
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        grid.RowCount = row + 1;

        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 44, Padding = new(8) };
        var cancel = new Button { Text = "Cancelar", Width = 100, DialogResult = DialogResult.Cancel };
        var accept = new Button { Text = "Aceptar", Width = 100 };
        accept.Click += (_, _) => Accept();
        actions.Controls.Add(cancel);
        actions.Controls.Add(accept);

        Controls.Add(grid);
        Controls.Add(actions);
        CancelButton = cancel;
        AcceptButton = accept;
    }

    public DiscountKind DiscountKind { get; private set; }
    public decimal DiscountValue { get; private set; }
    public DateOnly? DiscountStartsOn { get; private set; }
    public DateOnly? DiscountEndsOn { get; private set; }
    public decimal? WholesalePrice { get; private set; }
    public decimal? WholesaleMinQuantity { get; private set; }

    private void ApplyEnabled()
    {
        var promo = _kind.SelectedIndex > 0;
        _value.Enabled = _hasStart.Enabled = _hasEnd.Enabled = promo;
        _start.Enabled = promo && _hasStart.Checked;
        _end.Enabled = promo && _hasEnd.Checked;
        _wholesale.Enabled = _minQty.Enabled = _hasWholesale.Checked;
    }

    /// <summary>
    /// Builds a throwaway Product with the entered values; its constructor applies the pricing
    /// rules and normalizes the values (cleared promotion fields, rounding), which are then kept.
    /// </summary>
    private void Accept()
    {
        try
        {
            var trial = new Product(
                _product.Id, _product.Barcode, _product.Name, _costPrice, _retailPrice, 0m, _unit,
                discountKind: (DiscountKind)_kind.SelectedIndex,
                discountValue: _value.Value,
                discountStartsOn: _hasStart.Checked ? DateOnly.FromDateTime(_start.Value) : null,
                discountEndsOn: _hasEnd.Checked ? DateOnly.FromDateTime(_end.Value) : null,
                wholesalePrice: _hasWholesale.Checked ? _wholesale.Value : null,
                wholesaleMinQuantity: _hasWholesale.Checked ? _minQty.Value : null);
            DiscountKind = trial.DiscountKind;
            DiscountValue = trial.DiscountValue;
            DiscountStartsOn = trial.DiscountStartsOn;
            DiscountEndsOn = trial.DiscountEndsOn;
            WholesalePrice = trial.WholesalePrice;
            WholesaleMinQuantity = trial.WholesaleMinQuantity;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (ArgumentException ex)
        {
            MessageBox.Show(ex.Message, "Precios especiales", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private static FlowLayoutPanel Flow(params Control[] controls)
    {
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        panel.Controls.AddRange(controls);
        return panel;
    }

    private static void Add(TableLayoutPanel grid, ref int row, string label, Control editor, int height = 32)
    {
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        grid.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
        grid.Controls.Add(editor, 1, row);
        row++;
    }
}
