/*
 * Turns the SQLite database into an encrypted backup package and sends queued packages to a cloud
 * store. TryEnqueuePackage copies the database into a private temp folder, zips the copy, encrypts
 * the zip into the pending folder and deletes the temp folder. TryUploadPendingAsync later walks
 * that folder, maps each file name to a remote key and deletes each file the store accepts. The
 * two steps share only the pending folder and its "{licence}__{stamp}.zip.enc" naming, and both
 * send errors to a log file instead of throwing.
 */
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using JalnoBex.Domain;

namespace JalnoBex.Infrastructure.Persistence;

/// <summary>
/// Respaldo en la nube del archivo de datos SQLite, cifrado con una clave
/// derivada de la licencia del usuario. Cada respaldo se sube con su propia
/// marca de tiempo y la copia local se elimina una vez subida.
///
/// El flujo nunca lanza una excepcion hacia el usuario: un fallo se registra y
/// el respaldo queda en cola (carpeta pending-backups) para reintentarse la
/// proxima vez que se abra la aplicacion.
/// </summary>
public sealed class CloudBackupService
{
    /// <summary>
    /// A 32-byte key selects AES-256, and the nonce and tag sizes are the ones AesGcm is built with
    /// below; a fresh salt per package gives two packages from the same licence different keys.
    /// </summary>
    private const int KeyBytes = 32;
    private const int SaltBytes = 16;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;
    private const int Pbkdf2Iterations = 100_000;

    private readonly SqliteDbContext _dbContext;
    private readonly ICloudBackupStore _store;

    public CloudBackupService(SqliteDbContext dbContext, ICloudBackupStore store)
    {
        _dbContext = dbContext;
        _store = store;
    }

    /// <summary>Carpeta con respaldos cifrados pendientes de subir a la nube.</summary>
    public string PendingFolder => Path.Combine(_dbContext.DataFolder, "pending-backups");

    /// <summary>
    /// Genera un respaldo de la base de datos, lo comprime, lo cifra con una
    /// clave derivada de la licencia y lo deja en la cola de pendientes.
    /// Es sincrono y solo depende del disco local.
    /// </summary>
    public void TryEnqueuePackage(string licenseId)
    {
        // A blank or missing licence produces no package and logs nothing.
        if (string.IsNullOrWhiteSpace(licenseId))
        {
            return;
        }

        string normalizedLicense = licenseId.Trim();
        // A new GUID folder per call keeps concurrent or leftover runs from sharing snapshot or
        // zip files.
        string workDirectory = Path.Combine(Path.GetTempPath(), "JalnoBexBackups", Guid.NewGuid().ToString("N"));

        try
        {
            Directory.CreateDirectory(workDirectory);
            Directory.CreateDirectory(PendingFolder);

            string safeLicense = SanitizeLicense(normalizedLicense);
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmssfff");
            string snapshotPath = Path.Combine(workDirectory, "jalnobex.db");
            string zipPath = Path.Combine(workDirectory, "jalnobex.zip");
            // Siempre a la carpeta de pendientes (no directo a la nube): asi un
            // fallo de red no pierde el respaldo y se reintenta al abrir la app.
            // El nombre encierra la licencia y una marca de tiempo.
            string encryptedPath = Path.Combine(PendingFolder, safeLicense + "__" + stamp + ".zip.enc");

            _dbContext.BackupTo(snapshotPath);

            // The archive must be disposed before EncryptFile reads zipPath, because ZipArchive
            // writes the zip's closing directory on dispose.
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(snapshotPath, "jalnobex.db", CompressionLevel.Optimal);
            }

            // The key comes from the trimmed licence, not the sanitized one in the file name, so
            // reading a package back needs the exact licence text.
            EncryptFile(zipPath, encryptedPath, normalizedLicense);
        }
        catch (Exception ex)
        {
            Log(ex.Message);
        }
        finally
        {
            // Runs after success and failure alike, removing the unencrypted snapshot and zip; a
            // failure here is only logged.
            try
            {
                if (Directory.Exists(workDirectory))
                {
                    Directory.Delete(workDirectory, recursive: true);
                }
            }
            catch (Exception ex)
            {
                Log(ex.Message);
            }
        }
    }

    /// <summary>
    /// Respaldo inmediato tras cambiar datos: genera el paquete y lo sube a la
    /// nube. Si falta internet queda en cola y se completa la proxima vez que
    /// se abra la aplicacion.
    /// </summary>
    public async Task EnqueueAndUploadAsync(string licenseId)
    {
        // Packaging runs synchronously on the caller's thread before the first await, and the
        // upload then sends every pending file, including ones left by earlier failures.
        TryEnqueuePackage(licenseId);
        await TryUploadPendingAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Intenta subir todos los respaldos cifrados pendientes. Un archivo que no
    /// se pudo subir se conserva para un nuevo intento y no detiene al resto.
    /// El nombre de cada archivo encierra la licencia y la marca de tiempo.
    /// </summary>
    public async Task TryUploadPendingAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!Directory.Exists(PendingFolder))
            {
                return;
            }

            // Names that don't map to a key are skipped and stay in the folder.
            foreach (string file in Directory.GetFiles(PendingFolder, "*.zip.enc"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                string? objectKey = ObjectKeyFromFileName(Path.GetFileName(file));
                if (objectKey is null)
                {
                    continue;
                }

                // Only a true result deletes the local copy; false leaves it for the next call.
                if (await _store.UploadAsync(file, objectKey, cancellationToken).ConfigureAwait(false))
                {
                    File.Delete(file);
                }
            }
        }
        catch (Exception ex)
        {
            // A cancellation also lands here, ending the loop and being logged like any other
            // error.
            Log(ex.Message);
        }
    }

    private void Log(string message)
    {
        // Every failure is swallowed so this can be called from catch and finally blocks without
        // throwing again.
        try
        {
            Directory.CreateDirectory(_dbContext.DataFolder);
            File.AppendAllText(Path.Combine(_dbContext.DataFolder, "backup_errors.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}: {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Convierte la licencia en un nombre de archivo seguro y acotado
    /// (solo letras, digitos, '-' y '_'), para nombrar y ubicar respaldos.
    /// </summary>
    internal static string SanitizeLicense(string license)
    {
        // Example: " ab.c/12 " keeps "abc12"; input with no allowed characters becomes "licencia",
        // and anything longer than 40 characters is cut to its first 40.
        string safe = new string(license.Trim().Where(ch =>
            char.IsAsciiLetterOrDigit(ch) || ch == '-' || ch == '_').ToArray());

        if (safe.Length == 0)
        {
            safe = "licencia";
        }

        return safe.Length > 40 ? safe[..40] : safe;
    }

    /// <summary>
    /// Nombre local -&gt; clave remota: "{licencia}/jalnobex_backup_{marca}.zip.enc".
    /// </summary>
    internal static string? ObjectKeyFromFileName(string fileName)
    {
        int separator = fileName.LastIndexOf("__", StringComparison.Ordinal);
        // Example: "ABC__S1.zip.enc" gives separator 3, licence "ABC", stamp "S1" and key
        // "ABC/jalnobex_backup_S1.zip.enc"; a name that starts with "__" or lacks it returns null,
        // and the suffix check ignores case. The last "__" is taken, as the stamp never holds one while
        // a licence may ("A_" gives "A___S1.zip.enc", split after "A_").
        if (separator <= 0 || !fileName.EndsWith(".zip.enc", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string license = fileName[..separator];
        string stamp = fileName[(separator + 2)..^".zip.enc".Length];

        return string.IsNullOrEmpty(license) || string.IsNullOrEmpty(stamp)
            ? null
            : license + "/jalnobex_backup_" + stamp + ".zip.enc";
    }

    /// <summary>
    /// Cifra el respaldo con una clave derivada de la licencia (AES-256-GCM).
    /// Formato: [4B magic "FSBK"] [1B version] [16B salt] [12B nonce] [16B tag] [datos cifrados].
    /// </summary>
    private static void EncryptFile(string sourcePath, string destinationPath, string license)
    {
        // The whole zip is read into memory, and the cipher buffer has the same length because GCM
        // adds no padding.
        byte[] plain = File.ReadAllBytes(sourcePath);
        byte[] salt = RandomNumberGenerator.GetBytes(SaltBytes);
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        byte[] key = DeriveKey(license, salt);
        byte[] cipher = new byte[plain.Length];
        byte[] tag = new byte[TagBytes];

        using (var aes = new AesGcm(key, TagBytes))
        {
            aes.Encrypt(nonce, plain, cipher, tag);
        }

        // The file is a 49-byte header (4+1+16+12+16) followed by the ciphertext, so its size is
        // 49 plus the zip's size; salt, nonce and tag are stored unencrypted because decryption
        // needs them.
        using var output = File.Create(destinationPath);
        output.Write(Encoding.ASCII.GetBytes("FSBK"));
        output.WriteByte(1);
        output.Write(salt);
        output.Write(nonce);
        output.Write(tag);
        output.Write(cipher);
    }

    /// <summary>
    /// The licence and the salt read back from a package's header reproduce this same key.
    /// </summary>
    private static byte[] DeriveKey(string license, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(license, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, KeyBytes);
}
