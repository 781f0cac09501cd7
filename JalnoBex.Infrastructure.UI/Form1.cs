/*
 * Runs the counter screen, built entirely in code. It searches the catalog as the user types or
 * scans, and keeps up to five carts. Only the active cart is drawn in the cart grid; the others
 * wait as line snapshots. The constructor builds every repository, use case, settings store and
 * backup service over one shared SqliteDbContext. Menus, toolbar buttons and function keys all end
 * in methods that check the user's permission first. Checkout reprices the active grid, records
 * the sale, prints a ticket and empties that cart. First show and closing run the seeding,
 * opening-cash and backup steps.
 */
using JalnoBex.Application;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using JalnoBex.Domain;
using JalnoBex.Infrastructure.Persistence;
using JalnoBex.Infrastructure.UI.Printing;
using JalnoBex.Licensing;

namespace JalnoBex.Infrastructure.UI
{
    public partial class Form1 : Form
    {
        private TextBox txtBuscador;
        private ToolStripButton btnOpenAddProduct;
        private DataGridView dgvSearch;
        private DataGridView dgvCart;
        private TabControl tabsCarts;
        private Label lblTotal;
        private Label lblCartSummary;
        private ToolStripStatusLabel lblStatus;
        private Button btnCheckout;
        private Button btnPlus;
        private Button btnMinus;
        private Button btnClearCart;
        private Button btnNewCart;
        private Button btnCloseCart;
        private ToolStripButton btnViewSales;
        private ToolStripButton btnGrossProfit;
        private ToolStripButton btnReports;
        private ToolStripButton btnPurchaseSuggestion;
        private ToolStripButton btnCashCloseX;
        private ToolStripButton btnCashCloseZ;
        private ToolStripButton btnCashMovements;
        private ToolStripButton btnKardex;
        private ToolStripButton btnInventory;
        private ToolStripButton btnImportCsv;
        private ToolStripButton btnHideInventory;
        private ToolStripButton btnBusiness;
        private ToolStripButton btnPeripherals;
        private ToolStripButton btnUsers;
        private ToolStripMenuItem mnuSales;
        private ToolStripMenuItem mnuProfit;
        private ToolStripMenuItem mnuReports;
        private ToolStripMenuItem mnuSuggestion;
        private ToolStripMenuItem mnuCashX;
        private ToolStripMenuItem mnuCashZ;
        private ToolStripMenuItem mnuCashMovements;
        private ToolStripMenuItem mnuImport;
        private ToolStripMenuItem mnuBusiness;
        private ToolStripMenuItem mnuPeripherals;
        private ToolStripMenuItem mnuUsers;
        private ToolStripMenuItem mnuProducts;
        private ToolStripMenuItem mnuRegisterProduct;
        private ToolStripMenuItem mnuSuggestionProducts;
        private ToolStripMenuItem mnuInventory;
        private ToolStripMenuItem mnuKardex;
        private ToolStripMenuItem mnuHideInventory;
        private ToolStripMenuItem mnuSale;
        private ToolStripMenuItem mnuEditProduct;
        private ToolStripMenuItem mnuAuditProduct;
        private ToolStripMenuItem mnuKardexProduct;
        private ToolStripMenuItem mnuHideProduct;
        private ToolStripStatusLabel lblSignedIn;
        private ToolStripStatusLabel lblStockAlerts;
        private ToolStripStatusLabel lblLicense;
        private ToolStripLabel lblBrand;
        private ToolStripLabel lblBrandName;
        private ToolStripLabel lblBrandDivider;
        private ToolStripLabel lblBusinessLogo;
        private ToolStripLabel lblBusinessName;
        /// <summary>
        /// Scaled copy of the business logo shown in the toolbar. RefreshBrand owns it and disposes
        /// the previous bitmap whenever it replaces it.
        /// </summary>
        private Image _businessLogo;

        /// <summary>
        /// One entry per cart tab, in the same order as tabsCarts.TabPages, so index i names both
        /// the session and its tab. Only the active session's lines are shown in dgvCart; the
        /// others are kept as snapshots until they are switched back in.
        /// </summary>
        private readonly List<CartSession> _cartSessions = new List<CartSession>();
        /// <summary>
        /// Index into _cartSessions of the cart currently drawn in dgvCart. ActiveSession reads
        /// through it, so it must stay within the list's bounds whenever a session is removed.
        /// </summary>
        private int _activeSessionIndex;
        /// <summary>
        /// Source of cart labels, and it only ever grows. After opening Venta 1 and Venta 2 and
        /// then closing Venta 2, the next new cart is labelled Venta 3, not Venta 2.
        /// </summary>
        private int _nextCartNumber = 1;
        /// <summary>Most carts the counter keeps open at once.</summary>
        private const int MaxCartSessions = 5;
        /// <summary>
        /// Set while tabs are added, removed or selected from code. TabsCarts_SelectedIndexChanged
        /// then ignores those changes instead of starting a second, nested cart switch.
        /// </summary>
        private bool _suppressTabEvents;
        /// <summary>
        /// Makes the first-show work in Form1_Shown run only once, even if the Shown event fires
        /// again.
        /// </summary>
        private bool _firstShowDone;

        private readonly SqliteDbContext _dbContext;
        private readonly SqliteProductRepository _productRepository;
        private readonly LocalSubscriptionService _subscriptionService;
        private readonly AddProductUseCase _addProductUseCase;
        private readonly SearchProductsUseCase _searchProductsUseCase;
        private readonly ProcessSaleUseCase _processSaleUseCase;
        private readonly GetDailyCashSummaryUseCase _getDailyCashSummaryUseCase;
        private readonly GetGrossProfitSummaryUseCase _getGrossProfitSummaryUseCase;
        private readonly ReportsUseCase _reportsUseCase;
        private readonly GetReorderSuggestionsUseCase _getReorderSuggestionsUseCase;
        private readonly ListInventoryUseCase _listInventoryUseCase;
        private readonly SaveOpeningCashUseCase _saveOpeningCashUseCase;
        private readonly CloseCashDayUseCase _closeCashDayUseCase;
        private readonly GetCashMovementsUseCase _getCashMovementsUseCase;
        private readonly RegisterCashMovementUseCase _registerCashMovementUseCase;
        private readonly GetStockMovementsUseCase _getStockMovementsUseCase;
        private readonly UpdateProductUseCase _updateProductUseCase;
        private ContextMenuStrip cmsSearchMenu;
        private readonly ImportProductsUseCase _importProductsUseCase;
        private readonly AdjustStockUseCase _adjustStockUseCase;
        private readonly DeactivateProductUseCase _deactivateProductUseCase;
        private readonly string[] _startupArgs;
        private readonly SqliteAppSettingsStore _appSettings;
        private readonly CloudBackupService _cloudBackup;
        private readonly LocalBackupService _localBackup;
        /// <summary>
        /// Ticks every 60,000 ms (one minute) on the UI thread. Each tick only asks the local
        /// backup service whether a backup is due.
        /// </summary>
        private readonly System.Windows.Forms.Timer _backupTimer;
        private readonly PrintSaleTicketUseCase _printSaleTicketUseCase;
        /// <summary>
        /// Present only while a serial-port scanner is open. ApplySerialScanner creates it, and
        /// StopSerialScanner disposes it and sets it back to null.
        /// </summary>
        private SerialBarcodeScanner? _serialScanner;
        /// <summary>
        /// Last code accepted by ApplyScannedCode. TryKeepLatestScan compares new search text
        /// against it to spot a second scan appended to the first.
        /// </summary>
        private string? _lastScanCode;
        /// <summary>
        /// Total of the active cart's subtotals. CalculateTotal recomputes it, and checkout passes
        /// it to the payment dialog as the amount due.
        /// </summary>
        private decimal _saleTotal;
        /// <summary>
        /// Signed-in user whose permissions decide what ApplyAccess shows and what Allow lets
        /// through.
        /// </summary>
        private readonly User _currentUser;

        /// <summary>True cuando el usuario cerró sesión y debe volver al login.</summary>
        public bool SessionEnded { get; private set; }

        /// <summary>
        /// Order matters here: every service field is assigned before InicializarComponentes runs,
        /// because building the toolbar and status bar already reads the settings store and the
        /// subscription service. All repositories and use cases share the single SqliteDbContext
        /// created here. A null argument list becomes an empty array, so ResolveSeedChoice can scan
        /// it without checks.
        /// </summary>
        public Form1(string[] startupArgs, LocalSubscriptionService subscription, User currentUser)
        {
            _startupArgs = startupArgs ?? Array.Empty<string>();
            _currentUser = currentUser;
            _dbContext = new SqliteDbContext();
            _productRepository = new SqliteProductRepository(_dbContext);
            _subscriptionService = subscription;
            _addProductUseCase = new AddProductUseCase(_productRepository, _subscriptionService);
            _searchProductsUseCase = new SearchProductsUseCase(_productRepository);
            _processSaleUseCase = new ProcessSaleUseCase(_productRepository);
            _getDailyCashSummaryUseCase = new GetDailyCashSummaryUseCase(_productRepository);
            _getGrossProfitSummaryUseCase = new GetGrossProfitSummaryUseCase(_productRepository);
            _reportsUseCase = new ReportsUseCase(new SqliteReportReader(_dbContext));
            _getReorderSuggestionsUseCase = new GetReorderSuggestionsUseCase(_productRepository);
            _listInventoryUseCase = new ListInventoryUseCase(_productRepository);
            _saveOpeningCashUseCase = new SaveOpeningCashUseCase(_productRepository);
            _closeCashDayUseCase = new CloseCashDayUseCase(_productRepository);
            _getCashMovementsUseCase = new GetCashMovementsUseCase(_productRepository);
            _registerCashMovementUseCase = new RegisterCashMovementUseCase(_productRepository);
            _getStockMovementsUseCase = new GetStockMovementsUseCase(_productRepository);
            _updateProductUseCase = new UpdateProductUseCase(_productRepository);
            _importProductsUseCase = new ImportProductsUseCase(_productRepository, _subscriptionService);
            _adjustStockUseCase = new AdjustStockUseCase(_productRepository);
            _deactivateProductUseCase = new DeactivateProductUseCase(_productRepository);
            _appSettings = new SqliteAppSettingsStore(_dbContext);
            _cloudBackup = new CloudBackupService(_dbContext, new UnconfiguredCloudBackupStore());
            _localBackup = new LocalBackupService(_dbContext, _appSettings);
            _backupTimer = new System.Windows.Forms.Timer { Interval = 60_000 };
            _backupTimer.Tick += (_, _) => RunScheduledBackup();
            _printSaleTicketUseCase = new PrintSaleTicketUseCase();

            var version = typeof(Program).Assembly.GetName().Version;
            var versionLabel = version == null ? "" : " v" + version.ToString(3);
            Text = "Posly - Punto de Venta" + versionLabel;
            StartPosition = FormStartPosition.CenterScreen;
            // A borderless, maximised window covers the screen. The Escape key in Form1_KeyDown
            // and the exit and logout menu items are the ways out.
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            Icon = Branding.AppIcon;
            // KeyPreview lets Form1_KeyDown see F5–F8 and Escape before the focused control does.
            // The shortcuts therefore work while the search box or a grid has focus.
            KeyPreview = true;
            KeyDown += Form1_KeyDown;
            FormClosing += Form1_FormClosing;
            Shown += Form1_Shown;
            
            InicializarComponentes();
            // Runs after the status bar exists. Before that, lblLicense is null and the call would
            // return without doing anything.
            RefreshLicenseStatus();
        }

        /// <summary>
        /// Builds the window, then puts the screen into its starting state. The steps after the
        /// layout depend on it. SetupSearchContextMenu needs dgvSearch, and ApplyAccess needs the
        /// context menu items it enables. CalculateTotal needs the cart grid, its labels and the
        /// first cart session, which is created while the bottom section is built.
        /// </summary>
        private void InicializarComponentes()
        {
            MenuStrip menu = CreateMenuStrip();
            ToolStrip toolbar = CreateToolbar();

            var posContent = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(8, 6, 8, 4),
                BackColor = UiTheme.WindowBg
            };
            // A fixed 120-pixel search strip goes on top. The remaining height is split 55/45
            // between catalog results and the cart.
            posContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 120F));
            posContent.RowStyles.Add(new RowStyle(SizeType.Percent, 55F));
            posContent.RowStyles.Add(new RowStyle(SizeType.Percent, 45F));
            posContent.Controls.Add(CreateTopSection(), 0, 0);
            posContent.Controls.Add(CreateMiddleSection(), 0, 1);
            posContent.Controls.Add(CreateBottomSection(), 0, 2);

            StatusStrip statusBar = CreateStatusBar();

            // The fill panel is added first and the status bar last. Docked controls later in the
            // collection are laid out first, so the status bar takes the bottom edge and the menu
            // and toolbar take the top. posContent then fills what is left, and reordering these
            // calls changes that stacking.
            Controls.Add(posContent);
            Controls.Add(toolbar);
            Controls.Add(menu);
            Controls.Add(statusBar);

            // Context menu para la tabla de resultados (clic derecho)
            SetupSearchContextMenu();

            CalculateTotal();
            RefreshStockAlerts();
            ApplyAccess();
            // notifyOnError is false at startup. A missing or busy serial port then only changes
            // the status text, with no message box before the window is shown.
            ApplySerialScanner(notifyOnError: false);
            // Focus goes to the search box so a keyboard-mode scanner types straight into it.
            txtBuscador.Focus();
        }

        /// <summary>
        /// Creates the menu bar and stores the items that ApplyAccess later hides. The Venta menu's
        /// own items are not kept in fields, because ApplyAccess hides that whole menu at once.
        /// Many items lead to the same methods as toolbar buttons and function keys, and each of
        /// those methods repeats its own permission check.
        /// </summary>
        private MenuStrip CreateMenuStrip()
        {
            var menu = new MenuStrip
            {
                Font = UiTheme.Ui,
                BackColor = UiTheme.PanelBg
            };

            var mnuFile = new ToolStripMenuItem("&Archivo");
            mnuSales = new ToolStripMenuItem("Ver &Ventas...", null, (_, _) => OpenSales());
            mnuProfit = new ToolStripMenuItem("&Utilidad bruta / ganancia neta...", null, (_, _) => OpenGrossProfitReport());
            mnuReports = new ToolStripMenuItem("&Reportes", null, (_, _) => OpenReports());
            mnuSuggestion = new ToolStripMenuItem("&Sugerido de compra...", null, (_, _) => OpenPurchaseSuggestion());
            mnuCashX = new ToolStripMenuItem("Corte &X (estado de caja)...", null, (_, _) => OpenCashClose(CashCutMode.X));
            mnuCashZ = new ToolStripMenuItem("Corte &Z (cierre)...", null, (_, _) => OpenCashClose(CashCutMode.Z));
            mnuCashMovements = new ToolStripMenuItem("&Movimientos de caja...", null, (_, _) => OpenCashMovements());
            mnuImport = new ToolStripMenuItem("&Importar productos (CSV)...", null, BtnImportCsv_Click);
            mnuBusiness = new ToolStripMenuItem("&Datos del negocio...", null, (_, _) => OpenBusinessProfile());
            mnuPeripherals = new ToolStripMenuItem("&Periféricos e impresión...", null, (_, _) => OpenPeripherals());
            mnuUsers = new ToolStripMenuItem("&Usuarios...", null, (_, _) => OpenUsers());
            // Logout closes the form with SessionEnded set, while Salir closes it with
            // SessionEnded left false. Both paths run Form1_FormClosing and its backups.
            var mnuLogout = new ToolStripMenuItem("Cerrar &sesión", null, (_, _) => Logout());
            var mnuExit = new ToolStripMenuItem("&Salir", null, (_, _) => Close());
            mnuFile.DropDownItems.AddRange(new ToolStripItem[] { mnuSales, mnuProfit, mnuSuggestion, mnuCashX, mnuCashZ, mnuCashMovements, mnuImport, mnuBusiness, mnuPeripherals, mnuUsers, new ToolStripSeparator(), mnuLogout, mnuExit });

            mnuProducts = new ToolStripMenuItem("&Productos");
            mnuRegisterProduct = new ToolStripMenuItem("&Registrar producto...", null, BtnOpenAddProduct_Click);
            // The purchase suggestion appears both under Archivo and under Productos, and
            // ApplyAccess hides both copies together.
            mnuSuggestionProducts = new ToolStripMenuItem("Sugerido de &compra...", null, (_, _) => OpenPurchaseSuggestion());
            mnuInventory = new ToolStripMenuItem("&Inventario (F8)...", null, (_, _) => OpenInventory());
            mnuKardex = new ToolStripMenuItem("&Historial de movimientos (Kárdex)...", null, (_, _) => OpenKardex());
            mnuHideInventory = new ToolStripMenuItem("&Ocultar todo el inventario...", null, (_, _) => HideAllInventory());
            mnuProducts.DropDownItems.Add(mnuRegisterProduct);
            mnuProducts.DropDownItems.Add(mnuSuggestionProducts);
            mnuProducts.DropDownItems.Add(mnuInventory);
            mnuProducts.DropDownItems.Add(mnuKardex);
            mnuProducts.DropDownItems.Add(new ToolStripSeparator());
            mnuProducts.DropDownItems.Add(mnuHideInventory);

            mnuSale = new ToolStripMenuItem("&Venta");
            mnuSale.DropDownItems.Add(new ToolStripMenuItem("&Cobrar (F5)", null, BtnCheckout_Click));
            mnuSale.DropDownItems.Add(new ToolStripMenuItem("&Vaciar carrito", null, BtnClearCart_Click));
            mnuSale.DropDownItems.Add(new ToolStripSeparator());
            mnuSale.DropDownItems.Add(new ToolStripMenuItem("&Siguiente carrito (F6)", null, (_, _) => CycleToNextCart()));
            mnuSale.DropDownItems.Add(new ToolStripMenuItem("&Nueva venta (F7)", null, (_, _) => CreateNewCartSession()));
            mnuSale.DropDownItems.Add(new ToolStripMenuItem("Cerrar venta actual", null, (_, _) => CloseActiveCartSession()));

            // mnuReports is a top-level item with its own click handler and no drop-down.
            menu.Items.AddRange(new ToolStripItem[] { mnuFile, mnuProducts, mnuSale, mnuReports });
            return menu;
        }

        /// <summary>
        /// Builds the toolbar buttons and brand labels. The business logo, divider and name labels
        /// start hidden, and RefreshBrand at the end decides which of them to show. That call needs
        /// _appSettings, which the constructor has already assigned.
        /// </summary>
        private ToolStrip CreateToolbar()
        {
            var toolbar = new ToolStrip
            {
                GripStyle = ToolStripGripStyle.Hidden,
                ImageScalingSize = new Size(24, 24),
                Font = UiTheme.Toolbar,
                BackColor = UiTheme.PanelBg,
                Padding = new Padding(4, 2, 4, 2),
                Height = 56,
                RenderMode = ToolStripRenderMode.System
            };

            btnViewSales = CreateToolItem("Ver Ventas", UiIcons.Sales());
            btnViewSales.Click += (_, _) => OpenSales();

            btnGrossProfit = CreateToolItem("Utilidad", UiIcons.GrossProfit());
            btnGrossProfit.Click += (_, _) => OpenGrossProfitReport();

            btnReports = CreateToolItem("Reportes", UiIcons.Sales());
            btnReports.Click += (_, _) => OpenReports();

            btnPurchaseSuggestion = CreateToolItem("Sugerido", UiIcons.Reorder());
            btnPurchaseSuggestion.Click += (_, _) => OpenPurchaseSuggestion();

            btnCashCloseX = CreateToolItem("Corte X", UiIcons.CashClose());
            btnCashCloseX.Click += (_, _) => OpenCashClose(CashCutMode.X);

            btnCashCloseZ = CreateToolItem("Corte Z", UiIcons.CashClose());
            btnCashCloseZ.Click += (_, _) => OpenCashClose(CashCutMode.Z);

            btnCashMovements = CreateToolItem("Movimientos", UiIcons.CashMovements());
            btnCashMovements.Click += (_, _) => OpenCashMovements();

            btnKardex = CreateToolItem("Kárdex", UiIcons.Kardex());
            btnKardex.Click += (_, _) => OpenKardex();

            btnInventory = CreateToolItem("Inventario", UiIcons.Kardex());
            btnInventory.Click += (_, _) => OpenInventory();

            btnImportCsv = CreateToolItem("Importar CSV", UiIcons.Import());
            btnImportCsv.Click += BtnImportCsv_Click;

            btnOpenAddProduct = CreateToolItem("Registrar", UiIcons.AddProduct());
            btnOpenAddProduct.Click += BtnOpenAddProduct_Click;

            btnHideInventory = CreateToolItem("Ocultar inventario", UiIcons.Clear(20));
            btnHideInventory.Click += (_, _) => HideAllInventory();

            btnBusiness = CreateToolItem("Negocio", UiIcons.Business());
            btnBusiness.Click += (_, _) => OpenBusinessProfile();

            btnPeripherals = CreateToolItem("Periféricos", UiIcons.Printer());
            btnPeripherals.Click += (_, _) => OpenPeripherals();

            btnUsers = CreateToolItem("Usuarios", UiIcons.Sales());
            btnUsers.Click += (_, _) => OpenUsers();

            // Fixed 48×48 slot with no image scaling, so the brand logo is drawn at its own size.
            lblBrand = new ToolStripLabel
            {
                Image = Branding.ToolbarLogo,
                DisplayStyle = ToolStripItemDisplayStyle.Image,
                ImageScaling = ToolStripItemImageScaling.None,
                AutoSize = false,
                Size = new Size(48, 48),
                Margin = new Padding(12, 0, 2, 0),
                Text = string.Empty
            };

            lblBrandName = new ToolStripLabel("POSLY")
            {
                Font = new Font("Tahoma", 11f, FontStyle.Bold),
                ForeColor = UiTheme.GroupTitle,
                Margin = new Padding(0, 0, 4, 0),
                TextAlign = ContentAlignment.MiddleLeft
            };

            lblBrandDivider = new ToolStripLabel("|")
            {
                Font = new Font("Tahoma", 11f, FontStyle.Bold),
                ForeColor = UiTheme.GroupTitle,
                Margin = new Padding(4, 0, 4, 0),
                Visible = false
            };

            // 40×40 slot for the business logo. RefreshBrand fills it with a 36×36 bitmap, leaving
            // a small margin.
            lblBusinessLogo = new ToolStripLabel
            {
                DisplayStyle = ToolStripItemDisplayStyle.Image,
                ImageScaling = ToolStripItemImageScaling.None,
                AutoSize = false,
                Size = new Size(40, 40),
                Margin = new Padding(4, 0, 4, 0),
                Visible = false
            };

            lblBusinessName = new ToolStripLabel
            {
                Font = new Font("Tahoma", 11f, FontStyle.Bold),
                ForeColor = UiTheme.GroupTitle,
                Margin = new Padding(2, 0, 8, 0),
                Visible = false
            };

            toolbar.Items.AddRange(new ToolStripItem[]
            {
                btnViewSales,
                btnReports,
                btnGrossProfit,
                btnPurchaseSuggestion,
                btnCashCloseX,
                btnCashCloseZ,
                btnCashMovements,
                btnKardex,
                btnInventory,
                btnImportCsv,
                btnOpenAddProduct,
                btnHideInventory,
                btnBusiness,
                btnPeripherals,
                btnUsers,
                new ToolStripSeparator(),
                lblBrand,
                lblBrandName,
                lblBrandDivider,
                lblBusinessLogo,
                lblBusinessName
            });

            RefreshBrand();

            return toolbar;
        }

        /// <summary>
        /// Shared look of toolbar buttons: icon above text, auto-sized to the label.
        /// </summary>
        private static ToolStripButton CreateToolItem(string text, Image icon)
        {
            return new ToolStripButton
            {
                Text = text,
                Image = icon,
                DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
                TextImageRelation = TextImageRelation.ImageAboveText,
                AutoSize = true,
                Padding = new Padding(8, 2, 8, 2)
            };
        }

        /// <summary>
        /// Search row, split 70 % search box and 30 % help text. Every text change fires
        /// TxtBuscador_TextChanged, and Enter goes through TxtBuscador_KeyDown to the scan
        /// handling.
        /// </summary>
        private TableLayoutPanel CreateTopSection()
        {
            var topSection = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 0, 0, 6),
                BackColor = UiTheme.WindowBg
            };
            topSection.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70F));
            topSection.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));

            var groupSearch = UiHelp.CreateGroupBox(
                "Búsqueda de producto",
                "Busca por nombre o escanea código de barras.\n\n• Enter con un solo resultado: añade al carrito.\n• Doble clic: añade al carrito.\n• Clic derecho: editar producto, auditar stock o ver Kárdex.",
                new Padding(0, 0, 6, 0));
            txtBuscador = new TextBox
            {
                Dock = DockStyle.Fill,
                Font = UiTheme.Search,
                ForeColor = UiTheme.Text,
                PlaceholderText = "Busque o escanee producto..."
            };
            txtBuscador.TextChanged += TxtBuscador_TextChanged;
            txtBuscador.KeyDown += TxtBuscador_KeyDown;
            var searchContent = CreateContentPanel();
            searchContent.Controls.Add(txtBuscador);
            groupSearch.Controls.Add(searchContent);

            var groupHelp = UiHelp.CreateGroupBox("Indicaciones", null, new Padding(6, 0, 0, 0));
            var lblHelp = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                BackColor = UiTheme.PanelBg,
                ForeColor = UiTheme.Text,
                Font = UiTheme.Ui,
                TextAlign = ContentAlignment.TopLeft,
                Text = "• Doble clic: añadir al carrito\r\n• Clic derecho: editar / auditar stock\r\n• Enter: 1 resultado; suma al carrito si el escáner lo tiene activo\r\n• F5: cobrar venta",
                Padding = new Padding(6, 4, 4, 4)
            };
            var helpContent = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4, 8, 4, 4), BackColor = UiTheme.PanelBg };
            helpContent.Controls.Add(lblHelp);
            groupHelp.Controls.Add(helpContent);

            topSection.Controls.Add(groupSearch, 0, 0);
            topSection.Controls.Add(groupHelp, 1, 0);
            return topSection;
        }

        /// <summary>
        /// Results row, split 78 % catalog grid and 22 % sale summary. The grid's column names are
        /// the keys CellText uses later, so renaming a column here breaks every lookup by name.
        /// </summary>
        private TableLayoutPanel CreateMiddleSection()
        {
            var resultSection = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 0, 0, 6),
                BackColor = UiTheme.WindowBg
            };
            resultSection.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 78F));
            resultSection.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22F));

            var groupResults = UiHelp.CreateGroupBox(
                "Resultados del catálogo",
                "Resultados del catálogo según la búsqueda.\n\n• Muestra código, descripción, precio y stock.\n• El stock se descuenta al confirmar la venta, no al añadir al carrito.\n• Amarillo: stock bajo el mínimo. Rojo: agotado.",
                new Padding(0, 0, 6, 0));
            dgvSearch = CreateGrid();
            // The photo column is added before the named columns, so it is column 0. Every
            // Rows.Add on this grid must pass the image value first.
            ProductImages.AddPhotoColumn(dgvSearch);
            dgvSearch.Columns.Add("Barcode", "Código");
            dgvSearch.Columns.Add("Name", "Descripción");
            dgvSearch.Columns.Add("Price", "Precio");
            dgvSearch.Columns.Add("Stock", "Stock");
            // Double-click adds the current row to the active cart through AddToCart.
            dgvSearch.DoubleClick += DgvSearch_DoubleClick;
            var gridContent = CreateContentPanel();
            gridContent.Controls.Add(dgvSearch);
            groupResults.Controls.Add(gridContent);

            var groupTotal = UiHelp.CreateGroupBox(
                "Resumen de venta",
                "Resumen de la venta activa: artículos, líneas y total.\n\n• F5 abre el cobro.\n• Puedes tener varias ventas (pestañas) en paralelo.",
                new Padding(6, 0, 0, 0));
            var totalLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(8, 14, 8, 8),
                BackColor = UiTheme.PanelBg
            };
            totalLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            totalLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            totalLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));

            // Initial text only. CalculateTotal replaces it with the cart label, summed quantity
            // and line count.
            lblCartSummary = new Label
            {
                Text = "Artículos: 0\nLíneas: 0",
                Dock = DockStyle.Fill,
                Font = UiTheme.Ui,
                ForeColor = UiTheme.Text,
                BackColor = UiTheme.PanelBg,
                Margin = new Padding(0)
            };

            lblTotal = new Label
            {
                Text = "TOTAL\n$0.00",
                Dock = DockStyle.Fill,
                Font = UiTheme.TotalFont,
                ForeColor = UiTheme.Total,
                BackColor = UiTheme.PanelBg,
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(0)
            };
            totalLayout.Controls.Add(lblCartSummary, 0, 0);
            totalLayout.Controls.Add(lblTotal, 0, 1);
            totalLayout.Controls.Add(new Label
            {
                Text = "Atajo: F5",
                Dock = DockStyle.Fill,
                Font = UiTheme.Ui,
                ForeColor = Color.DimGray,
                BackColor = UiTheme.PanelBg,
                TextAlign = ContentAlignment.BottomCenter
            }, 0, 2);

            groupTotal.Controls.Add(totalLayout);
            resultSection.Controls.Add(groupResults, 0, 0);
            resultSection.Controls.Add(groupTotal, 1, 0);
            return resultSection;
        }

        /// <summary>
        /// Cart row: tab strip and cart grid on the left, action buttons on the right. The first
        /// cart session is created here, right after tabsCarts exists, because later code reads
        /// ActiveSession and expects at least one session.
        /// </summary>
        private TableLayoutPanel CreateBottomSection()
        {
            var bottomSection = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0),
                BackColor = UiTheme.WindowBg
            };
            bottomSection.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 78F));
            bottomSection.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22F));

            var groupCart = UiHelp.CreateGroupBox(
                "Carrito de compra actual",
                "Productos de la venta actual.\n\n• +/- ajustan cantidad.\n• Vaciar limpia solo este carrito.\n• Nueva venta / pestañas permiten atender otro cliente sin perder el actual.",
                new Padding(0, 0, 6, 0));

            var cartLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                BackColor = UiTheme.PanelBg
            };
            cartLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            cartLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            tabsCarts = new TabControl
            {
                Dock = DockStyle.Fill,
                Font = UiTheme.Ui,
                Appearance = TabAppearance.Normal,
                SizeMode = TabSizeMode.Normal,
                Padding = new Point(12, 4)
            };
            // Fires for user clicks and for selection set from code. The handler relies on
            // _suppressTabEvents to tell the two apart.
            tabsCarts.SelectedIndexChanged += TabsCarts_SelectedIndexChanged;

            // Right-click on the tab strip acts on the active cart, not on the tab under the
            // pointer.
            var tabsMenu = new ContextMenuStrip { Font = UiTheme.Ui };
            tabsMenu.Items.Add("Cerrar venta", null, (_, _) => CloseActiveCartSession());
            tabsMenu.Items.Add("Nueva venta (F7)", null, (_, _) => CreateNewCartSession());
            tabsCarts.ContextMenuStrip = tabsMenu;

            // The cart grid repeats the search grid's first columns and adds Qty and Subtotal. Qty
            // holds text produced by FormatCartQty, and other code reads it back with
            // Convert.ToDecimal.
            dgvCart = CreateGrid();
            ProductImages.AddPhotoColumn(dgvCart);
            dgvCart.Columns.Add("Barcode", "Código");
            dgvCart.Columns.Add("Name", "Producto");
            dgvCart.Columns.Add("Price", "Precio");
            dgvCart.Columns.Add("Qty", "Cant.");
            dgvCart.Columns.Add("Subtotal", "Subtotal");
            var cartContent = CreateContentPanel();
            cartContent.Controls.Add(dgvCart);
            cartLayout.Controls.Add(tabsCarts, 0, 0);
            cartLayout.Controls.Add(cartContent, 0, 1);

            groupCart.Controls.Add(cartLayout);

            EnsureInitialCartSession();

            var groupActions = UiHelp.CreateGroupBox(
                "Acciones",
                "Acciones rápidas del mostrador.\n\n• Cobrar (F5): abre el pago de la venta activa.\n• Vaciar: quita todos los renglones del carrito actual.\n• Nueva / cerrar venta: administra pestañas de carrito.\n• Inventario (F8): consulta existencias sin agregar al carrito.",
                new Padding(6, 0, 0, 0));
            // Eleven rows: a section title, three line buttons and a divider, then a second title
            // with two cart buttons. After those come a stretching filler, a one-pixel divider and
            // the tall checkout button. The RowStyles below must stay in step with the row indexes
            // used in Controls.Add.
            var actionLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 11,
                Padding = new Padding(4, 8, 4, 4),
                BackColor = UiTheme.PanelBg
            };
            // Línea del carrito
            actionLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
            actionLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            actionLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            actionLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            actionLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 10F));
            // Ventas en espera
            actionLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
            actionLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            actionLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            // Relleno + cobrar
            actionLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            actionLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 1F));
            actionLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));

            btnPlus = CreateActionButton("Añadir 1", UiIcons.Plus());
            btnPlus.Click += BtnPlus_Click;
            btnMinus = CreateActionButton("Quitar 1", UiIcons.Minus());
            btnMinus.Click += BtnMinus_Click;
            btnClearCart = CreateActionButton("Vaciar carrito", UiIcons.Clear());
            btnClearCart.Click += BtnClearCart_Click;
            btnNewCart = CreateActionButton("Nueva venta (F7)", UiIcons.NewSale());
            btnNewCart.Click += (_, _) => CreateNewCartSession();
            btnCloseCart = CreateActionButton("Cerrar venta", UiIcons.CloseSale());
            btnCloseCart.Click += (_, _) => CloseActiveCartSession();
            // Checkout is bold and sits in the bottom row, so the filler above pushes it to the
            // lower edge of the panel.
            btnCheckout = CreateActionButton("Cobrar venta (F5)", UiIcons.Checkout(22));
            btnCheckout.Font = UiTheme.UiBold;
            btnCheckout.Click += BtnCheckout_Click;

            actionLayout.Controls.Add(CreateActionSectionLabel("Línea del carrito"), 0, 0);
            actionLayout.Controls.Add(btnPlus, 0, 1);
            actionLayout.Controls.Add(btnMinus, 0, 2);
            actionLayout.Controls.Add(btnClearCart, 0, 3);
            actionLayout.Controls.Add(CreateActionDivider(), 0, 4);
            actionLayout.Controls.Add(CreateActionSectionLabel("Ventas en espera"), 0, 5);
            actionLayout.Controls.Add(btnNewCart, 0, 6);
            actionLayout.Controls.Add(btnCloseCart, 0, 7);
            actionLayout.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.PanelBg }, 0, 8);
            actionLayout.Controls.Add(CreateActionDivider(), 0, 9);
            actionLayout.Controls.Add(btnCheckout, 0, 10);

            groupActions.Controls.Add(actionLayout);

            bottomSection.Controls.Add(groupCart, 0, 0);
            bottomSection.Controls.Add(groupActions, 1, 0);
            return bottomSection;
        }

        /// <summary>
        /// Builds the status bar. lblStatus springs to take all free width, so messages from
        /// SetStatus push the other labels to the right edge. The stock-alert label stays hidden
        /// until RefreshStockAlerts finds something. Both it and the licence label act as links
        /// that open their dialogs.
        /// </summary>
        private StatusStrip CreateStatusBar()
        {
            var statusBar = new StatusStrip
            {
                BackColor = SystemColors.Control,
                Font = UiTheme.Ui,
                SizingGrip = true
            };
            lblStatus = new ToolStripStatusLabel("Listo")
            {
                Spring = true,
                TextAlign = ContentAlignment.MiddleLeft
            };
            lblStockAlerts = new ToolStripStatusLabel("")
            {
                IsLink = true,
                LinkBehavior = LinkBehavior.HoverUnderline,
                Visible = false,
                BorderSides = ToolStripStatusLabelBorderSides.Left,
                BorderStyle = Border3DStyle.Etched
            };
            lblStockAlerts.Click += (_, _) => OpenPurchaseSuggestion();
            // This connection label has fixed text and a fixed colour; nothing in this form
            // updates it.
            var statusConnection = new ToolStripStatusLabel(" Conectado")
            {
                Image = UiIcons.StatusDot(UiTheme.StatusOk, 12),
                TextImageRelation = TextImageRelation.ImageBeforeText,
                BorderSides = ToolStripStatusLabelBorderSides.Left,
                BorderStyle = Border3DStyle.Etched
            };
            var statusCashier = new ToolStripStatusLabel("Mostrador")
            {
                BorderSides = ToolStripStatusLabelBorderSides.Left,
                BorderStyle = Border3DStyle.Etched
            };
            lblLicense = new ToolStripStatusLabel(LicensePresentation.StatusBar(_subscriptionService))
            {
                IsLink = true,
                LinkBehavior = LinkBehavior.HoverUnderline,
                Font = UiTheme.UiBold,
                BorderSides = ToolStripStatusLabelBorderSides.Left,
                BorderStyle = Border3DStyle.Etched
            };
            lblLicense.Click += (_, _) => OpenLicense();
            lblSignedIn = new ToolStripStatusLabel(_currentUser.DisplayName)
            {
                BorderSides = ToolStripStatusLabelBorderSides.Left,
                BorderStyle = Border3DStyle.Etched
            };
            var brandCredit = new ToolStripStatusLabel("Powered by Acme")
            {
                Image = Branding.Mark,
                TextImageRelation = TextImageRelation.ImageBeforeText,
                BorderSides = ToolStripStatusLabelBorderSides.Left,
                BorderStyle = Border3DStyle.Etched
            };
            statusBar.Items.Add(lblStatus);
            statusBar.Items.Add(lblSignedIn);
            statusBar.Items.Add(lblLicense);
            statusBar.Items.Add(lblStockAlerts);
            statusBar.Items.Add(statusConnection);
            statusBar.Items.Add(statusCashier);
            statusBar.Items.Add(brandCredit);
            return statusBar;
        }

        private static Panel CreateContentPanel()
        {
            return new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(4, 12, 4, 4),
                BackColor = UiTheme.PanelBg,
                ForeColor = UiTheme.Text
            };
        }

        /// <summary>
        /// Shared grid setup: read-only, one whole row selected at a time, and no user-added rows.
        /// CurrentRow is therefore the single product or cart line the buttons and menus act on,
        /// and quantities change only through code.
        /// </summary>
        private static DataGridView CreateGrid()
        {
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.Fixed3D,
                Font = UiTheme.Ui,
                ForeColor = UiTheme.Text,
                EnableHeadersVisualStyles = false,
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(225, 225, 225),
                    ForeColor = UiTheme.Text,
                    Font = UiTheme.UiBold,
                    SelectionBackColor = Color.FromArgb(225, 225, 225),
                    SelectionForeColor = UiTheme.Text
                },
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Font = UiTheme.Ui,
                    ForeColor = UiTheme.Text,
                    BackColor = Color.White,
                    SelectionBackColor = Color.FromArgb(51, 153, 255),
                    SelectionForeColor = Color.White
                },
                GridColor = Color.FromArgb(200, 200, 200)
            };

            return grid;
        }

        private static Label CreateActionSectionLabel(string text)
        {
            return new Label
            {
                Text = text.ToUpperInvariant(),
                Dock = DockStyle.Fill,
                Font = UiTheme.UiBold,
                ForeColor = UiTheme.GroupTitle,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(2, 0, 2, 0),
                Padding = new Padding(2, 0, 0, 0)
            };
        }

        /// <summary>
        /// A filler cell whose only visible part is a one-pixel grey line docked to its bottom
        /// edge.
        /// </summary>
        private static Panel CreateActionDivider()
        {
            return new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(2, 2, 2, 2),
                BackColor = UiTheme.PanelBg,
                Controls =
                {
                    new Panel
                    {
                        Dock = DockStyle.Bottom,
                        Height = 1,
                        BackColor = Color.FromArgb(190, 190, 190)
                    }
                }
            };
        }

        /// <summary>
        /// The two leading spaces put a gap between the icon and the label text.
        /// </summary>
        private static Button CreateActionButton(string text, Image icon)
        {
            return new Button
            {
                Text = "  " + text,
                Image = icon,
                ImageAlign = ContentAlignment.MiddleLeft,
                TextAlign = ContentAlignment.MiddleLeft,
                TextImageRelation = TextImageRelation.ImageBeforeText,
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Standard,
                UseVisualStyleBackColor = true,
                Font = UiTheme.Ui,
                ForeColor = UiTheme.Text,
                Margin = new Padding(0, 0, 0, 6),
                Padding = new Padding(8, 0, 8, 0)
            };
        }

        /// <summary>
        /// Each Open method checks permission, shows its dialog modally and disposes it through
        /// using. The check repeats the one ApplyAccess made when it hid the matching item, because
        /// shared handlers and other paths can still reach these methods.
        /// </summary>
        private void OpenSales()
        {
            if (!Allow(UserPermission.ViewSales)) return;
            using var form = new SalesHistoryForm(
                _productRepository,
                _appSettings,
                new ProcessSaleReturnUseCase(_productRepository));
            form.ShowDialog();
        }

        /// <summary>
        /// After the dialog closes, the stock alert label and the search results are reloaded so
        /// the screen matches the database again.
        /// </summary>
        private void OpenPurchaseSuggestion()
        {
            if (!Allow(UserPermission.Reports)) return;
            using var form = new PurchaseSuggestionForm(_getReorderSuggestionsUseCase);
            form.ShowDialog(this);
            RefreshStockAlerts();
            RefreshSearchIfActive();
        }

        private void OpenReports()
        {
            if (!Allow(UserPermission.Reports)) return;
            using var form = new ReportsForm(_reportsUseCase, _appSettings);
            form.ShowDialog(this);
        }

        private void OpenGrossProfitReport()
        {
            if (!Allow(UserPermission.Reports)) return;
            using var form = new GrossProfitReportForm(_getGrossProfitSummaryUseCase);
            form.ShowDialog();
        }

        /// <summary>
        /// Passes the chosen cut mode, the cloud backup service and the premium licence id to the
        /// dialog. The cash use cases all work on the same repository as the sale code.
        /// </summary>
        private void OpenCashClose(CashCutMode mode)
        {
            if (!Allow(UserPermission.Cash)) return;
            using var form = new CashCloseForm(
                _getDailyCashSummaryUseCase,
                _saveOpeningCashUseCase,
                _closeCashDayUseCase,
                mode,
                _cloudBackup,
                _subscriptionService.PremiumLicenseId);
            form.ShowDialog();
        }

        private void OpenCashMovements()
        {
            if (!Allow(UserPermission.Cash)) return;
            using var form = new CashMovementsForm(_getCashMovementsUseCase, _registerCashMovementUseCase, _getDailyCashSummaryUseCase);
            form.ShowDialog();
        }

        /// <summary>
        /// Reloads only when the dialog reports CatalogChanged. Calling TxtBuscador_TextChanged
        /// reruns the current search term; with an empty box it just clears the grid and sets the
        /// status to Listo.
        /// </summary>
        private void OpenInventory()
        {
            if (!Allow(UserPermission.Products)) return;
            using var form = new InventoryForm(
                _listInventoryUseCase,
                _productRepository,
                _updateProductUseCase,
                _adjustStockUseCase,
                _deactivateProductUseCase,
                _getStockMovementsUseCase);
            form.ShowDialog(this);
            if (!form.CatalogChanged)
                return;

            TxtBuscador_TextChanged(this, EventArgs.Empty);
            RefreshStockAlerts();
        }

        /// <summary>
        /// A null product opens the history without a preselected product, while MenuKardex_Click
        /// passes a specific one.
        /// </summary>
        private void OpenKardex(Product? product = null)
        {
            if (!Allow(UserPermission.Products)) return;
            using var form = new KardexForm(_getStockMovementsUseCase, _productRepository, product);
            form.ShowDialog(this);
        }

        /// <summary>
        /// Startup tasks that need a visible window as dialog owner. The seed offer runs before the
        /// opening-cash prompt, and each appears only for users with the matching permission. The
        /// backup timer then starts, and one backup check runs at once instead of waiting a minute.
        /// The cloud upload and licence renewal start without being awaited, so the window stays
        /// responsive while they run.
        /// </summary>
        private void Form1_Shown(object? sender, EventArgs e)
        {
            if (_firstShowDone) return;
            _firstShowDone = true;
            if (_currentUser.Has(UserPermission.Products))
                OfferSeedCatalogIfNeeded();
            if (_currentUser.Has(UserPermission.Sell) || _currentUser.Has(UserPermission.Cash))
                PromptOpeningCashIfNeeded();
            _backupTimer.Start();
            RunScheduledBackup();
            _cloudBackup.TryUploadPendingAsync(CancellationToken.None);
            _ = TryRenewLicenseAsync();
        }

        /// <summary>
        /// Called at show time and on each timer tick. Any exception is caught and dropped, so a
        /// failed backup leaves the counter running and the next tick tries again.
        /// </summary>
        private void RunScheduledBackup()
        {
            try
            {
                _localBackup.BackupIfDue();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Does nothing when no licence API address is set. ConfigureAwait(true) brings the
        /// continuation back to the UI thread, which RefreshLicenseStatus needs because it changes
        /// a status-bar label. Any error leaves the current licence state and label as they were.
        /// </summary>
        private async Task TryRenewLicenseAsync()
        {
            if (string.IsNullOrWhiteSpace(LicenseApiSettings.BaseUrl))
                return;

            try
            {
                using var client = new LicenseApiClient(LicenseApiSettings.BaseUrl);
                await _subscriptionService
                    .TryRenewAsync(client, CancellationToken.None)
                    .ConfigureAwait(true);
                RefreshLicenseStatus();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens the licence dialog in its normal, not trial-expired, mode. The label is redrawn
        /// afterwards in case the tier changed.
        /// </summary>
        private void OpenLicense()
        {
            using var form = new LicenseForm(_subscriptionService, required: false);
            form.ShowDialog(this);
            RefreshLicenseStatus();
        }

        /// <summary>
        /// Shows the professional tier in the OK colour and every other tier in the warning colour.
        /// </summary>
        private void RefreshLicenseStatus()
        {
            if (lblLicense == null)
                return;

            var pro = _subscriptionService.GetCurrentTier() == SubscriptionTier.Premium;
            lblLicense.Text = LicensePresentation.StatusBar(_subscriptionService);
            lblLicense.ForeColor = pro ? UiTheme.StatusOk : UiTheme.StatusWarn;
        }

        /// <summary>
        /// Offers the sample catalog at most once per database. An existing catalog counts as done
        /// without asking. Otherwise ResolveSeedChoice decides, and the offer is marked completed
        /// whether the user accepted or not, so a refusal is not asked again. The number of
        /// products ApplyIfEmpty inserted goes into the status bar.
        /// </summary>
        private void OfferSeedCatalogIfNeeded()
        {
            if (_appSettings.IsSeedOfferCompleted())
                return;

            if (_productRepository.GetTotalCount() > 0)
            {
                _appSettings.MarkSeedOfferCompleted();
                return;
            }

            if (ResolveSeedChoice())
            {
                int seeded = HardwareSeedCatalog.ApplyIfEmpty(_productRepository);
                SetStatus($"Catálogo inicial cargado: {seeded} productos");
                lblStatus.ForeColor = UiTheme.StatusOk;
            }

            _appSettings.MarkSeedOfferCompleted();
        }

        /// <summary>
        /// Command-line flags decide without a dialog and are compared case-insensitively.
        /// --with-seed is checked first, so it wins when both flags are given. In the dialog, only
        /// OK with LoadSampleCatalog set counts as yes; closing or cancelling means no.
        /// </summary>
        private bool ResolveSeedChoice()
        {
            if (_startupArgs.Any(arg => string.Equals(arg, "--with-seed", StringComparison.OrdinalIgnoreCase)))
                return true;

            if (_startupArgs.Any(arg => string.Equals(arg, "--no-seed", StringComparison.OrdinalIgnoreCase)))
                return false;

            using var form = new SeedOfferForm();
            return form.ShowDialog(this) == DialogResult.OK && form.LoadSampleCatalog;
        }

        /// <summary>
        /// Skips the prompt when a cash record for today already exists. Cancelling is allowed:
        /// sales can go on, and the status bar says where the opening amount can still be declared.
        /// </summary>
        private void PromptOpeningCashIfNeeded()
        {
            var today = DateTime.Today;
            if (_productRepository.GetCashClose(today) != null)
                return;

            using var form = new OpeningCashPromptForm(_saveOpeningCashUseCase, today);
            if (form.ShowDialog(this) == DialogResult.OK)
            {
                lblStatus.Text = "Fondo inicial del día guardado.";
                lblStatus.ForeColor = UiTheme.StatusOk;
            }
            else
            {
                lblStatus.Text = "Fondo del día no declarado. Puedes seguir cobrando o declararlo en Corte X.";
                lblStatus.ForeColor = Color.DarkOrange;
            }
        }

        /// <summary>
        /// Builds the right-click menu of the search grid. Its handlers all read
        /// dgvSearch.CurrentRow, so the mouse-down hook first moves selection and the current cell
        /// to the row under the pointer. Without it, a right-click would act on whichever row was
        /// selected before. Header clicks have a row index of -1 and are ignored.
        /// </summary>
        private void SetupSearchContextMenu()
        {
            cmsSearchMenu = new ContextMenuStrip { Font = UiTheme.Ui };
            mnuEditProduct = new ToolStripMenuItem("Editar Datos del Producto");
            mnuAuditProduct = new ToolStripMenuItem("Auditar / Ajustar Stock");
            mnuKardexProduct = new ToolStripMenuItem("Ver Kárdex");
            mnuHideProduct = new ToolStripMenuItem("Quitar del mostrador");

            mnuEditProduct.Click += MenuEdit_Click;
            mnuAuditProduct.Click += MenuAudit_Click;
            mnuKardexProduct.Click += MenuKardex_Click;
            mnuHideProduct.Click += MenuHide_Click;

            cmsSearchMenu.Items.Add(mnuEditProduct);
            cmsSearchMenu.Items.Add(mnuAuditProduct);
            cmsSearchMenu.Items.Add(mnuKardexProduct);
            cmsSearchMenu.Items.Add(new ToolStripSeparator());
            cmsSearchMenu.Items.Add(mnuHideProduct);

            dgvSearch.ContextMenuStrip = cmsSearchMenu;
            dgvSearch.CellMouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Right && e.RowIndex >= 0)
                {
                    dgvSearch.ClearSelection();
                    dgvSearch.Rows[e.RowIndex].Selected = true;
                    dgvSearch.CurrentCell = dgvSearch.Rows[e.RowIndex].Cells["Barcode"];
                }
            };
        }

        private void SetStatus(string message)
        {
            lblStatus.Text = message;
        }

        /// <summary>
        /// Returns true when the user holds the permission. Otherwise it tells the user and returns
        /// false. Quiet mode writes to the status bar instead of opening a message box; cart
        /// actions use it so a scan or key press is not interrupted by a dialog.
        /// </summary>
        private bool Allow(UserPermission permission, bool quiet = false)
        {
            if (_currentUser.Has(permission))
                return true;

            if (quiet)
                SetStatus("No tienes permiso para esta acción.");
            else
                MessageBox.Show(
                    "No tienes permiso para esta acción.",
                    "Permiso",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            return false;
        }

        /// <summary>Muestra u oculta menús, botones y atajos según los permisos del usuario.</summary>
        private void ApplyAccess()
        {
            // Hiding only affects what can be clicked; every handler still calls Allow, so
            // function keys and other paths stay blocked too. The products menu stays visible for
            // report readers because it holds the purchase suggestion. The search context menu
            // items are disabled rather than hidden.
            var sell = _currentUser.Has(UserPermission.Sell);
            var sales = _currentUser.Has(UserPermission.ViewSales);
            var catalog = _currentUser.Has(UserPermission.Products);
            var importCat = _currentUser.Has(UserPermission.ImportProducts);
            var cash = _currentUser.Has(UserPermission.Cash);
            var reportsRead = _currentUser.Has(UserPermission.Reports);
            var businessCfg = _currentUser.Has(UserPermission.Settings);
            var usersAdm = _currentUser.Has(UserPermission.ManageUsers);

            mnuSales.Visible = sales;
            btnViewSales.Visible = sales;
            mnuProfit.Visible = reportsRead;
            btnGrossProfit.Visible = reportsRead;
            mnuReports.Visible = reportsRead;
            btnReports.Visible = reportsRead;
            mnuSuggestion.Visible = reportsRead;
            mnuSuggestionProducts.Visible = reportsRead;
            btnPurchaseSuggestion.Visible = reportsRead;
            mnuCashX.Visible = cash;
            btnCashCloseX.Visible = cash;
            mnuCashZ.Visible = cash;
            btnCashCloseZ.Visible = cash;
            mnuCashMovements.Visible = cash;
            btnCashMovements.Visible = cash;
            mnuImport.Visible = importCat;
            btnImportCsv.Visible = importCat;
            mnuBusiness.Visible = businessCfg;
            btnBusiness.Visible = businessCfg;
            mnuPeripherals.Visible = businessCfg;
            btnPeripherals.Visible = businessCfg;
            mnuUsers.Visible = usersAdm;
            btnUsers.Visible = usersAdm;
            mnuRegisterProduct.Visible = catalog;
            btnOpenAddProduct.Visible = catalog;
            mnuInventory.Visible = catalog;
            btnInventory.Visible = catalog;
            mnuKardex.Visible = catalog;
            btnKardex.Visible = catalog;
            mnuHideInventory.Visible = catalog;
            btnHideInventory.Visible = catalog;
            mnuProducts.Visible = catalog || reportsRead;
            mnuSale.Visible = sell;
            btnCheckout.Visible = sell;
            btnPlus.Visible = sell;
            btnMinus.Visible = sell;
            btnClearCart.Visible = sell;
            btnNewCart.Visible = sell;
            btnCloseCart.Visible = sell;
            mnuEditProduct.Enabled = catalog;
            mnuAuditProduct.Enabled = catalog;
            mnuKardexProduct.Enabled = catalog;
            mnuHideProduct.Enabled = catalog;
        }

        private void OpenUsers()
        {
            if (!Allow(UserPermission.ManageUsers)) return;
            using var form = new UsersForm(new SqliteUserRepository(_dbContext), _appSettings);
            form.ShowDialog(this);
        }

        /// <summary>
        /// SessionEnded is set before Close so the code that showed this form can read it after the
        /// window is gone. Form1_FormClosing still runs its backups on this path.
        /// </summary>
        private void Logout()
        {
            SessionEnded = true;
            Close();
        }

        /// <summary>
        /// Rebuilds the alert label from the reorder summary. With nothing to report it is hidden.
        /// Otherwise it lists out-of-stock and below-minimum counts: 2 and 3 give " 2 agotado(s) ·
        /// 3 bajo mínimo". Any out-of-stock product switches text and dot to the danger colour,
        /// otherwise the warning colour is used. All link colours get the same value so the link
        /// keeps its colour after a click.
        /// </summary>
        private void RefreshStockAlerts()
        {
            var summary = _getReorderSuggestionsUseCase.Execute();
            if (summary.TotalItems == 0)
            {
                lblStockAlerts.Visible = false;
                lblStockAlerts.Text = "";
                return;
            }

            var parts = new List<string>();
            if (summary.OutOfStockCount > 0)
                parts.Add($"{summary.OutOfStockCount} agotado(s)");
            if (summary.BelowMinimumCount > 0)
                parts.Add($"{summary.BelowMinimumCount} bajo mínimo");

            lblStockAlerts.Text = " " + string.Join(" · ", parts);
            lblStockAlerts.ForeColor = summary.OutOfStockCount > 0 ? UiTheme.StatusDanger : UiTheme.StatusWarn;
            lblStockAlerts.LinkColor = lblStockAlerts.ForeColor;
            lblStockAlerts.VisitedLinkColor = lblStockAlerts.ForeColor;
            lblStockAlerts.ActiveLinkColor = lblStockAlerts.ForeColor;
            lblStockAlerts.Image = UiIcons.StatusDot(
                summary.OutOfStockCount > 0 ? UiTheme.StatusDanger : UiTheme.StatusWarn);
            lblStockAlerts.TextImageRelation = TextImageRelation.ImageBeforeText;
            lblStockAlerts.Visible = true;
        }

        /// <summary>
        /// Reruns the search only when the box holds text, so an empty box keeps its current
        /// status.
        /// </summary>
        private void RefreshSearchIfActive()
        {
            if (txtBuscador.Text.Trim().Length > 0)
            {
                TxtBuscador_TextChanged(txtBuscador, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Colours a whole row by the product's stock alert level; any other level resets the row
        /// to white.
        /// </summary>
        private static void ApplyStockAlertRowStyle(DataGridViewRow row, Product product)
        {
            var style = row.DefaultCellStyle;
            style.BackColor = product.AlertLevel switch
            {
                StockAlertLevel.Warning => UiTheme.StockWarn,
                StockAlertLevel.Critical => UiTheme.StockDanger,
                _ => Color.White
            };
        }

        /// <summary>
        /// Runs a catalog search on every text change. When TryKeepLatestScan shortens the text to
        /// the latest scan, that change fires this handler again. The outer call then returns and
        /// the nested one does the search. Old rows are cleared first through
        /// ProductImages.ClearRows, each new row keeps its Product in Tag, and stock is formatted
        /// by the product's unit.
        /// </summary>
        private void TxtBuscador_TextChanged(object? sender, EventArgs e)
        {
            string term = txtBuscador.Text.Trim();

            if (TryKeepLatestScan(term))
                return;

            ProductImages.ClearRows(dgvSearch);
            if (term.Length > 0)
            {
                var products = _searchProductsUseCase.Execute(term);
                foreach (var product in products)
                {
                    int rowIndex = dgvSearch.Rows.Add(
                        ProductImages.ForGrid(product.Image),
                        product.Barcode,
                        product.Name,
                        product.RetailPrice,
                        product.Unit.FormatQuantity(product.Stock));
                    var row = dgvSearch.Rows[rowIndex];
                    row.Tag = product;
                    ApplyStockAlertRowStyle(row, product);
                }

                SetStatus($"Búsqueda: {products.Count} resultado(s) para \"{term}\"");
            }
            else
            {
                SetStatus("Listo");
            }
        }

        /// <summary>
        /// Enter is swallowed so the box neither beeps nor inserts a line break. The text is then
        /// treated as a finished scan.
        /// </summary>
        private void TxtBuscador_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter)
                return;

            e.SuppressKeyPress = true;
            e.Handled = true;
            ApplyScannedCode(txtBuscador.Text);
        }

        /// <summary>Con Zebra / USB en modo teclado, varios escaneos pueden caer en el mismo campo: conserva el último.</summary>
        private bool TryKeepLatestScan(string term)
        {
            // Only text that is longer than the previous scan and starts with it counts. Example:
            // after scanning 7501 the box shows 7501 selected, and an appended second scan makes
            // the text "7501 7502". The tail after 7501 is trimmed to "7502", the box is replaced
            // with it and the caret moves to the end. Text equal to the last scan, or starting
            // differently, is left for a normal search.
            if (_lastScanCode is not { Length: > 0 } previous)
                return false;

            if (term.Length <= previous.Length || !term.StartsWith(previous, StringComparison.Ordinal))
                return false;

            // Text typed by hand after an unreplaced scan is treated the same way: only the part
            // past the old code is kept.
            string latest = term[previous.Length..].Trim();
            if (latest.Length == 0)
                return false;

            txtBuscador.Text = latest;
            txtBuscador.SelectionStart = txtBuscador.Text.Length;
            return true;
        }

        /// <summary>
        /// Handles a finished code from Enter or the serial scanner. Employee credentials are
        /// rejected first and never become the last scan. _lastScanCode is set before the box text,
        /// so TryKeepLatestScan does not take the new text for an appended scan. Setting the text
        /// runs the search synchronously, so dgvSearch is current when the single-result check
        /// runs.
        /// </summary>
        private void ApplyScannedCode(string raw)
        {
            string code = raw.Trim();

            if (User.LooksLikeEmployeeBarcode(code))
            {
                SetStatus("Ese código es una credencial de empleado.");
                PrepareNextScan();
                return;
            }

            _lastScanCode = code.Length > 0 ? code : null;

            if (code.Length > 0 && !string.Equals(txtBuscador.Text.Trim(), code, StringComparison.Ordinal))
                txtBuscador.Text = code;

            // A line is added only when the peripherals setting allows it and the search found
            // exactly one product. With zero or several matches the code stays in the box for the
            // user to choose.
            if (code.Length > 0 && ScannerAddsToCart() && dgvSearch.Rows.Count == 1)
                AddToCart(dgvSearch.Rows[0]);

            PrepareNextScan();
        }

        private bool ScannerAddsToCart()
        {
            return _appSettings.GetPeripheralSettings().ScannerAddToCart;
        }

        /// <summary>
        /// Selecting the text lets the next keyboard-mode scan overwrite it instead of appending to
        /// it.
        /// </summary>
        private void PrepareNextScan()
        {
            txtBuscador.Focus();
            if (txtBuscador.TextLength > 0)
                txtBuscador.SelectAll();
        }

        private void DgvSearch_DoubleClick(object? sender, EventArgs e)
        {
            if (dgvSearch.CurrentRow != null)
            {
                AddToCart(dgvSearch.CurrentRow);
            }
        }

        /// <summary>
        /// Adds one search row to the active cart. The product is reloaded by barcode, so unit,
        /// price and image come from the database, not the row. Units that allow decimals ask for a
        /// quantity first, with the scale port offered only for kilograms when a scale is
        /// configured; cancelling adds nothing. A barcode already in the grid gets its quantity
        /// raised and repriced instead of a second line.
        /// </summary>
        private void AddToCart(DataGridViewRow row)
        {
            if (!Allow(UserPermission.Sell, quiet: true))
                return;
            string barcode = CellText(row, "Barcode");
            string name = CellText(row, "Name");
            var product = _productRepository.GetByBarcode(barcode);
            if (product == null)
            {
                MessageBox.Show($"No se encontró el producto '{barcode}'.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            decimal qtyToAdd = 1m;
            if (product.Unit.AllowsDecimals())
            {
                var peripherals = _appSettings.GetPeripheralSettings();
                using var bulkForm = product.Unit == UnitOfMeasure.Kilogramo && peripherals.HasScaleConfigured
                    ? new BulkQuantityForm(product.Name, product.Unit, product.Stock, peripherals.ScaleSerialPort, peripherals.ScaleBaudRate)
                    : new BulkQuantityForm(product.Name, product.Unit, product.Stock, null);
                if (bulkForm.ShowDialog(this) != DialogResult.OK)
                    return;

                qtyToAdd = bulkForm.Quantity;
            }

            // Buscar si ya existe en carrito
            foreach (DataGridViewRow cartRow in dgvCart.Rows)
            {
                // The merged quantity is repriced as a whole. 2 units already in the cart plus 1
                // gives 3, and ResolveUnitPrice is asked for the price at 3.
                if (CellText(cartRow, "Barcode") == barcode)
                {
                    decimal currentQty = Convert.ToDecimal(cartRow.Cells["Qty"].Value);
                    decimal newQty = currentQty + qtyToAdd;
                    ApplyCartLinePricing(cartRow, product, newQty);
                    CalculateTotal();
                    SetStatus($"Actualizado en carrito: {name} ({product.Unit.FormatQuantity(newQty)})");
                    return;
                }
            }

            // Price and subtotal start at zero and ApplyCartLinePricing fills them right after, so
            // all pricing comes from one place.
            int rowIndex = dgvCart.Rows.Add(
                ProductImages.ForGrid(product.Image),
                barcode,
                name,
                0m,
                FormatCartQty(qtyToAdd, product.Unit),
                0m);
            ApplyCartLinePricing(dgvCart.Rows[rowIndex], product, qtyToAdd);
            CalculateTotal();
            SetStatus($"Añadido al carrito: {name} ({product.Unit.FormatQuantity(qtyToAdd)})");
        }

        /// <summary>
        /// Formats a quantity for the Qty cell. Whole-number units are truncated to an int, so 2.0
        /// shows as 2. Decimal units keep up to three decimals, so 1.25 stays 1.25 and 0.3334
        /// becomes 0.333. The cell stores this text, and later reads parse it back.
        /// </summary>
        private static string FormatCartQty(decimal qty, UnitOfMeasure unit)
        {
            if (!unit.AllowsDecimals())
                return ((int)qty).ToString();
            return qty.ToString("0.###");
        }

        /// <summary>
        /// Sets price, quantity and subtotal of one cart row. The unit price comes from the product
        /// for this quantity on today's date. The subtotal is rounded to cents with midpoints away
        /// from zero: 3 × 12.345 = 37.035 becomes 37.04.
        /// </summary>
        private static void ApplyCartLinePricing(DataGridViewRow row, Product product, decimal qty)
        {
            decimal unitPrice = product.ResolveUnitPrice(qty, DateOnly.FromDateTime(DateTime.Now));
            row.Cells["Price"].Value = unitPrice;
            row.Cells["Qty"].Value = FormatCartQty(qty, product.Unit);
            row.Cells["Subtotal"].Value = decimal.Round(qty * unitPrice, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Reprices every line of the active grid from the current database just before checkout.
        /// Price changes and date-dependent prices since the lines were added are applied. Lines
        /// whose barcode is no longer found keep their old values.
        /// </summary>
        private void RefreshActiveCartPrices()
        {
            foreach (DataGridViewRow row in dgvCart.Rows)
            {
                if (row.IsNewRow)
                    continue;

                var product = _productRepository.GetByBarcode(CellText(row, "Barcode"));
                if (product == null)
                    continue;

                decimal qty = Convert.ToDecimal(row.Cells["Qty"].Value);
                ApplyCartLinePricing(row, product, qty);
            }

            CalculateTotal();
        }

        /// <summary>
        /// Throws if _cartSessions is empty, which is why other methods test Count first.
        /// </summary>
        private CartSession ActiveSession => _cartSessions[_activeSessionIndex];

        /// <summary>
        /// Creates Venta 1 as the only session, with its tab. Tab events are suppressed while the
        /// tab collection is rebuilt, so the selection change does not try to switch carts.
        /// </summary>
        private void EnsureInitialCartSession()
        {
            if (_cartSessions.Count > 0)
                return;

            var session = new CartSession { Label = $"Venta {_nextCartNumber++}" };
            _cartSessions.Add(session);
            _activeSessionIndex = 0;

            _suppressTabEvents = true;
            tabsCarts.TabPages.Clear();
            tabsCarts.TabPages.Add(CreateTabPage(session));
            tabsCarts.SelectedIndex = 0;
            _suppressTabEvents = false;
        }

        /// <summary>
        /// Tag holds the session id, but the cart code finds sessions by tab order, not by this
        /// tag.
        /// </summary>
        private static TabPage CreateTabPage(CartSession session)
        {
            return new TabPage(session.Label)
            {
                Tag = session.Id,
                ToolTipText = session.Label
            };
        }

        /// <summary>
        /// Reads the grid into plain snapshots, parsing decimals from the cell values, including
        /// the formatted Qty text.
        /// </summary>
        private List<CartLineSnapshot> CaptureCartFromGrid()
        {
            var lines = new List<CartLineSnapshot>();
            foreach (DataGridViewRow row in dgvCart.Rows)
            {
                if (row.IsNewRow) continue;
                lines.Add(new CartLineSnapshot
                {
                    Barcode = CellText(row, "Barcode"),
                    Name = CellText(row, "Name"),
                    Price = Convert.ToDecimal(row.Cells["Price"].Value),
                    Quantity = Convert.ToDecimal(row.Cells["Qty"].Value),
                    Subtotal = Convert.ToDecimal(row.Cells["Subtotal"].Value)
                });
            }
            return lines;
        }

        /// <summary>
        /// Writes the grid back into the active session. Callers must run it before changing
        /// _activeSessionIndex; otherwise grid edits are lost or end up in the wrong session.
        /// </summary>
        private void SyncActiveSessionFromGrid()
        {
            if (_cartSessions.Count == 0)
                return;

            var session = ActiveSession;
            session.Lines.Clear();
            session.Lines.AddRange(CaptureCartFromGrid());
        }

        /// <summary>
        /// Redraws the grid from a snapshot without repricing. The product lookup only supplies the
        /// image and unit. A barcode no longer found falls back to pieces, so a stored 1.5 is shown
        /// as 1.
        /// </summary>
        private void LoadCartIntoGrid(CartSession session)
        {
            ProductImages.ClearRows(dgvCart);
            foreach (var line in session.Lines)
            {
                var product = _productRepository.GetByBarcode(line.Barcode);
                var unit = product?.Unit ?? UnitOfMeasure.Pieza;
                dgvCart.Rows.Add(
                    ProductImages.ForGrid(product?.Image),
                    line.Barcode,
                    line.Name,
                    line.Price,
                    FormatCartQty(line.Quantity, unit),
                    line.Subtotal);
            }

            CalculateTotal();
        }

        /// <summary>
        /// Saves the current grid, then moves the index, the tab selection and the grid to the
        /// target. Out-of-range indexes are ignored. The tab is reselected only when it differs,
        /// and that happens with tab events suppressed.
        /// </summary>
        private void SwitchToCartSession(int index)
        {
            if (index < 0 || index >= _cartSessions.Count)
                return;

            SyncActiveSessionFromGrid();
            _activeSessionIndex = index;

            _suppressTabEvents = true;
            if (tabsCarts.SelectedIndex != index)
                tabsCarts.SelectedIndex = index;
            _suppressTabEvents = false;

            LoadCartIntoGrid(ActiveSession);
            SetStatus($"Carrito activo: {ActiveSession.Label}");
            txtBuscador.Focus();
        }

        /// <summary>
        /// Reacts only to user tab clicks. Selection set from code is filtered by
        /// _suppressTabEvents, and clicking the tab that is already active does nothing.
        /// </summary>
        private void TabsCarts_SelectedIndexChanged(object? sender, EventArgs e)
        {
            if (_suppressTabEvents || tabsCarts.SelectedIndex < 0)
                return;

            if (tabsCarts.SelectedIndex == _activeSessionIndex)
                return;

            SwitchToCartSession(tabsCarts.SelectedIndex);
        }

        /// <summary>
        /// Adds a new empty cart and makes it active, up to five carts. The current grid is saved
        /// before the new session exists. _activeSessionIndex is set before the tab is selected, so
        /// the index and the tab agree when the selection changes.
        /// </summary>
        private void CreateNewCartSession()
        {
            if (!Allow(UserPermission.Sell, quiet: true))
                return;
            if (_cartSessions.Count >= MaxCartSessions)
            {
                MessageBox.Show(
                    $"Solo puedes tener hasta {MaxCartSessions} ventas en espera al mismo tiempo.",
                    "Límite de carritos",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            SyncActiveSessionFromGrid();

            var session = new CartSession { Label = $"Venta {_nextCartNumber++}" };
            _cartSessions.Add(session);

            _suppressTabEvents = true;
            tabsCarts.TabPages.Add(CreateTabPage(session));
            _activeSessionIndex = _cartSessions.Count - 1;
            tabsCarts.SelectedIndex = _activeSessionIndex;
            _suppressTabEvents = false;

            LoadCartIntoGrid(session);
            SetStatus($"Nueva venta: {session.Label}");
            txtBuscador.Focus();
        }

        private void CycleToNextCart()
        {
            if (!Allow(UserPermission.Sell, quiet: true))
                return;
            if (_cartSessions.Count <= 1)
            {
                SetStatus("Solo hay una venta activa");
                return;
            }

            // Wraps to the first cart after the last: with three carts and index 2 active, (2 + 1)
            // % 3 gives 0.
            int nextIndex = (_activeSessionIndex + 1) % _cartSessions.Count;
            SwitchToCartSession(nextIndex);
        }

        /// <summary>
        /// Closes the active cart but always keeps at least one. Syncing first makes the line count
        /// in the confirmation match the grid; an empty cart closes without asking.
        /// </summary>
        private void CloseActiveCartSession()
        {
            if (!Allow(UserPermission.Sell, quiet: true))
                return;
            if (_cartSessions.Count <= 1)
            {
                MessageBox.Show(
                    "Debe quedar al menos una venta activa.",
                    "Cerrar venta",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            SyncActiveSessionFromGrid();
            var session = ActiveSession;
            if (session.Lines.Count > 0)
            {
                var confirm = MessageBox.Show(
                    $"¿Cerrar {session.Label} con {session.Lines.Count} línea(s) en el carrito?",
                    "Cerrar venta",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                if (confirm != DialogResult.Yes)
                    return;
            }

            // The session and its tab are removed at the same index to keep both lists aligned.
            // The new active index is the removed one, capped at the last. Closing index 2 of
            // three carts selects index 1; closing index 0 selects the former second cart, now at
            // 0.
            int removeIndex = _activeSessionIndex;
            _cartSessions.RemoveAt(removeIndex);

            _suppressTabEvents = true;
            tabsCarts.TabPages.RemoveAt(removeIndex);
            int newIndex = Math.Min(removeIndex, _cartSessions.Count - 1);
            _activeSessionIndex = newIndex;
            tabsCarts.SelectedIndex = newIndex;
            _suppressTabEvents = false;

            // Calls LoadCartIntoGrid directly instead of SwitchToCartSession. Switching would
            // first save the closed cart's grid into the newly active session.
            LoadCartIntoGrid(ActiveSession);
            SetStatus($"Cerrada. Activa: {ActiveSession.Label}");
            txtBuscador.Focus();
        }

        /// <summary>
        /// Empties both the grid and the active snapshot, so a later switch does not bring the old
        /// lines back.
        /// </summary>
        private void ClearActiveCartSession()
        {
            ProductImages.ClearRows(dgvCart);
            if (_cartSessions.Count > 0)
                ActiveSession.Lines.Clear();
            CalculateTotal();
        }

        /// <summary>
        /// Recomputes the total and summary from the grid, not from the session. The Cantidad
        /// figure sums quantities across lines: 2 pieces plus 1.5 kg give 3.5, with Líneas 2. With
        /// no session at all, the label falls back to Venta.
        /// </summary>
        private void CalculateTotal()
        {
            _saleTotal = 0;
            decimal totalQuantity = 0;

            foreach (DataGridViewRow row in dgvCart.Rows)
            {
                _saleTotal += Convert.ToDecimal(row.Cells["Subtotal"].Value);
                totalQuantity += Convert.ToDecimal(row.Cells["Qty"].Value);
            }

            lblTotal.Text = $"TOTAL\n${_saleTotal:N2}";
            string cartLabel = _cartSessions.Count > 0 ? ActiveSession.Label : "Venta";
            lblCartSummary.Text = $"{cartLabel}\nCantidad: {totalQuantity:0.###}\nLíneas: {dgvCart.Rows.Count}";
        }

        /// <summary>
        /// Charges the active cart, refreshing prices first so the total handed to CheckoutForm is
        /// current. Each line sends only barcode and quantity to the sale use case, with the
        /// dialog's payment data and discount; grid prices are not sent. The ticket prints after
        /// the sale is recorded, and the cart is emptied last. Any exception shows its message, and
        /// a failure before the emptying step leaves the cart in place.
        /// </summary>
        private void BtnCheckout_Click(object? sender, EventArgs e)
        {
            if (!Allow(UserPermission.Sell))
                return;
            try
            {
                if (dgvCart.Rows.Count == 0)
                {
                    MessageBox.Show("El carrito está vacío.", "Atención", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                RefreshActiveCartPrices();

                using var checkoutForm = new CheckoutForm(_saleTotal);
                if (checkoutForm.ShowDialog() == DialogResult.OK)
                {
                    string paymentMethod = checkoutForm.SelectedPaymentMethod;
                    string cardReference = checkoutForm.CardReference;
                    decimal received = checkoutForm.AmountReceived;
                    decimal cardAmount = checkoutForm.CardAmount;

                    var items = new List<SaleItemDto>();
                    foreach (DataGridViewRow row in dgvCart.Rows)
                    {
                        items.Add(new SaleItemDto
                        {
                            Barcode = CellText(row, "Barcode"),
                            Quantity = Convert.ToDecimal(row.Cells["Qty"].Value)
                        });
                    }

                    var sale = _processSaleUseCase.Execute(
                        items, paymentMethod, cardReference, received, cardAmount,
                        checkoutForm.DiscountAmount);
                    PrintSaleTicket(sale);
                    txtBuscador.Clear();

                    // Cash and mixed payments report the change computed by the sale; every other
                    // method gets a plain card message.
                    if (paymentMethod is "EFECTIVO" or "MIXTO")
                        SetStatus($"Venta cobrada. Cambio: ${sale.Change:N2}");
                    else
                        SetStatus("Venta cobrada con tarjeta");

                    ClearActiveCartSession();
                    ProductImages.ClearRows(dgvSearch);
                    RefreshStockAlerts();
                    txtBuscador.Focus();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error al Cobrar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Opens the product form in create mode. After a save, the search box is cleared and the
        /// alerts are recounted.
        /// </summary>
        private void BtnOpenAddProduct_Click(object? sender, EventArgs e)
        {
            if (!Allow(UserPermission.Products))
                return;
            using var form = new AddProductForm(_addProductUseCase);
            if (form.ShowDialog() == DialogResult.OK)
            {
                txtBuscador.Clear();
                SetStatus("Producto registrado");
                RefreshStockAlerts();
            }
        }

        /// <summary>
        /// Prints the ticket for a completed sale. If a printer is configured but the factory
        /// fails, the ticket text is shown with the error and nothing is sent. Without a configured
        /// printer, null is passed on and the use case decides. Any unsuccessful result also falls
        /// back to showing the text. The logo raster comes from the settings and ticket profile,
        /// and the paper is cut.
        /// </summary>
        private void PrintSaleTicket(Sale sale)
        {
            var peripherals = _appSettings.GetPeripheralSettings();
            var profile = _appSettings.GetTicketProfile();
            IThermalPrinter? printer = null;

            if (peripherals.HasPrinterConfigured)
            {
                try
                {
                    printer = ThermalPrinterFactory.Create(peripherals);
                }
                catch (Exception ex)
                {
                    ShowTicketFallback(TicketFormatter.GenerateTicketText(sale, profile), ex.Message);
                    return;
                }
            }

            var logoRaster = TicketLogoPrinter.TryEncode(_appSettings, profile);
            var result = _printSaleTicketUseCase.Execute(sale, profile, peripherals, printer, logoRaster);
            if (!result.Success)
                ShowTicketFallback(result.TicketText, result.Error);
        }

        /// <summary>
        /// Shows the error, a blank line and the ticket text; a blank error shows the ticket alone.
        /// </summary>
        private static void ShowTicketFallback(string ticketText, string? error)
        {
            MessageBox.Show(
                string.IsNullOrWhiteSpace(error) ? ticketText : $"{error}{Environment.NewLine}{Environment.NewLine}{ticketText}",
                "Ticket",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Redraws the toolbar brand afterwards in case the name or logo changed.
        /// </summary>
        private void OpenBusinessProfile()
        {
            if (!Allow(UserPermission.Settings))
                return;
            using var form = new BusinessProfileForm(_appSettings, _subscriptionService, _localBackup);
            form.ShowDialog(this);
            RefreshBrand();
        }

        /// <summary>
        /// Shows the business name and logo from the ticket profile. The logo is read from file,
        /// scaled into a new 36×36 bitmap, and the loaded image is disposed at once so the file is
        /// not held open. An unreadable file just hides the logo. The new bitmap is assigned before
        /// the old one is disposed, so the label never points at a disposed image. The divider
        /// appears when a name or a logo is shown.
        /// </summary>
        private void RefreshBrand()
        {
            var profile = _appSettings.GetTicketProfile();
            string name = profile.BusinessName.Trim();
            string? logoPath = _appSettings.ResolveTicketLogoPath();
            bool hasName = name.Length > 0;
            bool hasLogo = false;
            Image? scaled = null;

            if (!string.IsNullOrWhiteSpace(logoPath))
            {
                try
                {
                    using var loaded = Image.FromFile(logoPath);
                    scaled = ScaleBrandLogo(loaded, 36);
                    hasLogo = true;
                }
                catch (Exception)
                {
                    scaled = null;
                }
            }

            var previous = _businessLogo;
            _businessLogo = scaled;
            lblBusinessLogo.Image = scaled;
            previous?.Dispose();

            lblBusinessName.Text = name;
            lblBrandDivider.Visible = hasName || hasLogo;
            lblBusinessLogo.Visible = hasLogo;
            lblBusinessName.Visible = hasName;
        }

        /// <summary>
        /// Fits the image into a transparent size×size square, keeping its aspect ratio and
        /// centring it. For a 200×100 logo and size 36 the ratio is min(0.18, 0.36) = 0.18, giving
        /// 36×18 drawn at (0, 9). Math.Max keeps each side at least one pixel, so a 1000×10 image
        /// gets height 1 instead of 0.
        /// </summary>
        private static Bitmap ScaleBrandLogo(Image source, int size)
        {
            var result = new Bitmap(size, size);
            using var graphics = Graphics.FromImage(result);
            graphics.Clear(Color.Transparent);
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            float ratio = Math.Min((float)size / source.Width, (float)size / source.Height);
            int drawWidth = Math.Max(1, (int)(source.Width * ratio));
            int drawHeight = Math.Max(1, (int)(source.Height * ratio));
            int x = (size - drawWidth) / 2;
            int y = (size - drawHeight) / 2;
            graphics.DrawImage(source, x, y, drawWidth, drawHeight);
            return result;
        }

        /// <summary>
        /// Closes the serial scanner before the settings dialog and reopens it from the saved
        /// settings afterwards. This time a message appears if the port cannot be opened.
        /// </summary>
        private void OpenPeripherals()
        {
            if (!Allow(UserPermission.Settings))
                return;
            StopSerialScanner();
            using var form = new PeripheralsForm(_appSettings);
            form.ShowDialog(this);
            ApplySerialScanner(notifyOnError: true);
        }

        /// <summary>
        /// Stops any running scanner first, so at most one is open. A scanner is created only in
        /// serial-port mode with a port name. If Start throws, the half-built scanner is disposed
        /// and the status bar reports it; a message box appears only when notifyOnError is set.
        /// </summary>
        private void ApplySerialScanner(bool notifyOnError)
        {
            StopSerialScanner();
            var settings = _appSettings.GetPeripheralSettings();
            if (settings.ScannerMode != ScannerMode.Serial || string.IsNullOrWhiteSpace(settings.ScannerSerialPort))
                return;

            try
            {
                _serialScanner = new SerialBarcodeScanner();
                _serialScanner.BarcodeReceived += OnSerialBarcode;
                _serialScanner.Start(settings.ScannerSerialPort, settings.ScannerBaudRate);
                SetStatus("Escáner serie en " + settings.ScannerSerialPort);
            }
            catch (Exception ex)
            {
                StopSerialScanner();
                SetStatus("Escáner serie no disponible");
                if (notifyOnError)
                    MessageBox.Show(
                        "No se pudo abrir el escáner en " + settings.ScannerSerialPort + ".\n\n" + ex.Message,
                        "Escáner",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Receives codes from the serial scanner, which may call from another thread. The call is
        /// re-posted to the UI thread with BeginInvoke, and the IsDisposed check runs again when it
        /// arrives. Scans are ignored while any other modal window is open, owned or not, so no code
        /// is added behind an open dialog such as the payment window.
        /// </summary>
        private void OnSerialBarcode(object? sender, string code)
        {
            if (IsDisposed || string.IsNullOrWhiteSpace(code))
                return;

            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => OnSerialBarcode(sender, code)));
                return;
            }

            if (System.Windows.Forms.Application.OpenForms.Cast<Form>().Any(form => form != this && form.Modal && form.Visible))
                return;

            ApplyScannedCode(code);
        }

        /// <summary>
        /// Unsubscribes before disposing so no late event reaches this form. Calling it with no
        /// scanner does nothing.
        /// </summary>
        private void StopSerialScanner()
        {
            if (_serialScanner == null)
                return;
            _serialScanner.BarcodeReceived -= OnSerialBarcode;
            _serialScanner.Dispose();
            _serialScanner = null;
        }

        /// <summary>
        /// Runs on every close path, including logout and Escape. The scanner and timer
        /// stop first, so no scan or backup tick fires mid-close. A local backup failure is
        /// reported but does not cancel the close. The cloud package is queued afterwards with the
        /// premium licence id.
        /// </summary>
        private void Form1_FormClosing(object? sender, FormClosingEventArgs e)
        {
            StopSerialScanner();
            _backupTimer.Stop();
            try
            {
                _localBackup.BackupOnClose();
            }
            catch (Exception backupEx)
            {
                MessageBox.Show(
                    $"No se pudo guardar el respaldo en Documentos\\Posly_Backups.\n\n{backupEx.Message}",
                    "Respaldo local",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            _cloudBackup.TryEnqueuePackage(_subscriptionService.PremiumLicenseId);
        }

        /// <summary>
        /// Form-level shortcuts, seen first because of KeyPreview. F5 clicks the checkout button,
        /// F6 cycles carts, F7 adds one and F8 opens the inventory. Each key is marked handled so
        /// the focused control does not also act on it.
        /// </summary>
        private void Form1_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
            {
                btnCheckout.PerformClick();
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.F6)
            {
                CycleToNextCart();
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.F7)
            {
                CreateNewCartSession();
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.F8)
            {
                OpenInventory();
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.Escape)
            {
                // Escape asks before ending the whole application; SessionEnded stays false on
                // this path, so closing this window, as Salir does, lets StartupForm end the
                // program (Application.Exit from inside this dialog's loop leaves Mono running).
                if (MessageBox.Show("¿Seguro que deseas cerrar Posly?", "Salir del Sistema", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    Close();
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Raises the selected line by 0.1 for decimal units and by 1 otherwise, so 1.5 kg becomes
        /// 1.6 and 2 pieces become 3. A known product is repriced for the new quantity. An unknown
        /// barcode keeps its unit price, and its subtotal is the unrounded quantity times price.
        /// </summary>
        private void BtnPlus_Click(object? sender, EventArgs e)
        {
            if (!Allow(UserPermission.Sell, quiet: true))
                return;
            if (dgvCart.CurrentRow != null)
            {
                var row = dgvCart.CurrentRow;
                string barcode = CellText(row, "Barcode");
                var product = _productRepository.GetByBarcode(barcode);
                var unit = product?.Unit ?? UnitOfMeasure.Pieza;
                decimal increment = unit.AllowsDecimals() ? 0.1m : 1m;
                decimal newQty = Convert.ToDecimal(row.Cells["Qty"].Value) + increment;
                if (product != null)
                {
                    ApplyCartLinePricing(row, product, newQty);
                }
                else
                {
                    decimal price = Convert.ToDecimal(row.Cells["Price"].Value);
                    row.Cells["Qty"].Value = FormatCartQty(newQty, unit);
                    row.Cells["Subtotal"].Value = newQty * price;
                }

                CalculateTotal();
            }
        }

        /// <summary>
        /// Lowers the selected line by the same step as BtnPlus_Click and removes the row once the
        /// result is zero or below. 0.1 kg minus 0.1, or 1 piece minus 1, deletes the line. The
        /// session snapshot is not touched here; it picks up the change on the next sync.
        /// </summary>
        private void BtnMinus_Click(object? sender, EventArgs e)
        {
            if (!Allow(UserPermission.Sell, quiet: true))
                return;
            if (dgvCart.CurrentRow != null)
            {
                var row = dgvCart.CurrentRow;
                string barcode = CellText(row, "Barcode");
                var product = _productRepository.GetByBarcode(barcode);
                var unit = product?.Unit ?? UnitOfMeasure.Pieza;
                decimal decrement = unit.AllowsDecimals() ? 0.1m : 1m;
                decimal newQty = Convert.ToDecimal(row.Cells["Qty"].Value) - decrement;
                if (newQty <= 0)
                {
                    dgvCart.Rows.Remove(row);
                }
                else if (product != null)
                {
                    ApplyCartLinePricing(row, product, newQty);
                }
                else
                {
                    decimal price = Convert.ToDecimal(row.Cells["Price"].Value);
                    row.Cells["Qty"].Value = FormatCartQty(newQty, unit);
                    row.Cells["Subtotal"].Value = newQty * price;
                }

                CalculateTotal();
            }
        }

        /// <summary>
        /// Uses the non-quiet permission check and asks for confirmation only when the grid has
        /// lines. Only the active cart is emptied.
        /// </summary>
        private void BtnClearCart_Click(object? sender, EventArgs e)
        {
            if (!Allow(UserPermission.Sell))
                return;
            if (dgvCart.Rows.Count > 0)
            {
                string cartName = _cartSessions.Count > 0 ? ActiveSession.Label : "el carrito";
                var confirm = MessageBox.Show("¿Seguro que deseas vaciar " + cartName + "?", "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (confirm == DialogResult.Yes)
                {
                    ClearActiveCartSession();
                    txtBuscador.Clear();
                    SetStatus("Carrito vaciado");
                    txtBuscador.Focus();
                }
            }
        }

        /// <summary>
        /// Reopens AddProductForm with the update use case and the product loaded fresh by barcode.
        /// On OK the search and alerts are refreshed; a barcode that no longer resolves does
        /// nothing.
        /// </summary>
        private void MenuEdit_Click(object? sender, EventArgs e)
        {
            if (!Allow(UserPermission.Products))
                return;
            if (dgvSearch.CurrentRow != null)
            {
                string barcode = CellText(dgvSearch.CurrentRow, "Barcode");
                var product = _productRepository.GetByBarcode(barcode);
                if (product != null)
                {
                    using var form = new AddProductForm(_updateProductUseCase, product); // Reutilizamos el formulario en modo edición
                    if (form.ShowDialog() == DialogResult.OK)
                    {
                        TxtBuscador_TextChanged(this, EventArgs.Empty); // Refrescar la grilla de búsqueda
                        SetStatus("Producto actualizado");
                        RefreshStockAlerts();
                    }
                }
            }
        }

        /// <summary>
        /// Imports products from a CSV file chosen by the user. The import use case parses the file
        /// and reports which products to add and how many rows the product limit skipped. The
        /// products are saved together with one entry movement each, running from zero to the
        /// imported stock and labelled as a CSV import.
        /// </summary>
        private void BtnImportCsv_Click(object? sender, EventArgs e)
        {
            if (!Allow(UserPermission.ImportProducts))
                return;
            using var dialog = new OpenFileDialog();
            dialog.Filter = "Archivos CSV (*.csv)|*.csv";
            dialog.Title = "Seleccionar inventario en formato CSV";

            if (dialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    var importResult = _importProductsUseCase.Execute(dialog.FileName);
                    if (importResult.Products.Count > 0)
                    {
                        var entryMovements = importResult.Products
                            .Select(p => StockMovementFactory.Create(
                                p,
                                StockMovementKind.CargaInicial,
                                decimal.Zero,
                                p.Stock,
                                p.Stock,
                                null,
                                "Importación CSV"))
                            .ToList();
                        _productRepository.SaveBulkWithStockMovements(importResult.Products, entryMovements);
                    }

                    // There are three outcomes: everything skipped by the limit, partly skipped,
                    // or nothing skipped. A file that yields no products and no skipped rows still
                    // takes the last branch and reports success with 0 products. Only the branches
                    // that saved something rerun the search and recount alerts.
                    if (importResult.SkippedByLimit > 0 && importResult.Products.Count == 0)
                    {
                        MessageBox.Show(
                            $"Has alcanzado el límite de {FreeTierLimits.ProductLimit} productos de la prueba gratuita.\n\n" +
                            $"{importResult.SkippedByLimit} filas del archivo no se importaron.\n\n" +
                            FreeTierLimits.PremiumUpsell,
                            "Límite de la prueba gratuita",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        SetStatus("Importación detenida: límite de productos alcanzado");
                    }
                    else if (importResult.SkippedByLimit > 0)
                    {
                        MessageBox.Show(
                            $"Se han registrado {importResult.Products.Count} productos.\n\n" +
                            $"{importResult.SkippedByLimit} filas no se importaron porque superan el límite de {FreeTierLimits.ProductLimit} de la prueba gratuita.\n\n" +
                            FreeTierLimits.PremiumUpsell,
                            "Importador de Inventario",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        TxtBuscador_TextChanged(this, EventArgs.Empty);
                        SetStatus($"Importados {importResult.Products.Count} productos; {importResult.SkippedByLimit} omitidos por el límite");
                        RefreshStockAlerts();
                    }
                    else
                    {
                        MessageBox.Show(
                            $"¡Importación exitosa!\n\nSe han registrado {importResult.Products.Count} productos correctamente en la base de datos.",
                            "Importador de Inventario",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                        TxtBuscador_TextChanged(this, EventArgs.Empty);
                        SetStatus($"Importados {importResult.Products.Count} productos");
                        RefreshStockAlerts();
                    }
                }
                catch (FormatException fEx)
                {
                    // FormatException and InvalidOperationException get their own titles. They
                    // must stay above the general catch, which takes everything else.
                    MessageBox.Show(fEx.Message, "Estructura de Archivo Inválida", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch (InvalidOperationException opEx)
                {
                    MessageBox.Show(opEx.Message, "Error en Contenido de Datos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Ocurrió un error inesperado al procesar el archivo:\n" + ex.Message, "Error Crítico", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Opens the stock adjustment dialog for the right-clicked row's product, reloaded by
        /// barcode. A confirmed adjustment refreshes the grid and the alerts.
        /// </summary>
        private void MenuAudit_Click(object? sender, EventArgs e)
        {
            if (!Allow(UserPermission.Products))
                return;
            if (dgvSearch.CurrentRow != null)
            {
                string barcode = CellText(dgvSearch.CurrentRow, "Barcode");
                var product = _productRepository.GetByBarcode(barcode);
                if (product != null)
                {
                    using var form = new AdjustStockForm(_adjustStockUseCase, product);
                    if (form.ShowDialog() == DialogResult.OK)
                    {
                        TxtBuscador_TextChanged(this, EventArgs.Empty);
                        SetStatus("Stock ajustado");
                        RefreshStockAlerts();
                    }
                }
            }
        }

        /// <summary>
        /// Deactivates one product after confirmation. Missing or already inactive products are
        /// ignored without a message. The search is rerun so the hidden product drops out of the
        /// results.
        /// </summary>
        private void MenuHide_Click(object? sender, EventArgs e)
        {
            if (!Allow(UserPermission.Products))
                return;
            if (dgvSearch.CurrentRow == null)
                return;

            string barcode = CellText(dgvSearch.CurrentRow, "Barcode");
            var product = _productRepository.GetByBarcode(barcode);
            if (product == null || !product.IsActive)
                return;

            var confirm = MessageBox.Show(
                $"¿Quitar \"{product.Name}\" del mostrador?\n\nDejará de aparecer en búsquedas y en el lector. Las ventas anteriores se conservan.",
                "Quitar del mostrador",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes)
                return;

            try
            {
                _deactivateProductUseCase.Execute(product.Id);
                TxtBuscador_TextChanged(this, EventArgs.Empty);
                SetStatus("Producto oculto del mostrador");
                RefreshStockAlerts();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "No se pudo ocultar el producto", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Deactivates every product after confirmation, then empties every cart, both waiting
        /// snapshots and the active grid, as the confirmation text says. The returned count picks
        /// the status message; zero means nothing was visible.
        /// </summary>
        private void HideAllInventory()
        {
            if (!Allow(UserPermission.Products))
                return;
            var confirm = MessageBox.Show(
                "¿Ocultar todo el inventario del mostrador?\n\nLos productos dejarán de aparecer en búsquedas y en el lector. Las ventas y el kárdex se conservan. Los carritos abiertos se vacían.",
                "Ocultar inventario",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes)
                return;

            try
            {
                int hidden = _deactivateProductUseCase.ExecuteAll();
                foreach (var session in _cartSessions)
                    session.Lines.Clear();

                ProductImages.ClearRows(dgvCart);
                CalculateTotal();
                txtBuscador.Clear();
                ProductImages.ClearRows(dgvSearch);
                SetStatus(hidden == 0
                    ? "No había productos visibles en el mostrador"
                    : $"Inventario oculto: {hidden} productos");
                RefreshStockAlerts();
                txtBuscador.Focus();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "No se pudo ocultar el inventario", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// When the barcode is not found, product is null and the history opens the same way as
        /// from the toolbar.
        /// </summary>
        private void MenuKardex_Click(object? sender, EventArgs e)
        {
            if (!Allow(UserPermission.Products))
                return;
            if (dgvSearch.CurrentRow != null)
            {
                string barcode = CellText(dgvSearch.CurrentRow, "Barcode");
                var product = _productRepository.GetByBarcode(barcode);
                OpenKardex(product);
            }
        }

        /// <summary>
        /// Returns the cell's text, or an empty string when the value is null, so callers never see
        /// null.
        /// </summary>
        private static string CellText(DataGridViewRow row, string columnName)
        {
            return row.Cells[columnName]?.Value?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Same result by position; position 0 is the photo column on both grids.
        /// </summary>
        private static string CellText(DataGridViewRow row, int columnIndex)
        {
            return row.Cells[columnIndex].Value?.ToString() ?? string.Empty;
        }
    }
}
