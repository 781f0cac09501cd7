/*
 * Borderless splash window that drives startup in order: apply any pending update, make sure the
 * admin user exists in the SQLite database, require a paid licence or an active trial, then run
 * the login and till loop. The label reports progress, and its error colour doubles as the signal
 * that Escape may close the window. After each await or modal dialog the sequence checks
 * IsDisposed, since the window may have been closed meanwhile. The hidden form stays as owner of
 * the login and main windows until the loop ends.
 */
using System.Windows.Forms;
using JalnoBex.Application;
using JalnoBex.Domain;
using JalnoBex.Infrastructure.Persistence;

namespace JalnoBex.Infrastructure.UI;

/// <summary>Ventana sin marco que cubre el arranque: busca la actualización, prepara los datos y abre el POS.</summary>
internal sealed class StartupForm : Form
{
    private readonly string[] _args;
    private readonly Label _status;
    private readonly PictureBox _logo;
    /// <summary>
    /// Guards StartAsync so it starts only once, even if Shown is raised again.
    /// </summary>
    private bool _started;

    public StartupForm(string[] args)
    {
        _args = args;
        var background = SampleBackground();

        Text = "Posly";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(720, 460);
        BackColor = background;
        Icon = Branding.AppIcon;

        _logo = new PictureBox
        {
            Image = Branding.Logo,
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(300, 300),
            BackColor = background,
        };

        _status = new Label
        {
            Text = "Buscando actualización...",
            ForeColor = Color.FromArgb(226, 230, 234),
            Font = new Font("Tahoma", 11),
            TextAlign = ContentAlignment.MiddleCenter,
            AutoSize = false,
            Height = 56,
            Dock = DockStyle.Bottom,
            BackColor = background,
        };

        Controls.Add(_logo);
        Controls.Add(_status);

        KeyPreview = true;
        KeyDown += (_, eventArgs) =>
        {
            // Escape closes the window only after a failure, which is recognised by the error
            // colour set when data preparation fails.
            if (eventArgs.KeyCode == Keys.Escape && _status.ForeColor == Color.FromArgb(255, 180, 160))
                Close();
        };
        Resize += (_, _) => CenterLogo();
        CenterLogo();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (_started)
            return;
        _started = true;
        // Not awaited, so OnShown returns at once and the window paints while startup runs. A failure
        // anywhere in it shows the window again with the error colour and message, so Escape closes it.
        StartAsync().ContinueWith(task =>
        {
            _status.ForeColor = Color.FromArgb(255, 180, 160);
            SetStatus("No se pudo iniciar Posly. " + task.Exception!.GetBaseException().Message);
            Show();
        }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private async Task StartAsync()
    {
        // A Restarting result skips the rest of startup.
        if (await AppUpdateService.ApplyAvailableUpdateAsync(SetStatus) == StartupUpdateResult.Restarting)
            return;
        if (IsDisposed)
            return;

        SetStatus("Preparando datos...");
        try
        {
            // Runs on a worker thread so the UI stays responsive. Any exception leaves the window
            // open, showing the error colour and the message.
            await Task.Run(() => new EnsureAdminUserUseCase(new SqliteUserRepository(new SqliteDbContext())).Execute());
        }
        catch (Exception ex)
        {
            _status.ForeColor = Color.FromArgb(255, 180, 160);
            SetStatus("No se pudo preparar la base de datos. " + ex.Message);
            return;
        }

        if (IsDisposed)
            return;

        var subscriptionService = new LocalSubscriptionService();
        var isPaid = subscriptionService.GetCurrentTier() == SubscriptionTier.Premium;
        var hasTrial = !isPaid && subscriptionService.ReadTrial(true).IsActive;

        // Without the paid tier or an active trial, the licence dialog must both return OK and
        // leave the tier Paid. Any other outcome closes the app.
        if (!isPaid && !hasTrial)
        {
            using var licenseForm = new LicenseForm(subscriptionService, true);
            if (licenseForm.ShowDialog(this) != DialogResult.OK || subscriptionService.GetCurrentTier() != SubscriptionTier.Premium)
            {
                Close();
                return;
            }
        }

        if (IsDisposed)
            return;
        Hide();
        // Each pass asks for a login and then opens the till. When the till reports SessionEnded,
        // the loop returns to login; otherwise the whole app closes.
        while (!IsDisposed)
        {
            User user;
            using (var loginForm = new LoginForm())
            {
                if (loginForm.ShowDialog(this) != DialogResult.OK || loginForm.User is null)
                {
                    Close();
                    break;
                }
                user = loginForm.User;
            }

            if (IsDisposed)
                return;
            using var mainForm = new Form1(_args, subscriptionService, user);
            mainForm.ShowDialog(this);
            if (!mainForm.SessionEnded)
            {
                Close();
                break;
            }
        }
    }

    private void SetStatus(string text)
    {
        if (IsDisposed)
            return;
        // Progress callbacks may arrive from other threads, so the update is posted back to the UI
        // thread.
        if (InvokeRequired)
        {
            BeginInvoke(() => SetStatus(text));
            return;
        }
        _status.Text = text;
    }

    private void CenterLogo()
    {
        _logo.Left = (ClientSize.Width - _logo.Width) / 2;
        // Centres the logo in the space above the status label, never closer than 24 pixels to the
        // top. At 460 high, with a 56-pixel label and a 300-pixel logo, the top is (460 - 56 -
        // 300) / 2 = 52.
        _logo.Top = Math.Max(24, (ClientSize.Height - _status.Height - _logo.Height) / 2);
    }

    // El fondo toma el color del primer píxel opaco del logo para que la imagen se funda con la ventana.
    private static Color SampleBackground()
    {
        if (Branding.Logo is not Bitmap bitmap)
            return Color.FromArgb(47, 55, 64);
        // Samples every eighth pixel in rows and columns to keep the scan short. A logo with no
        // fully opaque sample falls back to the fixed dark colour.
        for (var y = 0; y < bitmap.Height; y += 8)
            for (var x = 0; x < bitmap.Width; x += 8)
            {
                var pixel = bitmap.GetPixel(x, y);
                if (pixel.A == 255)
                    return Color.FromArgb(pixel.R, pixel.G, pixel.B);
            }
        return Color.FromArgb(47, 55, 64);
    }
}
