/*
 * Stores user preferences as indented JSON in an Optimizer folder under the roaming
 * application-data directory. Load returns default settings when the file is missing, when it
 * deserializes to null, or when reading fails, and logs any exception. Save creates the folder if
 * needed and logs rather than throws on failure.
 */
using System;
using System.IO;
using System.Text.Json;
using Optimizer.Utils;

namespace Optimizer.Services;

public class AppSettingsService
{
    private static readonly string SettingsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Optimizer");
    private static readonly string SettingsFile = Path.Combine(SettingsDir, "app_settings.json");

    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsFile)) return new AppSettings();
            var json = File.ReadAllText(SettingsFile);
            // A literal JSON null deserializes to null, which the ?? replaces with defaults;
            // properties absent from the file keep their initializer values.
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        try
        {
            if (!Directory.Exists(SettingsDir)) Directory.CreateDirectory(SettingsDir);
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsFile, json);
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
        }
    }
}

public class AppSettings
{
    public string Theme { get; set; } = "Escuro";
    public string Language { get; set; } = "PT-BR";
    public bool ConfirmRiskyOptimizations { get; set; } = true;
    public bool StartMonitorOnOpen { get; set; } = false;
}
