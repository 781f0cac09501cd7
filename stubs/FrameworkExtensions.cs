// Stand-ins for two .NET members that .NET Framework 4.8 lacks:
// string.Replace(string, string, StringComparison) (.NET Core 2.0) and the static
// Rfc2898DeriveBytes.Pbkdf2 (.NET 6), which gives the same bytes as the net472+ instance form, so stored
// password hashes and backup keys stay valid.
using System.Security.Cryptography;
using System.Text;

namespace System;

public static class FrameworkExtensions
{
    public static string Replace(this string text, string oldValue, string? newValue, StringComparison comparison)
    {
        if (comparison == StringComparison.Ordinal) return text.Replace(oldValue, newValue);
        var result = new StringBuilder();
        int start = 0, index;
        while ((index = text.IndexOf(oldValue, start, comparison)) >= 0)
        {
            result.Append(text, start, index - start).Append(newValue);
            start = index + oldValue.Length;
        }
        return result.Append(text, start, text.Length - start).ToString();
    }

    extension(Rfc2898DeriveBytes)
    {
        public static byte[] Pbkdf2(string password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
        {
            using var derive = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), salt, iterations, hashAlgorithm);
            return derive.GetBytes(outputLength);
        }
    }
}
