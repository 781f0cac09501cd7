/*
 * Decides whether a signed licence may run on this computer, starting from either a .lic file or a
 * container already in memory. ValidateFile reads and parses the file, then hands off to
 * ValidateContainer. ValidateContainer checks, in order, the signature, the hardware identifier, a
 * clock rollback and expiry, and stops at the first failure. ForInstalledApp supplies the embedded
 * key, the WMI fingerprint, the system clock and the store's last-seen file.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalnoBex.Domain;

namespace JalnoBex.Licensing
{
    public sealed class LicenseValidator
    {
        public const string NotFoundMessage = "Archivo de licencia no encontrado.";

        public const string ClockRollbackMessage =
            "El reloj de esta computadora está atrasado respecto a la última validación.";

        private readonly string _publicKeyXml;
        private readonly Func<string> _hardwareId;
        private readonly Func<DateTime> _utcNow;
        /// <summary>
        /// A null path turns off both reading and writing of the last-seen stamp.
        /// </summary>
        private readonly string? _lastSeenPath;

        public LicenseValidator(
            string publicKeyXml,
            Func<string> hardwareId,
            Func<DateTime>? utcNow = null,
            string? lastSeenPath = null)
        {
            _publicKeyXml = publicKeyXml;
            _hardwareId = hardwareId;
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            _lastSeenPath = lastSeenPath;
        }

        public static LicenseValidator ForInstalledApp(LicenseFileStore store)
        {
            return new LicenseValidator(
                EmbeddedPublicKey.Xml,
                HardwareFingerprint.GetDeviceId,
                null,
                store.LastSeenPath);
        }

        /// <summary>
        /// A missing file returns NotFoundMessage without touching the stamp; recordLastSeen passes
        /// through to ValidateContainer.
        /// </summary>
        public LicenseValidationResult ValidateFile(string licenseFilePath, bool recordLastSeen = true)
        {
            if (!File.Exists(licenseFilePath))
            {
                return new LicenseValidationResult(false, null, NotFoundMessage);
            }

            try
            {
                var json = File.ReadAllText(licenseFilePath);
                var container = JsonSerializer.Deserialize<SignedLicenseContainer>(json, LicenseJson.Options);
                if (container is null)
                {
                    return new LicenseValidationResult(false, null, "Formato inválido.");
                }

                return ValidateContainer(container, recordLastSeen);
            }
            catch (Exception ex) when (ex is JsonException or FormatException)
            {
                // Malformed JSON is reported as an invalid format, the same as a null container.
                return new LicenseValidationResult(false, null, "Formato inválido.");
            }
            catch (Exception ex)
            {
                return new LicenseValidationResult(false, null, "Error al validar: " + ex.Message);
            }
        }

        public LicenseValidationResult ValidateContainer(SignedLicenseContainer signedData, bool recordLastSeen = true)
        {
            if (signedData is null || string.IsNullOrWhiteSpace(signedData.JsonPayload) || string.IsNullOrWhiteSpace(signedData.Signature))
            {
                return new LicenseValidationResult(false, null, "Formato inválido.");
            }

            try
            {
                // Uses RSA-SHA256 with PKCS#1 v1.5 padding, matching LicenseSigner.Sign; a key XML
                // that can't be loaded ends in the generic error branch.
                using var rsa = RSA.Create();
                rsa.FromXmlString(_publicKeyXml);

                // The stored text is verified as UTF-8 bytes, so any edit to it, even to
                // whitespace, fails the signature.
                var hash = Encoding.UTF8.GetBytes(signedData.JsonPayload);
                var sig = Convert.FromBase64String(signedData.Signature);
                var valid = rsa.VerifyData(hash, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                if (!valid)
                {
                    return new LicenseValidationResult(false, null, "Licencia alterada o apócrifa.");
                }

                // Parsed only after the signature passes, so every field comes from signed text.
                var payload = JsonSerializer.Deserialize<LicensePayload>(signedData.JsonPayload, LicenseJson.Options);
                if (payload is null)
                {
                    return new LicenseValidationResult(false, null, "Payload ilegible.");
                }

                var currentHardwareId = _hardwareId();
                // Ordinal comparison, so the identifier must match exactly, including case.
                if (!string.Equals(payload.HardwareId, currentHardwareId, StringComparison.Ordinal))
                {
                    return new LicenseValidationResult(false, null, "Esta licencia no corresponde a esta computadora.");
                }

                var now = _utcNow();
                // If a previous success stored 10:00 and now reads 09:30, validation fails even
                // though the licence itself is fine.
                var lastSeen = ReadLastSeen();
                if (lastSeen is not null && now < lastSeen)
                {
                    return new LicenseValidationResult(false, null, ClockRollbackMessage);
                }

                // Applies only to plans for which LicensePlanInfo.Expires returns true. With
                // GraceDays 7 the licence runs until 7 days after ExpiresAt, and at that exact
                // instant it is still valid.
                if (LicensePlanInfo.Expires(payload.Plan) && now > payload.ExpiresAt.AddDays(payload.GraceDays))
                {
                    return new LicenseValidationResult(false, null, "Su suscripción ha expirado.");
                }

                // The stamp advances only after every check has passed.
                if (recordLastSeen)
                {
                    WriteLastSeen(now);
                }

                return new LicenseValidationResult(true, payload, "Licencia Válida");
            }
            catch (FormatException)
            {
                // Thrown by Convert.FromBase64String when the signature isn't Base64.
                return new LicenseValidationResult(false, null, "Formato inválido.");
            }
            catch (Exception ex)
            {
                return new LicenseValidationResult(false, null, "Error al validar: " + ex.Message);
            }
        }

        private DateTime? ReadLastSeen()
        {
            // A missing path, a missing file or text that doesn't parse all give null, which
            // ValidateContainer treats as no earlier stamp.
            if (string.IsNullOrEmpty(_lastSeenPath) || !File.Exists(_lastSeenPath))
            {
                return null;
            }

            var raw = File.ReadAllText(_lastSeenPath).Trim();
            if (!DateTime.TryParse(
                raw,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var parsed))
            {
                return null;
            }

            // Normalized to UTC so that it compares with the current UTC time.
            return parsed.ToUniversalTime();
        }

        private void WriteLastSeen(DateTime utcNow)
        {
            if (string.IsNullOrEmpty(_lastSeenPath))
            {
                return;
            }

            var dir = Path.GetDirectoryName(_lastSeenPath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The round-trip "o" format keeps the UTC kind, so ReadLastSeen parses the text back
            // to the same instant.
            File.WriteAllText(_lastSeenPath, utcNow.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
        }
    }
}
