/*
 * Derives and checks password hashes with PBKDF2-SHA256 at a fixed iteration count. Hash makes a
 * fresh 16-byte random salt and a 32-byte hash for storage, and Verify recomputes the hash from
 * the stored salt.
 */
using System.Security.Cryptography;

namespace JalnoBex.Application;

/// <summary>PBKDF2-SHA256: un hash pre-computado no sirve en otra máquina (sal aleatoria por usuario).</summary>
public static class PasswordHasher
{
    /// <summary>
    /// Verify always uses this current count, so changing it makes every stored hash fail.
    /// </summary>
    public const int Iterations = 100_000;
    private const int SaltLength = 16;
    private const int HashLength = 32;

    public static (byte[] Salt, byte[] Hash) Hash(string password)
    {
        if (string.IsNullOrEmpty(password))
        {
            throw new ArgumentException("La contraseña es obligatoria.");
        }

        var salt = RandomNumberGenerator.GetBytes(SaltLength);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashLength);
        return (salt, hash);
    }

    /// <summary>Comparación en tiempo constante para no filtrar coincidencias parciales por tiempo.</summary>
    public static bool Verify(string password, byte[] salt, byte[] hash)
    {
        if (string.IsNullOrEmpty(password) || salt is not { Length: > 0 } || hash is not { Length: > 0 })
        {
            return false;
        }

        // The derived length follows the stored hash. Empty or missing input returns false earlier
        // instead of throwing.
        var computed = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, hash.Length);
        return CryptographicOperations.FixedTimeEquals(computed, hash);
    }
}
