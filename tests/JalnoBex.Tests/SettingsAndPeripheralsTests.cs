// Business data, peripherals and local backups: the two settings windows driven through their
// controls under Xvfb over a fresh data folder, then the ticket, scale and scanner rules they rest on.
using System.Diagnostics;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Text;
using JalnoBex.Application;
using JalnoBex.Domain;
using JalnoBex.Infrastructure.Persistence;
using JalnoBex.Infrastructure.UI;
using JalnoBex.Infrastructure.UI.Printing;
using Xunit;

namespace JalnoBex.Tests;

public sealed class SettingsAndPeripheralsTests
{
    /// <summary>
    /// Code page 28591 maps each byte to one char, so ticket bytes can be searched as text and the
    /// raw drawer pulse bytes still match inside that text.
    /// </summary>
    private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

    [Fact]
    public void Business_data_window_previews_saves_and_the_toolbar_shows_name_and_logo()
    {
        // The settings store below reads and writes the database in this fresh folder, so every
        // field starts empty.
        using var data = new TestData();
        var db = data.NewContext();
        var store = new SqliteAppSettingsStore(db);
        var subscription = new LocalSubscriptionService();
        using (var form = new BusinessProfileForm(store, subscription, new LocalBackupService(db, store)))
        {
            form.Show();
            Beside<TextBox>(form, "Nombre").Text = "Ferretería La Tuerca";
            Beside<TextBox>(form, "RFC").Text = "FTU010101AB1";
            Beside<TextBox>(form, "Sitio web").Text = "latuerca.mx";
            // Paper index 1 is the option saved as Mm80; the preview then draws its rule 48 dashes
            // wide, the same width the wide test ticket reaches further down.
            Beside<ComboBox>(form, "Papel").SelectedIndex = 1;
            // A 200 by 50 black picture; once it is in use, the preview shows a picture box tagged
            // as the logo block.
            form.UseLogo(Logo(data.Folder, 200));
            Assert.Contains(All(form).OfType<PictureBox>(), p => Equals(p.Tag, TicketBlock.Logo));
            Assert.Contains(All(form).OfType<Label>(), l => l.Text.Contains("RFC: FTU010101AB1") && l.Text.Contains(new string('-', 48)));

            var header = Beside<CheckedListBox>(form, "Encabezado");
            // The "Sitio web" item is found by its displayed text, not a fixed index. Unchecking
            // it drops the website line from the preview straight away, before anything is saved.
            header.SetItemChecked(header.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == "Sitio web"), false);
            Assert.DoesNotContain(All(form).OfType<Label>(), l => l.Text.Contains("latuerca.mx"));
            // The checks after the block read this same store, so they only pass if Guardar wrote
            // everything.
            Button(form, "Guardar").PerformClick();
        }

        var profile = store.GetTicketProfile();
        Assert.Equal(("Ferretería La Tuerca", "FTU010101AB1", TicketPaperWidth.Mm80), (profile.BusinessName, profile.Rfc, profile.PaperWidth));
        Assert.DoesNotContain(TicketBlock.Website, profile.HeaderLayout);
        // The logo path resolves only because the chosen picture was stored along with the
        // profile.
        Assert.NotNull(store.ResolveTicketLogoPath());

        var admin = AdminUser();
        // The main window gets no store, so the business name and logo in its toolbar come from
        // the settings saved above in the test's data folder.
        using var main = new Form1(["--no-seed"], subscription, admin);
        var labels = All(main).OfType<ToolStrip>().SelectMany(t => t.Items.OfType<ToolStripLabel>()).ToList();
        Assert.Contains(labels, l => l.Text == "Ferretería La Tuerca" && l.Available);
        // The toolbar draws the logo at 40 by 40, whatever size the saved picture has.
        Assert.Contains(labels, l => l.Size == new Size(40, 40) && l.Image != null && l.Available);
    }

    [Fact]
    public void Peripherals_window_reaches_network_serial_and_windows_printers_and_saves_each_transport()
    {
        using var data = new TestData();
        var store = new SqliteAppSettingsStore(data.NewContext());
        // Port 0 lets the system pick a free port; the form is given the real one below from the
        // listener's endpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var tty = Path.Combine(data.Folder, "ttyV");
        // socat links two pseudo-terminals, ttyV0 and ttyV1, so bytes the form writes to the first
        // can be read from the second.
        using var socat = Process.Start("socat", $"pty,raw,echo=0,link={tty}0 pty,raw,echo=0,link={tty}1");
        try
        {
            using var form = new PeripheralsForm(store);
            form.Show();
            // Discovery lists this machine's ports even with no SetupAPI (Linux).
            Assert.Equal(SerialPort.GetPortNames().OrderBy(p => p), Beside<ComboBox>(form, "Puerto serie").Items.Cast<string>().OrderBy(p => p));
            var transport = Beside<ComboBox>(form, "Conexión");

            // The index is cast from PrinterTransport, so the order of the transport list must
            // follow the enum values.
            transport.SelectedIndex = (int)PrinterTransport.Network;
            Beside<TextBox>(form, "IP o nombre").Text = "127.0.0.1";
            Beside<NumericUpDown>(form, "Puerto de red").Value = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Received accepts one connection, so each click must send its whole payload over its
            // own connection and then close it.
            var ticket = Received(listener, () => Button(form, "Imprimir prueba").PerformClick());
            // The ticket starts with the ESC/POS initialise command, holds the test text, and ends
            // with a cut command.
            Assert.Equal(new byte[] { 0x1B, 0x40 }, ticket.Take(2));
            Assert.Contains("PRUEBA DE IMPRESION", Latin1.GetString(ticket));
            Assert.Equal(new byte[] { 0x1D, 0x56, 0x42, 0x00 }, ticket.Skip(ticket.Length - 4));
            Assert.Equal(EscPosTicketBuilder.DrawerPulse(0), Received(listener, () => Button(form, "Abrir cajón").PerformClick()));

            // socat creates its links after it starts, so this waits up to 5 s (50 times 100 ms)
            // for the second link to appear.
            for (var i = 0; i < 50 && !File.Exists(tty + "1"); i++) Thread.Sleep(100);
            // The reading end is opened before the click, so the pulse waits in the terminal until
            // it is read.
            using var device = new FileStream(tty + "1", FileMode.Open, FileAccess.Read);
            transport.SelectedIndex = (int)PrinterTransport.Serial;
            Beside<ComboBox>(form, "Puerto serie").Text = tty + "0";
            // Pin index 1 must give DrawerPulse(1). It is also the DrawerPin value the saved
            // settings are checked for.
            Beside<ComboBox>(form, "Pin del cajón").SelectedIndex = 1;
            Button(form, "Abrir cajón").PerformClick();
            // Five bytes are read, so DrawerPulse(1) must be exactly that long for the equality
            // below to hold.
            var pulse = new byte[5];
            // The read must finish within 5 s, or the test fails here rather than hanging.
            Assert.True(device.ReadAsync(pulse, 0, 5).Wait(5000));
            Assert.Equal(EscPosTicketBuilder.DrawerPulse(1), pulse);

            transport.SelectedIndex = (int)PrinterTransport.Windows;
            Beside<ComboBox>(form, "Impresora").Text = "POS-80";
            Button(form, "Imprimir prueba").PerformClick();
            // No printer by this name exists on the test machine, so the test print fails and the
            // status line names it in the danger colour.
            Assert.Contains(All(form).OfType<Label>(), l => l.Text.Contains("\"POS-80\"") && l.ForeColor == UiTheme.StatusDanger);
            // Saving after the Windows printer failure still keeps the serial port, host and pin
            // entered earlier, as the tuple below shows.
            Button(form, "Guardar").PerformClick();
        }
        finally
        {
            // Runs even when an assertion fails, so the port is freed and socat does not outlive
            // the test.
            listener.Stop();
            socat.Kill();
        }

        var saved = store.GetPeripheralSettings();
        Assert.Equal((PrinterTransport.Windows, "POS-80", tty + "0", "127.0.0.1", 1), (saved.PrinterTransport, saved.WindowsPrinterName, saved.PrinterSerialPort, saved.NetworkHost, saved.DrawerPin));
        // A new form reads the saved transport back and selects the Windows entry.
        using var reopened = new PeripheralsForm(store);
        Assert.Equal((int)PrinterTransport.Windows, Beside<ComboBox>(reopened, "Conexión").SelectedIndex);
    }

    [Fact]
    public void Local_backups_are_made_now_when_due_and_on_close_and_restore_puts_an_older_copy_back()
    {
        using var data = new TestData();
        var db = data.NewContext();
        var store = new SqliteAppSettingsStore(db);
        var backup = new LocalBackupService(db, store);
        // The backup folder may already hold copies that this test did not make. The files present
        // now are left out of every count and out of the cleanup.
        var before = Directory.Exists(backup.Folder) ? Directory.GetFiles(backup.Folder) : [];
        try
        {
            // The name "Antes" is saved before the first copy is made, so that copy holds it and
            // the restore at the end can be checked against it.
            store.SaveTicketProfile(new BusinessTicketProfile { BusinessName = "Antes" });
            string first;
            using (var form = new BusinessProfileForm(store, new LocalSubscriptionService(), backup))
            {
                form.Show();
                var interval = Beside<ComboBox>(form, "Automático");
                // "Cada hora" is found by its text and is saved as IntervalHours 1.
                interval.SelectedIndex = interval.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == "Cada hora");
                var copies = All(form).OfType<DataGridView>().Single();
                var listed = copies.Rows.Count;
                Button(form, "Respaldar ahora").PerformClick();
                // The newest copy is in row 0, and its Tag holds the copy's path, which
                // RestoreCopy takes later.
                first = (string)copies.Rows[0].Tag;
                Assert.Equal(listed + 1, copies.Rows.Count);
                Button(form, "Guardar").PerformClick();
            }
            Assert.Equal(1, store.GetLocalBackupSettings().IntervalHours);

            // A copy was just made by hand, so nothing is due yet and the count stays at 1.
            backup.BackupIfDue();
            Assert.Equal(1, NewCopies());
            Thread.Sleep(1100);
            // The last backup is set 2 hours back against a 1-hour interval, so the copy is due
            // and a second one is made.
            store.SaveLocalBackupSettings(new LocalBackupSettings { IntervalHours = 1, LastBackupUtc = DateTime.UtcNow.AddHours(-2) });
            backup.BackupIfDue();
            Assert.Equal(2, NewCopies());
            Thread.Sleep(1100);
            // Automatic copies are turned off (interval 0), yet closing still makes the third
            // copy.
            store.SaveLocalBackupSettings(new LocalBackupSettings { IntervalHours = 0 });
            backup.BackupOnClose();
            Assert.Equal(3, NewCopies());

            // The name is changed after the copy, so reading "Antes" below proves the restore
            // replaced the database.
            store.SaveTicketProfile(new BusinessTicketProfile { BusinessName = "Después" });
            using (var form = new BusinessProfileForm(store, new LocalSubscriptionService(), backup))
                Assert.True(form.RestoreCopy(first));
            // A new context is opened so the name is read back from the restored database file.
            Assert.Equal("Antes", new SqliteAppSettingsStore(data.NewContext()).GetTicketProfile().BusinessName);
        }
        finally
        {
            // Only copies made during this test are deleted; the files that were there before are
            // left alone.
            foreach (var copy in Directory.Exists(backup.Folder) ? Directory.GetFiles(backup.Folder).Except(before) : [])
                File.Delete(copy);
        }

        // Counts the listed copies whose path was not in the folder when the test began.
        int NewCopies() => backup.ListRecent().Count(c => !before.Contains(c.Path));
    }

    [Fact]
    public void Printed_ticket_carries_the_logo_raster_only_where_the_layout_has_it_at_the_paper_width()
    {
        using var data = new TestData();
        var store = new SqliteAppSettingsStore(data.NewContext());
        // At 640 dots the logo is wider than either paper. The raster widths asserted below (48
        // and 72 bytes) show it is fitted to 384 or 576 dots.
        store.SaveTicketLogo(Logo(data.Folder, 640));
        var sale = new Sale(Guid.NewGuid(), DateTime.Now, [new(Guid.NewGuid(), "750100000001", "Clavo 2 pulgadas", 2m, 15.50m, 8m)], "EFECTIVO", "", 50m);
        var peripherals = new PeripheralSettings { PrinterTransport = PrinterTransport.Network, NetworkHost = "127.0.0.1" };

        // Runs the use case with the logo encoded for this profile and returns what the printer
        // received. TryEncode returns null when the layout has no logo block.
        byte[] Print(BusinessTicketProfile profile)
        {
            var printer = new CapturingPrinter();
            Assert.True(new PrintSaleTicketUseCase().Execute(sale, profile, peripherals, printer, TicketLogoPrinter.TryEncode(store, profile)).Success);
            return printer.Bytes;
        }

        // No paper width is set, so the default applies; the checks below show it as 384 dots and
        // 32 characters.
        var narrow = new BusinessTicketProfile { BusinessName = "La Tuerca", Phone = "222 123 4567", FooterNote = "Nota" };
        var wide = new BusinessTicketProfile { BusinessName = "La Tuerca", PaperWidth = TicketPaperWidth.Mm80 };
        // The header holds only the name block, so no logo is encoded for this profile.
        var noLogo = new BusinessTicketProfile { HeaderLayout = [TicketBlock.Name], PaperWidth = TicketPaperWidth.Mm80 };
        // GS v 0 header: width in bytes (384 or 576 dots / 8) after the mode byte.
        Assert.Equal(384 / 8, RasterWidth(Print(narrow)));
        Assert.Equal(576 / 8, RasterWidth(Print(wide)));
        Assert.Null(TicketLogoPrinter.TryEncode(store, noLogo));
        Assert.Equal(-1, RasterWidth(Print(noLogo)));
        // Even when a raster is passed straight to Build, a layout without the logo block leaves
        // the raster out.
        Assert.Equal(-1, RasterWidth(EscPosTicketBuilder.Build(TicketFormatter.Generate(sale, noLogo), EscPosRaster.Encode(store.ResolveTicketLogoPath()!, TicketPaperWidth.Mm80), false, 0)));

        var text = Latin1.GetString(Print(narrow));
        Assert.Contains("Tel: 222 123 4567", text);
        Assert.Contains("Nota", text);
        // With the default peripheral settings, the printed sale also carries the drawer pulse for
        // pin 0.
        Assert.Contains(Latin1.GetString(EscPosTicketBuilder.DrawerPulse(0)), text);
        // The longest line of the test text is 32 characters on the default paper and 48 on 80 mm.
        Assert.Equal(32, TicketFormatter.GenerateTestText(narrow).Split('\n').Max(l => l.TrimEnd('\r').Length));
        Assert.Equal(48, TicketFormatter.GenerateTestText(wide).Split('\n').Max(l => l.TrimEnd('\r').Length));
    }

    [Fact]
    public void Scale_frames_give_kilograms_with_stability()
    {
        // ST marks a stable reading and US a moving one; the number is read up to the kg unit.
        Assert.True(ScaleWeightParser.TryParse("ST,GS,+0012.50kg", out var stable));
        Assert.Equal(new ScaleReading(12.50m, true), stable);
        Assert.True(ScaleWeightParser.TryParse("US,GS,+0001.20kg", out var moving));
        Assert.Equal(new ScaleReading(1.20m, false), moving);
        // A reading in grams is turned into kilograms: 250 g gives 0.250.
        Assert.True(ScaleWeightParser.TryParse(" 250 g", out var grams));
        Assert.Equal(0.250m, grams.Kilograms);
        // A frame with no weight in it is refused.
        Assert.False(ScaleWeightParser.TryParse("ERR", out _));
    }

    [Fact]
    public void Serial_scanner_and_scale_cut_codes_and_frames_at_line_ends()
    {
        using var data = new TestData();
        var tty = Path.Combine(data.Folder, "ttyS");
        // Same pseudo-terminal pair as in the peripherals test, here at ttySx; the test writes to
        // link 1 and the readers listen on link 0.
        using var socat = Process.Start("socat", $"pty,raw,echo=0,link={tty}0 pty,raw,echo=0,link={tty}1");
        using var scanner = new SerialBarcodeScanner();
        using var scale = new SerialScaleReader();
        try
        {
            for (var i = 0; i < 50 && !File.Exists(tty + "1"); i++) Thread.Sleep(100);
            using var device = new FileStream(tty + "1", FileMode.Open, FileAccess.Write);
            var codes = new List<string>();
            scanner.BarcodeReceived += (_, code) => codes.Add(code);
            // Started opens the port, or sets it up by hand where Mono cannot open it, and returns
            // the port the reader will read from.
            var port = Started(scanner, s => s.Start(tty + "0", 9600));
            // The trailing "4" is kept until the next feed. The second feed completes "45", and a
            // lone \r is enough to end it.
            Feed(device, port, scanner, "7501234500011\r\n4");
            Feed(device, port, scanner, "5\r");
            // CRLF gives only one code, with no empty code after it.
            Assert.Equal(new[] { "7501234500011", "45" }, codes);
            // The scanner is stopped first so the scale can start on the same terminal.
            scanner.Stop();

            var weights = new List<ScaleReading>();
            scale.WeightReceived += (_, reading) => weights.Add(reading);
            port = Started(scale, s => s.Start(tty + "0", 9600));
            // The second frame is split across two feeds; "ST" and "US" set whether each reading
            // is stable.
            Feed(device, port, scale, "ST,+1.250kg\r\nUS,+0.9");
            // A bare \n also ends a frame, and the ERR line gives no reading.
            Feed(device, port, scale, "00kg\nERR\n");
            Assert.Equal(new[] { new ScaleReading(1.250m, true), new ScaleReading(0.900m, false) }, weights);
        }
        finally
        {
            socat.Kill();
        }
    }

    // Mono never raises DataReceived, so the reader's own handler is called once the bytes are in.
    private static void Feed(FileStream device, SerialPort port, object reader, string text)
    {
        // ASCII writes one byte per char, so text.Length is also the byte count that BytesToRead
        // is compared with.
        device.Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
        device.Flush();
        // Waits up to about 1 s (50 times 20 ms) for every byte to reach the port before the
        // handler reads it.
        for (var i = 0; i < 50 && port.BytesToRead < text.Length; i++) Thread.Sleep(20);
        // The handler is private, so it is called through reflection. The port is passed as the
        // sender, with no event args.
        reader.GetType().GetMethod("OnDataReceived", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(reader, [port, null]);
    }

    /// <summary>
    /// Starts the reader on the pseudo-terminal. Mono 6.8 cannot open one as a serial port on
    /// current kernels (setting DTR fails), so there the port is given the terminal as Open would.
    /// </summary>
    private static SerialPort Started<T>(T reader, Action<T> start)
    {
        // An IOException from the reader's Start is ignored. The reader must still have created
        // its port and stored it in a private field named _port.
        try { start(reader); } catch (IOException) { }
        var port = (SerialPort)typeof(T).GetField("_port", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(reader)!;
        if (port.IsOpen) return port;
        var flags = BindingFlags.NonPublic | BindingFlags.Instance;
        var streamType = typeof(SerialPort).Assembly.GetType("System.IO.Ports.SerialPortStream")!;
        // The stream object is created without running any constructor; only the fields set below
        // are given values.
        var stream = FormatterServices.GetUninitializedObject(streamType);
        streamType.GetField("fd", flags)!.SetValue(stream, open(port.PortName, 0x902)); // O_RDWR | O_NOCTTY | O_NONBLOCK
        // The read timeout is set to 500 ms, so a read with nothing waiting returns instead of
        // blocking the test.
        streamType.GetField("read_timeout", flags)!.SetValue(stream, 500);
        typeof(SerialPort).GetField("stream", flags)!.SetValue(port, stream);
        typeof(SerialPort).GetField("is_open", flags)!.SetValue(port, true);
        return port;
    }

    /// <summary>
    /// Gives Started the raw file descriptor for the terminal.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int open(string path, int flags);

    private static int RasterWidth(byte[] bytes)
    {
        // Looks for the bytes 1D 76 30; the loop stops 5 bytes early so bytes[i + 5] is always in
        // range.
        for (var i = 0; i + 5 < bytes.Length; i++)
            if (bytes[i] == 0x1D && bytes[i + 1] == (byte)'v' && bytes[i + 2] == 0x30)
                return bytes[i + 4] | bytes[i + 5] << 8;
        // -1 means the bytes hold no raster image.
        return -1;
    }

    private static byte[] Received(TcpListener listener, Action send)
    {
        // The accept is started before the click, so the connection the click opens is caught.
        var accepted = listener.AcceptTcpClientAsync();
        send();
        Assert.True(accepted.Wait(5000));
        using var client = accepted.Result;
        using var bytes = new MemoryStream();
        // Reads until the sender closes the connection, so the send must close it for this to
        // return.
        client.GetStream().CopyTo(bytes);
        return bytes.ToArray();
    }

    private static string Logo(string folder, int width)
    {
        var path = Path.Combine(folder, $"logo{width}.png");
        // The picture is a black block a quarter as tall as it is wide, e.g. 200 by 50, so every
        // pixel is dark.
        using var bitmap = new Bitmap(width, width / 4);
        using (var graphics = Graphics.FromImage(bitmap))
            graphics.Clear(Color.Black);
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }

    private static User AdminUser()
    {
        // Uses the data folder currently set by TestData, so this admin lives in the test's own
        // database.
        var users = new SqliteUserRepository(new SqliteDbContext());
        new EnsureAdminUserUseCase(users).Execute();
        return users.GetByUsername("admin")!;
    }

    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>
    /// Takes the first button with exactly this text and throws if there is none.
    /// </summary>
    private static Button Button(Control root, string text) => All(root).OfType<Button>().First(b => b.Text == text);

    /// <summary>The control in the row of the label with this text (the first of its kind inside a row panel).</summary>
    private static T Beside<T>(Control root, string label) where T : Control
    {
        // The label must sit directly in a TableLayoutPanel; the control beside it is taken from
        // column 1 of the label's row.
        var caption = All(root).OfType<Label>().First(l => l.Text == label);
        var grid = (TableLayoutPanel)caption.Parent;
        var control = grid.GetControlFromPosition(1, grid.GetRow(caption));
        // When the cell holds a container, its first descendant of type T is used.
        return control as T ?? All(control).OfType<T>().First();
    }

    private sealed class CapturingPrinter : IThermalPrinter
    {
        public byte[] Bytes { get; private set; } = [];
        /// <summary>
        /// Keeps only the last payload, so a ticket is checked as one whole Write.
        /// </summary>
        public void Write(byte[] payload) => Bytes = payload;
    }
}
