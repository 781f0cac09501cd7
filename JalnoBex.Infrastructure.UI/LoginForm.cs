/*
 * Signs a staff member in by badge code or by user name and password, and exposes the result in
 * User after closing with OK. A badge code can arrive from Enter in the scan box, from the Entrar
 * button on the first tab, or from a configured serial scanner whose events are marshalled onto
 * the UI thread. All of these go through TryBarcode. The serial scanner is opened when the form is
 * shown and released when it closes.
 */
using System.Drawing;
using JalnoBex.Application;
using JalnoBex.Domain;
using JalnoBex.Infrastructure.Persistence;
using JalnoBex.Infrastructure.UI.Printing;

namespace JalnoBex.Infrastructure.UI;

/// <summary>
/// Inicio de sesión con pestañas Credencial (escáner de gafete, pestaña por defecto)
/// y Usuario (usuario y contraseña).
/// </summary>
internal sealed class LoginForm : Form {
	private readonly TabControl _tabs;
	private readonly TextBox _scan;
	private readonly TextBox _username;
	private readonly TextBox _password;
	private readonly Label _status;
	private readonly AuthenticateUserUseCase _authenticate;
	private readonly SqliteAppSettingsStore _settings;
	/// <summary>
	/// Set only while a serial scanner is configured and has started.
	/// </summary>
	private SerialBarcodeScanner? _scanner;

	/// <summary>
	/// Stays null until a sign-in succeeds.
	/// </summary>
	public User? User { get; private set; }

	public LoginForm() {
		var context = new SqliteDbContext();
		var users = new SqliteUserRepository(context);
		_authenticate = new AuthenticateUserUseCase(users);
		_settings = new SqliteAppSettingsStore(context);

		Text = "Posly - Iniciar sesión";
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		MinimizeBox = false;
		StartPosition = FormStartPosition.CenterScreen;
		ClientSize = new Size(440, 280);
		Font = UiTheme.Ui;
		Icon = Branding.AppIcon;

		var header = new Label {
			Text = "Inicia sesión para usar el punto de venta",
			Font = UiTheme.UiBold,
			AutoSize = false,
			Height = 28,
			Dock = DockStyle.Top,
			Padding = new Padding(12, 8, 12, 0),
			TextAlign = ContentAlignment.MiddleLeft,
		};

		_scan = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
		_username = new TextBox { Dock = DockStyle.Fill };
		_password = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
		_status = new Label {
			AutoSize = false,
			Height = 36,
			Dock = DockStyle.Bottom,
			Padding = new Padding(12, 0, 12, 0),
			ForeColor = UiTheme.StatusDanger,
			TextAlign = ContentAlignment.MiddleLeft,
		};

		var scanTab = new TabPage("Credencial") { Padding = new Padding(12, 16, 12, 8) };
		var scanGrid = FieldGrid();
		scanGrid.Controls.Add(FieldLabel("Código"), 0, 0);
		scanGrid.Controls.Add(_scan, 1, 0);
		scanTab.Controls.Add(scanGrid);

		var userTab = new TabPage("Usuario") { Padding = new Padding(12, 16, 12, 8) };
		var userGrid = FieldGrid();
		userGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
		userGrid.Controls.Add(FieldLabel("Usuario"), 0, 0);
		userGrid.Controls.Add(_username, 1, 0);
		userGrid.Controls.Add(FieldLabel("Contraseña"), 0, 1);
		userGrid.Controls.Add(_password, 1, 1);
		userTab.Controls.Add(userGrid);

		_tabs = new TabControl { Dock = DockStyle.Fill };
		_tabs.TabPages.Add(scanTab);
		_tabs.TabPages.Add(userTab);
		_tabs.SelectedIndexChanged += (_, _) => FocusActiveField();

		var buttons = new FlowLayoutPanel {
			Dock = DockStyle.Bottom,
			FlowDirection = FlowDirection.RightToLeft,
			Height = 44,
			Padding = new Padding(12, 6, 12, 6),
		};
		// DialogResult.None keeps a click from closing the form; TryEnter sets OK itself, and only
		// on success.
		var enterButton = new Button { Text = "Entrar", Width = 100, DialogResult = DialogResult.None };
		var cancel = new Button { Text = "Salir", Width = 100, DialogResult = DialogResult.Cancel };
		enterButton.Click += (_, _) => TryEnter();
		buttons.Controls.Add(cancel);
		buttons.Controls.Add(enterButton);

		var host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 4, 12, 0) };
		host.Controls.Add(_tabs);
		host.Controls.Add(header);

		// WinForms docks the last-added control first, so the status label takes the very bottom,
		// the buttons sit above it, and host fills the rest. For the same reason, host adds header
		// after _tabs so that it claims the top.
		Controls.Add(host);
		Controls.Add(buttons);
		Controls.Add(_status);
		AcceptButton = enterButton;
		CancelButton = cancel;

		_scan.KeyDown += (_, e) => {
			if (e.KeyCode != Keys.Enter) {
				return;
			}
			// Badge scanners that type like a keyboard end each code with Enter, so that key
			// submits the code here.
			e.SuppressKeyPress = true;
			TryBarcode(_scan.Text);
		};
		_password.KeyDown += (_, e) => {
			if (e.KeyCode != Keys.Enter) {
				return;
			}
			e.SuppressKeyPress = true;
			TryEnter();
		};
		Shown += (_, _) =>
		{
			StartScanner();
			_scan.Focus();
		};
		FormClosed += (_, _) => StopScanner();
	}

	private void TryBarcode(string? code) {
		// Codes that do not look like a badge are rejected before any lookup.
		if (!User.LooksLikeEmployeeBarcode(code)) {
			ShowError("Escanea la credencial del empleado.");
			return;
		}
		try {
			User = _authenticate.ExecuteBarcode(code);
			DialogResult = DialogResult.OK;
			Close();
		} catch (Exception ex) {
			ShowError(ex.Message);
			// Selecting the text lets the next scan replace the rejected code.
			_scan.SelectAll();
		}
	}

	private void TryEnter() {
		// The badge tab reuses the barcode path, so Entrar works on either tab.
		if (_tabs.SelectedIndex == 0) {
			TryBarcode(_scan.Text);
			return;
		}
		try {
			User = _authenticate.ExecuteCredentials(_username.Text, _password.Text);
			DialogResult = DialogResult.OK;
			Close();
		} catch (Exception ex) {
			ShowError(ex.Message);
			_password.SelectAll();
			_password.Focus();
		}
	}

	private void ShowError(string message) {
		_status.Text = message;
	}

	/// <summary>
	/// Escáner serie con puerto configurado. El escáner de cuña de teclado ya funciona
	/// tecleando en el campo enfocado; éste llega por fuera del flujo de teclado.
	/// </summary>
	private void StartScanner() {
		var peripherals = _settings.GetPeripheralSettings();
		if (peripherals.ScannerMode != ScannerMode.Serial || string.IsNullOrWhiteSpace(peripherals.ScannerSerialPort)) {
			return;
		}
		try {
			_scanner = new SerialBarcodeScanner();
			_scanner.BarcodeReceived += OnSerialBarcode;
			_scanner.Start(peripherals.ScannerSerialPort, peripherals.ScannerBaudRate);
		} catch (Exception ex) {
			// Releases a partly started scanner; keyboard sign-in still works.
			StopScanner();
			ShowError("Escáner no disponible: " + ex.Message);
		}
	}

	private void OnSerialBarcode(object? sender, string code) {
		// Codes that arrive after the form is disposed are dropped. Others are posted back to the
		// UI thread, where the repeated call passes the InvokeRequired check.
		if (IsDisposed) {
			return;
		}
		if (InvokeRequired) {
			BeginInvoke(() => OnSerialBarcode(sender, code));
			return;
		}
		// If the user tab was open, switching tabs fires FocusActiveField, which clears any old
		// error before this code is tried.
		_tabs.SelectedIndex = 0;
		_scan.Text = code;
		TryBarcode(code);
	}

	private void FocusActiveField() {
		_status.Text = string.Empty;
		if (_tabs.SelectedIndex == 0) {
			_scan.Focus();
		} else {
			_username.Focus();
		}
	}

	private static TableLayoutPanel FieldGrid() {
		// Only the first 36 px row style is set here, and the user tab adds the second; the fixed
		// height of 72 px fits two rows.
		var grid = new TableLayoutPanel {
			Dock = DockStyle.Top,
			ColumnCount = 2,
			RowCount = 2,
			Height = 2 * 36,
			AutoSize = false,
		};
		grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
		grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
		return grid;
	}

	private void StopScanner() {
		if (_scanner == null) {
			return;
		}
		// Unhooked before disposal so no late code reaches the form. Clearing the field makes a
		// second call, from the catch or from FormClosed, return early.
		_scanner.BarcodeReceived -= OnSerialBarcode;
		_scanner.Dispose();
		_scanner = null;
	}

	private static Label FieldLabel(string text) {
		return new Label {
			Text = text,
			Dock = DockStyle.Fill,
			TextAlign = ContentAlignment.MiddleLeft,
		};
	}
}
