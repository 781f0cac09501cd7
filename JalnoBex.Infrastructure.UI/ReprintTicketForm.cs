/*
 * Shows a past ticket as the formatter writes it and prints a copy. The preview is
 * TicketFormatter's text for the sale and the current business profile. "Imprimir" sends it through
 * PrintSaleTicketUseCase to the printer configured in the settings store, with the logo when the
 * profile shows one, and never opens the cash drawer: a reprint moves no money. Any failure,
 * including no printer configured, is shown and the window stays open.
 */
using JalnoBex.Application;
using JalnoBex.Domain;
using JalnoBex.Infrastructure.UI.Printing;

namespace JalnoBex.Infrastructure.UI;

internal sealed class ReprintTicketForm : Form
{
    private readonly Sale _sale;
    private readonly IAppSettingsStore _settings;
    private TextBox txtPreview = null!;
    private Label lblStatus = null!;
    private static readonly Font PreviewFont = new(FontFamily.GenericMonospace, 9f);

    public ReprintTicketForm(Sale sale, IAppSettingsStore settings)
    {
        _sale = sale;
        _settings = settings;
        InitializeComponent();
        txtPreview.Text = TicketFormatter.GenerateTicketText(_sale, _settings.GetTicketProfile());
        txtPreview.Select(0, 0);
    }

    private void InitializeComponent()
    {
        Text = $"Ticket {_sale.Id.ToString()[..8].ToUpperInvariant()} - Posly";
        Size = new Size(460, 640);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = UiTheme.Ui;
        BackColor = UiTheme.WindowBg;

        txtPreview = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = false,
            BackColor = Color.White,
            Font = PreviewFont
        };
        var host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 10, 10, 4) };
        host.Controls.Add(txtPreview);

        var btnPrint = new Button { Text = "Imprimir", Size = new Size(110, 30), Font = UiTheme.UiBold };
        btnPrint.Click += (_, _) => Print();
        var btnClose = new Button { Text = "Cerrar", Size = new Size(100, 30), DialogResult = DialogResult.Cancel };
        lblStatus = new Label { AutoSize = true, Margin = new Padding(0, 9, 8, 0), Font = UiTheme.Ui };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 6, 8, 6) };
        actions.Controls.AddRange(new Control[] { btnClose, btnPrint, lblStatus });

        Controls.Add(host);
        Controls.Add(actions);
        CancelButton = btnClose;
    }

    private void Print()
    {
        var peripherals = _settings.GetPeripheralSettings();
        var profile = _settings.GetTicketProfile();
        PrintSaleTicketResult result;
        try
        {
            var printer = peripherals.HasPrinterConfigured ? ThermalPrinterFactory.Create(peripherals) : null;
            result = new PrintSaleTicketUseCase().Execute(_sale, profile, peripherals, printer,
                TicketLogoPrinter.TryEncode(_settings, profile), openCashDrawer: false);
        }
        catch (Exception ex)
        {
            result = new PrintSaleTicketResult { Attempted = true, Error = ex.Message };
        }

        if (!result.Success)
        {
            lblStatus.Text = string.Empty;
            MessageBox.Show(result.Error, "Reimprimir ticket", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        lblStatus.Text = "Ticket enviado a la impresora.";
        lblStatus.ForeColor = UiTheme.StatusOk;
    }
}
