using System.Reflection;
using System.Runtime.CompilerServices;

// The settings, history and migration log files are shared by the tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DradeLix.Tests;

/// <summary>
/// Points the profile at a scratch folder before any test runs, so no test touches the real one:
/// HOME, the local application data folder (XDG_DATA_HOME) and TMPDIR, which is the Temp folder
/// inside the local application data folder, as %TEMP% is on Windows.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; private set; } = "";
    public static string Home { get; private set; } = "";
    public static string LocalAppData { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        Root = Path.Combine(Path.GetTempPath(), "dradelix-tests-" + Guid.NewGuid().ToString("N"));
        Home = Path.Combine(Root, "home");
        LocalAppData = Path.Combine(Home, ".local", "share");
        // .NET returns the local application data folder only once it exists.
        Directory.CreateDirectory(Path.Combine(LocalAppData, "Temp"));
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", LocalAppData);
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(LocalAppData, "Temp"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch { } };

        // stubs/ holds the stand-in for cmd.exe that the migrator runs.
        if (!OperatingSystem.IsWindows())
        {
            string stubs = typeof(TestEnvironment).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .First(a => a.Key == "StubsDir").Value!;
            Environment.SetEnvironmentVariable("PATH",
                Path.GetFullPath(stubs) + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }
    }

    /// <summary>A new scratch tree, outside the Temp folder that the scan lists.</summary>
    public static string NewDir(string name)
    {
        string dir = Path.Combine(Root, "work", name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Writes a file of <paramref name="size"/> bytes, making its folder.</summary>
    public static string Write(string path, int size)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[size]);
        return path;
    }
}

/// <summary>Records every report at once, from any thread (Progress&lt;T&gt; posts them later).</summary>
internal sealed class Reports<T> : IProgress<T>
{
    private readonly List<T> _items = new();

    public List<T> Items { get { lock (_items) return _items.ToList(); } }

    public void Report(T value) { lock (_items) _items.Add(value); }
}
