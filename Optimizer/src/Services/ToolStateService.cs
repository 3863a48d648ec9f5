/*
 * Keeps per-tool on/off flags as a JSON map of tool ids to booleans in tools.json under per-user
 * application data. Every call reads the whole file, and SetEnabled writes it back, all under one
 * static lock so that calls within this process do not interleave a read with a write. A missing,
 * unreadable or malformed file reads as empty, so every tool then reports disabled.
 */
using System.IO;
using System.Text.Json;
using Optimizer.Utils;

namespace Optimizer.Services;

public class ToolStateService
{
    private static readonly string StateDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Optimizer");
    private static readonly string StateFile = Path.Combine(StateDir, "tools.json");
    private static readonly object Sync = new();

    public bool GetEnabled(string toolId)
    {
        lock (Sync)
        {
            var state = Load();
            return state.TryGetValue(toolId, out var enabled) && enabled;
        }
    }

    public void SetEnabled(string toolId, bool enabled)
    {
        lock (Sync)
        {
            var state = Load();
            state[toolId] = enabled;
            Save(state);
        }
    }

    public void Clear()
    {
        lock (Sync)
        {
            Save(new Dictionary<string, bool>());
        }
    }

    private static Dictionary<string, bool> Load()
    {
        try
        {
            if (!File.Exists(StateFile)) return new Dictionary<string, bool>();
            var json = File.ReadAllText(StateFile);
            // A JSON null literal deserializes to null and is replaced by an empty map.
            return JsonSerializer.Deserialize<Dictionary<string, bool>>(json) ?? new Dictionary<string, bool>();
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            return new Dictionary<string, bool>();
        }
    }

    private static void Save(Dictionary<string, bool> state)
    {
        try
        {
            if (!Directory.Exists(StateDir)) Directory.CreateDirectory(StateDir);
            var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(StateFile, json);
        }
        catch (Exception ex)
        {
            // Write failures are logged and not rethrown, so SetEnabled and Clear return normally
            // either way.
            Logger.Log(ex);
        }
    }
}
