/*
 * Sizes the main window from the shared settings when it is built, then copies its current size
 * back into those settings and saves them when it closes.
 */
using Avalonia.Controls;
using NXConverter.Services;

namespace NXConverter.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        
        // Set defaults from settings
        Title = "SeldeRo.com DAT Converter";
        // These run after InitializeComponent, so they override any title or size set in the
        // window's markup.
        Width = SettingsManager.Current.WindowWidth;
        Height = SettingsManager.Current.WindowHeight;
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Save window size when closing
        SettingsManager.Current.WindowWidth = Bounds.Width;
        SettingsManager.Current.WindowHeight = Bounds.Height;
        SettingsManager.Save();
        
        // The size is saved before the base handler runs, so it is stored even if closing is then
        // cancelled.
        base.OnClosing(e);
    }
}
