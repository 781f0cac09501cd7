/*
 * Drives one cash-cut dialog in one of two modes fixed at construction. X mode builds a single
 * page with an editable opening float. Z mode builds a date row, a blind-count panel and a hidden
 * report panel sharing one host, plus a status and button strip. Every refresh goes through
 * LoadDay, which fetches a DailyCashSummary for the picked date into _summary and hands it to the
 * binder for the current mode and step. In Z mode _zRevealed splits the flow: the primary button
 * first reveals the report, refetching the summary, and then saves through the close use case.
 * Changing the date or pressing back returns to the blind step.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JalnoBex.Application;
using JalnoBex.Infrastructure.Persistence;

namespace JalnoBex.Infrastructure.UI;

/// <summary>
/// Nothing switches modes after construction, so controls that belong to the other mode stay
/// unassigned for the dialog's lifetime, and each binder touches only controls its own mode
/// created.
/// </summary>
public class CashCloseForm : Form
{
    /// <summary>
    /// Fetches the day's totals. LoadDay calls it, and RevealZReport calls it again so the revealed
    /// report includes sales made during the count.
    /// </summary>
    private readonly GetDailyCashSummaryUseCase _getDailyCashSummaryUseCase;
    private readonly SaveOpeningCashUseCase _saveOpeningCashUseCase;
    /// <summary>
    /// Persists the Z snapshot from the date and the declared count and returns it; the dialog
    /// shows that snapshot's Difference after saving.
    /// </summary>
    private readonly CloseCashDayUseCase _closeCashDayUseCase;
    /// <summary>
    /// Both are optional. When the backup service is null, saving skips any upload; the license id
    /// is only passed through to that service.
    /// </summary>
    private readonly CloudBackupService? _cloudBackup;
    private readonly string? _premiumLicenseId;
    private readonly CashCutMode _mode;

    /// <summary>
    /// Every control field starts as null! and is assigned by whichever builder the mode runs. X
    /// mode leaves numCounted, btnBack, btnPrimary, lblOpeningReadonly, lblCountedReadonly and
    /// lblDifference unassigned. Z mode leaves numOpening, btnSaveOpening and lblLastClose
    /// unassigned.
    /// </summary>
    private DateTimePicker dtpDate = null!;
    private NumericUpDown numOpening = null!;
    private NumericUpDown numCounted = null!;
    private Button btnSaveOpening = null!;
    private Label lblOpeningReadonly = null!;

    private Label lblCash = null!;
    private Label lblCard = null!;
    private Label lblTotal = null!;
    private Label lblEntries = null!;
    private Label lblExits = null!;
    private Label lblMovementsNet = null!;
    /// <summary>
    /// Assigned in both modes, but by different sections: the expected-only group in X, the
    /// descuadre group in Z.
    /// </summary>
    private Label lblExpected = null!;
    private Label lblCountedReadonly = null!;
    private Label lblDifference = null!;
    private Label lblLastClose = null!;
    /// <summary>
    /// Created by CreateStatusOnlySection in X mode or by CreateZActionsSection in Z mode; every
    /// binder overwrites its text and colour.
    /// </summary>
    private Label lblStatus = null!;
    private Button btnPrimary = null!;
    private Button btnBack = null!;

    /// <summary>
    /// Z-mode step panels; both fill the same host and only one is visible at a time.
    /// </summary>
    private Panel _panelBlind = null!;
    private Panel _panelReport = null!;
    private Control _openingSection = null!;
    private Control _salesSection = null!;
    private Control _movementsSection = null!;
    private Control _lastCloseSection = null!;
    private Control _countSection = null!;

    /// <summary>
    /// Latest fetched summary, replaced by each LoadDay and by RevealZReport; the binders and the
    /// primary button do nothing while it is null.
    /// </summary>
    private DailyCashSummary? _summary;
    /// <summary>
    /// Re-entrancy flag for LoadDay.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Z step flag: false means the blind count, true means the report. It decides which binder
    /// LoadDay uses and what the primary button does.
    /// </summary>
    private bool _zRevealed;

    public CashCloseForm(
        GetDailyCashSummaryUseCase getDailyCashSummaryUseCase,
        SaveOpeningCashUseCase saveOpeningCashUseCase,
        CloseCashDayUseCase closeCashDayUseCase,
        CashCutMode mode,
        CloudBackupService? cloudBackup = null,
        string? premiumLicenseId = null)
    {
        _getDailyCashSummaryUseCase = getDailyCashSummaryUseCase;
        _saveOpeningCashUseCase = saveOpeningCashUseCase;
        _closeCashDayUseCase = closeCashDayUseCase;
        _mode = mode;
        _cloudBackup = cloudBackup;
        _premiumLicenseId = premiumLicenseId;

        // Controls must exist before LoadDay, which reads the date picker and writes into labels
        // built here.
        InitializeComponent();
        LoadDay();
    }

    private void InitializeComponent()
    {
        Text = _mode == CashCutMode.X
            ? "Corte X - Estado de caja - Posly"
            : "Corte Z - Cierre de caja - Posly";
        Size = _mode == CashCutMode.X ? new Size(480, 760) : new Size(480, 720);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = UiTheme.Ui;
        BackColor = UiTheme.WindowBg;

        if (_mode == CashCutMode.X)
        {
            BuildCorteXLayout();
        }
        else
        {
            BuildCorteZLayout();
        }
    }

    private void BuildCorteXLayout()
    {
        // Seven rows for X: date, opening, sales, movements, expected cash, last Z close and
        // status. Only the last-close row is percentage-sized, so it takes whatever height the
        // fixed rows (500 pixels together) leave.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 7,
            Padding = new Padding(10, 8, 10, 10),
            BackColor = UiTheme.WindowBg
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 120));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

        // Sections are created before placement, so the fields they assign, such as numOpening,
        // lblCash and lblExpected, exist when LoadDay binds.
        _openingSection = CreateOpeningSection(editable: true);
        _salesSection = CreateSalesSection();
        _movementsSection = CreateMovementsSection();
        _countSection = CreateExpectedOnlySection();
        _lastCloseSection = CreateLastCloseSection();

        layout.Controls.Add(CreateDateSection(), 0, 0);
        layout.Controls.Add(_openingSection, 0, 1);
        layout.Controls.Add(_salesSection, 0, 2);
        layout.Controls.Add(_movementsSection, 0, 3);
        layout.Controls.Add(_countSection, 0, 4);
        layout.Controls.Add(_lastCloseSection, 0, 5);
        layout.Controls.Add(CreateStatusOnlySection(), 0, 6);

        Controls.Add(layout);
    }

    private void BuildCorteZLayout()
    {
        // Z layout: date row, a fill row hosting the current step, and a 92-pixel strip for status
        // and buttons.
        var outer = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(10, 8, 10, 10),
            BackColor = UiTheme.WindowBg
        };
        outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));

        // The report panel starts hidden, so the blind count is shown first. CreateReportPanel
        // also assigns the sales, movement and expected labels that BindCorteZReport later fills.
        _panelBlind = CreateBlindPanel();
        _panelReport = CreateReportPanel();
        _panelReport.Visible = false;

        var stepHost = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = UiTheme.WindowBg
        };
        // Both panels dock Fill into the same host. Visibility, toggled by RevealZReport and
        // ResetZToBlind, decides which one the user sees.
        stepHost.Controls.Add(_panelReport);
        stepHost.Controls.Add(_panelBlind);

        // The date section is built here, after the step panels, and still before the
        // constructor's LoadDay call reads dtpDate.
        outer.Controls.Add(CreateDateSection(), 0, 0);
        outer.Controls.Add(stepHost, 0, 1);
        outer.Controls.Add(CreateZActionsSection(), 0, 2);

        Controls.Add(outer);
    }

    private Control CreateDateSection()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = UiTheme.PanelBg,
            Margin = new Padding(0, 0, 0, 6)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var label = new Label
        {
            Text = "Fecha",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = UiTheme.UiBold,
            ForeColor = UiTheme.Text,
            Margin = new Padding(4, 0, 0, 0)
        };

        // The picker starts on the current date and time. Its Value, time of day included, is what
        // every use case receives as the day.
        dtpDate = new DateTimePicker
        {
            Format = DateTimePickerFormat.Short,
            Dock = DockStyle.Left,
            Width = 140,
            Margin = new Padding(0, 14, 0, 14)
        };
        // In Z mode, changing the day first drops back to the blind step, so a report built for
        // the previous date is hidden before the reload. X mode just reloads.
        dtpDate.ValueChanged += (_, _) =>
        {
            if (_mode == CashCutMode.Z)
            {
                ResetZToBlind();
            }

            LoadDay();
        };

        layout.Controls.Add(label, 0, 0);
        layout.Controls.Add(dtpDate, 1, 0);
        return layout;
    }

    private Control CreateOpeningSection(bool editable)
    {
        // The help text states rules applied elsewhere in this form: BindCorteX disables editing
        // once the day has a Z close, and RevealZReport and SaveCorteZ refuse to go on without a
        // saved opening float.
        const string openingHelp = "Fondo inicial del día: efectivo en cajón al abrir (para dar cambio).\n\n"
            + "• Se pide al iniciar la app; si cancelas, igual puedes cobrar.\n"
            + "• Debes guardar el fondo antes del Corte Z.\n"
            + "• No se puede cambiar el fondo cuando ya hay un Corte Z del día.";

        var group = UiHelp.CreateGroupBox("Fondo inicial", openingHelp);

        // The editable variant (X) pairs a money input with a save button at 55/45. The read-only
        // variant (Z report) shows the saved float as one bold label.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = editable ? 2 : 1,
            RowCount = 1,
            Padding = new Padding(8, 18, 8, 8),
            BackColor = UiTheme.PanelBg
        };
        if (editable)
        {
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            numOpening = CreateMoneyInput();
            btnSaveOpening = new Button
            {
                Text = "Guardar fondo",
                Dock = DockStyle.Fill,
                Margin = new Padding(8, 0, 0, 0)
            };
            btnSaveOpening.FlatStyle = FlatStyle.Standard;
            btnSaveOpening.UseVisualStyleBackColor = true;
            btnSaveOpening.Font = UiTheme.Ui;
            // The save button exists only in X mode, so this handler never runs in Z mode.
            btnSaveOpening.Click += BtnSaveOpening_Click;
            layout.Controls.Add(numOpening, 0, 0);
            layout.Controls.Add(btnSaveOpening, 1, 0);
        }
        else
        {
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            lblOpeningReadonly = CreateAmountLabel();
            lblOpeningReadonly.Font = UiTheme.UiBold;
            layout.Controls.Add(lblOpeningReadonly, 0, 0);
        }

        group.Controls.Add(layout);
        return group;
    }

    private Control CreateSalesSection()
    {
        var help = "Totales cobrados en el día, separados por forma de pago.\n\n"
            + "• Ventas en efectivo: tickets en efectivo y la parte en efectivo de mixtos.\n"
            + "• Ventas en tarjeta: tickets con tarjeta y la parte con tarjeta de mixtos.\n"
            + "• Solo lectura: las ventas se generan al cobrar en el mostrador.";

        var group = UiHelp.CreateGroupBox("Ventas del día", help);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(8, 16, 8, 6),
            BackColor = UiTheme.PanelBg
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 33));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 33));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 34));

        // Three stacked labels filled by BindLiveBreakdown; the bold total is read from the
        // summary, not summed here.
        lblCash = CreateAmountLabel();
        lblCard = CreateAmountLabel();
        lblTotal = CreateAmountLabel();
        lblTotal.Font = UiTheme.UiBold;

        layout.Controls.Add(lblCash, 0, 0);
        layout.Controls.Add(lblCard, 0, 1);
        layout.Controls.Add(lblTotal, 0, 2);

        group.Controls.Add(layout);
        return group;
    }

    private Control CreateMovementsSection()
    {
        var help = "Resumen de movimientos manuales del día (solo lectura).\n\n"
            + "• Para dar de alta entradas/salidas usa Movimientos de caja.\n"
            + "• Entran en la fórmula del efectivo esperado:\n"
            + "  Fondo + Ventas en efectivo + Entradas − Salidas.";

        var group = UiHelp.CreateGroupBox("Entradas y salidas", help);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(8, 16, 8, 6),
            BackColor = UiTheme.PanelBg
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 33));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 33));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 34));

        // Entries, exits and their net all come straight from the summary; BindLiveBreakdown fills
        // them in both modes.
        lblEntries = CreateAmountLabel();
        lblExits = CreateAmountLabel();
        lblMovementsNet = CreateAmountLabel();
        lblMovementsNet.Font = UiTheme.UiBold;

        layout.Controls.Add(lblEntries, 0, 0);
        layout.Controls.Add(lblExits, 0, 1);
        layout.Controls.Add(lblMovementsNet, 0, 2);

        group.Controls.Add(layout);
        return group;
    }

    private Control CreateExpectedOnlySection()
    {
        var help = "Corte X: consulta el efectivo que el sistema espera en cajón en este momento.\n\n"
            + "Esperado = Fondo + Ventas en efectivo + Entradas − Salidas.\n\n"
            + "No cierra el día; para declarar el conteo físico usa Corte Z.";

        var group = UiHelp.CreateGroupBox("Efectivo esperado", help);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 1,
            Padding = new Padding(8, 18, 8, 8),
            BackColor = UiTheme.PanelBg
        };

        // In X mode this label shows the summary's own ExpectedCash value.
        lblExpected = CreateAmountLabel();
        lblExpected.Font = UiTheme.UiBold;
        layout.Controls.Add(lblExpected, 0, 0);

        group.Controls.Add(layout);
        return group;
    }

    private Control CreateLastCloseSection()
    {
        var help = "Snapshot del último Corte Z guardado para este día.\n\n"
            + "Incluye el desglose congelado al momento del cierre:\n"
            + "fondo, ventas efectivo/tarjeta, entradas, salidas, esperado, declarado y descuadre.\n\n"
            + "Si sigues cobrando después, los totales en vivo del Corte X pueden diferir de este snapshot.";

        var group = UiHelp.CreateGroupBox("Último Corte Z", help);
        // One multi-line label for the frozen Z snapshot; BindCorteX fills it and tints it by the
        // stored difference.
        lblLastClose = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.TopLeft,
            Font = UiTheme.Ui,
            ForeColor = UiTheme.Text,
            Padding = new Padding(8, 18, 8, 8),
            BackColor = UiTheme.PanelBg
        };
        group.Controls.Add(lblLastClose);
        return group;
    }

    private Control CreateStatusOnlySection()
    {
        lblStatus = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = UiTheme.Ui,
            ForeColor = UiTheme.Text,
            Margin = new Padding(2, 0, 0, 0)
        };
        return lblStatus;
    }

    private Panel CreateBlindPanel()
    {
        // The blind step holds only the count input and two text labels, so no totals are on
        // screen until the report is revealed.
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.WindowBg };

        const string countHelp = "Corte Z — conteo ciego.\n\n"
            + "Ingresa solo el efectivo físico del cajón. El sistema no muestra lo esperado\n"
            + "hasta que pulses Continuar, para no influir en el conteo.";

        var group = UiHelp.CreateGroupBox("Conteo ciego", countHelp);
        group.Dock = DockStyle.Top;
        group.Height = 160;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(12, 22, 12, 12),
            BackColor = UiTheme.PanelBg
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var prompt = new Label
        {
            Text = "Ingresa el efectivo físico del cajón. El sistema no mostrará lo esperado hasta que confirmes.",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = UiTheme.Ui,
            ForeColor = UiTheme.Text
        };

        // numCounted keeps its value across steps. BindCorteZReport reads it for the difference,
        // SaveCorteZ sends it to the close use case, and going back to the blind step does not
        // clear it.
        numCounted = CreateMoneyInput();
        numCounted.Dock = DockStyle.Top;
        numCounted.Height = 28;

        var hint = new Label
        {
            Text = "No se muestran ventas, movimientos ni efectivo esperado en este paso.",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.TopLeft,
            Font = UiTheme.Ui,
            ForeColor = Color.DimGray
        };

        layout.Controls.Add(prompt, 0, 0);
        layout.Controls.Add(numCounted, 0, 1);
        layout.Controls.Add(hint, 0, 2);

        group.Controls.Add(layout);
        panel.Controls.Add(group);
        return panel;
    }

    private Panel CreateReportPanel()
    {
        // AutoScroll host with a top-docked AutoSize table. The table's fixed rows add up to 470
        // pixels, so if the host is shorter the content scrolls instead of being clipped.
        var host = new Panel { Dock = DockStyle.Fill };
        host.AutoScroll = true;
        host.BackColor = UiTheme.WindowBg;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 5,
            BackColor = UiTheme.WindowBg
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 120));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 160));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 8));

        // These assignments set the section fields for Z mode. The opening is built read-only, so
        // in Z mode the float cannot be edited from this dialog.
        _openingSection = CreateOpeningSection(editable: false);
        _salesSection = CreateSalesSection();
        _movementsSection = CreateMovementsSection();
        // In Z mode this reveal section, not the expected-only one, assigns lblExpected,
        // lblCountedReadonly and lblDifference.
        _countSection = CreateZRevealCountSection();

        layout.Controls.Add(_openingSection, 0, 0);
        layout.Controls.Add(_salesSection, 0, 1);
        layout.Controls.Add(_movementsSection, 0, 2);
        layout.Controls.Add(_countSection, 0, 3);

        host.Controls.Add(layout);
        return host;
    }

    private Control CreateZRevealCountSection()
    {
        var help = "Reporte de descuadre del Corte Z.\n\n"
            + "Esperado = Fondo + Ventas en efectivo + Entradas − Salidas.\n"
            + "Diferencia = Declarado − Esperado.\n\n"
            + "• Cero: cuadra.\n"
            + "• Positiva: sobrante.\n"
            + "• Negativa: faltante.\n\n"
            + "Al guardar se persiste el snapshot en la base de datos.\n"
            + "Puedes seguir cobrando y volver a actualizar el Corte Z.";

        var group = UiHelp.CreateGroupBox("Descuadre", help);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 3,
            Padding = new Padding(8, 16, 8, 8),
            BackColor = UiTheme.PanelBg
        };
        // Caption column fixed at 150 pixels with values on the right; three rows hold expected,
        // declared and difference.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 33));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 34));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 33));

        lblExpected = CreateAmountLabel();
        lblCountedReadonly = CreateAmountLabel();
        lblDifference = CreateAmountLabel();
        lblDifference.Font = UiTheme.UiBold;

        layout.Controls.Add(CreateCaption("Efectivo esperado"), 0, 0);
        layout.Controls.Add(lblExpected, 1, 0);
        layout.Controls.Add(CreateCaption("Efectivo declarado"), 0, 1);
        layout.Controls.Add(lblCountedReadonly, 1, 1);
        layout.Controls.Add(CreateCaption("Diferencia"), 0, 2);
        layout.Controls.Add(lblDifference, 1, 2);

        group.Controls.Add(layout);
        return group;
    }

    private Control CreateZActionsSection()
    {
        // Status spans both columns on top; the back and primary buttons share the lower row at
        // 40/60.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            BackColor = UiTheme.WindowBg,
            Margin = new Padding(0)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 55));

        lblStatus = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = UiTheme.Ui,
            ForeColor = UiTheme.Text,
            Margin = new Padding(2, 0, 0, 0)
        };

        btnBack = new Button
        {
            Text = "Volver al conteo",
            Dock = DockStyle.Fill
        };
        btnBack.FlatStyle = FlatStyle.Standard;
        btnBack.UseVisualStyleBackColor = true;
        btnBack.Font = UiTheme.Ui;
        // Back is hidden during the blind step. BindCorteZReport shows it and BindCorteZBlind
        // hides it again.
        btnBack.Visible = false;
        btnBack.Margin = new Padding(0, 4, 4, 0);
        // Returning to the count hides the report and reloads, leaving the typed count in place.
        btnBack.Click += (_, _) =>
        {
            ResetZToBlind();
        };

        btnPrimary = new Button
        {
            Text = "Continuar",
            Dock = DockStyle.Fill
        };
        btnPrimary.FlatStyle = FlatStyle.Standard;
        btnPrimary.UseVisualStyleBackColor = true;
        btnPrimary.Font = UiTheme.UiBold;
        btnPrimary.Margin = new Padding(4, 4, 0, 0);
        // One button serves both steps. BtnPrimary_Click uses _zRevealed to decide whether to
        // reveal or save, and the binders relabel the button to match.
        btnPrimary.Click += BtnPrimary_Click;

        layout.Controls.Add(lblStatus, 0, 0);
        layout.SetColumnSpan(lblStatus, 2);
        layout.Controls.Add(btnBack, 0, 1);
        layout.Controls.Add(btnPrimary, 1, 1);
        return layout;
    }

    /// <summary>
    /// Central refresh: fetches the summary for the picked date and routes it to one binder, chosen
    /// by mode and, in Z mode, by step. It runs from the constructor, date changes, the back button
    /// and after both saves.
    /// </summary>
    private void LoadDay()
    {
        // Drops a call that arrives while a load is already running, so a nested refresh cannot
        // rebind over one in progress.
        if (_loading)
        {
            return;
        }

        _loading = true;
        try
        {
            // The summary is replaced before binding, so the binder and later button handlers all
            // work on the same fresh summary.
            _summary = _getDailyCashSummaryUseCase.Execute(dtpDate.Value);

            if (_mode == CashCutMode.X)
            {
                BindCorteX();
                // X mode has no steps, and the Z binders' controls are not built in X, so they
                // must not run.
                return;
            }

            if (_zRevealed)
            {
                BindCorteZReport();
            }
            else
            {
                BindCorteZBlind();
            }
        }
        finally
        {
            // Cleared in finally, so an exception from the use case or a binder does not leave
            // every later refresh skipped.
            _loading = false;
        }
    }

    private void BindCorteX()
    {
        if (_summary == null)
        {
            return;
        }

        // A day counts as closed once any Z close time exists. From then on the opening float
        // input and its save button are disabled.
        var closed = _summary.ClosedAt.HasValue;
        // Clamped because NumericUpDown rejects values outside its 0 to 9,999,999.99 range. A
        // stored float of -5 shows as 0, and 12,000,000 shows as 9,999,999.99.
        numOpening.Value = ClampMoney(_summary.OpeningCash);
        numOpening.Enabled = !closed;
        btnSaveOpening.Enabled = !closed;

        BindLiveBreakdown(_summary);

        // In X mode the expected figure is the summary's ExpectedCash, not recomputed here.
        lblExpected.Text = _summary.ExpectedCash.ToString("C2");

        if (_summary.HasLastCloseReport)
        {
            // The snapshot lines use the LastClose figures frozen at close time, except the float
            // line, which reads the current OpeningCash.
            lblLastClose.Text =
                $"Cerrado: {_summary.ClosedAt:dd/MM/yyyy HH:mm}\n" +
                $"Fondo: {_summary.OpeningCash:C2}\n" +
                $"Ventas efectivo: {_summary.LastCloseCashSales:C2}   |   Tarjeta: {_summary.LastCloseCardSales:C2}\n" +
                $"Entradas: {_summary.LastCloseCashEntries:C2}   |   Salidas: {_summary.LastCloseCashExits:C2}\n" +
                $"Esperado: {_summary.LastCloseExpectedCash:C2}   |   Declarado: {_summary.LastCloseCountedCash:C2}\n" +
                FormatDifferenceLine(_summary.LastCloseDifference.GetValueOrDefault());
            // A missing stored difference reads as 0 through GetValueOrDefault, so it is shown and
            // coloured as balanced.
            lblLastClose.ForeColor = DifferenceColor(_summary.LastCloseDifference.GetValueOrDefault());
        }
        else
        {
            lblLastClose.Text = "Aún no hay Corte Z guardado para este día.";
            lblLastClose.ForeColor = UiTheme.Text;
        }

        lblStatus.Text = BuildStatusX(_summary);
        // Orange marks a summary with sales after the last Z close, meaning the live totals differ
        // from the snapshot.
        lblStatus.ForeColor = _summary.IsStale ? Color.DarkOrange : UiTheme.Text;
    }

    /// <summary>
    /// The blind step binds only the status line and writes no totals, so expected cash stays off
    /// screen until the reveal.
    /// </summary>
    private void BindCorteZBlind()
    {
        if (_summary == null)
        {
            return;
        }

        btnBack.Visible = false;
        // Restores the primary button's reveal wording and hides back, undoing what
        // BindCorteZReport changed.
        btnPrimary.Text = "Continuar";

        lblStatus.Text = BuildStatusZBlind(_summary);
        lblStatus.ForeColor = _summary.IsStale ? Color.DarkOrange : UiTheme.Text;
    }

    /// <summary>
    /// Fills the revealed Z report. It runs from LoadDay while _zRevealed is true, and directly
    /// from RevealZReport.
    /// </summary>
    private void BindCorteZReport()
    {
        if (_summary == null)
        {
            return;
        }

        lblOpeningReadonly.Text = $"Fondo inicial: {_summary.OpeningCash:C2}";
        BindLiveBreakdown(_summary);

        // Expected is recomputed here from its four parts. Example: float 500 + cash sales 1,200 +
        // entries 100 - exits 300 = 1,500; with 1,480 counted, the difference is -20 and is shown
        // as a shortage in red.
        var expected = _summary.OpeningCash + _summary.CashSales + _summary.CashEntries - _summary.CashExits;
        var counted = numCounted.Value;
        // The difference is declared minus expected, so positive means surplus and negative means
        // shortage, matching FormatDifferenceLine.
        var difference = counted - expected;

        lblExpected.Text = expected.ToString("C2");
        lblCountedReadonly.Text = counted.ToString("C2");
        ApplyDifferenceLabel(lblDifference, difference);

        var closed = _summary.ClosedAt.HasValue;
        btnBack.Visible = true;
        // The wording switches to update once the day already has a Z close, matching the
        // confirmation text in SaveCorteZ.
        btnPrimary.Text = closed ? "Actualizar Corte Z" : "Guardar Corte Z";

        lblStatus.Text = BuildStatusZReport(_summary);
        lblStatus.ForeColor = _summary.IsStale ? Color.DarkOrange : UiTheme.Text;
    }

    /// <summary>
    /// Shared by both modes. Every label it writes exists in both layouts, because each layout
    /// builds the sales and movements sections.
    /// </summary>
    private void BindLiveBreakdown(DailyCashSummary summary)
    {
        lblCash.Text = $"Ventas en efectivo: {summary.CashSales:C2}   ({TicketLabel(summary.CashTicketCount)})";
        lblCard.Text = $"Ventas en tarjeta: {summary.CardSales:C2}   ({TicketLabel(summary.CardTicketCount)})";
        lblTotal.Text = $"Total vendido: {summary.TotalSales:C2}";

        lblEntries.Text = $"Entradas: {summary.CashEntries:C2}";
        lblExits.Text = $"Salidas: {summary.CashExits:C2}";
        lblMovementsNet.Text = $"Neto movimientos: {summary.CashMovementsNet:C2}";
    }

    /// <summary>
    /// Outside Z mode or without a summary it does nothing. The first press reveals the report;
    /// later presses save.
    /// </summary>
    private void BtnPrimary_Click(object? sender, EventArgs e)
    {
        if (_mode != CashCutMode.Z || _summary == null)
        {
            return;
        }

        if (!_zRevealed)
        {
            RevealZReport();
            return;
        }

        SaveCorteZ();
    }

    /// <summary>
    /// Moves from the blind count to the report. It refuses with a warning when the day has no
    /// saved opening float, leaving the blind step on screen.
    /// </summary>
    private void RevealZReport()
    {
        if (_summary == null)
        {
            return;
        }

        if (!_summary.HasOpeningCash)
        {
            MessageBox.Show(
                "Guarda el fondo de caja (Corte X o al abrir el día) antes de hacer el Corte Z.",
                "Corte Z",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        // The flag is set before the refetch and bind, so any later LoadDay keeps binding the
        // report instead of the blind step.
        _zRevealed = true;
        if (_panelBlind != null)
        {
            _panelBlind.Visible = false;
        }

        if (_panelReport != null)
        {
            _panelReport.Visible = true;
        }

        // Fetched again so sales rung up during the count are included in the expected figure
        // being revealed.
        _summary = _getDailyCashSummaryUseCase.Execute(dtpDate.Value);
        BindCorteZReport();
    }

    /// <summary>
    /// Returns to the blind step and reloads; LoadDay then routes to BindCorteZBlind because the
    /// flag is already cleared.
    /// </summary>
    private void ResetZToBlind()
    {
        _zRevealed = false;
        if (_panelReport != null)
        {
            _panelReport.Visible = false;
        }

        if (_panelBlind != null)
        {
            _panelBlind.Visible = true;
        }

        LoadDay();
    }

    /// <summary>
    /// Saves or updates the Z snapshot with the declared count after a Yes confirmation, then
    /// reloads and reports the saved difference.
    /// </summary>
    private void SaveCorteZ()
    {
        if (_summary == null)
        {
            return;
        }

        // The opening float is checked against the current summary here as well, not only at the
        // reveal.
        if (!_summary.HasOpeningCash)
        {
            MessageBox.Show(
                "Guarda el fondo de caja antes de cerrar el día.",
                "Corte Z",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        // Closed status is read before saving, so both the confirmation and the final message say
        // update when a Z close already existed.
        var closed = _summary.ClosedAt.HasValue;
        var confirm = MessageBox.Show(
            closed
                ? "¿Actualizar el Corte Z con los montos actuales?"
                : "¿Guardar el Corte Z con el efectivo declarado? Puedes seguir cobrando y volver a cerrar.",
            "Corte Z",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        try
        {
            // If the close throws, control jumps to the catch below, so the reload, backup and
            // success message happen only after a successful save.
            var snapshot = _closeCashDayUseCase.Execute(dtpDate.Value, numCounted.Value);
            // Reloads while _zRevealed is still true, so the report is rebound with the post-save
            // totals.
            LoadDay();
            // Replaces the locally computed difference with the one from the saved snapshot, so
            // the label matches what was stored.
            ApplyDifferenceLabel(lblDifference, snapshot.Difference);
            // The backup call is made only when a backup service was supplied; nothing here waits
            // on its result before the message box appears.
            _cloudBackup?.EnqueueAndUploadAsync(_premiumLicenseId);

            MessageBox.Show(
                closed
                    ? "Corte Z actualizado. " + FormatDifferenceLine(snapshot.Difference)
                    : "Corte Z guardado. " + FormatDifferenceLine(snapshot.Difference),
                "Corte Z",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // A failure shows the exception message as a warning and leaves the report on screen
            // with its current values.
            MessageBox.Show(ex.Message, "Corte Z", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// X-mode handler: saves the float for the picked date, then reloads so the input, the lock
    /// state and the status reflect it.
    /// </summary>
    private void BtnSaveOpening_Click(object? sender, EventArgs e)
    {
        try
        {
            _saveOpeningCashUseCase.Execute(dtpDate.Value, numOpening.Value);
            LoadDay();
            // The prefix is added after LoadDay because BindCorteX overwrites the status text.
            lblStatus.Text = "Fondo guardado. " + lblStatus.Text;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Fondo de caja", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Without a Z close it explains the formula. With one it reports the close time and, when
    /// later sales exist, adds a warning that the totals shown are live.
    /// </summary>
    private static string BuildStatusX(DailyCashSummary summary)
    {
        // The property pattern binds closedAt only when ClosedAt has a value.
        if (summary.ClosedAt is not { } closedAt)
        {
            return "Corte X (consulta). Esperado = fondo + ventas en efectivo + entradas − salidas.";
        }

        var lastCloseNote = $"Último Corte Z: {closedAt:dd/MM/yyyy HH:mm}. Puedes seguir cobrando.";
        if (!summary.IsStale)
        {
            return lastCloseNote;
        }

        return $"Hay ventas posteriores al Corte Z de las {closedAt:HH:mm}. Los totales arriba son en vivo. {lastCloseNote}";
    }

    /// <summary>
    /// With an existing close it tells the user a recount can update it; otherwise it asks for the
    /// physical count only.
    /// </summary>
    private static string BuildStatusZBlind(DailyCashSummary summary)
    {
        if (summary.ClosedAt is { } closedAt)
        {
            return $"Ya hay un Corte Z ({closedAt:dd/MM HH:mm}). Puedes volver a contar y actualizar.";
        }

        return "Conteo ciego: ingresa solo el efectivo físico del cajón.";
    }

    /// <summary>
    /// The message changes from save to update when the day already has a Z close.
    /// </summary>
    private static string BuildStatusZReport(DailyCashSummary summary)
    {
        if (summary.ClosedAt is { } closedAt)
        {
            return $"Revisa el descuadre y actualiza el Corte Z (último: {closedAt:dd/MM HH:mm}).";
        }

        return "Revisa el descuadre y guarda el Corte Z. Puedes seguir cobrando después.";
    }

    /// <summary>
    /// Sets text and colour together so the two never disagree about balance, surplus or shortage.
    /// </summary>
    private static void ApplyDifferenceLabel(Label label, decimal difference)
    {
        label.Text = FormatDifferenceLine(difference);
        label.ForeColor = DifferenceColor(difference);
    }

    /// <summary>
    /// Zero prints as balanced with a formatted zero, and a surplus prints as it is. A shortage
    /// prints its absolute value so the word carries the sign: -20 gives Faltante followed by 20 in
    /// the current culture's currency format.
    /// </summary>
    private static string FormatDifferenceLine(decimal difference)
    {
        if (difference == 0)
        {
            return $"Cuadra  {0m:C2}";
        }

        if (difference > 0)
        {
            return $"Sobrante  {difference:C2}";
        }

        return $"Faltante  {Math.Abs(difference):C2}";
    }

    /// <summary>
    /// Colours follow the same three cases as the text: the theme's OK colour for balanced, the
    /// group-title colour for surplus and Firebrick for shortage.
    /// </summary>
    private static Color DifferenceColor(decimal difference)
    {
        if (difference == 0)
        {
            return UiTheme.StatusOk;
        }

        if (difference > 0)
        {
            return UiTheme.GroupTitle;
        }

        return Color.Firebrick;
    }

    /// <summary>
    /// Singular only for exactly one ticket; zero and every other count use the plural.
    /// </summary>
    private static string TicketLabel(int count) =>
        count == 1 ? "1 ticket" : $"{count} tickets";

    /// <summary>
    /// Bounds match CreateMoneyInput's range, so the result can always be assigned to the opening
    /// input.
    /// </summary>
    private static decimal ClampMoney(decimal amount)
    {
        if (amount < 0)
        {
            return 0;
        }

        if (amount > 9_999_999.99m)
        {
            return 9_999_999.99m;
        }

        return amount;
    }

    /// <summary>
    /// Shared by the opening and counted inputs. Minimum 0 means neither value sent to the use
    /// cases can be negative, and two decimals match the C2 display.
    /// </summary>
    private static NumericUpDown CreateMoneyInput()
    {
        return new NumericUpDown
        {
            DecimalPlaces = 2,
            Maximum = 9_999_999.99m,
            Minimum = 0,
            ThousandsSeparator = true,
            Dock = DockStyle.Fill,
            TextAlign = HorizontalAlignment.Right,
            Font = UiTheme.Ui
        };
    }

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
