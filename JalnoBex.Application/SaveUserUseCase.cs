/*
 * Validates an employee draft and turns it into a saved user. The username and e-mail are checked
 * first, then the draft's Id decides between edit and create, and uniqueness and the reserved
 * admin name are enforced. The password is either rehashed or carried over from the stored
 * account. A built-in admin account keeps its username, password, permissions and active flag no
 * matter what the draft says.
 */
using JalnoBex.Domain;
using System;
using System.Linq;

namespace JalnoBex.Application
{
    public sealed class UserDraft
    {
        public Guid? Id { get; init; }
        public string Username { get; init; } = string.Empty;
        /// <summary>
        /// Null or whitespace keeps the current password on an edit; a new employee must have one.
        /// </summary>
        public string? Password { get; init; }
        public string FirstName { get; init; } = string.Empty;
        public string LastName { get; init; } = string.Empty;
        public DateOnly BirthDate { get; init; }
        public string JobTitle { get; init; } = string.Empty;
        public string Phone { get; init; } = string.Empty;
        public string Email { get; init; } = string.Empty;
        public DateOnly? HireDate { get; init; }
        public string Notes { get; init; } = string.Empty;
        public byte[]? Photo { get; init; }
        public bool IsActive { get; init; } = true;
        public UserPermission Permissions { get; init; }
    }

    public class SaveUserUseCase
    {
        private readonly IUserRepository _users;

        public SaveUserUseCase(IUserRepository users)
        {
            _users = users;
        }

        public User Execute(UserDraft draft)
        {
            var username = draft.Username.Trim();

            // Length is checked after trimming; any inner space, punctuation or underscore fails,
            // so "juan perez" and "j_p" are rejected while letters such as ñ pass.
            if (username.Length < 3 || username.Length > 32 || username.Any(ch => !char.IsLetterOrDigit(ch)))
                throw new InvalidOperationException("El usuario debe tener entre 3 y 32 letras o números, sin espacios.");
            if (!string.IsNullOrWhiteSpace(draft.Email))
            {
                // Only a shape check: exactly one @ at neither end, so "a@b" passes while "a@@b"
                // and "@b" fail; a blank e-mail skips the check.
                if (draft.Email.Count(ch => ch == '@') != 1 ||
                    draft.Email.StartsWith('@') ||
                    draft.Email.EndsWith('@'))
                    throw new InvalidOperationException("El correo no es válido.");
            }

            var existing = draft.Id is { } id ? _users.GetById(id) : null;

            if (draft.Id != null && existing is null)
                throw new InvalidOperationException("No se encontró el empleado.");

            var duplicate = _users.GetByUsername(username);
            // On an edit this lookup finds the user's own record, so matching ids are not a clash;
            // on a create any match throws.
            if (duplicate != null && existing?.Id != duplicate.Id)
                throw new InvalidOperationException($"El usuario \"{username}\" ya está registrado.");

            if (existing is null &&
                string.Equals(username, User.AdminUsername, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("El usuario admin está reservado.");

            var builtInAdmin = existing?.IsBuiltInAdmin == true;

            if (builtInAdmin &&
                !string.Equals(username, existing!.Username, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("No se puede cambiar el usuario del administrador.");

            var password = string.IsNullOrWhiteSpace(draft.Password) ? null : draft.Password;

            if (existing is null && password is null)
                throw new InvalidOperationException("La contraseña es obligatoria para un empleado nuevo.");
            if (password != null && password.Length < 4)
                throw new InvalidOperationException("La contraseña debe tener al menos 4 caracteres.");

            if (builtInAdmin)
                password = null; // admin keeps its current password

            byte[] salt, hash;
            // A null password reaches here only on an edit, because a create without one already
            // threw, so existing is non-null.
            if (password is null)
            {
                salt = existing!.PasswordSalt;
                hash = existing.PasswordHash;
            }
            else
            {
                (salt, hash) = PasswordHasher.Hash(password);
            }

            // For the built-in admin, all eight low bits of the permission flags are set whatever
            // the draft asked.
            var permissions = builtInAdmin ? UserPermission.All : draft.Permissions;
            var active = builtInAdmin || draft.IsActive;
            // Edits keep the stored employee number; only new users draw the next one from the
            // repository.
            var employeeNumber = existing?.EmployeeNumber ?? _users.NextEmployeeNumber();

            var user = new User(
                existing?.Id ?? Guid.NewGuid(),
                employeeNumber,
                builtInAdmin ? existing!.Username : username,
                salt, hash,
                draft.FirstName, draft.LastName, draft.BirthDate, draft.JobTitle,
                draft.Phone, draft.Email, draft.HireDate, draft.Notes, draft.Photo,
                active, permissions);

            _users.Save(user);
            return user;
        }
    }
}
