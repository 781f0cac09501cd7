/*
 * Shows the active inventory in a filterable grid and lets staff act on the selected product
 * through modal dialogs. The constructor builds the controls and then loads the full list into
 * _all. Every keystroke in the search box rebuilds _visible, the grid rows and the summary line
 * from that list. Each row's Tag holds its Product, and detail display, the context menu and
 * export all read from the Tag or from _visible. After a dialog confirms a change, the form
 * reloads the list and raises CatalogChanged for its caller.
 */
using ClosedXML.Excel;
using JalnoBex.Application;
using JalnoBex.Domain;

namespace JalnoBex.Infrastructure.UI;

/// <summary>
/// Consulta de inventario + CRUD de productos + auditoria de stock + kardex.
/// </summary>
public class InventoryForm : Form
{
    /// <summary>
    /// Use cases and the repository are passed in by the caller and kept for the form's lifetime;
    /// the edit, audit and kardex dialogs receive them from here.
    /// </summary>
    private readonly ListInventoryUseCase _listInventoryUseCase;
    private readonly IProductRepository _productRepository;
    private readonly UpdateProductUseCase _updateProductUseCase;
    private readonly AdjustStockUseCase _adjustStockUseCase;
    private readonly DeactivateProductUseCase _deactivateProductUseCase;
    private readonly GetStockMovementsUseCase _getStockMovementsUseCase;

    /// <summary>
    /// These controls are assigned during InitializeComponent, so they are non-null only after the
    /// constructor has built the layout.
    /// </summary>
    private TextBox txtSearch = null!;
    private Label lblSummary = null!;
    private DataGridView dgv = null!;
    private Label lblDetail = null!;
    private Button btnExport = null!;
    private Button btnRefresh = null!;
    private Button btnClose = null!;

    /// <summary>Set to true if any product was edited, so the caller can refresh the catalog in memory.</summary>
    public bool CatalogChanged { get; private set; }

    /// <summary>
    /// Full result of the last load; filtering never queries the use case again, so this list only
    /// changes through LoadData.
    /// </summary>
    private List<Product> _all = new();
    /// <summary>
    /// The filtered subset, in the same order as the grid rows; export writes exactly this list.
    /// </summary>
    private List<Product> _visible = new();

    public InventoryForm(
        ListInventoryUseCase listInventoryUseCase,
        IProductRepository productRepository,
        UpdateProductUseCase updateProductUseCase,
        AdjustStockUseCase adjustStockUseCase,
        DeactivateProductUseCase deactivateProductUseCase,
        GetStockMovementsUseCase getStockMovementsUseCase)
    {
        _listInventoryUseCase = listInventoryUseCase;
        _productRepository = productRepository;
        _updateProductUseCase = updateProductUseCase;
        _adjustStockUseCase = adjustStockUseCase;
        _deactivateProductUseCase = deactivateProductUseCase;
        _getStockMovementsUseCase = getStockMovementsUseCase;
        // The controls must exist before LoadData, because ApplyFilter writes to txtSearch, dgv,
        // lblSummary and btnExport.
        InitializeComponent();
        LoadData();
    }

    /// <summary>
    /// The layout is a single column: a fixed 108px header, a grid that takes all remaining height,
    /// a 96px detail card and a 48px button bar.
    /// </summary>
    private void InitializeComponent()
    {
        Text = "Inventario - Posly";
        Size = new Size(980, 640);
        MinimumSize = new Size(760, 480);
        StartPosition = FormStartPosition.CenterParent;
        Font = UiTheme.Ui;
        BackColor = UiTheme.WindowBg;
        KeyPreview = true;

        KeyDown += InventoryForm_KeyDown;

        var mainLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(10, 8, 10, 10),
            BackColor = UiTheme.WindowBg
        };
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 108));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

        mainLayout.Controls.Add(CreateHeaderSection(), 0, 0);
        mainLayout.Controls.Add(CreateGridSection(), 0, 1);
        mainLayout.Controls.Add(CreateDetailSection(), 0, 2);
        mainLayout.Controls.Add(CreateButtonsSection(), 0, 3);
        Controls.Add(mainLayout);
    }

    /// <summary>
    /// Search row: a fixed 70px caption column beside the text box, with the summary label spanning
    /// both columns underneath.
    /// </summary>
    private Control CreateHeaderSection()
    {
        var group = UiHelp.CreateGroupBox(
            "Consulta de inventario",
            "Consulta de existencias. No agrega productos al carrito.\n\n" +
            "• Se abre con F8, desde Productos o desde la barra.\n" +
            "• Busca por nombre o código mientras escribes.\n" +
            "• Enter no vende ni suma cantidad.\n" +
            "• Escape cierra esta ventana.\n" +
            "• Exportar Excel guarda solo las filas que estás viendo (respeta el filtro).");

        var inner = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            Padding = new Padding(8, 16, 8, 4),
            BackColor = UiTheme.PanelBg
        };
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var lblSearch = new Label { Text = "Buscar:", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = UiTheme.Text };
        txtSearch = new TextBox { Dock = DockStyle.Fill, Font = UiTheme.Search };
        // Filters live on every change, including paste and clear, with no debounce; each change
        // rebuilds the whole grid.
        txtSearch.TextChanged += (_, _) => ApplyFilter();
        txtSearch.KeyDown += (_, e) =>
        {
            // Swallows Enter so the key press has no effect in this box; the search stays a pure
            // lookup.
            if (e.KeyCode == Keys.Enter) { e.Handled = true; e.SuppressKeyPress = true; }
        };

        lblSummary = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = UiTheme.Text, Font = UiTheme.UiBold };

        inner.Controls.Add(lblSearch, 0, 0);
        inner.Controls.Add(txtSearch, 1, 0);
        inner.Controls.Add(lblSummary, 0, 1);
        inner.SetColumnSpan(lblSummary, 2);

        group.Controls.Add(inner);
        return group;
    }

    private Control CreateGridSection()
    {
        var group = UiHelp.CreateGroupBox(
            "Productos en existencia",
            "Productos activos del catálogo.\n\n" +
            "• Rojo: agotado. Amarillo: bajo el mínimo.\n" +
            "• Los productos ocultos no aparecen.\n" +
            "• Selecciona una fila para ver la ficha.\n" +
            "• Clic derecho: editar, auditar stock, ver kárdex o quitar del mostrador.");

        // Read-only, single full-row selection, so CurrentRow identifies exactly one product for
        // the menu actions.
        dgv = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            RowHeadersVisible = false,
            EnableHeadersVisualStyles = false,
            ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(0, 70, 180),
                ForeColor = Color.White,
                Font = UiTheme.UiBold,
                SelectionBackColor = Color.FromArgb(0, 70, 180)
            },
            DefaultCellStyle = new DataGridViewCellStyle
            {
                Font = UiTheme.Ui,
                ForeColor = UiTheme.Text,
                SelectionBackColor = Color.FromArgb(210, 225, 245),
                SelectionForeColor = Color.Black
            },
        };

        // The photo column is added first, ahead of the text columns, which matches the first
        // value passed to Rows.Add in ApplyFilter.
        ProductImages.AddPhotoColumn(dgv);
        dgv.Columns.Add("Barcode", "Código");
        dgv.Columns.Add("Name", "Descripción");
        dgv.Columns.Add("Unit", "Unidad");
        dgv.Columns.Add("Stock", "Stock");
        dgv.Columns.Add("MinStock", "Mínimo");
        dgv.Columns.Add("DesiredStock", "Deseado");
        dgv.Columns.Add("RetailPrice", "Precio");
        dgv.Columns.Add("CostPrice", "Costo");

        // In Fill mode, widths are shared in proportion to these weights, e.g. Name (180) gets
        // twice the width of Barcode (90).
        dgv.Columns["Barcode"]!.FillWeight = 90;
        dgv.Columns["Name"]!.FillWeight = 180;
        dgv.Columns["Unit"]!.FillWeight = 55;
        dgv.Columns["Stock"]!.FillWeight = 55;
        dgv.Columns["MinStock"]!.FillWeight = 50;
        dgv.Columns["DesiredStock"]!.FillWeight = 50;
        dgv.Columns["RetailPrice"]!.FillWeight = 60;
        dgv.Columns["CostPrice"]!.FillWeight = 60;

        foreach (var col in new[] { "Stock", "MinStock", "DesiredStock", "RetailPrice", "CostPrice" })
        {
            dgv.Columns[col]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }

        dgv.SelectionChanged += (_, _) => ShowSelectedDetail();
        dgv.ContextMenuStrip = CreateProductMenu();
        // Right-clicking does not move the current row by itself, so this handler does it before
        // the context menu opens; without it, the menu would act on the previously selected
        // product. A RowIndex below zero is the header row and is ignored.
        dgv.CellMouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Right || e.RowIndex < 0) return;
            dgv.ClearSelection();
            dgv.Rows[e.RowIndex].Selected = true;
            // SelectedProduct reads CurrentRow, and only setting CurrentCell moves it; selecting
            // the row alone is not enough.
            dgv.CurrentCell = dgv.Rows[e.RowIndex].Cells["Barcode"];
        };

        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 20, 8, 8), BackColor = UiTheme.PanelBg };
        panel.Controls.Add(dgv);
        group.Controls.Add(panel);

        return group;
    }

    private Control CreateDetailSection()
    {
        var group = UiHelp.CreateGroupBox(
            "Ficha del producto",
            "Datos del producto seleccionado: código, unidad, stock, mínimo, deseado, precio y costo.\n\n" +
            "Solo información. No modifica el inventario ni la venta.");

        lblDetail = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(8, 16, 8, 4),
            ForeColor = UiTheme.Text,
            Font = UiTheme.Ui
        };

        group.Controls.Add(lblDetail);
        return group;
    }

    private Control CreateButtonsSection()
    {
        // RightToLeft flow puts the first control added at the far right, so the order is Close,
        // Export, Refresh from right to left.
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(0, 6, 0, 0)
        };

        btnClose = CreateButton("Cerrar", primary: false);
        btnClose.Click += (_, _) => Close();

        btnExport = CreateButton("Exportar Excel", primary: true);
        btnExport.Click += (_, _) => ExportExcel();

        btnRefresh = CreateButton("Actualizar", primary: false);
        btnRefresh.Click += (_, _) => LoadData();

        panel.Controls.AddRange(new Control[] { btnClose, btnExport, btnRefresh });
        return panel;
    }

    private static Button CreateButton(string text, bool primary)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            MinimumSize = new Size(120, 32),
            Margin = new Padding(6, 0, 0, 0)
        };
        // The primary button gets a light blue tint; the others keep the system colour.
        button.BackColor = primary ? Color.FromArgb(220, 235, 255) : SystemColors.Control;
        button.FlatStyle = FlatStyle.Standard;
        return button;
    }

    private ContextMenuStrip CreateProductMenu()
    {
        var menu = new ContextMenuStrip { Font = UiTheme.Ui };
        menu.Items.Add("Editar Datos del Producto", null, (_, _) => EditSelectedProduct());
        menu.Items.Add("Auditar / Ajustar Stock", null, (_, _) => AuditSelectedProduct());
        menu.Items.Add("Ver Kárdex", null, (_, _) => OpenSelectedKardex());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quitar del mostrador", null, (_, _) => HideSelectedProduct());
        return menu;
    }

    /// <summary>
    /// Returns null when there is no current row or its Tag is not a Product, and also when the
    /// repository finds no product for that barcode.
    /// </summary>
    private Product? SelectedProduct()
    {
        if (dgv.CurrentRow?.Tag is not Product listed) return null;
        // Re-read from the repository so any edit elsewhere (adjust dialog) is reflected.
        return _productRepository.GetByBarcode(listed.Barcode);
    }

    private void EditSelectedProduct()
    {
        var product = SelectedProduct();
        if (product is null) return;
        // Editing reuses AddProductForm, prefilled with the product and given the update use case.
        using (var form = new AddProductForm(_updateProductUseCase, product))
        {
            if (form.ShowDialog(this) == DialogResult.OK)
            {
                // Only an OK result marks the catalog as changed and reloads; cancelling leaves
                // the grid as it is.
                CatalogChanged = true;
                LoadData();
            }
        }
    }

    private void AuditSelectedProduct()
    {
        var product = SelectedProduct();
        if (product is null) return;
        using (var form = new AdjustStockForm(_adjustStockUseCase, product))
        {
            if (form.ShowDialog(this) == DialogResult.OK)
            {
                CatalogChanged = true;
                LoadData();
            }
        }
    }

    private void OpenSelectedKardex()
    {
        var product = SelectedProduct();
        if (product is null) return;
        // The kardex view is read-only here, so its result is ignored and nothing is reloaded.
        using (var form = new KardexForm(_getStockMovementsUseCase, _productRepository, product))
        {
            form.ShowDialog(this);
        }
    }

    private void HideSelectedProduct()
    {
        var product = SelectedProduct();
        // Does nothing if the product is already inactive.
        if (product is null || !product.IsActive) return;

        var answer = MessageBox.Show(
            $"¿Quitar \"{product.Name}\" del mostrador?\n\n" +
            "Dejará de aparecer en búsquedas y en el lector. Las ventas anteriores se conservan.",
            "Quitar del mostrador",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (answer != DialogResult.Yes) return;

        try
        {
            // Deactivates by Id after confirmation; the list is then reloaded from the use case.
            _deactivateProductUseCase.Execute(product.Id);
            CatalogChanged = true;
            LoadData();
        }
        catch (Exception ex)
        {
            // Any failure is reported to the user and the grid is left unchanged; the exception is
            // not rethrown.
            MessageBox.Show(this, ex.Message, "No se pudo ocultar el producto", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void InventoryForm_KeyDown(object? sender, KeyEventArgs e)
    {
        // KeyPreview lets the form see Escape before the focused control does, so Escape closes
        // the window from any field.
        if (e.KeyCode != Keys.Escape) return;
        Close();
        e.Handled = true;
    }

    private void LoadData()
    {
        // Reapplies the current search text to the fresh data, so refreshing keeps the user's
        // filter.
        _all = _listInventoryUseCase.Execute();
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Trimming means whitespace alone counts as an empty search and shows everything.
        var term = txtSearch.Text.Trim();
        // Matching is a case-insensitive substring test on name or barcode. For example, "cola"
        // matches the name "Coca Cola", and "750" matches any barcode that contains those digits.
        _visible = string.IsNullOrEmpty(term)
            ? _all.ToList()
            : _all.Where(p =>
                    p.Name.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                    p.Barcode.Contains(term, StringComparison.OrdinalIgnoreCase))
                .ToList();

        // The grid is cleared through ProductImages rather than directly, then rebuilt row by row
        // from _visible.
        ProductImages.ClearRows(dgv);
        foreach (var p in _visible)
        {
            var idx = dgv.Rows.Add(
                ProductImages.ForGrid(p.Image),
                p.Barcode,
                p.Name,
                p.Unit.DisplayName(),
                p.Unit.FormatQuantity(p.Stock),
                p.Unit.FormatQuantity(p.MinStock),
                p.Unit.FormatQuantity(p.DesiredStock),
                $"${p.RetailPrice:N2}",
                $"${p.CostPrice:N2}");
            var row = dgv.Rows[idx];
            row.Tag = p;
            // Out of stock takes priority (danger colour). Otherwise an AlertLevel of Warning gets
            // the warning colour, and everything else stays white.
            row.DefaultCellStyle.BackColor = p.IsOutOfStock
                ? UiTheme.StockDanger
                : p.AlertLevel == StockAlertLevel.Warning
                    ? UiTheme.StockWarn
                    : Color.White;
        }

        // Low stock excludes out-of-stock items, so no product is counted twice. For example, with
        // 12 rows where 2 are out of stock and 3 others are below minimum, the label reads "12 de
        // 40 producto(s) · 2 agotado(s) · 3 bajo mínimo".
        var outOfStock = _visible.Count(p => p.IsOutOfStock);
        var low = _visible.Count(p => !p.IsOutOfStock && p.IsBelowMinimum);
        var scope = string.IsNullOrEmpty(term)
            ? $"{_visible.Count} producto(s)"
            : $"{_visible.Count} de {_all.Count} producto(s)";
        lblSummary.Text = $"{scope} · {outOfStock} agotado(s) · {low} bajo mínimo";
        // Export is disabled whenever the filter leaves no rows.
        btnExport.Enabled = _visible.Count > 0;

        // With rows present, the detail card is updated through SelectionChanged; only an empty
        // grid is reset explicitly.
        if (dgv.Rows.Count == 0)
        {
            ShowDetail(null);
        }
    }

    private void ShowSelectedDetail()
    {
        // Uses the row's Tag, which holds the product as last loaded, rather than re-reading it
        // from the repository.
        if (dgv.CurrentRow?.Tag is Product p)
        {
            ShowDetail(p);
        }
        else
        {
            ShowDetail(null);
        }
    }

    private void ShowDetail(Product? product)
    {
        if (product is null)
        {
            lblDetail.Text = "Selecciona un producto para ver su ficha. Esta consulta no agrega nada al carrito.";
            return;
        }

        // The status text is the first that applies: out of stock, then below minimum, then in
        // stock.
        var levelText = product.IsOutOfStock ? "Agotado" : (product.IsBelowMinimum ? "Bajo mínimo" : "En existencia");
        lblDetail.Text =
            $"{product.Name}   ·   Código: {product.Barcode}   ·   {product.Unit.DisplayName()}   ·   {levelText}\n" +
            $"Stock: {product.Unit.FormatQuantity(product.Stock)}   ·   " +
            $"Mínimo: {product.Unit.FormatQuantity(product.MinStock)}   ·   " +
            $"Deseado: {product.Unit.FormatQuantity(product.DesiredStock)}\n" +
            $"Precio de venta: ${product.RetailPrice:N2}   ·   Costo: ${product.CostPrice:N2}";
    }

    private void ExportExcel()
    {
        // Exports exactly what is shown: the current filter applies.
        if (_visible.Count == 0) return;

        // The default file name carries a timestamp in yyyyMMdd-HHmm form, so exports taken in
        // different minutes get different names.
        using var dialog = new SaveFileDialog();
        dialog.Filter = "Libro de Excel (*.xlsx)|*.xlsx";
        dialog.Title = "Exportar inventario";
        dialog.FileName = $"inventario-{DateTime.Now:yyyyMMdd-HHmm}.xlsx";
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            using var workbook = new XLWorkbook();
            var sheet = workbook.Worksheets.Add("Inventario");

            // Headers are the English property names, and cost comes before retail price, which is
            // the reverse of the grid's column order.
            string[] headers = { "Barcode", "Name", "Unit", "Stock", "MinStock", "DesiredStock", "CostPrice", "RetailPrice" };
            for (var i = 0; i < headers.Length; i++)
            {
                var cell = sheet.Cell(1, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
            }

            for (var row = 0; row < _visible.Count; row++)
            {
                var p = _visible[row];
                // Spreadsheet rows are 1-based and row 1 holds the headers, so product 0 goes to
                // row 2.
                var r = row + 2;
                sheet.Cell(r, 1).Value = p.Barcode;
                sheet.Cell(r, 2).Value = p.Name;
                // Writes Unit.ToString() instead of the DisplayName shown in the grid.
                sheet.Cell(r, 3).Value = p.Unit.ToString();
                // Quantities and prices are written as raw numbers, not as the grid's formatted
                // text, so the sheet can calculate with them.
                sheet.Cell(r, 4).Value = p.Stock;
                sheet.Cell(r, 5).Value = p.MinStock;
                sheet.Cell(r, 6).Value = p.DesiredStock;
                sheet.Cell(r, 7).Value = p.CostPrice;
                sheet.Cell(r, 8).Value = p.RetailPrice;
            }

            // Columns 4 to 6 (the quantities) show three decimals; columns 7 and 8 (the prices)
            // show two.
            sheet.Columns(4, 6).Style.NumberFormat.Format = "#,##0.000";
            sheet.Columns(7, 8).Style.NumberFormat.Format = "#,##0.00";
            sheet.Columns().AdjustToContents();

            workbook.SaveAs(dialog.FileName);
            MessageBox.Show(this, "Inventario exportado correctamente.", "Inventario",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Failures while building or saving the workbook are reported with the exception
            // message, and the form stays open.
            MessageBox.Show(this, "No se pudo exportar el inventario.\n\n" + ex.Message, "Inventario",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
