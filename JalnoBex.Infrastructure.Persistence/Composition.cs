/*
 * Builds persistence objects over the program's one database for callers that hold no context of
 * their own.
 */
using JalnoBex.Domain;

namespace JalnoBex.Infrastructure.Persistence;

public static class Composition
{
    public static IUserRepository CreateUserRepository() => new SqliteUserRepository(new SqliteDbContext());
}
