/*
 * Keeps the application's settings as indented JSON at AppPaths.SettingsFile, with enums written
 * by name. Load returns defaults when the file is missing or any step fails, and fills in any
 * section left null. Save serializes through the same options, so a saved file reads back the same
 * way.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DiskToolkit.Infrastructure;
using DiskToolkit.Models;

namespace DiskToolkit.Services;

/// <summary>The values of the Settings tab.</summary>
public class GeneralSettings
{
    /// <summary>
    /// As constants, these two are not written to settings.json; they bound MaxVersionLocations.
    /// </summary>
    public const int MinVersionLocations = 2;
    public const int MaxVersionLocationsLimit = 50;

    public int MaxFilesPerIndexPart { get; set; } = 500_000;
    public int MaxEntriesInMemory { get; set; } = 2_000_000;
    public int MaxVersionLocations { get; set; } = 10;
    public int LogRetentionDays { get; set; } = 30;
}

/// <summary>Everything stored in settings.json in the data folder.</summary>
public class AppSettings
{
    public GeneralSettings General { get; set; } = new();
    public VersionCompareOptions Versions { get; set; } = new();
}

public static class SettingsService
{
    /// <summary>
    /// Load and Save share these options, so enum names written by Save are understood by Load.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Runs before the logger is up, so it never throws: a missing or unreadable settings.json gives
    /// the defaults.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(AppPaths.SettingsFile))
                return new AppSettings();
            var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile), Options)
                           ?? new AppSettings();
            // A file containing "General": null or "Versions": null deserializes those sections to
            // null; resetting them here lets callers use settings.General and settings.Versions
            // without null checks.
            settings.General ??= new GeneralSettings();
            settings.Versions ??= new VersionCompareOptions();
            return settings;
        }
        catch (Exception)
        {
            return new AppSettings();
        }
    }

    public static void Save(AppSettings settings) =>
        AppPaths.WriteAllTextAtomic(AppPaths.SettingsFile, JsonSerializer.Serialize(settings, Options));
}
