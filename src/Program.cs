using System;
using Avalonia;
using NXConverter.Services;

namespace NXConverter;

internal static class Program
{
    /// <summary>
    /// With arguments the program is the command line and exits with its code; with none it opens
    /// the desktop window.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Length > 0) return new CliHandler().Run(args).GetAwaiter().GetResult();
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
