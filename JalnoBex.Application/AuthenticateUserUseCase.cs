/*
 * Resolves a User either from a username and password or from a scanned employee number, throwing
 * InvalidOperationException when nothing matches or the user is inactive.
 */
using JalnoBex.Domain;

namespace JalnoBex.Application;

public class AuthenticateUserUseCase
{
    private readonly IUserRepository _users;

    public AuthenticateUserUseCase(IUserRepository users) => _users = users;

    public User ExecuteCredentials(string username, string password)
    {
        var user = _users.GetByUsername(username.Trim());
        // An unknown user and a wrong password produce the same message, so the caller cannot tell
        // which check failed.
        if (user == null || !PasswordHasher.Verify(password, user.PasswordSalt, user.PasswordHash))
            throw new InvalidOperationException("Usuario o contraseña incorrectos.");

        EnsureActive(user);
        return user;
    }

    public User ExecuteBarcode(string code)
    {
        // Codes are trimmed and upper-cased before lookup, so " ab12 " matches employee number
        // "AB12".
        var normalizedCode = code.Trim().ToUpperInvariant();
        var user = _users.GetByEmployeeNumber(normalizedCode);
        if (user == null)
            throw new InvalidOperationException("La credencial no corresponde a un empleado.");

        EnsureActive(user);
        return user;
    }

    private static void EnsureActive(User user)
    {
        if (!user.IsActive)
            throw new InvalidOperationException("Este empleado está inactivo.");
    }
}
