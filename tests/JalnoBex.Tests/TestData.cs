// Test helper: points the program's data folder (LocalApplicationData, read through XDG_DATA_HOME under
// Mono) at a new empty folder, so each test starts on a clean install. Mono's file dialogs open on the
// desktop folder, refuse a missing one and can deadlock on Open while they draw thumbnails of the
// pictures in it, so XDG_DESKTOP_DIR points at an empty folder of its own.
// The tests name Windows Forms' own NumericUpDown; the program's windows use their Mono stand-in, a subclass.
global using NumericUpDown = System.Windows.Forms.NumericUpDown;
using JalnoBex.Infrastructure.Persistence;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalnoBex.Tests;

public sealed class TestData : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public TestData()
    {
        Folder = Path.Combine(Path.GetTempPath(), "jalnobex-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jalnobex-test-desktop")).FullName);
    }

    public string Folder { get; }

    /// <summary>The program's data folder, as SqliteDbContext and the licence files use it.</summary>
    public string AppFolder => Path.Combine(Folder, "JalnoBex");

    public SqliteDbContext NewContext() => new();

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
