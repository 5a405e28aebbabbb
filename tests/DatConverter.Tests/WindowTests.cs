/*
 * Drives the windows headlessly with simulated clicks, pointer moves, drags and key presses. It
 * covers the main menu and the windows it opens, the licence, settings and about windows, and the
 * main view's drop zone and log list. Settings are checked through the JSON file the settings
 * manager writes, and shared settings a test changes are put back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using NXConverter.Services;
using NXConverter.Views;
using Xunit;

namespace NXConverter.Tests;

public class WindowTests
{
    /// <summary>
    /// Matches only leaf items whose header is exactly the given text, underscore access key
    /// included. Single fails if none or several match, and BugReportTests uses this helper too.
    /// </summary>
    internal static MenuItem MenuEntry(Window window, string header) => window.GetLogicalDescendants()
        .OfType<MenuItem>().Single(m => m.ItemCount == 0 && (string?)m.Header == header);

    /// <summary>
    /// Reads the file afresh on each call, so it sees the latest save.
    /// </summary>
    private static JsonElement SavedSettings() => JsonDocument.Parse(File.ReadAllText(TestSetup.SettingsPath)).RootElement;

    private static Button ButtonWithText(Window window, string text) =>
        window.GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == text);

    [AvaloniaFact]
    public void Main_window_opens_with_its_menu_each_item_opens_its_window_and_exit_saves_the_size()
    {
        var window = new MainWindow { Width = 910, Height = 640 };
        window.Show();

        // A new main view starts with exactly one log entry, [READY].
        Assert.Equal("[READY]", Assert.Single(((MainView)window.Content!).LogEntries).Message);
        var expected = new Dictionary<string, Type> {
            ["_Settings"] = typeof(SettingsWindow), ["_License"] = typeof(LicenseWindow),
            ["_Submit a Problem..."] = typeof(BugReportWindow), ["_About"] = typeof(AboutWindow),
        };
        // Each entry must open exactly one owned window of the expected type; it is closed before
        // the next click so that Single sees only the new one.
        foreach (var (header, type) in expected) {
            TestSetup.Click(MenuEntry(window, header), MenuItem.ClickEvent);
            var opened = Assert.Single(window.OwnedWindows);
            Assert.IsType(type, opened);
            opened.Close();
        }

        // Exit hides the window and stores its size, 910 by 640 here, in the settings file.
        TestSetup.Click(MenuEntry(window, "_Exit"), MenuItem.ClickEvent);

        Assert.False(window.IsVisible);
        Assert.Equal(910, SavedSettings().GetProperty("WindowWidth").GetDouble());
        Assert.Equal(640, SavedSettings().GetProperty("WindowHeight").GetDouble());
    }

    [AvaloniaFact]
    public void License_window_shows_the_validators_message_and_keeps_the_stored_key()
    {
        // Set first so the test can show that a refused key does not replace the stored one.
        SettingsManager.Current.LicenseKey = "stored key";
        try {
            var window = new LicenseWindow();
            window.Show();
            // A well-formed licence whose signature was not made with the product's key.
            var forged = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new RawLicenseContainer {
                d = new LicenseInfo { email = "a@b.example", expires_at = "9999-12-31" }, s = Convert.ToBase64String(new byte[128]) }));
            window.FindControl<TextBox>("LicenseKeyBox")!.Text = forged;

            // Activation fails on the signature check: the error is shown, the input panel stays
            // visible and the stored key is unchanged.
            TestSetup.Click(window.FindControl<Button>("ActivateBtn")!, Button.ClickEvent);

            var error = window.FindControl<TextBlock>("ErrorMessage")!;
            Assert.True(error.IsVisible);
            Assert.Equal("Signature verification failed. Key tampered with.", error.Text);
            Assert.True(window.FindControl<StackPanel>("InputPanel")!.IsVisible);
            Assert.Equal("stored key", SettingsManager.Current.LicenseKey);
        }
        finally { SettingsManager.Current.LicenseKey = string.Empty; }
    }

    [Fact]
    public void License_validation_refuses_empty_malformed_and_unsigned_keys()
    {
        // Three refusals are checked: a blank key, text that is not Base64, and a container with
        // neither data nor signature. ValidateLicense returns a tuple of success, message and
        // licence information.
        Assert.Equal("License key is empty.", LicenseManager.ValidateLicense(" ").StatusMessage);
        Assert.StartsWith("Verification error:", LicenseManager.ValidateLicense("not base64!").StatusMessage);
        var unsigned = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new RawLicenseContainer()));
        Assert.Equal((false, "Invalid license format.", null), LicenseManager.ValidateLicense(unsigned));
        Assert.False(LicenseManager.IsLicensed());
    }

    [AvaloniaFact]
    public void Settings_window_save_writes_the_four_settings_and_cancel_writes_nothing()
    {
        // The file is deleted first so the cancel step can prove nothing was written.
        File.Delete(TestSetup.SettingsPath);
        var before = JsonSerializer.Serialize(SettingsManager.Current);
        // Sets all four settings opposite to the values the finally block restores, so a save
        // shows in the file.
        void Edit(Window w) {
            w.FindControl<CheckBox>("AutoOpenCheck")!.IsChecked = true;
            w.FindControl<CheckBox>("AutoClearCheck")!.IsChecked = false;
            w.FindControl<CheckBox>("ConfirmOverwriteCheck")!.IsChecked = false;
            w.FindControl<TextBox>("EditorPathBox")!.Text = "/usr/bin/editor";
        }

        var cancelled = new SettingsWindow();
        cancelled.Show();
        Edit(cancelled);
        TestSetup.Click(ButtonWithText(cancelled, "Cancel"), Button.ClickEvent);
        Assert.False(File.Exists(TestSetup.SettingsPath));
        // Cancel also leaves the in-memory settings as they were before the edit.
        Assert.Equal(before, JsonSerializer.Serialize(SettingsManager.Current));

        var saved = new SettingsWindow();
        saved.Show();
        Edit(saved);
        TestSetup.Click(ButtonWithText(saved, "Save"), Button.ClickEvent);
        try {
            // Save closes the window after writing the file.
            Assert.False(saved.IsVisible);
            var json = SavedSettings();
            Assert.True(json.GetProperty("AutoOpenFile").GetBoolean());
            Assert.False(json.GetProperty("AutoClearLogs").GetBoolean());
            Assert.False(json.GetProperty("ConfirmOverwrite").GetBoolean());
            Assert.Equal("/usr/bin/editor", json.GetProperty("ExternalEditorPath").GetString());
        }
        finally {
            var s = SettingsManager.Current;
            (s.AutoOpenFile, s.AutoClearLogs, s.ConfirmOverwrite, s.ExternalEditorPath) = (false, true, true, string.Empty);
        }
    }

    [AvaloniaFact]
    public void About_window_shows_the_assembly_version_without_its_suffix_and_the_product()
    {
        var window = new AboutWindow();
        window.Show();

        var assembly = typeof(App).Assembly;
        Assert.Equal("1.0.0.1", window.FindControl<TextBlock>("VersionLabel")!.Text);
        Assert.StartsWith("1.0.0.1", assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion);
        Assert.Equal(assembly.GetCustomAttribute<AssemblyProductAttribute>()!.Product, window.FindControl<TextBlock>("AppNameLabel")!.Text);
        Assert.Equal("SeldeRo.com", window.FindControl<TextBlock>("CompanyLabel")!.Text);

        // The website link underlines while the pointer is over it.
        var link = window.FindControl<Button>("WebsiteBtn")!;
        var linkText = link.GetVisualDescendants().OfType<TextBlock>().Single();
        Assert.Null(linkText.TextDecorations);
        // The pointer is moved to the link's centre, converted to window coordinates; that move
        // alone must underline the link text.
        window.MouseMove(link.TranslatePoint(new Point(link.Bounds.Width / 2, link.Bounds.Height / 2), window)!.Value, RawInputModifiers.None);
        Assert.Equal(TextDecorations.Underline, linkText.TextDecorations);
    }

    [AvaloniaFact]
    public void Drop_zone_border_is_highlighted_while_files_are_dragged_over_it()
    {
        var window = new MainWindow();
        window.Show();
        var dropZone = window.GetLogicalDescendants().OfType<Border>().Single(b => b.Name == "DropZone");
        var files = new DataObject();
        // An empty file list is enough here: the Files format is offered without any items.
        files.Set(DataFormats.Files, Array.Empty<IStorageItem>());
        // Bounds.Center minus Bounds.Position is the centre in the border's own coordinates, which
        // TranslatePoint turns into window coordinates for the simulated drag.
        var centre = dropZone.TranslatePoint(dropZone.Bounds.Center - dropZone.Bounds.Position, window)!.Value;
        // The 0.15 s brush transition is switched off so the colours are read without waiting.
        dropZone.Transitions = null;
        Color BorderColour() => ((ISolidColorBrush)dropZone.BorderBrush!).Color;
        var idle = BorderColour();

        // Entering adds the dragging class and changes the border colour; leaving removes both.
        window.DragDrop(centre, RawDragEventType.DragEnter, files, DragDropEffects.Copy, RawInputModifiers.None);
        Assert.True(dropZone.Classes.Contains("dragging"));
        Assert.NotEqual(idle, BorderColour());

        window.DragDrop(centre, RawDragEventType.DragLeave, files, DragDropEffects.Copy, RawInputModifiers.None);
        Assert.False(dropZone.Classes.Contains("dragging"));
        Assert.Equal(idle, BorderColour());
        window.Close();
    }

    [AvaloniaFact]
    public void Dragging_over_log_rows_selects_each_until_release_and_both_copies_take_them_in_log_order()
    {
        var window = new MainWindow();
        window.Show();
        var view = (MainView)window.Content!;
        foreach (var message in new[] { "second", "third", "fourth" })
            view.LogEntries.Add(new LogEntry { Message = message, Color = Brushes.Black });
        // Layout is run so that a container exists for every row before ContainerFromIndex is
        // used.
        window.UpdateLayout();
        var log = window.GetLogicalDescendants().OfType<ListBox>().Single(l => l.Name == "LogTerminal");
        // Returns the centre of the row container at the given index, in window coordinates.
        Point Row(int index) {
            var row = (Control)log.ContainerFromIndex(index)!;
            return row.TranslatePoint(new Point(row.Bounds.Width / 2, row.Bounds.Height / 2), window)!.Value;
        }

        // Press on row 0, drag with the left button over rows 1 and 2, then release on row 2. The
        // later move to row 3 without a button must not extend the selection.
        window.MouseDown(Row(0), MouseButton.Left);
        window.MouseMove(Row(1), RawInputModifiers.LeftMouseButton);
        window.MouseMove(Row(2), RawInputModifiers.LeftMouseButton);
        window.MouseUp(Row(2), MouseButton.Left);
        window.MouseMove(Row(3), RawInputModifiers.None);
        // Rows are copied in log order, joined by the platform line ending.
        var expected = "[READY]\nsecond\nthird".Replace("\n", Environment.NewLine);
        window.KeyPress(Key.C, RawInputModifiers.Control, PhysicalKey.C, "c");
        Assert.Equal(expected, window.Clipboard!.GetTextAsync().Result);

        // A right-click that opens the context menu keeps the dragged rows selected for its Copy Rows.
        window.Clipboard.ClearAsync().Wait();
        // The right-click lands on an already selected row, so all three rows stay selected.
        window.MouseDown(Row(1), MouseButton.Right);
        window.MouseUp(Row(1), MouseButton.Right);
        // The context menu's first item is Copy Rows, and it must copy the same three rows as
        // Ctrl+C.
        var copy = (MenuItem)log.ContextMenu!.Items[0]!;
        Assert.Equal("Copy Rows", copy.Header);
        TestSetup.Click(copy, MenuItem.ClickEvent);
        Assert.Equal(expected, window.Clipboard.GetTextAsync().Result);
        window.Close();
    }
}
