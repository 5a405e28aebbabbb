/*
 * Keeps one process-wide settings object, loaded from a JSON file in a subfolder of the user's
 * roaming application data folder the first time SettingsManager is used. Load replaces Current
 * from the file, and Save writes Current back indented, creating the folder first. Read errors
 * reset the settings to defaults, and save errors are ignored.
 */
using System;
using System.IO;
using System.Text.Json;

namespace NXConverter.Services;

public class AppSettings
{
    public string LicenseKey { get; set; } = string.Empty;
    
    /// <summary>
    /// LicenseBlob reads and writes LicenseKey. Both names are serialized, so on load whichever
    /// appears later in the file sets the shared value.
    /// </summary>
    public string LicenseBlob { get => LicenseKey; set => LicenseKey = value; }

    public string ExternalEditorPath { get; set; } = string.Empty;
    public bool AutoOpenFile { get; set; } = false;
    public bool AutoClearLogs { get; set; } = true;
    public bool ConfirmOverwrite { get; set; } = true;
    public double WindowWidth { get; set; } = 800;
    public double WindowHeight { get; set; } = 600;
}

public static class SettingsManager
{
    private static readonly string SettingsFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
        "SeldeRo", 
        "DatConverter");
        
    private static readonly string SettingsPath = Path.Combine(SettingsFolder, "settings.json");

    public static AppSettings Current { get; private set; } = new();

    static SettingsManager()
    {
        Load();
    }

    public static void Load()
    {
        try
        {
            // When the file is missing, Current is left unchanged, which on first load means the
            // defaults.
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                Current = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
        }
        catch
        {
            Current = new AppSettings();
        }
    }

    public static void Save()
    {
        try
        {
            if (!Directory.Exists(SettingsFolder))
            {
                Directory.CreateDirectory(SettingsFolder);
            }
            string json = JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsPath, json);
        }
        catch
        {
            // Fail silently on save if disk is restricted
        }
    }
}
