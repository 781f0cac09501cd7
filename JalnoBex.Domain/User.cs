/*
 * Holds a staff account: identity, stored password salt and hash, profile data, an active flag and
 * a permission bitmask, all validated on construction and on each profile update. The built-in
 * admin is recognized by its fixed id or its username, and UpdateProfile forces it active with
 * every permission. Employee numbers are the prefix plus six zero-padded digits.
 * FormatEmployeeNumber builds them, and TryParseEmployeeSequence reads them back, which is also
 * how a scanned code is recognized as a badge.
 */
namespace JalnoBex.Domain;

public sealed class User
{
    public const string AdminUsername = "admin";
    public const string AdminPassword = "Admin123!";
    public const string AdminEmployeeNumber = "FS000001";
    public const string BarcodePrefix = "FS";
    public static readonly Guid AdminId = Guid.Parse("11111111-1111-4111-8111-111111111111");

    public Guid Id { get; }
    public string EmployeeNumber { get; }
    public string Username { get; }
    public byte[] PasswordSalt { get; private set; }
    public byte[] PasswordHash { get; private set; }
    public string FirstName { get; private set; }
    public string LastName { get; private set; }
    public DateOnly BirthDate { get; private set; }
    public string JobTitle { get; private set; }
    public string Phone { get; private set; }
    public string Email { get; private set; }
    public DateOnly? HireDate { get; private set; }
    public string Notes { get; private set; }
    public byte[]? Photo { get; private set; }
    public bool IsActive { get; private set; }
    public UserPermission Permissions { get; private set; }

    /// <summary>
    /// Either the fixed id or a case-insensitive username match is enough, so an account named
    /// "ADMIN" also gets the forced full access in UpdateProfile.
    /// </summary>
    public bool IsBuiltInAdmin =>
        Id == AdminId || string.Equals(Username, AdminUsername, StringComparison.OrdinalIgnoreCase);

    public string DisplayName
    {
        get
        {
            var full = $"{FirstName} {LastName}".Trim();
            return string.IsNullOrWhiteSpace(full) ? Username : full;
        }
    }

    public User(Guid id, string employeeNumber, string username, byte[] passwordSalt, byte[] passwordHash, string firstName, string lastName, DateOnly birthDate, string jobTitle, string phone, string email, DateOnly? hireDate, string notes, byte[]? photo, bool isActive, UserPermission permissions)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("El usuario necesita un identificador.");
        }

        if (string.IsNullOrWhiteSpace(employeeNumber))
        {
            throw new ArgumentException("El número de empleado es obligatorio.");
        }

        if (string.IsNullOrWhiteSpace(username))
        {
            throw new ArgumentException("El usuario es obligatorio.");
        }

        // Both arrays must be non-null and non-empty, and they are stored as the same references
        // passed in.
        if (passwordSalt is not { Length: > 0 } || passwordHash is not { Length: > 0 })
        {
            throw new ArgumentException("La contraseña almacenada no es válida.");
        }

        if (string.IsNullOrWhiteSpace(firstName))
        {
            throw new ArgumentException("El nombre es obligatorio.");
        }

        if (string.IsNullOrWhiteSpace(lastName))
        {
            throw new ArgumentException("Los apellidos son obligatorios.");
        }

        // Rejects future dates and years before 1900, but accepts today, which is taken from the
        // local clock.
        if (birthDate > DateOnly.FromDateTime(DateTime.Today) || birthDate.Year < 1900)
        {
            throw new ArgumentException("La fecha de nacimiento no es válida.");
        }

        Id = id;
        // The employee number is trimmed and upper-cased, so "fs000012 " is stored as "FS000012".
        // The username is only trimmed and keeps its case.
        EmployeeNumber = employeeNumber.Trim().ToUpperInvariant();
        Username = username.Trim();
        PasswordSalt = passwordSalt;
        PasswordHash = passwordHash;
        FirstName = firstName.Trim();
        LastName = lastName.Trim();
        BirthDate = birthDate;
        JobTitle = jobTitle.Trim();
        Phone = phone.Trim();
        Email = email.Trim();
        HireDate = hireDate;
        Notes = notes.Trim();
        // An empty photo array becomes null, so a stored photo is either absent or non-empty.
        Photo = photo is { Length: > 0 } ? photo : null;
        IsActive = isActive;
        Permissions = permissions;
    }

    /// <summary>
    /// None always passes. A combined flag passes only when every bit is held, so Sell|Cash needs
    /// both.
    /// </summary>
    public bool Has(UserPermission permission)
        => permission == UserPermission.None
           || (Permissions & permission) == permission;

    /// <summary>
    /// Only the stored salt and hash are swapped, and deriving them from a password is up to the
    /// caller.
    /// </summary>
    public void ReplacePassword(byte[] salt, byte[] hash)
    {
        if (salt is not { Length: > 0 } || hash is not { Length: > 0 })
        {
            throw new ArgumentException("La contraseña almacenada no es válida.");
        }

        PasswordSalt = salt;
        PasswordHash = hash;
    }

    public void UpdateProfile(string firstName, string lastName, DateOnly birthDate, string jobTitle, string phone, string email, DateOnly? hireDate, string notes, byte[]? photo, bool isActive, UserPermission permissions)
    {
        if (string.IsNullOrWhiteSpace(firstName))
        {
            throw new ArgumentException("El nombre es obligatorio.");
        }

        if (string.IsNullOrWhiteSpace(lastName))
        {
            throw new ArgumentException("Los apellidos son obligatorios.");
        }

        if (birthDate > DateOnly.FromDateTime(DateTime.Today) || birthDate.Year < 1900)
        {
            throw new ArgumentException("La fecha de nacimiento no es válida.");
        }

        if (IsBuiltInAdmin)
        {
            // El administrador original siempre conserva acceso completo.
            isActive = true;
            permissions = UserPermission.All;
        }

        FirstName = firstName.Trim();
        LastName = lastName.Trim();
        BirthDate = birthDate;
        JobTitle = jobTitle.Trim();
        Phone = phone.Trim();
        Email = email.Trim();
        HireDate = hireDate;
        Notes = notes.Trim();
        Photo = photo is { Length: > 0 } ? photo : null;
        IsActive = isActive;
        Permissions = permissions;
    }

    public static string FormatEmployeeNumber(int sequence)
    {
        if (sequence < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(sequence));
        }

        // D6 zero-pads the number, so 12 gives "FS000012". Values above 999999 print more than six
        // digits.
        return $"{BarcodePrefix}{sequence:D6}";
    }

    public static bool TryParseEmployeeSequence(string? employeeNumber, out int sequence)
    {
        sequence = 0;
        if (string.IsNullOrWhiteSpace(employeeNumber))
        {
            return false;
        }

        var trimmed = employeeNumber.Trim();
        if (!trimmed.StartsWith(BarcodePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The text after a case-insensitive prefix must parse as a positive int. "fs000012" yields
        // 12, while "FS000000" and "FSabc" return false with sequence 0 or the failed parse value.
        return int.TryParse(trimmed[BarcodePrefix.Length..], out sequence) && sequence > 0;
    }

    public static bool LooksLikeEmployeeBarcode(string? code)
        => TryParseEmployeeSequence(code, out _);
}
