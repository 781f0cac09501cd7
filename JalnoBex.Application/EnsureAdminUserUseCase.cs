/*
 * Guarantees an active administrator account with every permission, creating it when missing and
 * otherwise resetting its password and reactivating it on each run.
 */
using JalnoBex.Domain;

namespace JalnoBex.Application;

public class EnsureAdminUserUseCase
{
    private readonly IUserRepository _users;

    public EnsureAdminUserUseCase(IUserRepository users) => _users = users;

    public void Execute()
    {
        // The JALNOBEX_ADMIN_PASSWORD setting gives the administrator's password; unset, it is Admin123!.
        var adminPassword = Environment.GetEnvironmentVariable("JALNOBEX_ADMIN_PASSWORD") is { Length: > 0 } configured
            ? configured
            : User.AdminPassword;
        var (salt, hash) = PasswordHasher.Hash(adminPassword);
        // The lookup falls back from the admin username to the fixed admin id, so an account whose
        // username differs is still found and updated rather than duplicated.
        var existing = _users.GetByUsername(User.AdminUsername) ?? _users.GetById(User.AdminId);
        if (existing == null)
        {
            _users.Save(new User(
                User.AdminId, User.AdminEmployeeNumber, User.AdminUsername, salt, hash,
                "Administrador", "Sistema", new DateOnly(1990, 1, 1), "Administrador",
                string.Empty, string.Empty, null, string.Empty, null, true, UserPermission.All));
            return;
        }

        existing.ReplacePassword(salt, hash);
        existing.UpdateProfile(
            existing.FirstName,
            existing.LastName,
            existing.BirthDate,
            existing.JobTitle,
            existing.Phone,
            existing.Email,
            existing.HireDate,
            existing.Notes,
            existing.Photo,
            true,
            UserPermission.All);
        _users.Save(existing);
    }
}
