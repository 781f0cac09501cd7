/*
 * Shows the current licence state and lets staff move this PC onto a paid licence, either by
 * activating online with an e-mail and key or by importing a signed .lic file. Both paths hand the
 * licence to LocalSubscriptionService.TryInstall. They then refresh the labels and, in required
 * mode, close with OK once the tier reads Paid. LicensePresentation turns the service's cached
 * paid payload or its trial evaluation into the status-bar, title and detail texts.
 */
using System.Drawing;
using System.Text.Json;
using JalnoBex.Application;
using JalnoBex.Domain;
using JalnoBex.Licensing;

namespace JalnoBex.Infrastructure.UI;

public sealed class LicenseForm : Form {
	private readonly LocalSubscriptionService _subscription;
	/// <summary>
	/// When true the form acts as a gate: its close button returns Cancel, and a successful install
	/// closes the form with OK.
	/// </summary>
	private readonly bool _required;
	private readonly Label _status = new();
	private readonly Label _detail = new();
	private readonly TextBox _email = new();
	private readonly TextBox _code = new();
	private readonly Button _activate = new();

	public LicenseForm(LocalSubscriptionService subscription, bool required = false) {
		_subscription = subscription;
		_required = required;

		Text = "Licencia - Posly";
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		MinimizeBox = false;
		StartPosition = FormStartPosition.CenterParent;
		ClientSize = new Size(460, 360);
		Font = UiTheme.Ui;
		BackColor = UiTheme.WindowBg;

		var grid = new TableLayoutPanel {
			Dock = DockStyle.Fill,
			ColumnCount = 2,
			RowCount = 8,
			Padding = new Padding(12),
		};
		grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
		grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		// Rows 0 to 5 are 32 px except the 72 px detail row, and row 5 stays empty as a spacer.
		// With the 40 px button row and 12 px padding on each side, that gives 5×32+72+40+24 = 296
		// px, so the last percent row gets the remaining 64 px of the 360 px height for the close
		// button.
		for (var i = 0; i < 6; i++) {
			grid.RowStyles.Add(new RowStyle(SizeType.Absolute, i == 1 ? 72 : 32));
		}
		grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
		grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

		_status.AutoSize = true;
		_status.Font = UiTheme.UiBold;
		_detail.AutoSize = true;
		// A height of 0 leaves the height unlimited, so long detail or error text wraps at 320 px.
		_detail.MaximumSize = new Size(320, 0);
		_email.Dock = DockStyle.Fill;
		_code.Dock = DockStyle.Fill;
		_code.CharacterCasing = CharacterCasing.Upper;

		var hardwareId = HardwareFingerprint.GetDeviceId();
		var hardware = new TextBox {
			ReadOnly = true,
			Text = hardwareId,
			Dock = DockStyle.Fill,
		};
		var copyButton = new Button {
			Text = "Copiar",
			Width = 72,
			Height = 24,
			Font = UiTheme.Ui,
		};
		copyButton.Click += (_, _) => {
			Clipboard.SetText(hardwareId);
			_detail.Text = "Identificador de esta computadora copiado.";
		};
		var hardwareRow = new TableLayoutPanel {
			Dock = DockStyle.Fill,
			ColumnCount = 2,
		};
		hardwareRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		hardwareRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
		hardwareRow.Controls.Add(hardware, 0, 0);
		hardwareRow.Controls.Add(copyButton, 1, 0);

		_activate.Text = "Activar licencia";
		_activate.AutoSize = true;
		_activate.Font = UiTheme.UiBold;
		_activate.Click += async (_, _) => await ActivateAsync();

		var importButton = new Button {
			Text = "Importar archivo .lic",
			AutoSize = true,
			Font = UiTheme.Ui,
		};
		importButton.Click += (_, _) => ImportFile();

		// In required mode, closing means quitting without a licence, so the button returns
		// Cancel; otherwise it dismisses with OK. As the CancelButton, it also handles Esc.
		var closeButton = new Button {
			Text = required ? "Salir" : "Cerrar",
			Width = 90,
			Height = 28,
			DialogResult = required ? DialogResult.Cancel : DialogResult.OK,
			Font = UiTheme.Ui,
		};

		grid.Controls.Add(_status, 0, 0);
		grid.SetColumnSpan(_status, 2);
		grid.Controls.Add(_detail, 0, 1);
		grid.SetColumnSpan(_detail, 2);
		grid.Controls.Add(new Label { Text = "Esta PC", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 2);
		grid.Controls.Add(hardwareRow, 1, 2);
		grid.Controls.Add(new Label { Text = "Correo", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 3);
		grid.Controls.Add(_email, 1, 3);
		grid.Controls.Add(new Label { Text = "Clave", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 4);
		grid.Controls.Add(_code, 1, 4);

		var buttons = new FlowLayoutPanel {
			Dock = DockStyle.Fill,
			FlowDirection = FlowDirection.LeftToRight,
			WrapContents = false,
		};
		buttons.Controls.Add(_activate);
		buttons.Controls.Add(importButton);
		grid.Controls.Add(buttons, 0, 6);
		grid.SetColumnSpan(buttons, 2);

		grid.Controls.Add(closeButton, 1, 7);
		Controls.Add(grid);
		CancelButton = closeButton;
		AcceptButton = _activate;
		ShowStatus();
	}

	/// <summary>
	/// The colour follows the tier, not the text. When the tier is not Paid, the error from the
	/// last licence reload replaces the trial detail, so a rejected licence file is explained.
	/// </summary>
	private void ShowStatus() {
		var paid = _subscription.GetCurrentTier() == SubscriptionTier.Premium;
		_status.Text = LicensePresentation.Title(_subscription);
		_status.ForeColor = paid ? UiTheme.StatusOk : UiTheme.StatusWarn;
		var detail = LicensePresentation.Detail(_subscription);
		if (!paid && !string.IsNullOrWhiteSpace(_subscription.LastError)) {
			detail = _subscription.LastError;
		}
		_detail.Text = detail;
	}

	/// <summary>
	/// Does nothing in optional mode, or while the tier is still not Paid, and leaves the form
	/// open.
	/// </summary>
	private void FinishIfRequired() {
		if (!_required || _subscription.GetCurrentTier() != SubscriptionTier.Premium) {
			return;
		}
		DialogResult = DialogResult.OK;
		Close();
	}

	private async Task ActivateAsync() {
		if (string.IsNullOrWhiteSpace(LicenseApiSettings.BaseUrl)) {
			MessageBox.Show(
				"No hay servidor de licencias configurado. Importa el archivo .lic.",
				"Licencia",
				MessageBoxButtons.OK,
				MessageBoxIcon.Information);
			return;
		}

		// Disabled so that a second click or Enter cannot start another request while one is
		// awaited; the finally block re-enables it on every return path.
		_activate.Enabled = false;
		try {
			using var api = new LicenseApiClient(LicenseApiSettings.BaseUrl);
			// Two stages can reject the licence: first the server's reply, then the local
			// validator inside TryInstall, and each shows its own message.
			var result = await api.ActivateAsync(_email.Text, _code.Text, HardwareFingerprint.GetDeviceId());
			if (!result.Ok || result.License == null) {
				MessageBox.Show(result.Error, "Licencia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			if (!_subscription.TryInstall(result.License, out var error)) {
				MessageBox.Show(error, "Licencia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			ShowStatus();
			MessageBox.Show("Licencia activada.", "Licencia", MessageBoxButtons.OK, MessageBoxIcon.Information);
			FinishIfRequired();
		} finally {
			_activate.Enabled = true;
		}
	}

	private void ImportFile() {
		using var dialog = new OpenFileDialog {
			Title = "Archivo de licencia",
			Filter = "Licencia Posly|*.lic|Todos los archivos|*.*",
		};
		if (dialog.ShowDialog(this) != DialogResult.OK) {
			return;
		}
		try {
			var json = File.ReadAllText(dialog.FileName);
			// A file holding JSON null yields null; malformed JSON or an unreadable file throws
			// and is reported by the catch below.
			var container = JsonSerializer.Deserialize<SignedLicenseContainer>(json, LicenseJson.Options);
			if (container == null) {
				MessageBox.Show("Formato inválido.", "Licencia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			// TryInstall validates before it writes, so a rejected file leaves any installed
			// licence in place.
			if (!_subscription.TryInstall(container, out var error)) {
				MessageBox.Show(error, "Licencia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			ShowStatus();
			MessageBox.Show("Licencia importada.", "Licencia", MessageBoxButtons.OK, MessageBoxIcon.Information);
			FinishIfRequired();
		} catch (Exception ex) {
			MessageBox.Show(ex.Message, "Licencia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
	}
}

internal static class LicensePresentation {
	/// <summary>
	/// Lifetime licences show no date, and other paid plans show their name and expiry as
	/// dd/MM/yyyy in local time. When unpaid, it shows the trial end date, or "Prueba terminada"
	/// when the trial is inactive or has no end date.
	/// </summary>
	public static string StatusBar(LocalSubscriptionService subscription) {
		var paid = PaidLicense(subscription);
		if (paid != null) {
			if (paid.Plan == LicensePlan.Lifetime) {
				return "Vitalicia";
			}
			return $"{LicensePlanInfo.DisplayName(paid.Plan)} · vence {paid.ExpiresAt.ToLocalTime():dd/MM/yyyy}";
		}
		// ReadTrial runs with its default of false, so building display text records no last-seen
		// time.
		var trial = subscription.ReadTrial();
		if (trial.IsActive && trial.ExpiresAt.HasValue) {
			return $"Prueba · vence {trial.ExpiresAt.Value.ToLocalTime():dd/MM/yyyy}";
		}
		return "Prueba terminada";
	}

	public static string Title(LocalSubscriptionService subscription) {
		var paid = PaidLicense(subscription);
		if (paid != null) {
			return LicensePlanInfo.DisplayName(paid.Plan);
		}
		var trial = subscription.ReadTrial();
		return trial.IsActive ? "Prueba gratis" : "Prueba terminada";
	}

	/// <summary>
	/// A paid licence gives the customer name, then the expiry with grace days, on two lines. An
	/// active trial gives the product limit and end date. An ended trial shows the trial clock's
	/// own error if it has one, and otherwise the generic ended message.
	/// </summary>
	public static string Detail(LocalSubscriptionService subscription) {
		var paid = PaidLicense(subscription);
		if (paid != null) {
			var expiry = paid.Plan == LicensePlan.Lifetime
				? "Sin vencimiento"
				: $"Vence: {paid.ExpiresAt.ToLocalTime():dd/MM/yyyy}  (gracia {paid.GraceDays} días)";
			return $"{paid.CustomerName}\n{expiry}";
		}
		var trial = subscription.ReadTrial();
		if (trial.IsActive && trial.ExpiresAt.HasValue) {
			return $"Hasta {FreeTierLimits.ProductLimit} productos.\n" +
				$"Vence: {trial.ExpiresAt.Value.ToLocalTime():dd/MM/yyyy}";
		}
		if (!string.IsNullOrWhiteSpace(trial.Error)) {
			return trial.Error;
		}
		return "La prueba de 14 días terminó.";
	}

	private static LicensePayload? PaidLicense(LocalSubscriptionService subscription) {
		return subscription.GetCurrentTier() == SubscriptionTier.Premium
			? subscription.CurrentLicense
			: null;
	}
}
