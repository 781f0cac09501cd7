// Stand-in for System.Collections.Generic.IReadOnlySet<T> (.NET 5), which .NET Framework 4.8 lacks,
// and ReadOnlySet<T>, a HashSet that implements it (net48's HashSet<T> does not).
namespace System.Collections.Generic;

public interface IReadOnlySet<T> : IReadOnlyCollection<T>
{
    bool Contains(T item);
}

public sealed class ReadOnlySet<T>(IEnumerable<T> items) : HashSet<T>(items), IReadOnlySet<T>;
