using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(DiskToolkit.Tests.TestApp))]

namespace DiskToolkit.Tests;

/// <summary>[AvaloniaFact] tests run the program's own App (its theme and styles), headless.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
