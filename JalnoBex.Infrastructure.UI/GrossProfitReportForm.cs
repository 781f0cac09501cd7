/*
 * Shows the sales total, cost of goods sold, net profit and margin for a date range picked in two
 * date pickers. The constructor builds the controls first and then loads today's figures. After
 * that, every picker change and every preset button goes through LoadSummary, which runs
 * GetGrossProfitSummaryUseCase and writes the four result labels. The Create* builders assign the
 * picker and label fields that LoadSummary later reads. The _loading flag lets SetDatesAndLoad
 * change both dates while running only one query.
 */
using JalnoBex.Application;

namespace JalnoBex.Infrastructure.UI;

public class GrossProfitReportForm : Form
{
    private readonly GetGrossProfitSummaryUseCase _getGrossProfitSummaryUseCase;
    /// <summary>
    /// Starts as null! and is assigned while InitializeComponent runs, so nothing may read it
    /// before the constructor has called InitializeComponent.
    /// </summary>
    private DateTimePicker dtpStart = null!;
    private DateTimePicker dtpEnd = null!;
    private Label lblTotalSold = null!;
    private Label lblTotalCost = null!;
    private Label lblNetProfit = null!;
    private Label lblMargin = null!;
    /// <summary>
    /// While true, LoadSummary returns at once; only SetDatesAndLoad sets it, around its two
    /// programmatic picker changes.
    /// </summary>
    private bool _loading;

    public GrossProfitReportForm(
        GetGrossProfitSummaryUseCase getGrossProfitSummaryUseCase)
    {
        _getGrossProfitSummaryUseCase = getGrossProfitSummaryUseCase;

        InitializeComponent();
        // Must come after InitializeComponent, because SetDatesAndLoad writes to the pickers and
        // LoadSummary writes to the labels, and both are created there.
        SetDatesAndLoad(DateTime.Today, DateTime.Today);
    }

    /// <summary>
    /// Stacks four rows: the date row and the sales row are 120 pixels each, the profit row takes
    /// the remaining height, and the close row is 44 pixels.
    /// </summary>
    private void InitializeComponent()
    {
        Text = "Utilidad bruta y ganancia neta - Posly";
        Size = new Size(480, 460);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        Font = UiTheme.Ui;
        BackColor = UiTheme.WindowBg;

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(10, 8, 10, 10),
            BackColor = UiTheme.WindowBg
        };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 120f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 120f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));

        root.Controls.Add(CreateDateSection(), 0, 0);
        root.Controls.Add(CreateSalesCostSection(), 0, 1);
        root.Controls.Add(CreateProfitSection(), 0, 2);
        root.Controls.Add(CreateCloseSection(), 0, 3);

        Controls.Add(root);
    }

    private Control CreateDateSection()
    {
        var group = UiHelp.CreateGroupBox(
            "Rango de fechas",
            "Consulta el margen real de las ventas en un rango de fechas.\n\nUtilidad por renglón =\n(Precio de venta − Costo al momento de la venta) × Cantidad.\n\nEl costo se congela en el ticket; no usa el costo actual del catálogo.\nNo descuenta gastos ni movimientos de caja.");

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(8, 18, 8, 8),
            BackColor = UiTheme.PanelBg
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));

        var datesPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = false
        };

        var lblStart = new Label
        {
            Text = "Desde:",
            AutoSize = true,
            Margin = new Padding(0, 5, 4, 0),
            ForeColor = UiTheme.Text
        };

        dtpStart = new DateTimePicker
        {
            Format = DateTimePickerFormat.Short,
            Width = 110,
            Margin = new Padding(0, 2, 12, 0)
        };
        // Each user change to either picker starts a new query with the current pair of dates.
        dtpStart.ValueChanged += (_, _) => LoadSummary();

        var lblEnd = new Label
        {
            Text = "Hasta:",
            AutoSize = true,
            Margin = new Padding(0, 5, 4, 0),
            ForeColor = UiTheme.Text
        };

        dtpEnd = new DateTimePicker
        {
            Format = DateTimePickerFormat.Short,
            Width = 110,
            Margin = new Padding(0, 2, 0, 0)
        };
        dtpEnd.ValueChanged += (_, _) => LoadSummary();

        datesPanel.Controls.AddRange(new Control[]
        {
            lblStart,
            dtpStart,
            lblEnd,
            dtpEnd
        });

        var presetsPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = false,
            Padding = new Padding(0, 2, 0, 0)
        };

        var btnToday = CreatePresetButton("Hoy");
        // Start and end are both today's date at midnight, so the range covers a single day.
        btnToday.Click += (_, _) => SetDatesAndLoad(DateTime.Today, DateTime.Today);

        var btnYesterday = CreatePresetButton("Ayer");
        btnYesterday.Click += (_, _) =>
        {
            var yesterday = DateTime.Today.AddDays(-1);
            SetDatesAndLoad(yesterday, yesterday);
        };

        var btnWeek = CreatePresetButton("Esta semana");
        btnWeek.Click += (_, _) =>
        {
            // Converts DayOfWeek, where Sunday is 0, into days since Monday. For example,
            // Wednesday (3) gives (3+6)%7 = 2, so the range starts two days back on Monday. Sunday
            // (0) gives 6, which reaches back to the previous Monday.
            var diff = ((int)DateTime.Today.DayOfWeek + 6) % 7;
            var start = DateTime.Today.AddDays(-diff);
            SetDatesAndLoad(start, DateTime.Today);
        };

        presetsPanel.Controls.AddRange(new Control[]
        {
            btnToday,
            btnYesterday,
            btnWeek
        });

        layout.Controls.Add(datesPanel, 0, 0);
        layout.Controls.Add(presetsPanel, 0, 1);
        group.Controls.Add(layout);

        return group;
    }

    private Control CreateSalesCostSection()
    {
        var group = UiHelp.CreateGroupBox(
            "Ventas y costo",
            "Totales del rango seleccionado.\n\n• Total vendido: suma de cantidad × precio de venta.\n• Costo total vendido: suma de cantidad × costo guardado en el ticket.");

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            Padding = new Padding(8, 18, 8, 8),
            BackColor = UiTheme.PanelBg
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

        lblTotalSold = CreateAmountLabel();
        lblTotalCost = CreateAmountLabel();

        layout.Controls.Add(CreateCaption("Total vendido"), 0, 0);
        layout.Controls.Add(lblTotalSold, 1, 0);

        layout.Controls.Add(CreateCaption("Costo total vendido"), 0, 1);
        layout.Controls.Add(lblTotalCost, 1, 1);

        group.Controls.Add(layout);
        return group;
    }

    private Control CreateProfitSection()
    {
        var group = UiHelp.CreateGroupBox(
            "Ganancia neta real",
            "Ganancia neta real sobre la mercancía vendida.\n\n• Ganancia neta = Total vendido − Costo total vendido.\n• Margen % = Ganancia neta ÷ Total vendido × 100.\n\nSi no hay ventas en el rango, el margen es 0 %.");

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            Padding = new Padding(8, 18, 8, 8),
            BackColor = UiTheme.PanelBg
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

        lblNetProfit = CreateAmountLabel();
        // Net profit and margin are bold so they stand out from the sales and cost lines above.
        lblNetProfit.Font = UiTheme.UiBold;

        lblMargin = CreateAmountLabel();
        lblMargin.Font = UiTheme.UiBold;

        layout.Controls.Add(CreateCaption("Ganancia neta"), 0, 0);
        layout.Controls.Add(lblNetProfit, 1, 0);

        layout.Controls.Add(CreateCaption("Margen"), 0, 1);
        layout.Controls.Add(lblMargin, 1, 1);

        group.Controls.Add(layout);
        return group;
    }

    private Control CreateCloseSection()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = UiTheme.WindowBg
        };

        var btnClose = new Button
        {
            Text = "Cerrar",
            Size = new Size(100, 30),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
            DialogResult = DialogResult.Cancel
        };
        // When this runs, the panel has not yet been sized by docking, so this first position is
        // provisional. The Resize handler below puts the button back at the right edge once the
        // real width is known.
        btnClose.Location = new Point(panel.ClientSize.Width - btnClose.Width, 6);
        panel.Resize += (_, _) => btnClose.Location = new Point(panel.ClientSize.Width - btnClose.Width, 6);
        panel.Controls.Add(btnClose);

        // With DialogResult set to Cancel and this assignment, both the Escape key and a click on
        // the button close the form.
        CancelButton = btnClose;
        return panel;
    }

    /// <summary>
    /// Both picker assignments would each fire ValueChanged. Setting _loading around them stops the
    /// first one from querying with the new start date and the old end date. The single LoadSummary
    /// call at the end then sees both new values.
    /// </summary>
    private void SetDatesAndLoad(DateTime start, DateTime end)
    {
        _loading = true;
        dtpStart.Value = start;
        dtpEnd.Value = end;
        _loading = false;
        LoadSummary();
    }

    /// <summary>
    /// Passes the picker values to the use case exactly as they are, time part included, and does
    /// not compare start with end.
    /// </summary>
    private void LoadSummary()
    {
        if (_loading)
            return;

        var result = _getGrossProfitSummaryUseCase.Execute(dtpStart.Value, dtpEnd.Value);

        // C2 formats the amount as currency in the current culture with two decimals.
        lblTotalSold.Text = result.TotalSold.ToString("C2");
        lblTotalCost.Text = result.TotalCost.ToString("C2");
        lblNetProfit.Text = result.NetProfit.ToString("C2");
        // N2 gives a plain number with two decimals, and the percent sign is appended by hand; for
        // example, 12.5 is shown as "12.50 %".
        lblMargin.Text = result.MarginPercent.ToString("N2") + " %";

        // Zero counts as a good result, so a range with no sales gets the StatusOk colour, not
        // dark red.
        lblNetProfit.ForeColor = result.NetProfit >= 0 ? UiTheme.StatusOk : Color.DarkRed;
        lblMargin.ForeColor = result.MarginPercent >= 0 ? UiTheme.StatusOk : Color.DarkRed;
    }

    /// <summary>
    /// With GrowAndShrink, each preset is as wide as its text plus padding, and it is never shorter
    /// than 28 pixels.
    /// </summary>
    private static Button CreatePresetButton(string text)
    {
        return new Button
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 0, 8, 0),
            MinimumSize = new Size(0, 28),
            Padding = new Padding(8, 2, 8, 2)
        };
    }

    /// <summary>
    /// The text starts empty and is filled on each LoadSummary call. Callers may replace the font,
    /// as the profit section does.
    /// </summary>
    private static Label CreateAmountLabel()
    {
        return new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = UiTheme.Ui,
            ForeColor = UiTheme.Text,
            Margin = new Padding(0)
        };
    }

    private static Label CreateCaption(string text)
    {
        return new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = UiTheme.Ui,
            ForeColor = UiTheme.Text,
            Margin = new Padding(0)
        };
    }
}
