using System;
using System.IO;
using System.Text;

namespace DiskToolkit.Infrastructure;

/// <summary>
/// Where everything lives on the user's machine. The program folder is read-only
/// on a normal install, so nothing may write beside the executable.
/// </summary>
public static class AppPaths
{
    public const string AppName = "DiskToolkit";
    public static string Root { get; } = InitRoot();

    private static string InitRoot()
    {
        string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // On Linux, LocalApplicationData can come back empty when HOME is unusual.
        if (string.IsNullOrWhiteSpace(baseDir))
            baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");

        string root = Path.Combine(baseDir, AppName);
        Directory.CreateDirectory(root);
        return root;
    }

    // Computed each time instead of being cached in a static constructor, because
    // a static constructor that throws makes every later use of the class fail with
    // a confusing TypeInitializationException.

    public static string SettingsFile => Path.Combine(Root, "settings.json");
    public static string SessionMarkerFile => Path.Combine(Root, "session.lock");

    /// <summary>
    /// Each read creates the folder if needed, so callers can write into it at once.
    /// </summary>
    public static string LogsFolder => Ensure(Path.Combine(Root, "Logs"));
    public static string JobsFolder => Ensure(Path.Combine(Root, "Jobs"));
    public static string DefaultIndexFolder => Ensure(Path.Combine(Root, "Indexes"));
    public static string DefaultReportFolder => Ensure(Path.Combine(Root, "Reports"));

    public static string Ensure(string folder)
    {
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string SafeFileName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        // A name left empty, such as "...", falls back to "Index".
        name = name.Trim().TrimEnd('.');
        return string.IsNullOrWhiteSpace(name) ? "Index" : name;
    }

    /// <summary>
    /// Writes to a temporary file and then swaps it in, so a crash halfway through
    /// never leaves an empty or half-written settings, job or script file behind.
    /// </summary>
    public static void WriteAllTextAtomic(string path, string contents)
    {
        WriteAllTextAtomic(path, contents, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    public static void WriteAllTextAtomic(string path, string contents, Encoding encoding)
    {
        // The temporary file sits beside the target, so the move is a rename on the same volume. A
        // leftover .tmp from an earlier crash is simply overwritten.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, contents, encoding);
        // The target is replaced only after the whole text is written.
        File.Move(tmp, path, overwrite: true);
    }
}
