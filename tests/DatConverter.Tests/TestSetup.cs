using System;
using System.IO;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Interactivity;
using NXConverter;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(NXConverter.Tests.TestSetup))]
// The tests share SettingsManager.Current and the console, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NXConverter.Tests;

public static class TestSetup
{
    /// <summary>
    /// SettingsManager keeps its file under the application-data folder, which on this platform
    /// follows XDG_CONFIG_HOME; it is pointed at a temp folder before SettingsManager is first used,
    /// so no test reads or writes the real user's settings.
    /// </summary>
    public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "datconverter-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string SettingsPath = Path.Combine(ConfigHome, "SeldeRo", "DatConverter", "settings.json");

    [ModuleInitializer]
    internal static void PointSettingsAtTempFolder()
    {
        Directory.CreateDirectory(ConfigHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static void Click(Interactive control, RoutedEvent clickEvent) => control.RaiseEvent(new RoutedEventArgs(clickEvent));

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "datconverter-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
