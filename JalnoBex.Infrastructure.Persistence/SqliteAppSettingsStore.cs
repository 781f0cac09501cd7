/*
 * Keeps every application setting as a text key/value row in one AppSettings table. Each getter
 * reads the whole table into a dictionary and builds a typed object, using a default for any key
 * that is missing or unparsable. Each saver upserts only its own group of keys in one transaction,
 * so keys outside that group keep their values. Numbers are written in invariant culture, booleans
 * as "1"/"0", enums by name, and report preferences as JSON. The ticket logo is kept as a file in
 * the context's DataFolder rather than as a row.
 */
using System.Globalization;
using System.Text.Json;
using JalnoBex.Application;
using JalnoBex.Domain;
using Microsoft.Data.Sqlite;

namespace JalnoBex.Infrastructure.Persistence;

public sealed class SqliteAppSettingsStore : IAppSettingsStore
{
    private readonly SqliteDbContext _dbContext;

    public SqliteAppSettingsStore(SqliteDbContext dbContext) => _dbContext = dbContext;

    /// <summary>
    /// Performs a full table read on every call. Header and footer layouts are parsed against their
    /// catalogs only when their key exists; otherwise the default layouts are used.
    /// </summary>
    public BusinessTicketProfile GetTicketProfile()
    {
        var values = ReadAll();
        // Paper width defaults to Mm58 when the key is missing. See ParsePaper for which stored
        // texts give Mm80.
        return new BusinessTicketProfile
        {
            BusinessName = Get(values, "ticket.businessName", string.Empty),
            Address = Get(values, "ticket.address", "Calle Principal #123"),
            Rfc = Get(values, "ticket.rfc", string.Empty),
            Phone = Get(values, "ticket.phone", string.Empty),
            ThankYouMessage = Get(values, "ticket.thankYou", "¡Gracias por su compra!"),
            ReturnPolicy = Get(values, "ticket.returnPolicy", "Conserve su ticket para cualquier aclaración."),
            Email = Get(values, "ticket.email", string.Empty),
            Website = Get(values, "ticket.website", string.Empty),
            FooterNote = Get(values, "ticket.footerNote", string.Empty),
            LogoFile = Get(values, "ticket.logoFile", string.Empty),
            PaperWidth = ParsePaper(Get(values, "ticket.paperWidth", nameof(TicketPaperWidth.Mm58))),
            HeaderLayout = values.ContainsKey("ticket.headerLayout")
                ? TicketLayout.Parse(values["ticket.headerLayout"], TicketLayout.HeaderCatalog)
                : TicketLayout.DefaultHeader,
            FooterLayout = values.ContainsKey("ticket.footerLayout")
                ? TicketLayout.Parse(values["ticket.footerLayout"], TicketLayout.FooterCatalog)
                : TicketLayout.DefaultFooter
        };
    }

    /// <summary>
    /// Returns null when no logo has been copied yet. The ticket.logoFile setting is not consulted
    /// here; only the fixed file location is.
    /// </summary>
    public string? ResolveTicketLogoPath()
    {
        var path = LogoPath();
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Throws for a blank path or a missing file. Any existing logo is overwritten, and the bytes
    /// are copied unchanged under the fixed .png name whatever the source format.
    /// </summary>
    public void SaveTicketLogo(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            throw new FileNotFoundException("No se encontró la imagen del logo.", sourcePath);
        }

        Directory.CreateDirectory(_dbContext.DataFolder);
        var target = LogoPath();
        // When the source and the target resolve to the same path, compared case-insensitively,
        // the copy is skipped.
        if (string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        File.Copy(sourcePath, target, overwrite: true);
    }

    /// <summary>
    /// Does nothing when no logo file exists.
    /// </summary>
    public void RemoveTicketLogo()
    {
        var path = LogoPath();
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private string LogoPath() => Path.Combine(_dbContext.DataFolder, "ticket-logo.png");

    /// <summary>
    /// All ticket keys are written in one transaction, with strings trimmed. Paper width is stored
    /// by its enum name, which ParsePaper reads back.
    /// </summary>
    public void SaveTicketProfile(BusinessTicketProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        Write(new Dictionary<string, string>
        {
            ["ticket.businessName"] = profile.BusinessName.Trim(),
            ["ticket.address"] = profile.Address.Trim(),
            ["ticket.rfc"] = profile.Rfc.Trim(),
            ["ticket.phone"] = profile.Phone.Trim(),
            ["ticket.thankYou"] = profile.ThankYouMessage.Trim(),
            ["ticket.returnPolicy"] = profile.ReturnPolicy.Trim(),
            ["ticket.email"] = profile.Email.Trim(),
            ["ticket.website"] = profile.Website.Trim(),
            ["ticket.footerNote"] = profile.FooterNote.Trim(),
            ["ticket.logoFile"] = profile.LogoFile.Trim(),
            ["ticket.paperWidth"] = profile.PaperWidth.ToString(),
            ["ticket.headerLayout"] = TicketLayout.Format(profile.HeaderLayout),
            ["ticket.footerLayout"] = TicketLayout.Format(profile.FooterLayout)
        });
    }

    /// <summary>
    /// Baud rates default to 9600 and the network port to 9100 when their text is missing or not an
    /// integer.
    /// </summary>
    public PeripheralSettings GetPeripheralSettings()
    {
        var values = ReadAll();
        // The booleans parse differently. Open-drawer and scale are true only for exactly "1",
        // while add-to-cart is true for anything except exactly "0". A stored drawer pin other
        // than 1, such as 5, reads back as 0.
        return new PeripheralSettings
        {
            PrinterTransport = ParseEnum(Get(values, "printer.transport", nameof(PrinterTransport.None)), PrinterTransport.None),
            WindowsPrinterName = Get(values, "printer.windowsName", string.Empty),
            PrinterSerialPort = Get(values, "printer.serialPort", string.Empty),
            PrinterBaudRate = ParseInt(Get(values, "printer.baudRate", "9600"), 9600),
            NetworkHost = Get(values, "printer.host", string.Empty),
            NetworkPort = ParseInt(Get(values, "printer.port", "9100"), 9100),
            OpenDrawerOnCash = Get(values, "printer.openDrawer", "1") == "1",
            DrawerPin = ParseInt(Get(values, "printer.drawerPin", "0"), 0) == 1 ? 1 : 0,
            ScannerMode = ParseEnum(Get(values, "scanner.mode", nameof(ScannerMode.Keyboard)), ScannerMode.Keyboard),
            ScannerSerialPort = Get(values, "scanner.serialPort", string.Empty),
            ScannerBaudRate = ParseInt(Get(values, "scanner.baudRate", "9600"), 9600),
            ScannerAddToCart = Get(values, "scanner.addToCart", "1") != "0",
            ScaleEnabled = Get(values, "scale.enabled", "0") == "1",
            ScaleSerialPort = Get(values, "scale.serialPort", string.Empty),
            ScaleBaudRate = ParseInt(Get(values, "scale.baudRate", "9600"), 9600)
        };
    }

    public bool IsSeedOfferCompleted() => Get(ReadAll(), "SeedOfferCompleted", "0") == "1";

    public void MarkSeedOfferCompleted() => Write(new Dictionary<string, string> { ["SeedOfferCompleted"] = "1" });

    /// <summary>
    /// A blank or whitespace-only stored key reads as null, so saving an empty string effectively
    /// clears the licence.
    /// </summary>
    public string? GetLicenseKey()
    {
        var value = Get(ReadAll(), "license.key", string.Empty).Trim();
        return value.Length == 0 ? null : value;
    }

    public void SaveLicenseKey(string licenseKey) =>
        Write(new Dictionary<string, string> { ["license.key"] = licenseKey.Trim() });

    /// <summary>
    /// An empty or unparsable lastUtc becomes null, which IsDue in LocalBackupService treats as due
    /// at once.
    /// </summary>
    public LocalBackupSettings GetLocalBackupSettings()
    {
        var values = ReadAll();
        var interval = LocalBackupSettings.Normalize(ParseInt(Get(values, "backup.intervalHours", "0"), 0));
        var lastText = Get(values, "backup.lastUtc", string.Empty);
        DateTime? last = null;
        // RoundtripKind keeps the trailing Z of text written by SaveLocalBackupSettings, so it
        // parses as Utc. Text without it is Local or Unspecified and is converted with
        // ToUniversalTime.
        if (DateTime.TryParse(lastText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsedLast))
        {
            last = parsedLast.Kind == DateTimeKind.Utc ? parsedLast : parsedLast.ToUniversalTime();
        }

        return new LocalBackupSettings { IntervalHours = interval, LastBackupUtc = last };
    }

    public void SaveLocalBackupSettings(LocalBackupSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The round-trip "o" format keeps the instant exact. A null time is stored as an empty
        // string, which reads back as null.
        var lastText = settings.LastBackupUtc is { } last
            ? last.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)
            : string.Empty;
        Write(new Dictionary<string, string>
        {
            ["backup.intervalHours"] = LocalBackupSettings.Normalize(settings.IntervalHours).ToString(CultureInfo.InvariantCulture),
            ["backup.lastUtc"] = lastText
        });
    }

    /// <summary>
    /// All peripheral keys are written together, with booleans as "1"/"0" and the drawer pin as "1"
    /// only when it equals 1.
    /// </summary>
    public void SavePeripheralSettings(PeripheralSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        Write(new Dictionary<string, string>
        {
            ["printer.transport"] = settings.PrinterTransport.ToString(),
            ["printer.windowsName"] = settings.WindowsPrinterName.Trim(),
            ["printer.serialPort"] = settings.PrinterSerialPort.Trim(),
            ["printer.baudRate"] = settings.PrinterBaudRate.ToString(CultureInfo.InvariantCulture),
            ["printer.host"] = settings.NetworkHost.Trim(),
            ["printer.port"] = settings.NetworkPort.ToString(CultureInfo.InvariantCulture),
            ["printer.openDrawer"] = settings.OpenDrawerOnCash ? "1" : "0",
            ["printer.drawerPin"] = settings.DrawerPin == 1 ? "1" : "0",
            ["scanner.mode"] = settings.ScannerMode.ToString(),
            ["scanner.serialPort"] = settings.ScannerSerialPort.Trim(),
            ["scanner.baudRate"] = settings.ScannerBaudRate.ToString(CultureInfo.InvariantCulture),
            ["scanner.addToCart"] = settings.ScannerAddToCart ? "1" : "0",
            ["scale.enabled"] = settings.ScaleEnabled ? "1" : "0",
            ["scale.serialPort"] = settings.ScaleSerialPort.Trim(),
            ["scale.baudRate"] = settings.ScaleBaudRate.ToString(CultureInfo.InvariantCulture)
        });
    }

    /// <summary>
    /// Missing, blank, literal JSON null and malformed JSON all fall back to a fresh
    /// ReportPreferences. A null Series is replaced with a case-insensitive dictionary. A Series
    /// read from JSON keeps the deserializer's default comparer.
    /// </summary>
    public ReportPreferences GetReportPreferences()
    {
        var json = Get(ReadAll(), "reports.view", string.Empty);
        if (string.IsNullOrWhiteSpace(json))
        {
            return new ReportPreferences();
        }

        try
        {
            var preferences = JsonSerializer.Deserialize<ReportPreferences>(json);
            if (preferences is null)
            {
                return new ReportPreferences();
            }

            preferences.Series ??= new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            return preferences;
        }
        catch (JsonException)
        {
            return new ReportPreferences();
        }
    }

    public void SaveReportPreferences(ReportPreferences preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        Write(new Dictionary<string, string>
        {
            ["reports.view"] = JsonSerializer.Serialize(preferences)
        });
    }

    /// <summary>
    /// A new connection is opened per call. Keys are matched ordinally, so the lookups that follow
    /// are case-sensitive.
    /// </summary>
    private Dictionary<string, string> ReadAll()
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        using var connection = _dbContext.CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Key, Value FROM AppSettings;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            values[reader.GetString(0)] = reader.GetString(1);
        }

        return values;
    }

    /// <summary>
    /// The whole group is written in one transaction. If any command throws, Commit is never
    /// reached and disposing the transaction rolls back every row in the group. The ON CONFLICT
    /// upsert requires Key to be unique in AppSettings.
    /// </summary>
    private void Write(Dictionary<string, string> values)
    {
        using var connection = _dbContext.CreateConnection();
        connection.Open();
        using var tx = connection.BeginTransaction();
        foreach (var pair in values)
        {
            using var command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = """
                INSERT INTO AppSettings (Key, Value) VALUES (@Key, @Value)
                ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;
                """;
            command.Parameters.AddWithValue("@Key", pair.Key);
            command.Parameters.AddWithValue("@Value", pair.Value);
            command.ExecuteNonQuery();
        }

        tx.Commit();
    }

    private static string Get(Dictionary<string, string> values, string key, string fallback)
        => values.TryGetValue(key, out var value) ? value : fallback;

    /// <summary>
    /// Uses invariant culture and integer style, so "9600" parses while "9600.0" or an empty string
    /// gives the fallback.
    /// </summary>
    private static int ParseInt(string text, int fallback)
        => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    /// <summary>
    /// Names match case-insensitively. Numeric text also parses, even for a value with no named
    /// member.
    /// </summary>
    private static TEnum ParseEnum<TEnum>(string text, TEnum fallback) where TEnum : struct
        => Enum.TryParse<TEnum>(text, ignoreCase: true, out var value) ? value : fallback;

    /// <summary>
    /// Only the exact texts "Mm80" or "80" give Mm80. Anything else, including "mm80", gives Mm58.
    /// </summary>
    private static TicketPaperWidth ParsePaper(string text)
        => text is nameof(TicketPaperWidth.Mm80) or "80" ? TicketPaperWidth.Mm80 : TicketPaperWidth.Mm58;
}
