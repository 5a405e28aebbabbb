/*
 * Converts files between .dat and .xlsx, taking them from a drop on the view or from the open
 * dialog, and reports each step as a colored row in an on-screen log. Every file goes through
 * ProcessFile, which checks the license setting, may clear the log, and picks a handler by
 * extension. Each handler validates the file, converts it in memory, asks where to save, writes
 * the result and may open it. Both converters use one DatConverter instance. Pointer handlers on
 * the log let a left-button drag select several rows, and Ctrl+C or the context menu copies them
 * in log order.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NXConverter.Services;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace NXConverter.Views;

public partial class MainView : UserControl
{
	/// <summary>
	/// This same instance is handed to the xlsx converter in the constructor, so both directions
	/// share one DatConverter.
	/// </summary>
	private readonly DatConverter _datConverter = new();
	private readonly XlsxConverter _xlsxConverter;

	/// <summary>
	/// Bound as the log list's items through DataContext = this; rows are only appended, and the
	/// list is cleared only when the auto-clear setting is on as a file starts.
	/// </summary>
	public ObservableCollection<LogEntry> LogEntries { get; } = new ObservableCollection<LogEntry>();

	/// <summary>
	/// Set from a left-button press on the log until its release; while set, moving the pointer
	/// adds the rows under it to the selection.
	/// </summary>
	private bool _isDragging = false;
	/// <summary>
	/// Counts file-drag enter events not yet matched by a leave, so entering and leaving child
	/// elements does not clear the highlight early.
	/// </summary>
	private int _dragOverCounter = 0;

	public MainView()
	{
		// Built here rather than in a field initializer because it needs _datConverter.
		_xlsxConverter = new XlsxConverter(_datConverter);
		InitializeComponent();
		// The view is its own binding source, which exposes LogEntries to the markup.
		DataContext = this;

		AddHandler(DragDrop.DropEvent, OnFileDrop);

		TopMenuBar.OpenRequested += async (s, e) => await OpenFileDialog();
		LogTerminal.KeyDown += OnLogKeyDown;
		// Tunnelled, so it runs before the pressed row handles the press and selects itself.
		LogTerminal.AddHandler(PointerPressedEvent, LogTerminal_PointerPressed, Avalonia.Interactivity.RoutingStrategies.Tunnel);
		LogTerminal.SelectionChanged += (s, e) => UpdateContextMenuHeader();

		AddLog("[READY]", Avalonia.Media.Brushes.DarkGreen);
	}

	private void AddLog(string msg, Avalonia.Media.IBrush color)
	{
		var entry = new LogEntry { Message = msg, Color = color };
		LogEntries.Add(entry);
		// Scroll to the bottom
		LogTerminal?.ScrollIntoView(entry);
	}

	private void UpdateContextMenuHeader()
	{
		if (CopyMenuItem != null)
		{
			// One selected row or none gives "Copy Row"; three give "Copy Rows".
			int count = LogTerminal.SelectedItems?.Count ?? 0;
			CopyMenuItem.Header = count > 1 ? "Copy Rows" : "Copy Row";
		}
	}

	private void OnDragEnter(object? sender, DragEventArgs e)
	{
		// Only drags carrying files raise the counter and set the highlight.
		if (e.Data.Contains(DataFormats.Files)) {
			_dragOverCounter++;
			e.DragEffects = DragDropEffects.Copy;
			DropZone.Classes.Set("dragging", true);
			e.Handled = true;
		}
	}

	private void OnDragOver(object? sender, DragEventArgs e)
	{
		if (e.Data.Contains(DataFormats.Files)) {
			e.DragEffects = DragDropEffects.Copy;
			e.Handled = true;
		}
	}

	private void OnDragLeave(object? sender, DragEventArgs e)
	{
		// Example: entering the zone (1), then a child (2), then leaving the zone (1) keeps the
		// highlight, and leaving the child (0) clears it; the clamp covers leaves that had no
		// counted enter.
		_dragOverCounter--;
		if (_dragOverCounter <= 0) {
			_dragOverCounter = 0;
			DropZone.Classes.Set("dragging", false);
		}
	}

	private async void OnFileDrop(object? sender, DragEventArgs e)
	{
		// A drop ends the drag without a leave event, so the counter and highlight are reset here.
		_dragOverCounter = 0;
		DropZone.Classes.Set("dragging", false);

		var files = e.Data.GetFiles();
		if (files is not null) {
			// Files are handled one after another, each waiting for its save dialog before the
			// next starts.
			foreach (var file in files) {
				await ProcessFile(file.Path.LocalPath);
			}
		}
	}

	private void LogTerminal_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
	{
		// Only the left button drags, so the right-click that opens the context menu keeps the selection.
		if (!e.GetCurrentPoint(LogTerminal).Properties.IsLeftButtonPressed) return;
		_isDragging = true;
		// A plain press starts a fresh selection; with a modifier key held the drag extends the
		// existing one.
		if (e.KeyModifiers == Avalonia.Input.KeyModifiers.None) {
			LogTerminal.SelectedItems.Clear();
		}
	}

	private void LogTerminal_PointerMoved(object? sender, Avalonia.Input.PointerEventArgs e)
	{
		if (_isDragging) {
			// The pressed row captures the pointer, so the row under it is found by hit-testing.
			var visual = LogTerminal.InputHitTest(e.GetPosition(LogTerminal)) as Avalonia.Visual;
			if (visual != null) {
				var container = visual.GetSelfAndVisualAncestors().OfType<Avalonia.Controls.ListBoxItem>().FirstOrDefault();
				if (container != null) {
					var item = container.DataContext as LogEntry;
					// The Contains check stops a row from being added again while the pointer
					// moves within it.
					if (item != null && !LogTerminal.SelectedItems.Contains(item)) {
						LogTerminal.SelectedItems.Add(item);
					}
				}
			}
		}
	}

	private void LogTerminal_PointerReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
	{
		_isDragging = false;
	}

	private void OnLogKeyDown(object? sender, KeyEventArgs e)
	{
		// Only Control alone matches, so Ctrl+Shift+C does not copy.
		if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.C) {
			CopySelectedLogs();
		}
	}

	private void MenuCopyRow_Click(object? sender, RoutedEventArgs e)
	{
		CopySelectedLogs();
	}

	private async Task CopySelectedLogs()
	{
		if (LogTerminal.SelectedItems == null || LogTerminal.SelectedItems.Count == 0) return;

		var sb = new StringBuilder();
		// SelectedItems is in selection order, so sorting by position in LogEntries restores log
		// order: rows picked as 5, 2, 3 are copied as 2, 3, 5.
		var sortedSelection = LogTerminal.SelectedItems.Cast<LogEntry>().OrderBy(x => LogEntries.IndexOf(x));
		foreach (var entry in sortedSelection) {
			sb.AppendLine(entry.Message);
		}

		var topLevel = TopLevel.GetTopLevel(this);
		if (topLevel?.Clipboard != null) {
			// TrimEnd drops the newline that AppendLine left after the last row.
			await topLevel.Clipboard.SetTextAsync(sb.ToString().TrimEnd());
		}
	}

	private async Task OpenFileDialog()
	{
		var topLevel = TopLevel.GetTopLevel(this);
		if (topLevel is null) return;

		var options = new FilePickerOpenOptions {
			Title = "Open File",
			AllowMultiple = true,
			FileTypeFilter =
			[
				new FilePickerFileType("Supported Files") { Patterns = ["*.dat", "*.xlsx"] }
			]
		};

		var files = await topLevel.StorageProvider.OpenFilePickerAsync(options);

		foreach (var file in files) {
			await ProcessFile(file.Path.LocalPath);
		}
	}

	private async Task ProcessFile(string path)
	{
		// Only the validity flag is used; on failure the file is not read and the log is not
		// cleared.
		var (isValid, msg, _) = Services.LicenseManager.ValidateLicense(SettingsManager.Current.LicenseKey);
		if (!isValid) {
			AddLog("[LICENSE] Invalid or missing license.", Avalonia.Media.Brushes.Red);
			return;
		}

		if (SettingsManager.Current.AutoClearLogs) {
			LogEntries.Clear();
		}

		// Lowercasing lets ".DAT" and ".Xlsx" match.
		var ext = Path.GetExtension(path).ToLower();
		AddLog($"[INPUT] {Path.GetFileName(path)}", Avalonia.Media.Brushes.Black);

		if (ext == ".dat") {
			await HandleDatToXlsx(path);
		} else if (ext == ".xlsx") {
			await HandleXlsxToDat(path);
		} else {
			AddLog($"[ERROR] Unsupported file extension: {ext}", Avalonia.Media.Brushes.Red);
		}
	}

	private async Task HandleDatToXlsx(string path)
	{
		// Each validation error is logged and the conversion stops before any dialog opens.
		var validationResult = _datConverter.ValidateDatabaseFile(path);
		if (!validationResult.IsValid) {
			foreach (var err in validationResult.Errors)
				AddLog($"[ERROR] {err}", Avalonia.Media.Brushes.Red);
			return;
		}

		try {
			// Conversion runs before the save dialog, so a conversion exception is logged as FATAL
			// and no dialog appears.
			var excelData = _datConverter.Convert(path);

			var topLevel = TopLevel.GetTopLevel(this);
			if (topLevel == null)
				return;

			var options = new FilePickerSaveOptions {
				Title = "Save Converted Excel File",
				ShowOverwritePrompt = SettingsManager.Current.ConfirmOverwrite,
				SuggestedFileName = Path.GetFileNameWithoutExtension(path) + ".xlsx",
				SuggestedStartLocation = await topLevel.StorageProvider.TryGetFolderFromPathAsync(Path.GetDirectoryName(path)),
				FileTypeChoices =
				[
					new FilePickerFileType("Excel Workbook") { Patterns = ["*.xlsx"] }
				]
			};

			var saveFile = await topLevel.StorageProvider.SaveFilePickerAsync(options);

			if (saveFile is not null) {
				// The workbook is written as raw bytes, while the .dat branch writes text.
				await File.WriteAllBytesAsync(saveFile.Path.LocalPath, excelData);
				AddLog($"[SUCCESS] Exported: {saveFile.Name}", Avalonia.Media.Brushes.DarkGreen);
				TryOpenFile(saveFile.Path.LocalPath);
			} else {
				// A null result means the dialog was closed without choosing; the converted data
				// is discarded.
				AddLog("[CANCEL] Operation aborted.", Avalonia.Media.Brushes.Orange);
			}
		} catch (Exception ex) {
			AddLog($"[FATAL] {ex.Message}", Avalonia.Media.Brushes.Red);
		}
	}

	private async Task HandleXlsxToDat(string path)
	{
		var validationResult = _xlsxConverter.ValidateXlsxFile(path);
		if (!validationResult.IsValid) {
			foreach (var err in validationResult.Errors)
				AddLog($"[ERROR] {err}", Avalonia.Media.Brushes.Red);
			return;
		}

		try {
			var datContent = _xlsxConverter.Convert(path);

			var topLevel = TopLevel.GetTopLevel(this);
			if (topLevel == null)
				return;

			var options = new FilePickerSaveOptions {
				Title = "Save Rebuilt Database File",
				ShowOverwritePrompt = SettingsManager.Current.ConfirmOverwrite,
				SuggestedFileName = Path.GetFileNameWithoutExtension(path) + ".dat",
				SuggestedStartLocation = await topLevel.StorageProvider.TryGetFolderFromPathAsync(Path.GetDirectoryName(path)),
				FileTypeChoices =
				[
					new FilePickerFileType("Database File") { Patterns = ["*.dat"] }
				]
			};

			var saveFile = await topLevel.StorageProvider.SaveFilePickerAsync(options);

			if (saveFile is not null) {
				// The rebuilt database is a string and is written with WriteAllTextAsync's default
				// encoding.
				await File.WriteAllTextAsync(saveFile.Path.LocalPath, datContent);
				AddLog($"[SUCCESS] Exported: {saveFile.Name}", Avalonia.Media.Brushes.DarkGreen);
				TryOpenFile(saveFile.Path.LocalPath);
			} else {
				AddLog("[CANCEL] Operation aborted.", Avalonia.Media.Brushes.Orange);
			}
		} catch (Exception ex) {
			AddLog($"[FATAL] {ex.Message}", Avalonia.Media.Brushes.Red);
		}
	}

	private void TryOpenFile(string filePath)
	{
		if (SettingsManager.Current.AutoOpenFile) {
			try {
				// Surrounding quotes and spaces are stripped so a path pasted in quotes still
				// passes File.Exists.
				var editorPath = SettingsManager.Current.ExternalEditorPath.Trim('"', ' ');

				if (!string.IsNullOrWhiteSpace(editorPath) && File.Exists(editorPath)) {
					// The output path is quoted so a path with spaces reaches the editor as one
					// argument.
					Process.Start(editorPath, $"\"{filePath}\"");
				} else {
					// Without a usable editor, the file is opened through the shell only on
					// Windows; on other platforms nothing opens.
					if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)) {
						var procInfo = new ProcessStartInfo(filePath) {
							UseShellExecute = true
						};
						Process.Start(procInfo);
					}
				}
			} catch (Exception ex) {
				// The export has already succeeded, so a failure to open is logged only as a
				// warning.
				AddLog($"[WARNING] Could not auto-open: {ex.Message}", Avalonia.Media.Brushes.Orange);
			}
		}
	}

	private async void OnDropZoneClick(object? sender, Avalonia.Input.PointerPressedEventArgs e)
	{
		// Only the left button opens the picker.
		if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) {
			await OpenFileDialog();
		}
	}
}
