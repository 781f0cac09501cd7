/*
 * Shows a reorder list in a grid. The constructor builds the layout, then LoadData asks the use
 * case for a ReorderSuggestionsSummary, keeps it in _summary and fills the grid and summary label
 * from it. Refresh reruns LoadData. Export and print both read the stored _summary rather than the
 * grid, so they always reflect the last load. ReorderSuggestionPrintDocument renders that
 * summary's lines as pages, carrying a row cursor across OnPrintPage calls that OnBeginPrint
 * resets before each print run.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Text;
using JalnoBex.Application;
using JalnoBex.Domain;

namespace JalnoBex.Infrastructure.UI;

public class PurchaseSuggestionForm : Form
{
    private readonly GetReorderSuggestionsUseCase _getReorderSuggestionsUseCase;
    private DataGridView dgv = null!;
    private Label lblSummary = null!;
    private Button btnExportCsv = null!;
    private Button btnPrintPdf = null!;
    private Button btnRefresh = null!;
    private Button btnClose = null!;
    /// <summary>
    /// Starts as an empty summary so the field is never null, and replaced on every LoadData.
    /// Export and print read this field, not the grid rows.
    /// </summary>
    private ReorderSuggestionsSummary _summary = new([]);

    public PurchaseSuggestionForm(GetReorderSuggestionsUseCase getReorderSuggestionsUseCase)
    {
        _getReorderSuggestionsUseCase = getReorderSuggestionsUseCase;
        // Must run before LoadData, which writes to dgv, lblSummary and the buttons; those fields
        // hold null until the sections are built.
        InitializeComponent();
        LoadData();
    }

    /// <summary>
    /// Stacks three rows in a one-column table: a fixed 72-pixel header, a grid that takes all
    /// remaining height, and a fixed 48-pixel button bar.
    /// </summary>
    private void InitializeComponent()
    {
        Text            = "Sugerido de Compra - Posly";
        Size            = new System.Drawing.Size(920, 560);
        MinimumSize     = new System.Drawing.Size(720, 420);
        StartPosition   = FormStartPosition.CenterParent;
        Font            = UiTheme.Ui;
        BackColor       = UiTheme.WindowBg;

        var layout = new TableLayoutPanel
        {
            Dock        = DockStyle.Fill,
            ColumnCount = 1,
            RowCount    = 3,
            Padding     = new Padding(10, 8, 10, 10),
            BackColor   = UiTheme.WindowBg
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));

        layout.Controls.Add(CreateHeaderSection(), 0, 0);
        layout.Controls.Add(CreateGridSection(), 0, 1);
        layout.Controls.Add(CreateButtonsSection(), 0, 2);

        Controls.Add(layout);
    }

    private Control CreateHeaderSection()
    {
        var group = UiHelp.CreateGroupBox("Sugerido de compra",
            "Listado de productos agotados o por debajo del stock mínimo.\n\n" +
            "• A pedir = Stock deseado − Stock actual (mínimo 0).\n" +
            "• Rojo: agotado. Amarillo: bajo el mínimo.\n" +
            "• Exporta a CSV o imprime / Guarda como PDF desde Windows.\n\n" +
            "Configura mínimo y deseado al registrar o editar cada producto.");

        // Placed inside the header group; LoadData rewrites its text with the counts after every
        // load.
        lblSummary = new Label
        {
            Dock        = DockStyle.Fill,
            TextAlign   = ContentAlignment.MiddleLeft,
            Padding     = new Padding(8, 18, 8, 4),
            ForeColor   = UiTheme.Text,
            Font        = UiTheme.UiBold
        };
        group.Controls.Add(lblSummary);

        return group;
    }

    private Control CreateGridSection()
    {
        var group = UiHelp.CreateGroupBox("Productos a reabastecer",
            "Productos que requieren reabastecimiento.\n\n" +
            "• Orden: primero agotados, luego bajo mínimo.\n" +
            "• Usa Exportar CSV para enviar el listado al proveedor.\n" +
            "• Imprimir / PDF abre la vista previa y el diálogo de impresión de Windows.");

        dgv = new DataGridView
        {
            Dock                   = DockStyle.Fill,
            ReadOnly               = true,
            AllowUserToAddRows     = false,
            AllowUserToDeleteRows  = false,
            AllowUserToResizeRows  = false,
            SelectionMode          = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect            = false,
            AutoSizeColumnsMode    = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor        = Color.White,
            BorderStyle            = BorderStyle.None,
            RowHeadersVisible      = false,
            EnableHeadersVisualStyles = false,
            ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor       = Color.FromArgb(0, 70, 180),
                ForeColor       = Color.White,
                Font            = UiTheme.UiBold,
                SelectionBackColor = Color.FromArgb(0, 70, 180)
            },
            DefaultCellStyle = new DataGridViewCellStyle
            {
                Font            = UiTheme.Ui,
                ForeColor       = UiTheme.Text,
                SelectionBackColor = Color.FromArgb(210, 225, 245),
                SelectionForeColor = Color.Black
            }
        };

        // Column names are the keys used below to set widths and alignment; headers are the
        // visible captions. Row values in LoadData are passed in this same order.
        dgv.Columns.Add("Barcode", "Código");
        dgv.Columns.Add("Name", "Producto");
        dgv.Columns.Add("Unit", "Unidad");
        dgv.Columns.Add("Stock", "Stock");
        dgv.Columns.Add("MinStock", "Mínimo");
        dgv.Columns.Add("DesiredStock", "Deseado");
        dgv.Columns.Add("Suggested", "A pedir");
        // With Fill sizing these are relative weights: the product name gets 180 of 550 total,
        // about a third of the width.
        dgv.Columns["Barcode"].FillWeight       = 90;
        dgv.Columns["Name"].FillWeight         = 180;
        dgv.Columns["Unit"].FillWeight         = 60;
        dgv.Columns["Stock"].FillWeight        = 55;
        dgv.Columns["MinStock"].FillWeight     = 55;
        dgv.Columns["DesiredStock"].FillWeight = 55;
        dgv.Columns["Suggested"].FillWeight    = 55;
        // The four quantity columns are right-aligned so their numbers line up.
        foreach (var col in new[] { "Stock", "MinStock", "DesiredStock", "Suggested" })
            dgv.Columns[col].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

        var panel = new Panel
        {
            Dock    = DockStyle.Fill,
            Padding = new Padding(8, 20, 8, 8),
            BackColor = UiTheme.PanelBg
        };
        panel.Controls.Add(dgv);

        group.Controls.Add(panel);
        return group;
    }

    private Control CreateButtonsSection()
    {
        // RightToLeft flow puts the first added control at the right edge, so the bar reads
        // Actualizar, Exportar CSV, Imprimir / PDF, Cerrar from left to right.
        var panel = new FlowLayoutPanel
        {
            Dock          = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents  = false,
            Padding       = new Padding(0, 6, 0, 0)
        };

        btnClose    = CreateButton("Cerrar", primary: false);
        btnClose.Click += (_, _) => Close();

        btnPrintPdf = CreateButton("Imprimir / PDF…", primary: true);
        btnPrintPdf.Click += (_, _) => PrintOrSavePdf();

        btnExportCsv = CreateButton("Exportar CSV", primary: true);
        btnExportCsv.Click += (_, _) => ExportCsv();

        btnRefresh  = CreateButton("Actualizar", primary: false);
        btnRefresh.Click += (_, _) => LoadData();

        panel.Controls.AddRange([btnClose, btnPrintPdf, btnExportCsv, btnRefresh]);
        return panel;
    }

    /// <summary>
    /// Primary buttons get a light blue background; the others keep the system control colour.
    /// </summary>
    private static Button CreateButton(string text, bool primary)
    {
        return new Button
        {
            Text        = text,
            AutoSize    = true,
            MinimumSize = new System.Drawing.Size(120, 32),
            Margin      = new Padding(6, 0, 0, 0),
            BackColor   = primary ? Color.FromArgb(220, 235, 255) : SystemColors.Control,
            FlatStyle   = FlatStyle.Standard
        };
    }

    /// <summary>
    /// Replaces the whole grid on each call, so Refresh never duplicates rows.
    /// </summary>
    private void LoadData()
    {
        _summary = _getReorderSuggestionsUseCase.Execute();

        dgv.Rows.Clear();
        foreach (var line in _summary.Lines)
        {
            // Quantities shown in the grid go through the unit's own formatting, while the CSV
            // writes raw invariant numbers.
            var rowIndex = dgv.Rows.Add(
                line.Barcode,
                line.Name,
                line.Unit.DisplayName(),
                line.Unit.FormatQuantity(line.Stock),
                line.Unit.FormatQuantity(line.MinStock),
                line.Unit.FormatQuantity(line.DesiredStock),
                line.Unit.FormatQuantity(line.SuggestedOrderQty));

            var style = dgv.Rows[rowIndex].DefaultCellStyle;
            // Out of stock is tested first, so a line that is also below minimum is painted with
            // the danger colour, not the warning one.
            if (line.IsOutOfStock)
                style.BackColor = UiTheme.StockDanger;
            else if (line.AlertLevel == StockAlertLevel.Warning)
                style.BackColor = UiTheme.StockWarn;
            else
                style.BackColor = Color.White;
        }

        // TotalSuggestedUnits is shown with three decimals in the current culture.
        lblSummary.Text = $"{_summary.TotalItems} producto(s) · {_summary.OutOfStockCount} agotado(s) · " +
                          $"{_summary.BelowMinimumCount} bajo mínimo · Suma a pedir: {_summary.TotalSuggestedUnits:N3}";

        // With zero items, export and print are disabled, so neither runs on an empty list from
        // the buttons.
        var hasData = _summary.TotalItems > 0;
        btnExportCsv.Enabled = hasData;
        btnPrintPdf.Enabled  = hasData;
    }

    private void ExportCsv()
    {
        using var dialog = new SaveFileDialog
        {
            Filter   = "Archivos CSV (*.csv)|*.csv",
            Title    = "Exportar sugerido de compra",
            FileName = $"sugerido-compra-{DateTime.Now:yyyyMMdd-HHmm}.csv"
        };
        // Cancelling the dialog leaves nothing written.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        var csv = new StringBuilder();
        // The header row uses unaccented names, and its column order matches the fields appended
        // for each line.
        csv.AppendLine("Codigo,Producto,Unidad,Stock,Minimo,Deseado,APedir");
        foreach (var line in _summary.Lines)
        {
            csv.Append(EscapeCsv(line.Barcode)).Append(',');
            csv.Append(EscapeCsv(line.Name)).Append(',');
            csv.Append(EscapeCsv(line.Unit.DisplayName())).Append(',');
            // Numbers use the invariant culture, so the decimal separator is always a dot and
            // never collides with the comma delimiter.
            csv.Append(line.Stock.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            csv.Append(line.MinStock.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            csv.Append(line.DesiredStock.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            csv.Append(line.SuggestedOrderQty.ToString(System.Globalization.CultureInfo.InvariantCulture));
            csv.AppendLine();
        }

        // Passing true makes the encoder emit a UTF-8 byte-order mark ahead of the text.
        File.WriteAllText(dialog.FileName, csv.ToString(), new UTF8Encoding(true));
        MessageBox.Show(this, "CSV exportado correctamente.", "Sugerido de compra",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void PrintOrSavePdf()
    {
        // Built from the current _summary; both the document and the dialog are disposed when the
        // preview closes.
        using var document = new ReorderSuggestionPrintDocument(_summary);
        using var previewDialog = new PrintPreviewDialog
        {
            Document = document,
            Width = 900,
            Height = 700,
            StartPosition = FormStartPosition.CenterParent,
            UseAntiAlias = true,
            Text = "Vista previa — Sugerido de Compra (Imprimir o Guardar como PDF)"
        };
        previewDialog.ShowDialog(this);
    }

    /// <summary>
    /// Wraps a field in quotes only when it holds a quote, comma or line break, doubling inner
    /// quotes: Tubo 1/2", PVC becomes "Tubo 1/2"", PVC".
    /// </summary>
    private static string EscapeCsv(string value)
    {
        if (value.Contains('"') || value.Contains(',') || value.Contains('\n') || value.Contains('\r'))
            return $"\"{value.Replace("\"", "\"\"")}\"";
        return value;
    }
}

/// <summary>Impresión y vista previa del sugerido (Guardar como PDF desde el diálogo nativo).</summary>
internal sealed class ReorderSuggestionPrintDocument : PrintDocument
{
    /// <summary>
    /// Shared by all instances and all pages.
    /// </summary>
    private static readonly Font TitleFont = new("Tahoma", 14f, FontStyle.Bold);
    private static readonly Font SubtitleFont = new("Tahoma", 9f, FontStyle.Regular);
    private static readonly Font HeaderFont = new("Tahoma", 8.5f, FontStyle.Bold);
    private static readonly Font CellFont = new("Tahoma", 8.25f, FontStyle.Regular);
    private static readonly Font FooterFont = new("Tahoma", 8f, FontStyle.Regular);

    private readonly IReadOnlyList<ReorderSuggestionLine> _lines;
    private readonly DateTime _generatedAt;
    /// <summary>
    /// Index of the next line to draw; it survives between OnPrintPage calls, which is how each
    /// page continues where the last one stopped.
    /// </summary>
    private int _rowIndex;
    private int _pageNumber;
    /// <summary>
    /// Used only for the Página X de Y footer; the first page replaces the estimate with the count
    /// of rows that really fit on a page.
    /// </summary>
    private int _totalPages = 1;

    public ReorderSuggestionPrintDocument(ReorderSuggestionsSummary summary)
    {
        _lines = summary.Lines;
        // Captured once, so every page of a run and any repeated run show the same time.
        _generatedAt = DateTime.Now;
        DocumentName = "Posly — Sugerido de Compra";
        // PrintDocument margins are in hundredths of an inch; the bottom is slightly larger than
        // the others.
        DefaultPageSettings.Margins = new Margins(50, 50, 50, 55);
    }

    /// <summary>
    /// Each print run, whether preview or real printing, starts here, so the cursor and page
    /// counter restart from zero.
    /// </summary>
    protected override void OnBeginPrint(PrintEventArgs e)
    {
        base.OnBeginPrint(e);
        _rowIndex = 0;
        _pageNumber = 0;
        _totalPages = EstimateTotalPages();
    }

    protected override void OnPrintPage(PrintPageEventArgs e)
    {
        base.OnPrintPage(e);
        // Without a graphics surface nothing is drawn and the page counter and cursor stay
        // unchanged.
        if (e.Graphics is null) return;

        var g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        var margin = e.MarginBounds;
        var y = (float)margin.Top;
        _pageNumber++;

        // Header and column headers repeat on every page: 52 units for the header plus 24 for the
        // column bar, so rows start 76 units below the top margin.
        y = DrawHeader(g, margin, y);
        y = DrawColumnHeaders(g, margin, y);

        const float rowHeight = 20f;
        const float footerReserve = 48f;
        // Rows stop 48 units above the bottom margin, which keeps them clear of the footer rule
        // drawn at 36 units above it.
        var bottomLimit = margin.Bottom - footerReserve;
        var pageStartRow = _rowIndex;
        if (_pageNumber == 1)
            _totalPages = Math.Max(1, (int)Math.Ceiling(_lines.Count / Math.Max(1f, (float)Math.Floor((bottomLimit - y) / rowHeight))));

        // A row is drawn only if its full 20-unit height fits above bottomLimit; otherwise the
        // loop breaks and that row starts the next page.
        while (_rowIndex < _lines.Count)
        {
            if (y + rowHeight > bottomLimit)
                break;

            // Shading counts from the page's first row, so the first row on every page is unshaded
            // and every second row after it is tinted.
            var zebra = (_rowIndex - pageStartRow) % 2 == 1;
            DrawRow(g, margin, y, rowHeight, _lines[_rowIndex], zebra);
            y += rowHeight;
            _rowIndex++;
        }

        DrawFooter(g, margin, e);

        // Asks for another page while lines remain; once all are drawn, the cursor goes back to
        // zero for any later run.
        e.HasMorePages = _rowIndex < _lines.Count;
        if (!e.HasMorePages)
            _rowIndex = 0;
    }

    private float DrawHeader(Graphics g, Rectangle margin, float y)
    {
        using var headerBrush = new SolidBrush(Color.FromArgb(0, 70, 180));
        using var textBrush = new SolidBrush(Color.FromArgb(30, 30, 30));
        using var mutedBrush = new SolidBrush(Color.FromArgb(90, 90, 90));

        g.FillRectangle(headerBrush, margin.Left, y, 4f, 36f);
        g.DrawString("Posly — Sugerido de Compra", TitleFont, textBrush, margin.Left + 12f, y);
        y += 22f;

        // Every line that is not out of stock is counted under Bajo mínimo.
        var subtitle = $"Generado: {_generatedAt:dd/MM/yyyy HH:mm}   ·   {_lines.Count} producto(s)   ·   " +
                       $"Agotados: {_lines.Count(l => l.IsOutOfStock)}   ·   " +
                       $"Bajo mínimo: {_lines.Count(l => !l.IsOutOfStock)}";
        g.DrawString(subtitle, SubtitleFont, mutedBrush, margin.Left + 12f, y);
        y += 20f;

        using var rule = new Pen(Color.FromArgb(0, 70, 180), 1.5f);
        g.DrawLine(rule, margin.Left, y, margin.Right, y);
        return y + 10f;
    }

    /// <summary>
    /// Uses the same ColumnWidths as DrawRow, so header cells line up with row cells.
    /// </summary>
    private static float DrawColumnHeaders(Graphics g, Rectangle margin, float y)
    {
        var widths = ColumnWidths(margin.Width);
        var headers = new[] { "Código", "Producto", "Unidad", "Stock", "Mínimo", "Deseado", "A pedir" };
        using var bg = new SolidBrush(Color.FromArgb(0, 70, 180));
        using var fg = new SolidBrush(Color.White);

        g.FillRectangle(bg, margin.Left, y, margin.Width, 22f);
        var x = (float)margin.Left;
        for (var i = 0; i < headers.Length; i++)
        {
            // The first three columns (code, name, unit) are left-aligned and the quantities
            // right-aligned, as in the grid.
            using var format = i < 3
                ? new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center }
                : new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
            // Each cell's text box is inset 4 units on both sides of its column.
            var rect = new RectangleF(x + 4f, y, widths[i] - 8f, 22f);
            g.DrawString(headers[i], HeaderFont, fg, rect, format);
            x += widths[i];
        }

        // Leaves 2 units of space below the 22-unit header bar.
        return y + 24f;
    }

    private static void DrawRow(Graphics g, Rectangle margin, float y, float rowHeight, ReorderSuggestionLine line, bool zebra)
    {
        // Drawn first, so the alert strip and text paint over it.
        if (zebra)
        {
            using var zebraBrush = new SolidBrush(Color.FromArgb(245, 248, 252));
            g.FillRectangle(zebraBrush, margin.Left, y, margin.Width, rowHeight);
        }

        // A translucent 4-unit strip on the left edge marks the alert; out of stock takes
        // precedence over below-minimum, as in the grid.
        if (line.IsOutOfStock)
        {
            using var alert = new SolidBrush(Color.FromArgb(40, 220, 80, 80));
            g.FillRectangle(alert, margin.Left, y, 4f, rowHeight);
        }
        else if (line.AlertLevel == StockAlertLevel.Warning)
        {
            using var alert = new SolidBrush(Color.FromArgb(50, 230, 180, 40));
            g.FillRectangle(alert, margin.Left, y, 4f, rowHeight);
        }

        var widths = ColumnWidths(margin.Width);
        var values = new[]
        {
            line.Barcode,
            line.Name,
            line.Unit.DisplayName(),
            line.Unit.FormatQuantity(line.Stock),
            line.Unit.FormatQuantity(line.MinStock),
            line.Unit.FormatQuantity(line.DesiredStock),
            line.Unit.FormatQuantity(line.SuggestedOrderQty)
        };

        using var cellBrush = new SolidBrush(Color.FromArgb(35, 35, 35));
        var x = (float)margin.Left;
        for (var i = 0; i < values.Length; i++)
        {
            // EllipsisCharacter cuts text that does not fit the cell and ends it with an ellipsis
            // instead of overflowing into the next column.
            using var format = i < 3
                ? new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter }
                : new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
            var rect = new RectangleF(x + 4f, y, widths[i] - 8f, rowHeight);
            g.DrawString(values[i], CellFont, cellBrush, rect, format);
            x += widths[i];
        }

        using var divider = new Pen(Color.FromArgb(220, 225, 230));
        g.DrawLine(divider, margin.Left, y + rowHeight, margin.Right, y + rowHeight);
    }

    private void DrawFooter(Graphics g, Rectangle margin, PrintPageEventArgs e)
    {
        var footerY = (float)margin.Bottom - 36f;
        using var pen = new Pen(Color.FromArgb(180, 185, 190));
        g.DrawLine(pen, margin.Left, footerY, margin.Right, footerY);
        footerY += 6f;

        using var textBrush = new SolidBrush(Color.FromArgb(80, 80, 80));
        // Totals cover all lines, not just the current page, so every page shows the same figures.
        var sum = _lines.Sum(l => l.SuggestedOrderQty);
        var totalLabel = $"Total ítems: {_lines.Count}    ·    Suma a pedir: {sum:N3}";
        g.DrawString(totalLabel, FooterFont, textBrush, margin.Left, footerY);

        var pageLabel = $"Página {_pageNumber} de {_totalPages}";
        // Measuring the label lets it end exactly at the right margin.
        var pageSize = g.MeasureString(pageLabel, FooterFont);
        g.DrawString(pageLabel, FooterFont, textBrush, margin.Right - pageSize.Width, footerY);

        g.DrawString("Posly · Abastecimiento", FooterFont, textBrush, margin.Left, footerY + 14f);
    }

    private int EstimateTotalPages()
    {
        // An empty list still counts as one page, which matches the single page OnPrintPage
        // produces when there are no rows.
        if (_lines.Count == 0) return 1;
        const int approxRowsPerPage = 32;
        // Rounds up: 70 lines gives ceil(70 / 32) = 3 pages.
        return Math.Max(1, (int)Math.Ceiling(_lines.Count / (double)approxRowsPerPage));
    }

    /// <summary>Anchos: Código, Nombre, Unidad, Stock, Mínimo, Deseado, A pedir.</summary>
    private static float[] ColumnWidths(int totalWidth)
    {
        // The ratios add up to 1.00, so the columns span the full width.
        var ratios = new[] { 0.14f, 0.34f, 0.10f, 0.10f, 0.10f, 0.11f, 0.11f };
        var widths = new float[ratios.Length];
        float acc = 0f;
        for (var i = 0; i < ratios.Length - 1; i++)
        {
            widths[i] = totalWidth * ratios[i];
            acc += widths[i];
        }

        // The last column takes whatever is left, so the sum equals totalWidth exactly despite
        // float rounding. For 750: 105 + 255 + 75 + 75 + 75 + 82.5 = 667.5, leaving 82.5.
        widths[^1] = totalWidth - acc;
        return widths;
    }
}
