/*
 * Persists staff accounts in a SQLite Users table, opening a new connection from the context for
 * each call. Every read shares the column list in SelectSql and the positional mapper Map, and
 * every write goes through Bind, so these three must keep the same columns in the same order.
 * Single lookups go through one helper that returns the first matching row or null. Save is an
 * upsert keyed on Id, and the next staff number is worked out from a full listing.
 */
using System.Globalization;
using JalnoBex.Domain;
using Microsoft.Data.Sqlite;

namespace JalnoBex.Infrastructure.Persistence;

public class SqliteUserRepository : IUserRepository
{
    private readonly SqliteDbContext _context;

    public SqliteUserRepository(SqliteDbContext context) => _context = context;

    /// <summary>
    /// Ids are stored as Guid.ToString text, the same form Bind writes, so the lookup matches rows
    /// saved by this class.
    /// </summary>
    public User? GetById(Guid id)
        => QueryOne(" WHERE Id = @Id LIMIT 1;", ("@Id", id.ToString()));

    /// <summary>
    /// The input is trimmed and compared case-insensitively, so " clerk " finds a row stored as
    /// "Clerk".
    /// </summary>
    public User? GetByUsername(string username)
        => QueryOne(" WHERE Username = @Username COLLATE NOCASE LIMIT 1;", ("@Username", username.Trim()));

    /// <summary>
    /// The input is trimmed and upper-cased, and the comparison also ignores case, so " e12 "
    /// matches a stored "E12".
    /// </summary>
    public User? GetByEmployeeNumber(string employeeNumber)
        => QueryOne(" WHERE EmployeeNumber = @EmployeeNumber COLLATE NOCASE LIMIT 1;", ("@EmployeeNumber", employeeNumber.Trim().ToUpperInvariant()));

    public IReadOnlyList<User> List()
    {
        var users = new List<User>();
        using var connection = _context.CreateConnection();
        connection.Open();
        // EmployeeNumber is sorted as text, so the order is lexical and not numeric.
        using var command = new SqliteCommand(SelectSql + " ORDER BY EmployeeNumber;", connection);
        using var reader = command.ExecuteReader();
        while (reader.Read())
            users.Add(Map(reader));
        return users;
    }

    public void Save(User user)
    {
        using var connection = _context.CreateConnection();
        connection.Open();
        // A new Id inserts a row. An existing Id overwrites every column with the values bound
        // from the given user.
        using var command = new SqliteCommand(
            @"INSERT INTO Users (
    Id, EmployeeNumber, Username, PasswordSalt, PasswordHash, FirstName, LastName, BirthDate,
    JobTitle, Phone, Email, HireDate, Notes, PhotoBlob, IsActive, Permissions)
VALUES (
    @Id, @EmployeeNumber, @Username, @PasswordSalt, @PasswordHash, @FirstName, @LastName, @BirthDate,
    @JobTitle, @Phone, @Email, @HireDate, @Notes, @Photo, @IsActive, @Permissions)
ON CONFLICT(Id) DO UPDATE SET
    EmployeeNumber = excluded.EmployeeNumber,
    Username = excluded.Username,
    PasswordSalt = excluded.PasswordSalt,
    PasswordHash = excluded.PasswordHash,
    FirstName = excluded.FirstName,
    LastName = excluded.LastName,
    BirthDate = excluded.BirthDate,
    JobTitle = excluded.JobTitle,
    Phone = excluded.Phone,
    Email = excluded.Email,
    HireDate = excluded.HireDate,
    Notes = excluded.Notes,
    PhotoBlob = excluded.PhotoBlob,
    IsActive = excluded.IsActive,
    Permissions = excluded.Permissions;", connection);
        Bind(command, user);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads every user and skips numbers that TryParseEmployeeSequence rejects. It returns the
    /// highest sequence plus one: sequences 3 and 7 give FormatEmployeeNumber(8), and an empty
    /// table gives FormatEmployeeNumber(1).
    /// </summary>
    public string NextEmployeeNumber()
    {
        var max = 0;
        foreach (var user in List())
            if (User.TryParseEmployeeSequence(user.EmployeeNumber, out var sequence))
                max = Math.Max(max, sequence);
        return User.FormatEmployeeNumber(max + 1);
    }

    private const string SelectSql = @"SELECT Id, EmployeeNumber, Username, PasswordSalt, PasswordHash, FirstName, LastName, BirthDate,
       JobTitle, Phone, Email, HireDate, Notes, PhotoBlob, IsActive, Permissions
FROM Users";

    /// <summary>
    /// Adds one named parameter to the shared SELECT. Only the first row is read, and null is
    /// returned when nothing matches.
    /// </summary>
    private User? QueryOne(string where, (string Name, object Value) parameter)
    {
        using var connection = _context.CreateConnection();
        connection.Open();
        using var command = new SqliteCommand(SelectSql + where, connection);
        command.Parameters.AddWithValue(parameter.Name, parameter.Value);
        using var reader = command.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    private static void Bind(SqliteCommand command, User user)
    {
        command.Parameters.AddWithValue("@Id", user.Id.ToString());
        command.Parameters.AddWithValue("@EmployeeNumber", user.EmployeeNumber);
        command.Parameters.AddWithValue("@Username", user.Username);
        command.Parameters.AddWithValue("@PasswordSalt", user.PasswordSalt);
        command.Parameters.AddWithValue("@PasswordHash", user.PasswordHash);
        command.Parameters.AddWithValue("@FirstName", user.FirstName);
        command.Parameters.AddWithValue("@LastName", user.LastName);
        // Dates are written as yyyy-MM-dd text, the exact format Map parses back.
        command.Parameters.AddWithValue("@BirthDate", user.BirthDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("@JobTitle", user.JobTitle);
        command.Parameters.AddWithValue("@Phone", user.Phone);
        command.Parameters.AddWithValue("@Email", user.Email);
        // A missing hire date or photo is written as DBNull, which Map turns back into null.
        command.Parameters.AddWithValue("@HireDate", user.HireDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@Notes", user.Notes);
        command.Parameters.AddWithValue("@Photo", user.Photo ?? (object)DBNull.Value);
        // The active flag is stored as 0 or 1, and the permissions enum is stored as its integer
        // value.
        command.Parameters.AddWithValue("@IsActive", user.IsActive ? 1 : 0);
        command.Parameters.AddWithValue("@Permissions", (int)user.Permissions);
    }

    /// <summary>
    /// Reads columns by position in SelectSql order, so 11 is HireDate and 13 is PhotoBlob. The
    /// byte columns are read through the indexer and cast to byte[]. Any change to SelectSql's
    /// column order has to be mirrored here.
    /// </summary>
    private static User Map(SqliteDataReader reader)
    {
        var hireDate = reader.IsDBNull(11) ? (string?)null : reader.GetString(11);
        var photo = reader.IsDBNull(13) ? null : (byte[])reader["PhotoBlob"];
        return new User(
            Guid.Parse(reader.GetString(0)),
            reader.GetString(1),
            reader.GetString(2),
            (byte[])reader["PasswordSalt"],
            (byte[])reader["PasswordHash"],
            reader.GetString(5),
            reader.GetString(6),
            DateOnly.ParseExact(reader.GetString(7), "yyyy-MM-dd", CultureInfo.InvariantCulture),
            reader.GetString(8),
            reader.GetString(9),
            reader.GetString(10),
            hireDate == null ? null : DateOnly.ParseExact(hireDate, "yyyy-MM-dd", CultureInfo.InvariantCulture),
            reader.GetString(12),
            photo,
            reader.GetInt32(14) != 0,
            (UserPermission)reader.GetInt32(15));
    }
}
