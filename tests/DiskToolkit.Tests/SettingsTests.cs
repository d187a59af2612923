using DiskToolkit.Infrastructure;
using DiskToolkit.Models;
using DiskToolkit.Services;

namespace DiskToolkit.Tests;

/// <summary>Tests that read or write the one settings.json of the data folder.</summary>
[CollectionDefinition("Settings file", DisableParallelization = true)]
public class SettingsFileCollection;

[Collection("Settings file")]
public class SettingsTests
{
    [Fact]
    public void SavedSettings_AreReadBack()
    {
        var settings = new AppSettings();
        settings.General.MaxFilesPerIndexPart = 1234;
        settings.General.MaxVersionLocations = 7;
        settings.Versions.MatchMode = VersionMatchMode.FileName;
        settings.Versions.ExcludedPatterns = ["*.tmp", "Thumbs.db"];
        SettingsService.Save(settings);

        var loaded = SettingsService.Load();

        Assert.Equal(1234, loaded.General.MaxFilesPerIndexPart);
        Assert.Equal(7, loaded.General.MaxVersionLocations);
        Assert.Equal(VersionMatchMode.FileName, loaded.Versions.MatchMode);
        Assert.Equal(new[] { "*.tmp", "Thumbs.db" }, loaded.Versions.ExcludedPatterns);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ this is not json")]
    [InlineData("{ \"General\": null, \"Versions\": null }")]
    public void Load_WithoutAUsableFile_GivesTheDefaults(string? content)
    {
        File.Delete(AppPaths.SettingsFile);
        if (content is not null)
            File.WriteAllText(AppPaths.SettingsFile, content);

        var loaded = SettingsService.Load();

        Assert.Equal(new GeneralSettings().MaxEntriesInMemory, loaded.General.MaxEntriesInMemory);
        Assert.Equal(10, loaded.General.MaxVersionLocations);
        Assert.Equal(VersionMatchMode.RelativePath, loaded.Versions.MatchMode);
    }
}
