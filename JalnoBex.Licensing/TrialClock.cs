/*
 * Runs a 14-day trial from two timestamp files: the start instant, created on the first
 * evaluation, and the last instant seen. Evaluate reads or creates the start, rejects a clock that
 * has moved back behind the last-seen stamp, records the current time and then compares it with
 * the end of the trial. Every constructor ends in the same pair of paths, and the folder form uses
 * the same file names as LicenseFileStore.
 */
using System.Globalization;
using System.IO;

namespace JalnoBex.Licensing
{
    /// <summary>
    /// ExpiresAt is null only when the start stamp can't be read.
    /// </summary>
    public sealed record TrialEvaluation(
        bool IsActive,
        DateTime? ExpiresAt,
        string Error);

    public sealed class TrialClock
    {
        public const int TrialDays = 14;
        public const string EndedMessage = "La prueba de 14 días terminó.";

        private readonly string _startedPath;
        private readonly string _lastSeenPath;
        private readonly Func<DateTime> _utcNow;

        public TrialClock(string folder, Func<DateTime>? utcNow = null)
            : this(
                Path.Combine(folder, "trial.started"),
                Path.Combine(folder, "trial.lastseen"),
                utcNow)
        {
        }

        public TrialClock(LicenseFileStore store, Func<DateTime>? utcNow = null)
            : this(store.TrialStartedPath, store.TrialLastSeenPath, utcNow)
        {
        }

        public TrialClock(string startedPath, string lastSeenPath, Func<DateTime>? utcNow = null)
        {
            _startedPath = startedPath;
            _lastSeenPath = lastSeenPath;
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        public TrialEvaluation Evaluate(bool recordLastSeen = true)
        {
            var now = _utcNow().ToUniversalTime();
            // The first call on a machine writes now as the start, so the trial begins at the
            // first evaluation.
            if (!TryReadOrCreateStarted(now, out var started, out var error))
            {
                return new TrialEvaluation(false, null, error);
            }

            // For example, a start at 10:00 on day 0 ends at 10:00 on day 14.
            var expiresAt = started.AddDays(TrialDays);

            // El recordatorio local debe detectar retrocesos aunque el reloj siga dentro
            // de los 14 días. Si regresa, negamos la prueba sin esperar a que expire.
            var lastSeen = ReadStamp(_lastSeenPath);
            if (lastSeen is not null && now < lastSeen)
            {
                // The end instant is still returned together with the rollback message.
                return new TrialEvaluation(
                    false,
                    expiresAt,
                    LicenseValidator.ClockRollbackMessage);
            }

            if (recordLastSeen)
            {
                // Written before the expiry check, so the stamp keeps advancing after the trial
                // ends and a rollback is caught then too.
                WriteStamp(_lastSeenPath, now);
            }

            // The comparison is strict, so at exactly expiresAt the trial is still active.
            if (now > expiresAt)
            {
                return new TrialEvaluation(false, expiresAt, EndedMessage);
            }

            return new TrialEvaluation(true, expiresAt, string.Empty);
        }

        private bool TryReadOrCreateStarted(DateTime now, out DateTime started, out string error)
        {
            if (!File.Exists(_startedPath))
            {
                WriteStamp(_startedPath, now);
                started = now;
                error = string.Empty;
                return true;
            }

            var read = ReadStamp(_startedPath);
            // A start file that exists but doesn't parse fails the trial instead of restarting it.
            if (read is null)
            {
                started = default;
                error = "No se pudo leer el inicio de la prueba.";
                return false;
            }

            started = read.Value;
            error = string.Empty;
            return true;
        }

        private static DateTime? ReadStamp(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var raw = File.ReadAllText(path).Trim();
            if (!DateTime.TryParse(
                raw,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var parsed))
            {
                return null;
            }

            return parsed.ToUniversalTime();
        }

        private static void WriteStamp(string path, DateTime utc)
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Written in the round-trip "o" format in UTC, which ReadStamp parses back with
            // RoundtripKind.
            File.WriteAllText(path, utc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
        }
    }
}
