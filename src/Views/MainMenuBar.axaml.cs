/*
 * Routes the main menu's clicks. Open is forwarded to whoever subscribes to OpenRequested. Bug
 * report, license, settings and about open as modal dialogs over the containing window. Help
 * launches a web page through the operating system, and Exit closes that window.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace NXConverter.Views;

public partial class MainMenuBar : UserControl
{
    /// <summary>
    /// Carries no data; with no subscriber, an Open click does nothing.
    /// </summary>
    public event EventHandler? OpenRequested;

    public MainMenuBar()
    {
        InitializeComponent();
    }

    private void OnOpenClick(object? sender, RoutedEventArgs e)
    {
        OpenRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnReportBugClick(object? sender, RoutedEventArgs e)
    {
        var win = new BugReportWindow();
        // The dialog is shown only when the menu sits inside a Window; otherwise it is created but
        // never displayed.
        if (VisualRoot is Window w) win.ShowDialog(w);
    }

    private void OnLicenseClick(object? sender, RoutedEventArgs e)
    {
        var win = new LicenseWindow();
        if (VisualRoot is Window w) win.ShowDialog(w);
    }

    private void OnSettingsClick(object? sender, RoutedEventArgs e)
    {
        var win = new SettingsWindow();
        if (VisualRoot is Window w) win.ShowDialog(w);
    }

    private void OnHelpLinkClick(object? sender, RoutedEventArgs e)
    {
        OpenBrowser("https://www.vendor-site.example/help");
    }

    private void OpenBrowser(string url)
    {
        try
        {
            // Windows needs UseShellExecute so the URL goes to its default handler; Linux and
            // macOS hand it to xdg-open or open, other platforms do nothing, and launch errors are
            // ignored.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                Process.Start("xdg-open", url);
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                Process.Start("open", url);
        }
        catch { }
    }

    private void OnAboutClick(object? sender, RoutedEventArgs e)
    {
        var win = new AboutWindow();
        if (VisualRoot is Window w)
            win.ShowDialog(w);
    }

    private void OnExitClick(object? sender, RoutedEventArgs e)
    {
        if (VisualRoot is Window w)
            w.Close();
    }
}
