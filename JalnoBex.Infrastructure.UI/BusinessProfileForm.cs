/*
 * Edits the business data printed on the ticket, the paper width, which header and footer blocks
 * print and in what order, and the ticket logo, with a preview of a sample sale that follows every
 * change. Nothing is stored until Guardar, which writes the profile, copies or removes the logo
 * file and saves the local-backup interval. The backup part also backs up at once, lists the
 * recent copies and puts a chosen copy back over the live database; the window then closes and
 * asks for a restart.
 */
using JalnoBex.Application;
using JalnoBex.Domain;
using JalnoBex.Infrastructure.Persistence;

namespace JalnoBex.Infrastructure.UI;

/// <summary>
/// All edits stay in the controls and in the logo fields until Save writes them. The _loading flag
/// keeps the preview from being rebuilt while the lists are still being filled or reordered.
/// </summary>
internal sealed class BusinessProfileForm : Form
{
    /// <summary>Hours between automatic copies offered in the list; 0 is "Ninguno".</summary>
    private static readonly int[] Intervals = [0, 1, 2, 4, 8, 12, 24];

    /// <summary>
    /// Read from when the form is built and written to on Guardar. It also holds the backup
    /// interval and the time of the last backup.
    /// </summary>
    private readonly SqliteAppSettingsStore _settings;
    private readonly LocalBackupService _backup;
    /// <summary>
    /// Every one of these boxes gets a TextChanged handler in the constructor, so each keystroke
    /// rebuilds the preview.
    /// </summary>
    private readonly TextBox _name = Field(), _address = Field(), _rfc = Field(), _phone = Field(), _email = Field(),
        _website = Field(), _thanks = Field(), _policy = Field(), _note = Field();
    /// <summary>
    /// Index 0 is 58 mm and index 1 is 80 mm. Profile maps index 1 to Mm80 and every other index to
    /// Mm58.
    /// </summary>
    private readonly ComboBox _paper = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    /// <summary>
    /// Each list holds BlockItem entries. The checked entries, in list order, become the header or
    /// footer layout.
    /// </summary>
    private readonly CheckedListBox _header = Blocks(), _footer = Blocks();
    private readonly PictureBox _logo = new() { SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle, Size = new Size(96, 48) };
    /// <summary>
    /// Emptied and refilled on every RefreshPreview, with one label per text piece and a picture
    /// box for the logo.
    /// </summary>
    private readonly FlowLayoutPanel _preview = new()
    {
        Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
        AutoScroll = true, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
    };
    /// <summary>
    /// Holds IntervalItem entries. Save reads the hours from the selected one.
    /// </summary>
    private readonly ComboBox _interval = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly Label _lastBackup = new() { AutoSize = true };
    private readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(560, 0) };
    /// <summary>
    /// Each row's Tag holds the backup file's path, which RestoreSelected reads back.
    /// </summary>
    private readonly DataGridView _copies = new()
    {
        Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, ReadOnly = true,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, RowHeadersVisible = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White,
    };
    /// <summary>
    /// A monospace font, so the preview lines keep the ticket's column alignment.
    /// </summary>
    private static readonly Font PreviewFont = new(FontFamily.GenericMonospace, 8.25f);

    /// <summary>Logo file chosen here and not yet copied; null keeps the stored logo.</summary>
    private string? _logoSource;
    /// <summary>
    /// Set by RemoveLogo and cleared by UseLogo. When set, Save deletes the stored logo instead of
    /// copying one.
    /// </summary>
    private bool _logoRemoved;
    /// <summary>
    /// The logo file name stored in the profile: the chosen file's name, or empty after removal.
    /// </summary>
    private string _logoFile;
    /// <summary>Decoded logo for the preview and the thumbnail; owned by the form.</summary>
    private Image? _logoImage;
    /// <summary>
    /// Starts true so no preview is built during construction. Move also sets it, because
    /// SetItemChecked raises ItemCheck in the middle of its reorder.
    /// </summary>
    private bool _loading = true;

    public BusinessProfileForm(SqliteAppSettingsStore settings, LocalSubscriptionService subscription, LocalBackupService localBackup)
    {
        _settings = settings;
        _backup = localBackup;
        Text = "Datos del negocio y ticket";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(980, 720);
        MinimizeBox = false;
        Font = UiTheme.Ui;
        BackColor = UiTheme.WindowBg;

        var profile = settings.GetTicketProfile();
        _name.Text = profile.BusinessName;
        _address.Text = profile.Address;
        _rfc.Text = profile.Rfc;
        _rfc.CharacterCasing = CharacterCasing.Upper;
        _phone.Text = profile.Phone;
        _email.Text = profile.Email;
        _website.Text = profile.Website;
        _thanks.Text = profile.ThankYouMessage;
        _policy.Text = profile.ReturnPolicy;
        _note.Text = profile.FooterNote;
        _logoFile = profile.LogoFile;
        _paper.Items.AddRange(["58 mm (32 columnas)", "80 mm (48 columnas)"]);
        // An 80 mm profile selects index 1; any other width selects index 0.
        _paper.SelectedIndex = profile.PaperWidth == TicketPaperWidth.Mm80 ? 1 : 0;
        FillBlocks(_header, profile.HeaderLayout, TicketLayout.HeaderCatalog);
        FillBlocks(_footer, profile.FooterLayout, TicketLayout.FooterCatalog);
        // If the stored logo cannot be read, LoadLogo returns false and the form simply starts
        // with no image.
        LoadLogo(settings.ResolveTicketLogoPath());

        // Reserves nine fixed 28-pixel rows, one per business field added below.
        var data = Grid(9);
        AddRow(data, "Nombre", _name);
        AddRow(data, "Dirección", _address);
        AddRow(data, "RFC", _rfc);
        AddRow(data, "Teléfono", _phone);
        AddRow(data, "Correo", _email);
        AddRow(data, "Sitio web", _website);
        AddRow(data, "Agradecimiento", _thanks);
        AddRow(data, "Política de devolución", _policy);
        AddRow(data, "Nota al pie", _note);
        var dataGroup = Group("Datos del negocio", data,
            "Estos datos salen en el ticket y en la credencial. El nombre también se ve en la barra del programa.");

        var chooseLogo = Action("Elegir logo...", (_, _) => ChooseLogo());
        var removeLogo = Action("Quitar logo", (_, _) => RemoveLogo());
        var logoRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        logoRow.Controls.AddRange([_logo, chooseLogo, removeLogo]);
        var ticket = Grid(4);
        // Overrides the default row heights for the logo row, the header list and the footer list.
        // The paper row keeps 28 pixels.
        ticket.RowStyles[1] = new RowStyle(SizeType.Absolute, 54);
        ticket.RowStyles[2] = new RowStyle(SizeType.Absolute, 130);
        ticket.RowStyles[3] = new RowStyle(SizeType.Absolute, 60);
        AddRow(ticket, "Papel", _paper);
        AddRow(ticket, "Logo", logoRow);
        AddRow(ticket, "Encabezado", LayoutEditor(_header));
        AddRow(ticket, "Pie", LayoutEditor(_footer));
        var ticketGroup = Group("Formato del ticket", ticket,
            "Marca los bloques que se imprimen y ordénalos con Subir y Bajar. El logo solo se imprime si el bloque Logo está marcado.");

        var left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        left.RowStyles.Add(new RowStyle(SizeType.Absolute, 320));
        left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        left.Controls.Add(dataGroup, 0, 0);
        left.Controls.Add(ticketGroup, 0, 1);

        var previewGroup = Group("Vista previa", _preview, null);
        var backupGroup = Group("Respaldos locales", BackupPanel(subscription),
            "Posly copia la base de datos en la carpeta indicada al cerrar (con Ninguno, en cada cierre) y cada tantas horas " +
            "según el intervalo. Se conservan las copias de los últimos " + LocalBackupService.RetentionDays + " días.");
        var right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        right.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        right.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        right.Controls.Add(previewGroup, 0, 0);
        right.Controls.Add(backupGroup, 0, 1);

        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
        body.Controls.Add(left, 0, 0);
        body.Controls.Add(right, 1, 0);

        var save = Action("Guardar", (_, _) => Save());
        save.Font = UiTheme.UiBold;
        var cancel = Action("Cancelar", (_, _) => Close());
        cancel.DialogResult = DialogResult.Cancel;
        // Laid out right to left, so Cancelar sits at the far right, Guardar next to it and the
        // status text to its left.
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(8), FlowDirection = FlowDirection.RightToLeft };
        actions.Controls.AddRange([cancel, save, _status]);
        Controls.Add(body);
        Controls.Add(actions);
        CancelButton = cancel;

        foreach (var box in new[] { _name, _address, _rfc, _phone, _email, _website, _thanks, _policy, _note })
            box.TextChanged += (_, _) => RefreshPreview();
        _paper.SelectedIndexChanged += (_, _) => RefreshPreview();
        // ItemCheck fires before the check state changes. Passing the event args lets Profile take
        // the new state for that item.
        _header.ItemCheck += (_, e) => RefreshPreview(_header, e);
        _footer.ItemCheck += (_, e) => RefreshPreview(_footer, e);
        // The preview's picture boxes share this one image, so it is disposed here, once, when the
        // form closes.
        FormClosed += (_, _) => _logoImage?.Dispose();
        // The flag is cleared before the first refresh, otherwise RefreshPreview would return
        // without drawing anything.
        _loading = false;
        RefreshPreview();
        RefreshCopies();
    }

    /// <summary>The profile as it stands on screen. A check being changed is taken at its new state.</summary>
    private BusinessTicketProfile Profile(CheckedListBox? changed = null, ItemCheckEventArgs? change = null) => new()
    {
        BusinessName = _name.Text,
        Address = _address.Text,
        Rfc = _rfc.Text,
        Phone = _phone.Text,
        Email = _email.Text,
        Website = _website.Text,
        ThankYouMessage = _thanks.Text,
        ReturnPolicy = _policy.Text,
        FooterNote = _note.Text,
        LogoFile = _logoFile,
        PaperWidth = _paper.SelectedIndex == 1 ? TicketPaperWidth.Mm80 : TicketPaperWidth.Mm58,
        HeaderLayout = Checked(_header, changed == _header ? change : null),
        FooterLayout = Checked(_footer, changed == _footer ? change : null),
    };

    /// <summary>
    /// Walks the items in their on-screen order. For the item being changed it uses NewValue, and
    /// for the others their current check. Example: [Logo checked, Nombre unchecked] with Nombre
    /// being checked gives [Logo, Nombre].
    /// </summary>
    private static List<TicketBlock> Checked(CheckedListBox list, ItemCheckEventArgs? change) =>
        Enumerable.Range(0, list.Items.Count)
            .Where(i => change?.Index == i ? change.NewValue == CheckState.Checked : list.GetItemChecked(i))
            .Select(i => ((BlockItem)list.Items[i]).Block)
            .ToList();

    /// <summary>Sample sale with the layout on screen: text pieces as monospace lines, the logo where the layout has it.</summary>
    private void RefreshPreview(CheckedListBox? changed = null, ItemCheckEventArgs? change = null)
    {
        // Skips the rebuild during construction and during Move.
        if (_loading) return;
        var profile = Profile(changed, change);
        // Printer dots at half size: 384 dots (58 mm) show as 192 pixels.
        var logoWidth = profile.PaperWidth == TicketPaperWidth.Mm80 ? 288 : 192;
        _preview.SuspendLayout();
        // The controls are copied to a list first, because disposing a control also removes it
        // from the collection being walked.
        foreach (Control old in _preview.Controls.Cast<Control>().ToList())
            old.Dispose();
        foreach (var piece in TicketFormatter.GeneratePreview(profile).Pieces)
        {
            if (piece.IsLogo)
            {
                // A logo piece with no decoded image is left out, so the preview shows no gap for
                // it.
                if (_logoImage is not null)
                    _preview.Controls.Add(new PictureBox
                    {
                        Image = _logoImage, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(logoWidth, 64), Tag = TicketBlock.Logo,
                    });
                continue;
            }

            // Trailing spaces are cut, so the label width follows the visible text.
            _preview.Controls.Add(new Label { Text = piece.Text?.TrimEnd(), Font = PreviewFont, AutoSize = true, ForeColor = Color.Black });
        }
        _preview.ResumeLayout();
    }

    private void ChooseLogo()
    {
        using var dialog = new OpenFileDialog { Title = "Logo del ticket", Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            UseLogo(dialog.FileName);
    }

    /// <summary>Takes a picture file as the new logo; it is copied on Guardar.</summary>
    internal void UseLogo(string path)
    {
        // When decoding fails, nothing has been changed yet and the earlier logo state stays as it
        // was.
        if (!LoadLogo(path))
        {
            ShowStatus("No se pudo abrir la imagen del logo.", UiTheme.StatusDanger);
            return;
        }
        _logoSource = path;
        _logoRemoved = false;
        _logoFile = Path.GetFileName(path);
        RefreshPreview();
    }

    private void RemoveLogo()
    {
        // Passing null always succeeds and disposes the current image.
        LoadLogo(null);
        _logoSource = null;
        _logoRemoved = true;
        _logoFile = string.Empty;
        RefreshPreview();
    }

    /// <summary>Decodes from a copy of the bytes so the file stays free; false for an unreadable file.</summary>
    private bool LoadLogo(string? path)
    {
        Image? image = null;
        if (path is not null)
        {
            // The bytes are read into memory, so the file is not held open. The MemoryStream stays
            // undisposed because a GDI+ image reads from its stream for as long as it lives.
            try { image = Image.FromStream(new MemoryStream(File.ReadAllBytes(path))); }
            catch (Exception) { return false; }
        }
        var previous = _logoImage;
        _logoImage = image;
        _logo.Image = image;
        // The new image is put in place before the old one is disposed, so the thumbnail never
        // points at a disposed image.
        previous?.Dispose();
        return true;
    }

    private void Save()
    {
        try
        {
            // The steps run in order: profile, then logo, then backup settings. If a step throws,
            // the steps before it are already written, the message is shown and the window stays
            // open.
            _settings.SaveTicketProfile(Profile());
            // UseLogo clears _logoRemoved and RemoveLogo clears _logoSource, so at most one branch
            // applies. With neither set, the stored logo file is left as it is.
            if (_logoRemoved)
                _settings.RemoveTicketLogo();
            else if (_logoSource is not null)
                _settings.SaveTicketLogo(_logoSource);
            // Re-read so a backup taken meanwhile keeps its time.
            var backup = _settings.GetLocalBackupSettings();
            // The interval list always has a selection, because BackupPanel selects the stored
            // value.
            _settings.SaveLocalBackupSettings(new LocalBackupSettings { IntervalHours = ((IntervalItem)_interval.SelectedItem!).Hours, LastBackupUtc = backup.LastBackupUtc });
        }
        catch (Exception ex)
        {
            ShowStatus(ex.Message, UiTheme.StatusDanger);
            return;
        }
        // The window closes with OK only when every write has succeeded.
        DialogResult = DialogResult.OK;
        Close();
    }

    private Control BackupPanel(LocalSubscriptionService subscription)
    {
        var current = _settings.GetLocalBackupSettings().IntervalHours;
        // A stored interval outside the offered ones is listed too, so it is kept as it is.
        foreach (var hours in Intervals.Append(current).Distinct().OrderBy(h => h))
            _interval.Items.Add(new IntervalItem(hours));
        // First cannot fail, because the stored value was appended to the list just above.
        _interval.SelectedItem = _interval.Items.Cast<IntervalItem>().First(item => item.Hours == current);

        _copies.Columns.Add("Date", "Copia");
        _copies.Columns.Add("Size", "Tamaño");
        _copies.Columns["Size"].FillWeight = 40;

        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        buttons.Controls.Add(Action("Respaldar ahora", (_, _) => BackupNow()));
        buttons.Controls.Add(Action("Restaurar...", (_, _) => RestoreSelected()));
        // The text depends only on whether a premium licence id is present.
        var cloud = subscription.PremiumLicenseId is null
            ? "La copia cifrada para la nube solo se prepara con una licencia."
            : "Con tu licencia, cada cierre prepara también una copia cifrada para la nube.";

        // Starts with no fixed rows, so each AddRow appends an auto-sized row.
        var panel = Grid(0);
        panel.ColumnStyles[0] = new ColumnStyle(SizeType.Absolute, 90);
        AddRow(panel, "Automático", _interval);
        AddRow(panel, "Carpeta", new Label { Text = _backup.Folder, AutoSize = true });
        AddRow(panel, "Último", _lastBackup);
        AddRow(panel, "Nube", new Label { Text = cloud, AutoSize = true, MaximumSize = new Size(300, 0) });
        AddRow(panel, string.Empty, buttons);
        // The last row takes the remaining height, and the copies grid spans both columns in it.
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.Controls.Add(_copies, 0, panel.RowCount++);
        panel.SetColumnSpan(_copies, 2);
        return panel;
    }

    private void BackupNow()
    {
        try
        {
            _backup.CreateBackup();
            ShowStatus("Respaldo guardado en " + _backup.Folder + ".", UiTheme.StatusOk);
        }
        catch (Exception ex)
        {
            ShowStatus("No se pudo respaldar: " + ex.Message, UiTheme.StatusDanger);
        }
        // Runs on failure too, so the list and the last-backup time show what is actually on disk
        // and in settings.
        RefreshCopies();
    }

    private void RefreshCopies()
    {
        var last = _settings.GetLocalBackupSettings().LastBackupUtc;
        _lastBackup.Text = last is { } utc ? utc.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : "Ninguno todavía";
        _copies.Rows.Clear();
        foreach (var copy in _backup.ListRecent())
        {
            // The size is shown in whole kilobytes: 2048 bytes shows as "2 KB", and 700 bytes
            // (0.68) rounds to "1 KB".
            var row = _copies.Rows.Add(copy.CreatedLocal.ToString("dd/MM/yyyy HH:mm:ss"), $"{copy.SizeBytes / 1024.0:N0} KB");
            _copies.Rows[row].Tag = copy.Path;
        }
    }

    private void RestoreSelected()
    {
        // A missing current row and a row without a path both end here.
        if (_copies.CurrentRow?.Tag is not string path)
        {
            ShowStatus("Selecciona una copia de la lista.", UiTheme.StatusWarn);
            return;
        }
        // The date text of the chosen copy, shown in the confirmation question.
        var when = _copies.CurrentRow.Cells[0].Value;
        if (MessageBox.Show(this, $"Los datos actuales se reemplazarán por la copia del {when}. ¿Continuar?",
                "Restaurar respaldo", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;
        // RestoreCopy has already shown the reason for a failure, so this only stops.
        if (!RestoreCopy(path))
            return;
        MessageBox.Show(this, "Respaldo restaurado. Cierra Posly y vuelve a abrirlo para trabajar con los datos restaurados.",
            "Restaurar respaldo", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // The window closes without a DialogResult of OK, so the settings on screen are not saved
        // after a restore.
        Close();
    }

    /// <summary>Puts the copy back over the live database; false (with the reason shown) when it fails.</summary>
    internal bool RestoreCopy(string path)
    {
        try
        {
            _backup.Restore(path);
            return true;
        }
        catch (Exception ex)
        {
            ShowStatus("No se pudo restaurar: " + ex.Message, UiTheme.StatusDanger);
            return false;
        }
    }

    private void ShowStatus(string text, Color color)
    {
        _status.Text = text;
        _status.ForeColor = color;
    }

    private static void FillBlocks(CheckedListBox list, IReadOnlyList<TicketBlock> layout, IReadOnlyList<TicketBlock> catalog)
    {
        // Blocks in use first, in their order and checked; the rest of the catalog after them.
        foreach (var block in layout)
            list.Items.Add(new BlockItem(block), true);
        // Except keeps the catalog order and leaves out blocks already in the layout. A layout
        // block that is not in the catalog still appears, checked, from the first loop.
        foreach (var block in catalog.Except(layout))
            list.Items.Add(new BlockItem(block), false);
    }

    private Control LayoutEditor(CheckedListBox list)
    {
        var up = Action("Subir", (_, _) => Move(list, -1));
        var down = Action("Bajar", (_, _) => Move(list, 1));
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        buttons.Controls.AddRange([up, down]);
        var editor = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = new Padding(0) };
        editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        editor.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
        editor.Controls.Add(list, 0, 0);
        editor.Controls.Add(buttons, 1, 0);
        return editor;
    }

    private void Move(CheckedListBox list, int step)
    {
        var index = list.SelectedIndex;
        var target = index + step;
        // Does nothing with no selection or at either end of the list.
        if (index < 0 || target < 0 || target >= list.Items.Count)
            return;
        var item = list.Items[index];
        // The check state is read before removal, because removing the item discards it.
        var isChecked = list.GetItemChecked(index);
        _loading = true;
        list.Items.RemoveAt(index);
        list.Items.Insert(target, item);
        list.SetItemChecked(target, isChecked);
        list.SelectedIndex = target;
        _loading = false;
        // A single refresh runs after the move, using the final order.
        RefreshPreview();
    }

    private static TextBox Field() => new() { Dock = DockStyle.Fill };

    /// <summary>
    /// CheckOnClick toggles an item with one click, which raises ItemCheck and refreshes the
    /// preview.
    /// </summary>
    private static CheckedListBox Blocks() => new() { CheckOnClick = true, Dock = DockStyle.Fill, IntegralHeight = false };

    private static Button Action(string text, EventHandler onClick)
    {
        var button = new Button { Text = text, AutoSize = true, Font = UiTheme.Ui };
        button.Click += onClick;
        return button;
    }

    private static TableLayoutPanel Grid(int rows)
    {
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(4, 14, 4, 4),
            Font = UiTheme.Ui, ForeColor = UiTheme.Text, BackColor = UiTheme.PanelBg,
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (var i = 0; i < rows; i++)
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        return grid;
    }

    private static void AddRow(TableLayoutPanel grid, string label, Control control)
    {
        // Rows past the preallocated ones get an auto-size style, so Grid(0) panels grow with
        // their content.
        var row = grid.RowCount++;
        if (grid.RowStyles.Count <= row)
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
        grid.Controls.Add(control, 1, row);
    }

    private static GroupBox Group(string title, Control content, string? help)
    {
        var group = UiHelp.CreateGroupBox(title, help);
        content.Font = UiTheme.Ui;
        content.ForeColor = UiTheme.Text;
        group.Controls.Add(content);
        return group;
    }

    /// <summary>One block in a layout list, shown by its label.</summary>
    private sealed class BlockItem(TicketBlock block)
    {
        public TicketBlock Block { get; } = block;
        /// <summary>
        /// The list shows the block's label from TicketLayout, while Block carries the value that
        /// Checked collects.
        /// </summary>
        public override string ToString() => TicketLayout.Label(Block);
    }

    /// <summary>One choice of the backup interval, shown in words.</summary>
    private sealed class IntervalItem(int hours)
    {
        public int Hours { get; } = hours;
        /// <summary>
        /// Example: 0 shows "Ninguno (solo al cerrar)", 1 shows "Cada hora" and 8 shows "Cada 8
        /// horas".
        /// </summary>
        public override string ToString() => Hours switch
        {
            0 => "Ninguno (solo al cerrar)",
            1 => "Cada hora",
            _ => $"Cada {Hours} horas",
        };
    }
}
