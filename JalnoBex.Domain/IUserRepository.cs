/*
 * Finds users by id, username or employee number, saves them and issues the next employee number.
 */
namespace JalnoBex.Domain;

public interface IUserRepository
{
    User? GetById(Guid id);

    User? GetByUsername(string username);

    User? GetByEmployeeNumber(string employeeNumber);

    IReadOnlyList<User> List();

    void Save(User user);

    string NextEmployeeNumber();
}
