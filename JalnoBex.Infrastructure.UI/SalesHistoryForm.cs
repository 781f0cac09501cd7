/*
 * Shows sales tickets for a date range, optionally filtered by ticket ID text, lists the selected
 * ticket's lines with any returned quantities, and opens the return and reprint dialogs. Every
 * filter change reruns ExecuteAdvancedSearch. That method refills the ticket grid, totals the
 * period revenue and caches each sale in _headers. Selecting a row loads its detail lines and
 * return totals from the repository and decides whether the return button is enabled. The
 * double-click reprint relies on _headers matching the grid, so both are rebuilt together on every
 * search.
 */
using JalnoBex.Application;
using JalnoBex.Domain;

namespace JalnoBex.Infrastructure.UI;

public class SalesHistoryForm : Form
{
    private readonly IProductRepository _productRepository;
    private readonly IAppSettingsStore _settings;
    private readonly ProcessSaleReturnUseCase _processSaleReturnUseCase;
    private TextBox txtSearchId = null!;
    private DateTimePicker dtpStart = null!, dtpEnd = null!;
    private Button btnToday = null!, btnYesterday = null!, btnThisWeek = null!;
    private DataGridView dgvSales = null!, dgvDetails = null!;
    private Label lblRevenue = null!;
    private Button btnReturn = null!;

    /// <summary>
    /// Sales from the latest search, keyed by ID. The reprint handler takes payment fields from
    /// here, so a double-clicked ID missing from it is ignored.
    /// </summary>
    private readonly Dictionary<Guid, Sale> _headers = new();

    public SalesHistoryForm(
        IProductRepository productRepository,
        IAppSettingsStore settings,
        ProcessSaleReturnUseCase processSaleReturnUseCase)
    {
        _productRepository = productRepository;
        _settings = settings;
        _processSaleReturnUseCase = processSaleReturnUseCase;
        InitializeComponent();
        // Runs after InitializeComponent because the search reads the pickers and grids it
        // creates. The form therefore opens showing today's tickets.
        SetDatesAndSearch(DateTime.Today, DateTime.Today);
    }

    /// <summary>
    /// Builds the controls at fixed pixel positions, and every filter control reruns the search
    /// when it changes. The week button counts back to Monday: on a Sunday (DayOfWeek 0) the offset
    /// is (7 + 0 - 1) % 7 = 6 days, and on a Wednesday (3) it is 2. The hidden FullId column must
    /// stay first, since the handlers read the sale Guid from Cells[0].
    /// </summary>
    private void InitializeComponent()
    {
        Text = "Control de Caja Avanzado e Historial de Ventas - Posly";
        Size = new Size(1000, 600);
        StartPosition = FormStartPosition.CenterParent;

        int yTop = 20;

        var lblId = new Label { Text = "Buscar ID Ticket:", Location = new Point(20, yTop + 3), Size = new Size(100, 20), Font = new Font("Arial", 9, FontStyle.Bold) };
        txtSearchId = new TextBox { Location = new Point(125, yTop), Size = new Size(130, 23) };
        txtSearchId.TextChanged += (s, e) => ExecuteAdvancedSearch();

        var lblStart = new Label { Text = "Desde:", Location = new Point(275, yTop + 3), Size = new Size(45, 20) };
        dtpStart = new DateTimePicker { Location = new Point(325, yTop), Size = new Size(110, 23), Format = DateTimePickerFormat.Short };
        dtpStart.ValueChanged += (s, e) => ExecuteAdvancedSearch();

        var lblEnd = new Label { Text = "Hasta:", Location = new Point(450, yTop + 3), Size = new Size(45, 20) };
        dtpEnd = new DateTimePicker { Location = new Point(500, yTop), Size = new Size(110, 23), Format = DateTimePickerFormat.Short };
        dtpEnd.ValueChanged += (s, e) => ExecuteAdvancedSearch();

        btnToday = new Button { Text = "Hoy", Location = new Point(630, yTop - 2), Size = new Size(70, 27), BackColor = Color.WhiteSmoke };
        btnToday.Click += (s, e) => SetDatesAndSearch(DateTime.Today, DateTime.Today);

        btnYesterday = new Button { Text = "Ayer", Location = new Point(705, yTop - 2), Size = new Size(70, 27), BackColor = Color.WhiteSmoke };
        btnYesterday.Click += (s, e) => SetDatesAndSearch(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(-1));

        btnThisWeek = new Button { Text = "Esta Semana", Location = new Point(780, yTop - 2), Size = new Size(95, 27), BackColor = Color.WhiteSmoke };
        btnThisWeek.Click += (s, e) =>
        {
            int diff = (7 + (int)DateTime.Today.DayOfWeek - (int)DayOfWeek.Monday) % 7;
            var monday = DateTime.Today.AddDays(-1 * diff);
            SetDatesAndSearch(monday, DateTime.Today);
        };

        int yData = 75;
        var lblHeaders = new Label { Text = "Tickets Emitidos:", Location = new Point(20, yData - 20), Size = new Size(200, 20), Font = new Font("Arial", 9, FontStyle.Italic) };
        dgvSales = new DataGridView
        {
            Location = new Point(20, yData),
            Size = new Size(480, 390),
            AllowUserToAddRows = false,
            ReadOnly = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BackgroundColor = Color.White,
        };
        dgvSales.Columns.Add("FullId", "GUID Completo Oculto");
        dgvSales.Columns.Add("ShortId", "ID Ticket");
        dgvSales.Columns.Add("Date", "Fecha y Hora");
        dgvSales.Columns.Add("Total", "Total Cobrado");

        Column(dgvSales, "FullId").Visible = false;
        Column(dgvSales, "ShortId").FillWeight = 65;
        Column(dgvSales, "Date").FillWeight = 110;
        Column(dgvSales, "Total").FillWeight = 75;

        dgvSales.SelectionChanged += DgvSales_SelectionChanged;
        dgvSales.CellDoubleClick += DgvSales_CellDoubleClick;

        var lblDetails = new Label { Text = "Detalles del Ticket Seleccionado:", Location = new Point(520, yData - 20), Size = new Size(300, 20), Font = new Font("Arial", 9, FontStyle.Bold) };
        dgvDetails = new DataGridView
        {
            Location = new Point(520, yData),
            Size = new Size(440, 390),
            AllowUserToAddRows = false,
            ReadOnly = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            RowHeadersVisible = false,
            BackgroundColor = Color.White,
        };
        dgvDetails.Columns.Add("Barcode", "Código");
        dgvDetails.Columns.Add("Name", "Producto");
        dgvDetails.Columns.Add("Qty", "Cant.");
        dgvDetails.Columns.Add("Price", "Precio U.");
        dgvDetails.Columns.Add("Sub", "Subtotal");

        Column(dgvDetails, "Qty").FillWeight = 45;
        Column(dgvDetails, "Sub").FillWeight = 70;

        lblRevenue = new Label
        {
            Location = new Point(20, 480),
            Size = new Size(700, 40),
            Font = new Font("Arial", 12, FontStyle.Bold),
            ForeColor = Color.DarkGreen,
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Gainsboro,
        };
        btnReturn = new Button
        {
            Text = "Devolver",
            Location = new Point(740, 484),
            Size = new Size(220, 36),
            Enabled = false,
            BackColor = Color.LightSalmon,
            Font = new Font("Arial", 9F, FontStyle.Bold),
        };
        btnReturn.Click += BtnReturn_Click;

        Controls.AddRange(new Control[]
        {
            lblId, txtSearchId,
            lblStart, dtpStart, lblEnd, dtpEnd,
            btnToday, btnYesterday, btnThisWeek,
            lblHeaders, dgvSales, lblDetails, dgvDetails, lblRevenue, btnReturn,
        });
    }

    private void SetDatesAndSearch(DateTime start, DateTime end)
    {
        dtpStart.Value = start;
        dtpEnd.Value = end;
        // Setting each picker fires its own ValueChanged search when the date differs. This
        // explicit call ensures one search even when both dates are unchanged.
        ExecuteAdvancedSearch();
    }

    private void ExecuteAdvancedSearch()
    {
        dgvSales.Rows.Clear();
        dgvDetails.Rows.Clear();
        // Cleared together so grid rows and cached headers never refer to an earlier search.
        _headers.Clear();

        DateTime start = dtpStart.Value;
        DateTime end = dtpEnd.Value;
        string searchId = txtSearchId.Text.Trim();

        var sales = _productRepository.GetSalesHistoryAdvanced(start, end, searchId);

        decimal periodRevenue = 0;
        foreach (var s in sales)
        {
            // The display ID is the first 8 hex digits of the Guid in upper case, while the full
            // Guid stays in the hidden first column.
            string shortId = s.Id.ToString().Substring(0, 8).ToUpper();
            _headers[s.Id] = s;
            dgvSales.Rows.Add(s.Id, shortId, s.CreatedAt.ToString("dd/MM/yyyy HH:mm:ss"), $"${s.Total:N2}");
            // Revenue covers only the tickets listed, so an ID filter narrows it too.
            periodRevenue += s.Total;
        }

        // Mono raises SelectionChanged while the first row is added, before its cells hold values,
        // so the current row's detail is loaded once the list is filled.
        DgvSales_SelectionChanged(dgvSales, EventArgs.Empty);
        lblRevenue.Text = $"   Ingresos Totales en Rango Seleccionado: ${periodRevenue:N2}";
    }

    private void DgvSales_SelectionChanged(object? sender, EventArgs e)
    {
        // Starts disabled so that an empty or unreadable selection leaves no return possible.
        dgvDetails.Rows.Clear();
        if (btnReturn != null)
            btnReturn.Enabled = false;
        if (dgvSales.CurrentRow == null)
            return;

        if (dgvSales.CurrentRow.Cells[0].Value is not Guid saleId)
            return;

        var details = _productRepository.GetSaleDetails(saleId);
        var returnedTotals = _productRepository.GetSaleReturnTotals(saleId);
        // Mutable copy of the returned quantities per product, consumed line by line below.
        var returnedLeftByProduct = returnedTotals.QuantityByProductId.ToDictionary(pair => pair.Key, pair => pair.Value);

        foreach (var d in details)
        {
            var returnedQty = 0m;
            if (returnedLeftByProduct.TryGetValue(d.ProductId, out var returnedLeft) && returnedLeft > 0m)
            {
                // Returned quantity is spread over lines of the same product in grid order. With
                // lines of 3 and 2 and 4 returned, the first line shows 3 and leaves 1, and the
                // second shows 1. Both sides are rounded to the unit's decimal places first.
                returnedQty = Math.Min(
                    decimal.Round(d.Quantity, d.Unit.MaxDecimalPlaces(), MidpointRounding.AwayFromZero),
                    decimal.Round(returnedLeft, d.Unit.MaxDecimalPlaces(), MidpointRounding.AwayFromZero));
                returnedLeftByProduct[d.ProductId] = returnedLeft - returnedQty;
            }

            var displayName = returnedQty > 0m
                ? $"{d.ProductName}  (devuelto {d.Unit.FormatQuantity(returnedQty)})"
                : d.ProductName;
            int rowIndex = dgvDetails.Rows.Add(d.Barcode, displayName, d.Unit.FormatQuantity(d.Quantity), $"${d.PriceSold:N2}", $"${d.Subtotal:N2}");
            if (returnedQty > 0m)
            {
                var row = dgvDetails.Rows[rowIndex];
                row.DefaultCellStyle.ForeColor = Color.Firebrick;
                row.DefaultCellStyle.SelectionForeColor = Color.Firebrick;
                row.DefaultCellStyle.Font = new Font(dgvDetails.Font, FontStyle.Bold);
            }
        }

        if (btnReturn != null)
        {
            // Enabled when any product's total sold quantity, summed over all its lines, still
            // exceeds its returned total after rounding. For example, 2.5 sold and 2.5 returned
            // gives 0, so that product does not count.
            btnReturn.Enabled = details.GroupBy(item => item.ProductId).Any(group =>
            {
                var unit = group.First().Unit;
                var sold = decimal.Round(group.Sum(item => item.Quantity), unit.MaxDecimalPlaces(), MidpointRounding.AwayFromZero);
                var returned = decimal.Round(returnedTotals.QuantityFor(group.Key), unit.MaxDecimalPlaces(), MidpointRounding.AwayFromZero);
                return sold - returned > 0m;
            });
        }
    }

    private void BtnReturn_Click(object? sender, EventArgs e)
    {
        if (dgvSales.CurrentRow?.Cells[0].Value is not Guid saleId)
            return;

        var shortCode = Convert.ToString(dgvSales.CurrentRow.Cells["ShortId"].Value)
            ?? saleId.ToString()[..8].ToUpperInvariant();
        using var dialog = new ReturnSaleForm(_processSaleReturnUseCase, _productRepository, saleId, shortCode);
        // On OK, the detail grid is reloaded so the new returned quantities and the button state
        // show the completed return.
        if (dialog.ShowDialog(this) == DialogResult.OK)
            DgvSales_SelectionChanged(dgvSales, EventArgs.Empty);
    }

    private void DgvSales_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0)
            return;
        if (dgvSales.Rows[e.RowIndex].Cells[0].Value is not Guid saleId)
            return;
        if (!_headers.TryGetValue(saleId, out var header))
            return;

        var items = _productRepository.GetSaleDetails(saleId);
        if (items.Count == 0)
        {
            MessageBox.Show("Este ticket no tiene productos para imprimir.", "Ticket",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Combines the header fields cached from the search with the lines just loaded, giving the
        // reprint form a complete sale.
        var sale = new Sale(header.Id, header.CreatedAt, items, header.PaymentMethod,
            header.CardReference, header.AmountReceived, header.CardAmount, header.DiscountAmount);
        using var preview = new ReprintTicketForm(sale, _settings);
        preview.ShowDialog(this);
    }

    /// <summary>
    /// Looks up a column by name and throws if it does not exist, so a renamed column fails while
    /// the form is built instead of yielding null.
    /// </summary>
    private static DataGridViewColumn Column(DataGridView grid, string name) =>
        grid.Columns[name] ?? throw new InvalidOperationException($"No existe la columna '{name}'.");
}
