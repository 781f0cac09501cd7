/*
 * Shows a filterable history of stock movements in a dialog and lets the user narrow it by date
 * range, movement kind and product code. The constructor builds the layout, fills in the product
 * filter from an optional starting product, then runs a first query. Pressing Enter in the code
 * box or clicking Consultar first turns the typed code into a product id through the product
 * repository, then reloads. The clear button drops only the product filter. `_filterProductId` is
 * the state shared by resolving and loading, so resolving must run before loading for a newly
 * typed code to take effect.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JalnoBex.Application;
using JalnoBex.Domain;

namespace JalnoBex.Infrastructure.UI
{
    /// <summary>
    /// Dialog that lists stock movements. Its data comes only from the use case and the product
    /// repository passed to the constructor.
    /// </summary>
    public class KardexForm : Form
    {
        /// <summary>
        /// Query used by LoadMovements. It receives the product id, the date range and the kind,
        /// and returns the rows to show.
        /// </summary>
        private readonly GetStockMovementsUseCase _getStockMovementsUseCase;
        /// <summary>
        /// Used only by ResolveProductFilter to turn a typed code into a product.
        /// </summary>
        private readonly IProductRepository _productRepository;
        private readonly Product? _initialProduct;

        /// <summary>
        /// These controls are marked `null!` because they are created in the Create*Section
        /// methods, which InitializeComponent calls before anything reads them.
        /// </summary>
        private DateTimePicker dtpFrom = null!;
        private DateTimePicker dtpTo = null!;
        private ComboBox cboKind = null!;
        private TextBox txtBarcode = null!;
        private Label lblProduct = null!;
        private DataGridView dgv = null!;
        private Label lblCount = null!;

        /// <summary>
        /// Product id passed to the query. When it is null, movements of all products are returned.
        /// </summary>
        private Guid? _filterProductId;

        /// <summary>
        /// When `initialProduct` is given, the dialog opens already filtered to that product
        /// instead of showing every product.
        /// </summary>
        public KardexForm(GetStockMovementsUseCase getStockMovementsUseCase, IProductRepository productRepository, Product? initialProduct = null)
        {
            _getStockMovementsUseCase = getStockMovementsUseCase;
            _productRepository = productRepository;
            _initialProduct = initialProduct;

            InitializeComponent();

            // The starting product is used as it is, with no repository lookup, so its id becomes
            // the filter directly.
            if (_initialProduct is not null)
            {
                _filterProductId = _initialProduct.Id;
                txtBarcode.Text = _initialProduct.Barcode;
                lblProduct.Text = _initialProduct.Name;
            }

            // The first load must come after InitializeComponent, because LoadMovements reads the
            // pickers and the combo box and fills the grid.
            LoadMovements();
        }

        /// <summary>
        /// Stacks three rows: filters at a fixed 195 px, the grid taking all remaining height, and
        /// the count/close bar at a fixed 48 px.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "Kárdex de inventario - Posly";
            Size = new Size(980, 620);
            MinimumSize = new Size(800, 480);
            StartPosition = FormStartPosition.CenterParent;
            Font = UiTheme.Ui;
            BackColor = UiTheme.WindowBg;

            var outer = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(10, 8, 10, 10),
                BackColor = UiTheme.WindowBg
            };

            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 195));
            outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

            outer.Controls.Add(CreateFiltersSection(), 0, 0);
            outer.Controls.Add(CreateGridSection(), 0, 1);
            outer.Controls.Add(CreateButtonsSection(), 0, 2);

            Controls.Add(outer);
        }

        /// <summary>
        /// Builds the filter group and creates the filter controls, whose values LoadMovements
        /// reads later.
        /// </summary>
        private Control CreateFiltersSection()
        {
            var group = UiHelp.CreateGroupBox(
                "Filtros del Kárdex",
                "Consulta el historial de entradas y salidas de inventario (Kárdex).\n\n" +
                "• Filtra por rango de fechas, tipo de movimiento y código de producto.\n" +
                "• Enter en Código o Consultar aplica el filtro de producto.\n" +
                "• Sin código se muestran movimientos de todos los productos.\n\n" +
                "Tipos: Venta, Ajuste de Auditoría, Carga Inicial. Devolución queda reservado.");

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 4,
                Padding = new Padding(8, 22, 8, 6),
                BackColor = UiTheme.PanelBg
            };
            // Label columns are a fixed 90 px. The two input columns share the remaining width
            // 35/65, so the wider right-hand column holds the "Hasta" date and the code box.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));

            // The default range covers the last 30 days up to today, so the first load is limited
            // to recent movements.
            dtpFrom = new DateTimePicker
            {
                Format = DateTimePickerFormat.Short,
                Dock = DockStyle.Left,
                Width = 140,
                MinimumSize = new Size(140, 0),
                Value = DateTime.Today.AddDays(-30)
            };
            dtpTo = new DateTimePicker
            {
                Format = DateTimePickerFormat.Short,
                Dock = DockStyle.Left,
                Width = 140,
                MinimumSize = new Size(140, 0),
                Value = DateTime.Today
            };
            cboKind = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Dock = DockStyle.Left,
                Width = 200
            };
            cboKind.Items.Add(new KindFilterItem(null, "Todos"));
            cboKind.Items.Add(new KindFilterItem(StockMovementKind.Venta, "Venta"));
            cboKind.Items.Add(new KindFilterItem(StockMovementKind.AjusteAuditoria, "Ajuste de Auditoría"));
            cboKind.Items.Add(new KindFilterItem(StockMovementKind.CargaInicial, "Carga Inicial"));
            cboKind.Items.Add(new KindFilterItem(StockMovementKind.Devolucion, "Devolución"));
            cboKind.SelectedIndex = 0;
            txtBarcode = new TextBox { Dock = DockStyle.Fill };
            txtBarcode.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    // Marks the Enter key as handled so the text box does not process it any
                    // further.
                    e.SuppressKeyPress = true;
                    // Resolving runs before loading so the reload uses the product id for the code
                    // just typed.
                    ResolveProductFilter();
                    LoadMovements();
                }
            };
            lblProduct = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                ForeColor = UiTheme.Text,
                Text = "(todos los productos)"
            };

            var btnSearch = new Button
            {
                Text = "Consultar",
                Size = new Size(110, 30),
                Margin = new Padding(0, 2, 8, 2),
                BackColor = Color.FromArgb(210, 225, 245),
                FlatStyle = FlatStyle.Flat,
                AutoSize = false
            };
            // Same path as pressing Enter in the code box: resolve the code, then reload.
            btnSearch.Click += (_, __) =>
            {
                ResolveProductFilter();
                LoadMovements();
            };

            var btnClear = new Button
            {
                Text = "Quitar filtro producto",
                Size = new Size(160, 30),
                Margin = new Padding(0, 2, 0, 2),
                AutoSize = false
            };
            // Skips ResolveProductFilter and resets the filter directly. The date range and kind
            // selection stay as they are.
            btnClear.Click += (_, __) =>
            {
                _filterProductId = null;
                txtBarcode.Clear();
                lblProduct.Text = "(todos los productos)";
                LoadMovements();
            };

            layout.Controls.Add(MakeLabel("Desde"), 0, 0);
            layout.Controls.Add(dtpFrom, 1, 0);
            layout.Controls.Add(MakeLabel("Hasta"), 2, 0);
            layout.Controls.Add(dtpTo, 3, 0);

            layout.Controls.Add(MakeLabel("Tipo"), 0, 1);
            layout.Controls.Add(cboKind, 1, 1);
            layout.Controls.Add(MakeLabel("Código"), 2, 1);
            layout.Controls.Add(txtBarcode, 3, 1);

            layout.Controls.Add(MakeLabel("Producto"), 0, 2);
            layout.Controls.Add(lblProduct, 1, 2);
            // The product name label spans columns 1–3 so long names are not cut off at the narrow
            // first input column.
            layout.SetColumnSpan(lblProduct, 3);

            var buttonsPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = false,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            buttonsPanel.Controls.Add(btnSearch);
            buttonsPanel.Controls.Add(btnClear);
            // Buttons start in column 1 so they line up with the input controls rather than with
            // the labels.
            layout.Controls.Add(buttonsPanel, 1, 3);
            layout.SetColumnSpan(buttonsPanel, 3);

            group.Controls.Add(layout);
            return group;
        }

        private Control CreateGridSection()
        {
            var group = UiHelp.CreateGroupBox(
                "Movimientos",
                "Auditoría paso a paso del stock.\n\n" +
                "• Cant. anterior → Cant. movida (+/−) → Stock resultante.\n" +
                "• Usuario = cuenta de Windows que ejecutó la app.\n" +
                "• En ventas, la referencia es el ID corto del ticket.\n" +
                "• Los movimientos se registran desde el despliegue del Kárdex (sin backfill).");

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
                }
            };

            // The order of these columns must match the order of the values passed to Rows.Add in
            // LoadMovements. Rows are added by position, not by column name.
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "OccurredAt", HeaderText = "Fecha/Hora", FillWeight = 110 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Barcode", HeaderText = "Código", FillWeight = 70 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "ProductName", HeaderText = "Producto", FillWeight = 140 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Kind", HeaderText = "Tipo", FillWeight = 95 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Before", HeaderText = "Cant. anterior", FillWeight = 70 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Delta", HeaderText = "Cant. movida", FillWeight = 70 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "After", HeaderText = "Stock resultante", FillWeight = 75 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Actor", HeaderText = "Usuario", FillWeight = 70 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Reference", HeaderText = "Referencia / Notas", FillWeight = 120 });

            group.Controls.Add(dgv);
            return group;
        }

        private Control CreateButtonsSection()
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = UiTheme.WindowBg
            };

            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));

            lblCount = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                ForeColor = UiTheme.Text,
                Font = UiTheme.UiBold
            };

            var btnClose = new Button
            {
                Text = "Cerrar",
                Dock = DockStyle.Fill,
                DialogResult = DialogResult.Cancel
            };

            // Pressing Escape clicks Cerrar, which closes the dialog with DialogResult.Cancel.
            CancelButton = btnClose;

            panel.Controls.Add(lblCount, 0, 0);
            panel.Controls.Add(btnClose, 1, 0);

            return panel;
        }

        private static Label MakeLabel(string text)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Font = UiTheme.UiBold,
                ForeColor = UiTheme.Text
            };
        }

        /// <summary>
        /// Sets `_filterProductId` and the product label from the code box. It has three outcomes:
        /// an empty code clears the filter, an unknown code clears it and tells the user, and a
        /// known code filters by that product.
        /// </summary>
        private void ResolveProductFilter()
        {
            var barcode = txtBarcode.Text.Trim();
            if (string.IsNullOrWhiteSpace(barcode))
            {
                _filterProductId = null;
                lblProduct.Text = "(todos los productos)";
                return;
            }

            var product = _productRepository.GetByBarcode(barcode);
            // An unknown code does not keep the previous filter. It is cleared, so the following
            // load shows all products.
            if (product is null)
            {
                _filterProductId = null;
                lblProduct.Text = "(código no encontrado — se muestran todos)";
                MessageBox.Show($"No se encontró un producto con el código '{barcode}'.",
                    "Kárdex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _filterProductId = product.Id;
            lblProduct.Text = product.Name;
            // The text box is rewritten with the product's stored code, which replaces what was
            // typed, for example by removing the surrounding spaces.
            txtBarcode.Text = product.Barcode;
        }

        /// <summary>
        /// Rebuilds the grid from the current filters. If the date check fails, it returns before
        /// clearing, so the rows already shown stay visible.
        /// </summary>
        private void LoadMovements()
        {
            // Only the calendar dates are compared, so any time of day held by the pickers is
            // ignored.
            if (dtpFrom.Value.Date > dtpTo.Value.Date)
            {
                MessageBox.Show("La fecha 'Desde' no puede ser posterior a 'Hasta'.",
                    "Kárdex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            StockMovementKind? kind = null;
            if (cboKind.SelectedItem is KindFilterItem filter)
                kind = filter.Kind;

            // The dates are passed with their time part removed. How the "to" day is bounded is
            // decided by the use case.
            var movements = _getStockMovementsUseCase.Execute(
                _filterProductId,
                dtpFrom.Value.Date,
                dtpTo.Value.Date,
                kind);

            dgv.Rows.Clear();
            foreach (var m in movements)
            {
                // Format "N" gives 32 hex digits with no hyphens. The first 8, in upper case,
                // become a short reference: an id starting `3f2a9c1b-` shows as `3F2A9C1B`. A
                // movement with no reference id gets an empty string.
                var reference = m.ReferenceId.HasValue ? m.ReferenceId.Value.ToString("N")[..8].ToUpperInvariant() : string.Empty;
                if (!string.IsNullOrWhiteSpace(m.Notes))
                {
                    // Notes are appended after " · " when a short id exists, so the cell reads
                    // like `3F2A9C1B · note`. With no id, the notes are shown alone.
                    reference = string.IsNullOrEmpty(reference) ? m.Notes : reference + " · " + m.Notes;
                }

                // Only positive changes get an explicit plus sign, so 2.5 shows as `+2.500`.
                // Negative values already carry a minus from N3, and zero shows with no sign.
                var deltaText = m.QuantityDelta > 0 ? $"+{m.QuantityDelta:N3}" : m.QuantityDelta.ToString("N3");

                dgv.Rows.Add(
                    m.OccurredAt.ToString("dd/MM/yyyy HH:mm:ss"),
                    m.Barcode,
                    m.ProductName,
                    m.KindDisplayName,
                    m.QuantityBefore.ToString("N3"),
                    deltaText,
                    m.QuantityAfter.ToString("N3"),
                    m.Actor,
                    reference);
            }

            // Only a count of exactly 1 uses the singular. Zero shows as "0 movimientos".
            lblCount.Text = movements.Count == 1 ? "1 movimiento" : $"{movements.Count} movimientos";
        }

        /// <summary>
        /// Combo box entry that pairs a movement kind, or null for all kinds, with its display
        /// text. LoadMovements reads the kind back from the selected item.
        /// </summary>
        private sealed class KindFilterItem
        {
            public KindFilterItem(StockMovementKind? kind, string label)
            {
                Kind = kind;
                Label = label;
            }

            public StockMovementKind? Kind { get; }
            public string Label { get; }

            /// <summary>
            /// The combo box shows an item's ToString, so this makes the Spanish label appear in
            /// the list.
            /// </summary>
            public override string ToString() => Label;
        }
    }
}
