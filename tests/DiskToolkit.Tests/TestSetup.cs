using System.Runtime.CompilerServices;

namespace DiskToolkit.Tests;

/// <summary>Points the data folder at a fresh temporary folder before any test touches AppPaths.</summary>
internal static class TestSetup
{
    public static string DataHome { get; } = Path.Combine(Path.GetTempPath(), "DiskToolkitTests_" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    /// <summary>A new empty folder below the test data folder.</summary>
    public static string NewFolder(string name)
    {
        string path = Path.Combine(DataHome, name + "_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(path);
        return path;
    }
}
