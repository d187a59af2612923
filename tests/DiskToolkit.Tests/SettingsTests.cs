/*
 * Checks settings persistence through the single settings.json under AppPaths:
 * SettingsService.Load falling back to defaults, and MainWindow showing and saving its settings
 * controls. The tests delete or rewrite that shared file, so they run in the Settings file
 * collection, which disables parallel runs.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using DiskToolkit.Infrastructure;
using DiskToolkit.Models;
using DiskToolkit.Services;
using DiskToolkit.Views;

namespace DiskToolkit.Tests;

/// <summary>Tests that read or write the one settings.json of the data folder.</summary>
[CollectionDefinition("Settings file", DisableParallelization = true)]
public class SettingsFileCollection;

[Collection("Settings file")]
public class SettingsTests
{
    [Theory]
    [InlineData(null)]
    [InlineData("{ this is not json")]
    [InlineData("{ \"General\": null, \"Versions\": null }")]
    public void Load_WithoutAUsableFile_GivesTheDefaults(string? content)
    {
        // Every case starts by deleting the file; for null nothing is written back, so the load
        // sees no file at all.
        File.Delete(AppPaths.SettingsFile);
        if (content is not null)
            File.WriteAllText(AppPaths.SettingsFile, content);

        var loaded = SettingsService.Load();

        // Even JSON with null sections must yield usable General and Versions objects carrying the
        // defaults.
        Assert.Equal(new GeneralSettings().MaxEntriesInMemory, loaded.General.MaxEntriesInMemory);
        Assert.Equal(10, loaded.General.MaxVersionLocations);
        Assert.Equal(VersionMatchMode.RelativePath, loaded.Versions.MatchMode);
    }

    [AvaloniaFact]
    public void MainWindow_OpensWithItsFiveTabs_AndShowsTheLogLines()
    {
        // The line is logged before the window exists, yet the log panel must show it, so earlier
        // lines are kept for it.
        AppLog.Info("Start-up line for the log panel.");
        var window = new MainWindow();
        window.Show();

        var tabs = window.FindControl<TabControl>("ModeTabs")!;
        Assert.Equal(new[] { "Create index", "Find duplicates", "Compare versions", "Pending jobs", "Settings" },
            tabs.Items.Cast<TabItem>().Select(t => t.Header as string));
        Assert.Contains("Start-up line for the log panel.", window.FindControl<TextBox>("LogTextBox")!.Text);
        Assert.Equal(AppPaths.Root, window.FindControl<SelectableTextBlock>("DataFolderText")!.Text);
        window.Close();
    }

    [AvaloniaFact]
    public void ChangedSettings_AreSavedOnClose_AndSurviveARestart()
    {
        File.Delete(AppPaths.SettingsFile);
        var window = new MainWindow();
        window.Show();
        // The controls are edited directly, and the values are checked only after Close has saved
        // them.
        window.FindControl<TextBox>("MaxFilesPerPartTextBox")!.Text = "1234";
        window.FindControl<TextBox>("MaxVersionLocationsTextBox")!.Text = "99";
        window.FindControl<RadioButton>("MatchFileNameRadio")!.IsChecked = true;
        window.FindControl<TextBox>("VersionExcludeTextBox")!.Text = " *.tmp ;Thumbs.db; ";
        window.Close();

        var loaded = SettingsService.Load();
        Assert.Equal(1234, loaded.General.MaxFilesPerIndexPart);
        // 99 is stored as 50, the upper limit for version locations.
        Assert.Equal(50, loaded.General.MaxVersionLocations);
        Assert.Equal(VersionMatchMode.FileName, loaded.Versions.MatchMode);
        // The exclude text is split on semicolons, each piece trimmed and empty pieces dropped.
        Assert.Equal(new[] { "*.tmp", "Thumbs.db" }, loaded.Versions.ExcludedPatterns);

        // A new window, even before Show, already holds the saved values in its controls.
        var restarted = new MainWindow();
        Assert.Equal("1234", restarted.FindControl<TextBox>("MaxFilesPerPartTextBox")!.Text);
        Assert.True(restarted.FindControl<RadioButton>("MatchFileNameRadio")!.IsChecked);
    }
}
