/*
 * Automatic local backups: every IntervalHours hours (0 = off, "Ninguno") and when the last one was
 * taken.
 */
namespace JalnoBex.Domain;

public sealed class LocalBackupSettings
{
    public int IntervalHours { get; set; }
    public DateTime? LastBackupUtc { get; set; }

    /// <summary>Zero or less means off, stored as 0.</summary>
    public static int Normalize(int hours) => Math.Max(0, hours);
}

/// <summary>One backup file in the local backup folder.</summary>
public sealed class LocalBackupCopy
{
    public string Path { get; set; } = string.Empty;
    public DateTime CreatedLocal { get; set; }
    public long SizeBytes { get; set; }
}
