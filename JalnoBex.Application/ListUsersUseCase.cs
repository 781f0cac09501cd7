/*
 * Returns the repository's user list unchanged, as a read-only list.
 */
using JalnoBex.Domain;

namespace JalnoBex.Application;

public class ListUsersUseCase
{
    private readonly IUserRepository _users;

    public ListUsersUseCase(IUserRepository users)
    {
        _users = users;
    }

    public IReadOnlyList<User> Execute() => _users.List();
}
