/*
 * Keeps per-game optimization settings as an indented JSON list in an "Optimizer" folder under the
 * user's application data. GetProfiles falls back to three built-in profiles whenever the file is
 * missing or unreadable, or holds null or an empty list. SaveProfile and DeleteProfile each load
 * the whole list, change it in memory and write all of it back, so the first save also writes out
 * the defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using Optimizer.Utils;

namespace Optimizer.Services;

public class GameOptimizationProfile
{
    public string Name { get; set; } = string.Empty;
    public bool UseHighPerformancePlan { get; set; } = true;
    public bool CloseBackgroundApps { get; set; } = true;
    public bool FreeMemoryBeforeLaunch { get; set; } = true;
    public bool SetGameMode { get; set; } = true;
    public string ProcessesToClose { get; set; } = "chrome,msedge,spotify";
}

public class GameProfileService
{
    private static readonly string ProfileDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Optimizer");
    private static readonly string ProfileFile = Path.Combine(ProfileDir, "game_profiles.json");

    public List<GameOptimizationProfile> GetProfiles()
    {
        try
        {
            if (!File.Exists(ProfileFile)) return CreateDefaults();
            var json = File.ReadAllText(ProfileFile);
            var profiles = JsonSerializer.Deserialize<List<GameOptimizationProfile>>(json) ?? CreateDefaults();
            // An empty list also yields the defaults, so deleting the last profile brings the
            // three defaults back on the next read.
            return profiles.Count == 0 ? CreateDefaults() : profiles;
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            return CreateDefaults();
        }
    }

    public void SaveProfile(GameOptimizationProfile profile)
    {
        var profiles = GetProfiles();
        // Names match case-insensitively; an existing profile keeps its stored name and gets the
        // other five settings copied from the argument.
        var existing = profiles.FirstOrDefault(p => string.Equals(p.Name, profile.Name, StringComparison.OrdinalIgnoreCase));
        if (existing == null) profiles.Add(profile);
        else
        {
            existing.UseHighPerformancePlan = profile.UseHighPerformancePlan;
            existing.CloseBackgroundApps = profile.CloseBackgroundApps;
            existing.FreeMemoryBeforeLaunch = profile.FreeMemoryBeforeLaunch;
            existing.SetGameMode = profile.SetGameMode;
            existing.ProcessesToClose = profile.ProcessesToClose;
        }
        SaveAll(profiles);
    }

    public void DeleteProfile(string name)
    {
        var profiles = GetProfiles();
        // Removes every profile whose name matches ignoring case, then rewrites the file even if
        // nothing was removed.
        profiles.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        SaveAll(profiles);
    }

    private static List<GameOptimizationProfile> CreateDefaults() => new()
    {
        new() { Name = "Counter Strike 2", ProcessesToClose = "chrome,msedge,spotify" },
        new() { Name = "Valorant", ProcessesToClose = "chrome,msedge,spotify" },
        new() { Name = "FiveM", ProcessesToClose = "chrome,msedge,spotify,steam" }
    };

    /// <summary>
    /// Errors are logged and swallowed, so callers get no sign that a save failed.
    /// </summary>
    private static void SaveAll(List<GameOptimizationProfile> profiles)
    {
        try
        {
            if (!Directory.Exists(ProfileDir)) Directory.CreateDirectory(ProfileDir);
            var json = JsonSerializer.Serialize(profiles, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(ProfileFile, json);
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
        }
    }
}
