/*
 * Lets the user edit four application settings. The form is filled from SettingsManager.Current
 * when it is built, and Browse fills the editor path from a file picker. Save copies the controls
 * into that shared settings object, saves it and closes. Cancel closes without copying anything
 * back.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System.Linq;
using NXConverter.Services;

namespace NXConverter.Views
{
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();
            // This must follow InitializeComponent, because it writes to the named controls that
            // call sets up.
            LoadCurrentSettings();
        }

        private void LoadCurrentSettings()
        {
            var s = SettingsManager.Current;
            AutoOpenCheck.IsChecked = s.AutoOpenFile;
            AutoClearCheck.IsChecked = s.AutoClearLogs;
            ConfirmOverwriteCheck.IsChecked = s.ConfirmOverwrite;
            EditorPathBox.Text = s.ExternalEditorPath;
        }



        private async void OnBrowseClick(object? sender, RoutedEventArgs e)
        {
            var topLevel = TopLevel.GetTopLevel(this);
            // Without a top-level window there is no storage provider to open a picker, so the
            // click does nothing.
            if (topLevel == null) return;

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Select Editor Executable",
                    AllowMultiple = false,
                    FileTypeFilter = new[] { new FilePickerFileType("Executables") { Patterns = new[] { "*.exe", "*.cmd", "*.bat" } } }
                });

            // A cancelled picker returns no files, which leaves the current path unchanged.
            if (files.Any())
            {
                EditorPathBox.Text = files.First().Path.LocalPath;
            }
        }

        private void OnSaveClick(object? sender, RoutedEventArgs e)
        {
            var s = SettingsManager.Current;
            // An indeterminate check box (null) falls back to false here but to true for the next
            // two settings. A null editor path becomes notepad.exe.
            s.AutoOpenFile = AutoOpenCheck.IsChecked ?? false;
            s.AutoClearLogs = AutoClearCheck.IsChecked ?? true;
            s.ConfirmOverwrite = ConfirmOverwriteCheck.IsChecked ?? true;
            s.ExternalEditorPath = EditorPathBox.Text ?? "notepad.exe";
            
            // The values are already in the shared Current object, so the rest of the app sees
            // them even before this save.
            SettingsManager.Save();
            Close();
        }
        private void OnCancelClick(object? sender, RoutedEventArgs e) => Close();
    }
}
