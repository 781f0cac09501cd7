/*
 * Runs a modal dialog that creates or edits one employee: the constructor fills the editors from
 * an existing user, or sets defaults for a new one, and lays each field out as a labeled row. The
 * Save button collects the fields, the photo bytes and the checked permission boxes into a
 * UserDraft and passes it to SaveUserUseCase. The dialog closes with OK only when that call
 * succeeds. The built-in administrator gets a locked form in which every permission is checked and
 * cannot be changed. The caller reads DialogResult to decide whether to refresh.
 */
using JalnoBex.Application;
using JalnoBex.Domain;

namespace JalnoBex.Infrastructure.UI;

internal sealed class UserEditorForm : Form
{
    /// <summary>
    /// Null means a new employee; when set, its Id goes into the draft so the save targets the same
    /// record.
    /// </summary>
    private readonly User? _existing;
    private readonly TextBox _firstName = new() { Dock = DockStyle.Fill };
    private readonly TextBox _lastName = new() { Dock = DockStyle.Fill };
    private readonly DateTimePicker _birth = new() { Dock = DockStyle.Fill, Format = DateTimePickerFormat.Short };
    private readonly TextBox _username = new() { Dock = DockStyle.Fill };
    private readonly TextBox _password = new() { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
    private readonly TextBox _confirm = new() { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
    private readonly TextBox _job = new() { Dock = DockStyle.Fill };
    private readonly TextBox _phone = new() { Dock = DockStyle.Fill };
    private readonly TextBox _email = new() { Dock = DockStyle.Fill };
    private readonly CheckBox _hasHire = new() { Text = "Fecha de ingreso", AutoSize = true };
    private readonly DateTimePicker _hire = new() { Format = DateTimePickerFormat.Short, Width = 120, Enabled = false };
    private readonly TextBox _notes = new() { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };
    private readonly CheckBox _active = new() { Text = "Activo", AutoSize = true, Checked = true };
    private readonly PictureBox _photo = new()
    {
        Size = new Size(96, 96),
        SizeMode = PictureBoxSizeMode.Zoom,
        BorderStyle = BorderStyle.FixedSingle,
    };
    /// <summary>
    /// Maps each permission flag to its checkbox. AddFlag fills it during construction, and the
    /// permission setup and SaveUser read it afterwards.
    /// </summary>
    private readonly Dictionary<UserPermission, CheckBox> _permissions = new();
    /// <summary>
    /// Encoded photo that will be saved. It starts from the existing user, PickPhoto replaces it,
    /// and the Quitar button sets it to null.
    /// </summary>
    private byte[]? _photoBytes;

    public UserEditorForm(User? existing)
    {
        _existing = existing;
        // True only for the built-in administrator; it triggers the locked layout further down.
        var builtIn = existing?.IsBuiltInAdmin ?? false;
        Text = existing is null ? "Nuevo empleado" : "Editar empleado";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new(640, 620);
        Font = UiTheme.Ui;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;

        if (existing is not null)
        {
            _firstName.Text = existing.FirstName;
            _lastName.Text = existing.LastName;
            // The picker needs a DateTime, so the stored DateOnly becomes midnight of that day.
            _birth.Value = existing.BirthDate.ToDateTime(TimeOnly.MinValue);
            _username.Text = existing.Username;
            _job.Text = existing.JobTitle;
            _phone.Text = existing.Phone;
            _email.Text = existing.Email;
            _notes.Text = existing.Notes;
            _active.Checked = existing.IsActive;
            _photoBytes = existing.Photo;
            // The hire date is optional, so the checkbox records whether one exists and the picker
            // stays disabled otherwise.
            if (existing.HireDate is { } hire)
            {
                _hasHire.Checked = true;
                _hire.Value = hire.ToDateTime(TimeOnly.MinValue);
            }
        }
        else
        {
            // A new employee's birth date starts 18 years before today.
            _birth.Value = DateTime.Today.AddYears(-18);
        }
        _photo.Image = ProductImages.ForGrid(_photoBytes);
        // Keeps the hire picker usable only while its checkbox is ticked; SaveUser ignores the
        // picker value when unticked.
        _hasHire.CheckedChanged += (_, _) => _hire.Enabled = _hasHire.Checked;
        _hire.Enabled = _hasHire.Checked;

        // A fixed 140-pixel label column, with the editors filling the remaining width.
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new(12), AutoScroll = true };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Row cursor that Add advances by reference, so each call places its pair on the next row.
        var row = 0;
        Add(grid, ref row, "Nombre", _firstName);
        Add(grid, ref row, "Apellidos", _lastName);
        Add(grid, ref row, "Nacimiento", _birth);
        Add(grid, ref row, "Usuario", _username);
        // For an existing user this field holds a replacement password, and the label says so.
        Add(grid, ref row, existing is null ? "Contraseña" : "Nueva contraseña", _password);
        Add(grid, ref row, "Confirmar", _confirm);
        Add(grid, ref row, "Puesto", _job);
        Add(grid, ref row, "Teléfono", _phone);
        Add(grid, ref row, "Correo", _email);
        var hirePanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        hirePanel.Controls.Add(_hasHire);
        hirePanel.Controls.Add(_hire);
        Add(grid, ref row, "Ingreso", hirePanel);
        // The taller rows (72, 100, 180) override Add's default height of 32 for multiline or
        // stacked content.
        Add(grid, ref row, "Notas", _notes, 72);
        Add(grid, ref row, "Estado", _active);
        var photoPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight };
        photoPanel.Controls.Add(_photo);
        var pick = new Button { Text = "Foto...", Width = 80, Height = 28 };
        var clear = new Button { Text = "Quitar", Width = 80, Height = 28 };
        pick.Click += (_, _) => PickPhoto();
        clear.Click += (_, _) =>
        {
            _photoBytes = null;
            _photo.Image = ProductImages.Placeholder;
        };
        photoPanel.Controls.Add(pick);
        photoPanel.Controls.Add(clear);
        Add(grid, ref row, "Foto", photoPanel, 100);

        var perms = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true };
        // Every AddFlag call must run before the permission setup below, which reads _permissions.
        AddFlag(perms, UserPermission.Sell, "Vender (cobrar y carrito)");
        AddFlag(perms, UserPermission.ViewSales, "Ver ventas y devoluciones");
        AddFlag(perms, UserPermission.Products, "Productos, inventario y kárdex");
        AddFlag(perms, UserPermission.ImportProducts, "Importar CSV");
        AddFlag(perms, UserPermission.Cash, "Caja (movimientos, corte X y Z)");
        AddFlag(perms, UserPermission.Reports, "Reportes");
        AddFlag(perms, UserPermission.Settings, "Configuración (negocio y periféricos)");
        AddFlag(perms, UserPermission.ManageUsers, "Administrar usuarios");
        Add(grid, ref row, "Permisos", perms, 180);

        // The built-in administrator keeps its username, password, active state and permissions
        // fixed. Because the boxes are forced on, SaveUser always sends every flag for it.
        if (builtIn)
        {
            _username.ReadOnly = true;
            _password.Enabled = false;
            _confirm.Enabled = false;
            _active.Enabled = false;
            foreach (var box in _permissions.Values)
            {
                box.Checked = true;
                box.Enabled = false;
            }

            var note = new Label
            {
                Text = "El administrador conserva todos los permisos. Su contraseña se restaura al iniciar.",
                Dock = DockStyle.Fill,
                AutoSize = false,
                Height = 36,
            };
            Add(grid, ref row, "", note, 40);
        }
        else if (existing is not null)
        {
            // Other existing users start with exactly the flags their record holds.
            foreach (var (value, box) in _permissions)
                box.Checked = existing.Has(value);
        }
        else
        {
            // A new employee starts with only the sales permission ticked.
            _permissions[UserPermission.Sell].Checked = true;
        }

        // Right-to-left flow puts the first button added (Cancelar) at the far right, with Guardar
        // to its left.
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 44,
            Padding = new(8),
        };
        // Cancel closes the modal through its DialogResult. Save has none, so the dialog stays
        // open until SaveUser sets OK.
        var cancel = new Button { Text = "Cancelar", Width = 100, DialogResult = DialogResult.Cancel };
        var save = new Button { Text = "Guardar", Width = 100 };
        save.Click += (_, _) => SaveUser();
        actions.Controls.Add(cancel);
        actions.Controls.Add(save);

        // The grid is added before the bottom bar so the bar docks first and the grid fills only
        // the space left above it.
        Controls.Add(grid);
        Controls.Add(actions);
        CancelButton = cancel;
        AcceptButton = save;
    }

    private void SaveUser()
    {
        // The confirmation is compared only when a password was typed.
        if (!string.IsNullOrEmpty(_password.Text) && _password.Text != _confirm.Text)
        {
            MessageBox.Show("La confirmación de la contraseña no coincide.", "Empleado",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Rebuilds the flag set from the ticked boxes, e.g. Sell and Cash ticked gives Sell |
        // Cash.
        var permissions = UserPermission.None;
        foreach (var (value, box) in _permissions)
        {
            if (box.Checked) permissions |= value;
        }

        // Field text is passed unchecked; validation errors from the use case appear in the catch
        // below.
        var draft = new UserDraft
        {
            Id = _existing?.Id,
            Username = _username.Text,
            Password = _password.Text,
            FirstName = _firstName.Text,
            LastName = _lastName.Text,
            BirthDate = DateOnly.FromDateTime(_birth.Value),
            JobTitle = _job.Text,
            Phone = _phone.Text,
            Email = _email.Text,
            HireDate = _hasHire.Checked ? DateOnly.FromDateTime(_hire.Value) : null,
            Notes = _notes.Text,
            Photo = _photoBytes,
            IsActive = _active.Checked,
            Permissions = permissions,
        };

        try
        {
            new SaveUserUseCase(Persistence.Composition.CreateUserRepository()).Execute(draft);
            // OK tells the caller that a save happened; UsersForm reloads its list on it.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // Any failure keeps the dialog open with the entered values intact.
            MessageBox.Show(ex.Message, "Empleado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void PickPhoto()
    {
        using var dialog = new OpenFileDialog
        {
            Filter = "Imágenes|*.jpg;*.jpeg;*.png;*.bmp",
            Title = "Foto del empleado",
        };
        // A cancelled file dialog leaves the current photo untouched.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // _photoBytes changes only after EncodeThumbnail returns, so a file that fails keeps
            // the previous photo.
            _photoBytes = ProductImages.EncodeThumbnail(dialog.FileName);
            _photo.Image = ProductImages.ForGrid(_photoBytes);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Foto", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void AddFlag(FlowLayoutPanel panel, UserPermission permission, string text)
    {
        var box = new CheckBox { Text = text, AutoSize = true, Margin = new(0, 2, 0, 2) };
        // A duplicate permission would replace the map entry while both boxes stayed on screen.
        _permissions[permission] = box;
        panel.Controls.Add(box);
    }

    /// <summary>
    /// Appends one row of the given absolute height, with the label in column 0 and the editor in
    /// column 1, then advances the row cursor.
    /// </summary>
    private static void Add(TableLayoutPanel grid, ref int row, string label, Control editor, int height = 32)
    {
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        // Anchored on all sides rather than docked: it fills the cell all the same, and Mono's
        // AutoScroll counts only undocked controls, so the lower rows stay reachable there.
        grid.Controls.Add(new Label { Text = label, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
        grid.Controls.Add(editor, 1, row);
        row++;
    }
}
