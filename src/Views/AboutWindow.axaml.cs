/*
 * Fills the About window's labels from the running assembly's attributes once the window is built,
 * using fixed fallback text when an attribute is absent. The website button opens a fixed address
 * with a launcher chosen for the current operating system, and the close button dismisses the
 * window.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace NXConverter.Views;

/// <summary>
/// About window displaying application version and company info.
/// </summary>
public partial class AboutWindow : Window
{
    /// <summary>
    /// Address handed to the platform launcher by the website button.
    /// </summary>
    private readonly string _url = "https://www.seldero.example";

    public AboutWindow()
    {
        InitializeComponent();
        // Runs after InitializeComponent so FindControl can locate the labels loaded from markup.
        LoadAssemblyInfo();
    }

    private void LoadAssemblyInfo()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Falls back to a fixed version when the attribute is absent; a value such as 2.3.0+abc123
        // becomes 2.3.0 below.
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "1.0.0.1";
        
        // Remove any commit hash suffix
        if (version.Contains('+'))
            version = version.Split('+')[0];
        
        var product = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? "DAT Converter";
        var company = assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? "SeldeRo.com";

        // Update labels
        var appNameLabel = this.FindControl<TextBlock>("AppNameLabel");
        var versionLabel = this.FindControl<TextBlock>("VersionLabel");
        var companyLabel = this.FindControl<TextBlock>("CompanyLabel");
        var authorsLabel = this.FindControl<TextBlock>("AuthorsLabel");
        
        // Each label is set only if the markup defines a control with that name, so a missing name
        // does not throw.
        if (appNameLabel != null)
            appNameLabel.Text = product;
        
        if (versionLabel != null)
            versionLabel.Text = version;
            
        if (companyLabel != null)
            companyLabel.Text = company;
            
        if (authorsLabel != null)
            authorsLabel.Text = "Alex Morgan";
    }

    private void OnWebsiteClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Windows needs UseShellExecute so the shell passes the address to the default
            // browser; Linux and macOS use xdg-open and open instead, and other platforms do
            // nothing.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                Process.Start("xdg-open", _url);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                Process.Start("open", _url);
            }
        }
        catch
        {
            // Silently ignore if can't open browser
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
