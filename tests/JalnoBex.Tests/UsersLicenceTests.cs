/*
 * Drives the user editor, the login window, permission-limited main windows, log-out and the
 * licence windows through their controls, each test on a fresh data folder. Ui installs the
 * WinForms synchronization context and a 100 ms timer. Whenever messages are pumped, the timer
 * records and closes each message box, gives a file dialog the pending path, and passes licence
 * and start windows to a callback. A test therefore sets File or Other before the click that opens
 * a dialog, and reads Messages afterwards. The other helpers find controls by their label or text,
 * and seed the admin and employees through the use cases.
 */
using System.Drawing.Imaging;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using JalnoBex.Application;
using JalnoBex.Domain;
using JalnoBex.Infrastructure.Persistence;
using JalnoBex.Infrastructure.UI;
using JalnoBex.Licensing;
using Xunit;

namespace JalnoBex.Tests;

/// <summary>Users, login, permissions and the licence windows, driven through their controls under Xvfb.</summary>
public class UsersLicenceTests
{
    private const string NoPermission = "No tienes permiso para esta acción.";

    /// <summary>
    /// Runs the windows as Application.Run would (WinForms synchronization context) and answers the
    /// modal boxes they open: message boxes are read and closed, a file dialog gets File, and any
    /// other new window goes to Other.
    /// </summary>
    private sealed class Ui : IDisposable
    {
        /// <summary>
        /// A WinForms timer only ticks while messages are pumped, as a modal dialog, DoEvents or
        /// Until do.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 100 };
        /// <summary>
        /// Restored in Dispose, so the next test starts on the thread's original context.
        /// </summary>
        private readonly SynchronizationContext? _previous = SynchronizationContext.Current;
        public readonly List<string> Messages = [];
        public string? File;
        public Action<Form>? Other;

        public Ui()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            _timer.Tick += (_, _) => Answer();
            _timer.Start();
        }

        private void Answer()
        {
            foreach (var form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
            {
                var type = form.GetType();
                // Mono's message box is matched by its internal type name, and its text is read
                // from a private field.
                if (type.Name == "MessageBoxForm")
                {
                    Messages.Add((string)type.GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form));
                    form.Close();
                }
                else if (type.Name == "DialogForm" && File != null)
                {
                    var file = File;
                    // File is cleared first so the path answers one dialog only; later dialogs are
                    // left open until a new path is set.
                    File = null;
                    Drive.PickFile(form, file);
                }
                else if (form is LicenseForm or StartupForm)
                    Other?.Invoke(form);
            }
        }

        /// <summary>
        /// Pumps messages every 20 ms until done holds or the timeout passes, then asserts it so a
        /// timeout fails the test.
        /// </summary>
        public void Until(Func<bool> done, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done());
        }

        public void Dispose()
        {
            _timer.Dispose();
            SynchronizationContext.SetSynchronizationContext(_previous);
        }
    }

    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    /// <summary>The editor in column 1 of the row whose label reads <paramref name="label"/>.</summary>
    private static Control Field(Form form, string label)
    {
        var caption = All(form).First(c => c is Label && c.Text == label && c.Parent is TableLayoutPanel);
        var grid = (TableLayoutPanel)caption.Parent;
        return grid.GetControlFromPosition(1, grid.GetPositionFromControl(caption).Row);
    }

    private static void Type(Form form, params (string Label, string Text)[] fields)
    {
        foreach (var (label, text) in fields)
            Field(form, label).Text = text;
    }

    /// <summary>
    /// Single fails when no check box, or more than one, has this text.
    /// </summary>
    private static CheckBox Box(Form form, string text) => All(form).OfType<CheckBox>().Single(b => b.Text == text);

    private static void Click(Form form, string text) => All(form).OfType<Button>().First(b => b.Text == text).PerformClick();

    /// <summary>
    /// Gathers the items of every tool strip, plus one level of menu drop-downs.
    /// </summary>
    private static IEnumerable<ToolStripItem> Items(Form form) =>
        All(form).OfType<ToolStrip>().SelectMany(strip => strip.Items.Cast<ToolStripItem>())
            .SelectMany(item => new[] { item }.Concat(item is ToolStripMenuItem menu ? menu.DropDownItems.Cast<ToolStripItem>() : []));

    /// <summary>
    /// Ampersand markers are removed before comparing. The menu flag tells a menu entry from a
    /// toolbar button with the same text, as with "Ver Ventas".
    /// </summary>
    private static ToolStripItem Item(Form form, string text, bool menu = true) =>
        Items(form).First(i => i.Text?.Replace("&", "") == text && (i is ToolStripMenuItem) == menu);

    /// <summary>
    /// Every employee gets the same password, names and birth date; only the username, permissions
    /// and active state differ.
    /// </summary>
    private static User Employee(IUserRepository users, string username, UserPermission permissions, bool active = true) =>
        new SaveUserUseCase(users).Execute(new UserDraft
        {
            Username = username, Password = "abcd", FirstName = "Nombre", LastName = "Apellido", BirthDate = new DateOnly(1990, 5, 6),
            JobTitle = "Cajero", IsActive = active, Permissions = permissions,
        });

    private static SqliteUserRepository Users(TestData data)
    {
        var users = new SqliteUserRepository(data.NewContext());
        // The admin is created first, so the employees made afterwards are numbered after it.
        new EnsureAdminUserUseCase(users).Execute();
        return users;
    }

    [Fact]
    public void Employee_is_created_with_photo_job_and_permissions_then_edited_and_deactivated()
    {
        using var data = new TestData();
        using var ui = new Ui();
        var users = Users(data);
        var photo = Path.Combine(data.Folder, "foto.png");
        using (var bitmap = new Bitmap(40, 50))
            bitmap.Save(photo, ImageFormat.Png);
        // A null user opens the editor for a new employee.
        var editor = new UserEditorForm(null);
        editor.Show();

        Type(editor, ("Nombre", "Luis"), ("Apellidos", "Pérez"), ("Usuario", "luis"), ("Contraseña", "abcd"), ("Confirmar", "abcd"), ("Puesto", "Cajero"));
        Box(editor, "Reportes").Checked = true;
        var grid = (TableLayoutPanel)Field(editor, "Permisos").Parent;
        // The panel's scroll area must be at least as tall as all its rows, so every row can be
        // scrolled into view.
        Assert.True(grid.DisplayRectangle.Height >= grid.GetRowHeights().Sum(), "every row can be scrolled to");
        // The path is set before the click, so the timer answers the file dialog that Foto...
        // opens.
        ui.File = photo;
        Click(editor, "Foto...");
        Click(editor, "Guardar");

        Assert.Equal(DialogResult.OK, editor.DialogResult);
        var luis = users.GetByUsername("luis");
        // FS000002 is the number the first employee gets after the admin. Reportes adds Reports to
        // the Sell permission the new employee gets without being ticked.
        Assert.Equal(("FS000002", "Cajero", UserPermission.Sell | UserPermission.Reports), (luis.EmployeeNumber, luis.JobTitle, luis.Permissions));
        Assert.NotNull(luis.Photo);

        var edit = new UserEditorForm(luis);
        edit.Show();
        Assert.True(Box(edit, "Reportes").Checked);
        Type(edit, ("Puesto", "Supervisor"));
        ((CheckBox)Field(edit, "Estado")).Checked = false;
        Click(edit, "Guardar");

        var saved = users.GetById(luis.Id);
        Assert.Equal(("FS000002", "Supervisor", false), (saved.EmployeeNumber, saved.JobTitle, saved.IsActive));
        // The photo stays the same when no new picture is chosen during the edit.
        Assert.Equal(luis.Photo, saved.Photo);
        Assert.Equal("Este empleado está inactivo.",
            Assert.Throws<InvalidOperationException>(() => new AuthenticateUserUseCase(users).ExecuteCredentials("luis", "abcd")).Message);
        Assert.Empty(ui.Messages);
    }

    [Fact]
    public void Editor_refuses_a_password_mismatch_and_a_missing_field_and_keeps_the_admin_locked()
    {
        using var data = new TestData();
        using var ui = new Ui();
        var users = Users(data);
        var editor = new UserEditorForm(null);
        editor.Show();

        // The confirmation differs by one letter, so the first save is refused.
        Type(editor, ("Nombre", "Ana"), ("Apellidos", "Ruiz"), ("Usuario", "ana"), ("Contraseña", "abcd"), ("Confirmar", "abce"));
        Click(editor, "Guardar");
        // The confirmation is fixed but the name is cleared, so the second save is refused for the
        // name.
        Type(editor, ("Confirmar", "abcd"), ("Nombre", ""));
        Click(editor, "Guardar");

        Assert.Equal(new[] { "La confirmación de la contraseña no coincide.", "El nombre es obligatorio." }, ui.Messages);
        // Both refusals leave the editor open and save no user.
        Assert.False(editor.IsDisposed);
        Assert.Null(users.GetByUsername("ana"));

        // For the admin, the username is read-only, the password and status fields are disabled,
        // and the 8 permission boxes are ticked but locked.
        var locked = new UserEditorForm(users.GetById(User.AdminId));
        locked.Show();
        Assert.True(((TextBox)Field(locked, "Usuario")).ReadOnly);
        Assert.False(Field(locked, "Nueva contraseña").Enabled || Field(locked, "Estado").Enabled);
        var permissions = All(locked).OfType<CheckBox>().Where(b => b.Parent is FlowLayoutPanel { FlowDirection: FlowDirection.TopDown }).ToList();
        Assert.Equal(8, permissions.Count(b => b.Checked && !b.Enabled));
        // Only the job title changes; the admin keeps every permission and stays active.
        Type(locked, ("Puesto", "Dueño"));
        Click(locked, "Guardar");
        var admin = new AuthenticateUserUseCase(users).ExecuteCredentials("admin", User.AdminPassword);
        Assert.Equal(("Dueño", UserPermission.All, true), (admin.JobTitle, admin.Permissions, admin.IsActive));
    }

    [Fact]
    public void Login_by_badge_and_by_password_with_their_refusals()
    {
        using var data = new TestData();
        using var ui = new Ui();
        var users = Users(data);
        var ana = Employee(users, "ana", UserPermission.Sell);
        var leo = Employee(users, "leo", UserPermission.Sell, active: false);
        var badge = new LoginForm();
        badge.Show();

        // Returns the text of the form's single direct label, or "" once a successful login has
        // disposed the form.
        string Try(LoginForm form, string label, string text)
        {
            Field(form, label).Text = text;
            Click(form, "Entrar");
            return form.IsDisposed ? "" : form.Controls.OfType<Label>().Single().Text;
        }

        // Text that is not a badge code is refused before any employee is looked up.
        Assert.Equal("Escanea la credencial del empleado.", Try(badge, "Código", "hola"));
        Assert.Equal("La credencial no corresponde a un empleado.", Try(badge, "Código", "FS000099"));
        Assert.Equal("Este empleado está inactivo.", Try(badge, "Código", leo.EmployeeNumber));
        // The badge is typed in lower case and still logs in, so the lookup ignores case.
        Try(badge, "Código", ana.EmployeeNumber.ToLowerInvariant());
        Assert.Equal((DialogResult.OK, ana.Id), (badge.DialogResult, badge.User.Id));

        var password = new LoginForm();
        password.Show();
        All(password).OfType<TabControl>().Single().SelectedIndex = 1;
        Field(password, "Usuario").Text = "admin";
        // A wrong password gives the same message whether the username or the password is wrong.
        Assert.Equal("Usuario o contraseña incorrectos.", Try(password, "Contraseña", "Admin123"));
        Try(password, "Contraseña", User.AdminPassword);
        Assert.Equal((DialogResult.OK, User.AdminId), (password.DialogResult, password.User.Id));
    }

    [Fact]
    public void An_employee_sees_only_the_menus_of_their_permissions_and_other_keys_do_nothing()
    {
        using var data = new TestData();
        using var ui = new Ui();
        var users = Users(data);
        var clerk = Employee(users, "caja", UserPermission.ViewSales | UserPermission.Reports);
        using var main = new Form1(["--no-seed"], new LocalSubscriptionService(), clerk);

        Assert.True(Item(main, "Ver Ventas...").Available && Item(main, "Reportes").Available && Item(main, "Ver Ventas", menu: false).Available);
        foreach (var hidden in new[] { "Usuarios...", "Corte Z (cierre)...", "Importar productos (CSV)...", "Registrar producto...", "Datos del negocio...", "Venta" })
            Assert.False(Item(main, hidden).Available, hidden);
        Assert.False(Item(main, "Usuarios", menu: false).Available);

        // OnKeyDown is protected, so the keys are sent to the window through reflection.
        var onKeyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
        onKeyDown.Invoke(main, [new KeyEventArgs(Keys.F8)]);
        onKeyDown.Invoke(main, [new KeyEventArgs(Keys.F7)]);

        // Between the two keys, exactly one refusal appears, both as a message box and in the
        // status bar. Neither key opens a tab or the inventory window.
        Assert.Equal(new[] { NoPermission }, ui.Messages);
        Assert.Contains(Items(main), i => i is ToolStripStatusLabel && i.Text == NoPermission);
        Assert.Single(All(main).OfType<TabControl>().Single().TabPages);
        Assert.DoesNotContain(System.Windows.Forms.Application.OpenForms.Cast<Form>(), f => f is InventoryForm);
        // The admin sees the menus that were hidden from the clerk.
        using var admin = new Form1(["--no-seed"], new LocalSubscriptionService(), users.GetById(User.AdminId));
        Assert.True(Item(admin, "Usuarios...").Available && Item(admin, "Venta").Available);
    }

    [Fact]
    public void Log_out_ends_the_session_for_the_login_and_Salir_ends_the_program()
    {
        using var data = new TestData();
        using var ui = new Ui();
        var users = Users(data);
        var clerk = Employee(users, "ventas", UserPermission.ViewSales);
        // No copy is due on close, so closing writes nothing into the real Documents folder.
        new SqliteAppSettingsStore(data.NewContext()).SaveLocalBackupSettings(new LocalBackupSettings { IntervalHours = 24, LastBackupUtc = DateTime.UtcNow });

        // Cerrar sesión must mark the session as ended so the login opens again; Salir must leave
        // it unmarked.
        foreach (var (entry, sessionEnded) in new[] { ("Cerrar sesión", true), ("Salir", false) })
        {
            var main = new Form1(["--no-seed"], new LocalSubscriptionService(), clerk);
            main.Show();
            Item(main, entry).PerformClick();
            // The window closes through the message loop, so messages are pumped until it is
            // disposed.
            ui.Until(() => main.IsDisposed);
            Assert.Equal(sessionEnded, main.SessionEnded);
        }
    }

    [Fact]
    public void Status_bar_shows_the_trial_end_and_the_licence_window_the_machine_id()
    {
        using var data = new TestData();
        using var ui = new Ui();
        var users = Users(data);
        var subscription = new LocalSubscriptionService();
        // The trial end is shown in local time, as the status bar and licence window print it.
        var ends = subscription.ReadTrial(true).ExpiresAt.Value.ToLocalTime();

        using var main = new Form1(["--no-seed"], subscription, users.GetById(User.AdminId));
        Assert.Contains(Items(main), i => i.Text == $"Prueba · vence {ends:dd/MM/yyyy}");

        using var window = new LicenseForm(subscription);
        window.Show();
        // The machine id is shown in a read-only text box, so it can be copied but not changed.
        Assert.Contains(All(window), c => c is TextBox { ReadOnly: true } && c.Text == HardwareFingerprint.GetDeviceId());
        Assert.Contains(All(window), c => c is Label && c.Text == "Prueba gratis");
        Assert.Contains(All(window), c => c is Label && c.Text.Contains($"Vence: {ends:dd/MM/yyyy}"));
    }

    [Fact]
    public void Importing_a_licence_file_is_refused_with_the_validator_message()
    {
        using var data = new TestData();
        using var ui = new Ui();
        // A new key pair that the program's validator does not know, so a licence signed for this
        // machine is still refused.
        var (privateXml, _) = LicenseSigner.CreateKeyPair();
        var file = Path.Combine(data.Folder, "otra.lic");
        System.IO.File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(LicenseSigner.Sign(new LicensePayload
        {
            LicenseId = "L-9", HardwareId = HardwareFingerprint.GetDeviceId(), Plan = LicensePlan.Lifetime,
        }, privateXml), LicenseJson.Options));
        var subscription = new LocalSubscriptionService();
        using var window = new LicenseForm(subscription);
        window.Show();

        ui.File = file;
        Click(window, "Importar archivo .lic");

        Assert.Equal(new[] { "Licencia alterada o apócrifa." }, ui.Messages);
        Assert.Equal(SubscriptionTier.Free, subscription.GetCurrentTier());
        // The refused licence is not written into the data folder.
        Assert.False(System.IO.File.Exists(Path.Combine(data.AppFolder, "license.lic")));
    }

    [Fact]
    public void Activation_reaches_the_licence_server_of_the_setting_and_shows_its_refusal()
    {
        using var data = new TestData();
        using var ui = new Ui();
        // A free port is found with a TCP listener and then released for the HTTP listener to use.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        string request = "";
        // Serves one request on a worker thread: it records the path and body, then answers 403
        // with a JSON error.
        var served = Task.Run(() =>
        {
            var context = server.GetContext();
            request = context.Request.Url.AbsolutePath + " " + new StreamReader(context.Request.InputStream).ReadToEnd();
            var body = Encoding.UTF8.GetBytes("{\"error\":\"La clave no está registrada.\"}");
            context.Response.StatusCode = 403;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        });
        using var window = new LicenseForm(new LocalSubscriptionService());
        window.Show();
        Type(window, ("Correo", "tienda@ejemplo.mx"), ("Clave", "ABC-1"));

        // The first click happens before any server URL is set, so it yields the missing-server
        // message.
        Click(window, "Activar licencia");
        // The server URL is read from this variable, so the second click reaches the local
        // listener.
        Environment.SetEnvironmentVariable("JALNOBEX_LICENSE_API_URL", $"http://127.0.0.1:{port}/");
        try
        {
            Click(window, "Activar licencia");
            ui.Until(() => ui.Messages.Count == 2);
        }
        finally
        {
            // Cleared even when the wait fails, so later tests see no server URL.
            Environment.SetEnvironmentVariable("JALNOBEX_LICENSE_API_URL", null);
        }

        Assert.Equal(new[] { LicenseApiClient.MissingServerMessage, "La clave no está registrada." }, ui.Messages);
        Assert.True(served.IsCompleted);
        Assert.StartsWith("/v1/licenses/activate {", request);
        // The activation request carries this machine's hardware id.
        Assert.Contains("\"hardware_id\":\"" + HardwareFingerprint.GetDeviceId() + "\"", request);
    }

    [Fact]
    public void An_ended_trial_opens_the_required_licence_window_at_start_and_Salir_closes()
    {
        using var data = new TestData();
        using var ui = new Ui();
        Directory.CreateDirectory(data.AppFolder);
        // A trial start 15 days back makes the trial count as ended at start-up.
        System.IO.File.WriteAllText(Path.Combine(data.AppFolder, "trial.started"), DateTime.UtcNow.AddDays(-15).ToString("o"));
        var seen = "";
        ui.Other = form =>
        {
            // Records only the first visible licence window, then presses its Salir.
            if (form is not LicenseForm || !form.Visible || seen != "") return;
            seen = string.Join("|", All(form).Where(c => c is Label or Button).Select(c => c.Text));
            Click(form, "Salir");
        };
        using var startup = new StartupForm([]);

        startup.Show();
        // Start-up runs asynchronously, so this pumps for up to 60 s until the start window is
        // gone.
        ui.Until(() => startup.IsDisposed, 60);

        Assert.Contains("Prueba terminada|" + TrialClock.EndedMessage, seen);
        Assert.Contains("Salir", seen);
        // Leaving through Salir ends start-up without showing the login window.
        Assert.DoesNotContain(System.Windows.Forms.Application.OpenForms.Cast<Form>(), f => f is LoginForm);
    }
}
