/*
 * Decides from the stored interval and last-backup time whether an automatic backup is due. It
 * writes timestamped copies of the database into a folder under the user's Documents, and deletes
 * copies more than seven days old before every backup and every listing. Interval and last-backup
 * time are read from and written back through IAppSettingsStore. BackupOnClose always backs up
 * when the interval is zero or less, and otherwise only when a backup is due. Restore hands the
 * chosen path to the database context.
 */
using JalnoBex.Application;
using JalnoBex.Domain;

namespace JalnoBex.Infrastructure.Persistence;

/// <summary>
/// Copias automáticas de la base en disco local, con retención deslizante de 7 días.
/// No sincroniza ni sube nada a la nube; basta con OneDrive/Google Drive sobre la carpeta
/// <see cref="Folder"/> si se quiere una copia externa, opcional.
/// </summary>
public sealed class LocalBackupService
{
    /// <summary>
    /// Used both to delete copies (PruneExpired) and to hide them (ListRecent). It is compared
    /// against each file's local last-write time.
    /// </summary>
    public const int RetentionDays = 7;
    private readonly SqliteDbContext _dbContext;
    private readonly IAppSettingsStore _settings;

    public LocalBackupService(SqliteDbContext dbContext, IAppSettingsStore settings)
    {
        _dbContext = dbContext;
        _settings = settings;
    }

    /// <summary>
    /// Computed on every access, and never created by this class, so PruneExpired and ListRecent
    /// check that it exists before searching it.
    /// </summary>
    public string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Posly_Backups");

    /// <summary>
    /// An interval of zero or less means automatic backups are off, so this returns false.
    /// </summary>
    public bool IsDue(DateTime utcNow)
    {
        var settings = _settings.GetLocalBackupSettings();
        if (settings.IntervalHours <= 0)
        {
            return false;
        }

        // With no recorded backup, DateTime.MinValue makes any time due. With the last backup at
        // 08:00 UTC and an interval of 24, the result turns true from 08:00 UTC the next day.
        return utcNow >= (settings.LastBackupUtc ?? DateTime.MinValue).AddHours(settings.IntervalHours);
    }

    /// <summary>No-op si el respaldo está desactivado o todavía no toca; solo guarda cuando corresponde
    /// (dentro de un intervalo, no en cada operación).</summary>
    public void BackupIfDue()
    {
        if (IsDue(DateTime.UtcNow))
        {
            CreateBackup();
        }
    }

    /// <summary>Respaldo al cerrar la app. Con el respaldo automático activo solo guarda si según el
    /// intervalo toca (así cerrar muchas veces seguidas no genera una copia cada vez); si está
    /// en Ninguno, siempre guarda.</summary>
    public void BackupOnClose()
    {
        // With the interval at zero or less, IsDue is always false, so closing is the only moment
        // a copy gets taken.
        if (_settings.GetLocalBackupSettings().IntervalHours <= 0)
        {
            CreateBackup();
            return;
        }

        BackupIfDue();
    }

    public void CreateBackup()
    {
        // Expired copies are removed before the new file is written.
        PruneExpired();
        // Local time to the second. The prefix and extension match the search pattern used by
        // ListRecent and PruneExpired.
        var name = $"posly_{DateTime.Now:yyyyMMdd_HHmmss}.db";
        _dbContext.BackupTo(Path.Combine(Folder, name));
        // The settings are re-read so that only LastBackupUtc changes and the stored interval is
        // kept. This runs after BackupTo, so if BackupTo throws, the last-backup time stays as it
        // was.
        var settings = _settings.GetLocalBackupSettings();
        _settings.SaveLocalBackupSettings(new LocalBackupSettings
        {
            IntervalHours = settings.IntervalHours,
            LastBackupUtc = DateTime.UtcNow
        });
    }

    public IReadOnlyList<LocalBackupCopy> ListRecent()
    {
        // The age filter below repeats the cutoff because copies that could not be deleted (for
        // example, locked ones) are still in the folder.
        PruneExpired();
        if (!Directory.Exists(Folder))
        {
            return [];
        }

        return Directory.GetFiles(Folder, "posly_*.db")
            .Select(path => new FileInfo(path))
            .Where(file => file.LastWriteTime >= DateTime.Now.AddDays(-RetentionDays))
            .OrderByDescending(file => file.LastWriteTime)
            .Select(file => new LocalBackupCopy
            {
                Path = file.FullName,
                CreatedLocal = file.LastWriteTime,
                SizeBytes = file.Length
            })
            .ToList();
    }

    /// <summary>
    /// The path is passed straight through, with no check that it came from ListRecent.
    /// </summary>
    public void Restore(string backupPath) => _dbContext.RestoreFrom(backupPath);

    private void PruneExpired()
    {
        if (!Directory.Exists(Folder))
        {
            return;
        }

        // A copy whose last write is exactly seven days old or newer is kept. Only older ones are
        // deleted.
        var cutoff = DateTime.Now.AddDays(-RetentionDays);
        foreach (var path in Directory.GetFiles(Folder, "posly_*.db"))
        {
            var file = new FileInfo(path);
            if (file.LastWriteTime >= cutoff)
            {
                continue;
            }

            // Failures are swallowed so that one locked or protected file neither stops the loop
            // nor blocks the backup that follows.
            try
            {
                file.Delete();
            }
            catch (IOException)
            {
                // puede estar en uso por otro proceso, se reintenta en el próximo borrado
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
