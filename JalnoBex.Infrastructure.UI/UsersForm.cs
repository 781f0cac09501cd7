/*
 * Shows the employee list in a read-only grid and opens UserEditorForm to add or edit an employee,
 * reloading only when the editor returns OK. Each grid row carries the user's Id in its Tag.
 * SelectedUser maps that Id back to the list fetched by the last Reload, and both editing and PDF
 * credential output use it. The rows are handed to ProductImages.ClearRows on every reload and
 * when the form closes.
 */
using JalnoBex.Application;
using JalnoBex.Domain;
using JalnoBex.Infrastructure.Persistence;

namespace JalnoBex.Infrastructure.UI;

internal sealed class UsersForm : Form
{
    private readonly ListUsersUseCase _list;
    private readonly SqliteAppSettingsStore _settings;
    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        ReadOnly = true,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        MultiSelect = false,
        RowHeadersVisible = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        BackgroundColor = Color.White,
        Font = UiTheme.Ui,
    };
    /// <summary>
    /// Snapshot from the last Reload; SelectedUser searches it, so it must match the rows on
    /// screen.
    /// </summary>
    private IReadOnlyList<User> _users = Array.Empty<User>();

    public UsersForm(SqliteUserRepository users, SqliteAppSettingsStore settings)
    {
        _list = new ListUsersUseCase(users);
        _settings = settings;
        Text = "Empleados";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new(860, 480);
        Font = UiTheme.Ui;
        MinimizeBox = false;
        // The photo column is added first so it sits at index 0, matching the first value passed
        // to Rows.Add in Reload.
        ProductImages.AddPhotoColumn(_grid);
        _grid.Columns.Add("Number", "Número");
        _grid.Columns.Add("Name", "Nombre");
        _grid.Columns.Add("Username", "Usuario");
        _grid.Columns.Add("Job", "Puesto");
        _grid.Columns.Add("Active", "Activo");
        // Fill weights are relative to the default of 100 that Name keeps, so Active gets the
        // narrowest share.
        _grid.Columns["Number"].FillWeight = 70;
        _grid.Columns["Username"].FillWeight = 70;
        _grid.Columns["Job"].FillWeight = 80;
        _grid.Columns["Active"].FillWeight = 40;
        _grid.CellDoubleClick += (_, _) => EditSelected();

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 48,
            Padding = new(8),
            FlowDirection = FlowDirection.LeftToRight,
        };
        actions.Controls.Add(Action("Nuevo", (_, _) => Edit(null)));
        actions.Controls.Add(Action("Editar", (_, _) => EditSelected()));
        actions.Controls.Add(Action("Credencial PDF", (_, _) => PrintSelected()));
        actions.Controls.Add(Action("Cerrar", (_, _) => Close()));
        Controls.Add(_grid);
        Controls.Add(actions);
        // Data loads when the form is shown, not in the constructor.
        Load += (_, _) => Reload();
        FormClosed += (_, _) => ProductImages.ClearRows(_grid);
    }

    private void Reload()
    {
        // Old rows go through ClearRows before the grid is emptied and refilled.
        ProductImages.ClearRows(_grid);
        _users = _list.Execute();
        _grid.Rows.Clear();
        foreach (var user in _users)
        {
            var row = _grid.Rows.Add(
                ProductImages.ForGrid(user.Photo),
                user.EmployeeNumber,
                user.DisplayName,
                user.Username,
                user.JobTitle,
                user.IsActive ? "Sí" : "No");
            // The Id in Tag lets SelectedUser find the user independently of row order.
            _grid.Rows[row].Tag = user.Id;
        }
    }

    private void EditSelected()
    {
        var user = SelectedUser();
        if (user is null)
        {
            MessageBox.Show("Selecciona un empleado.", "Empleados", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        Edit(user);
    }

    private void Edit(User? user)
    {
        // A null user opens the editor in new-employee mode; the dialog is disposed after it
        // closes.
        using var dialog = new UserEditorForm(user);
        if (dialog.ShowDialog(this) == DialogResult.OK)
            Reload();
    }

    private void PrintSelected()
    {
        var user = SelectedUser();
        if (user is null)
        {
            MessageBox.Show("Selecciona un empleado.", "Credencial", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            // Errors from building or opening the credential appear as a warning and leave the
            // form open.
            CredentialPdf.SaveAndOpen(this, user, _settings);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Credencial", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private User? SelectedUser()
    {
        // Returns null when no row is current or its Tag holds no Guid.
        if (_grid.CurrentRow?.Tag is not Guid id)
            return null;
        return _users.FirstOrDefault(user => user.Id == id);
    }

    private static Button Action(string text, EventHandler click)
    {
        var button = new Button { Text = text, AutoSize = true, Margin = new(4) };
        button.Click += click;
        return button;
    }
}
