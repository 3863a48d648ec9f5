/*
 * Keeps a list of history records as one indented JSON array in a file under the user's
 * application data folder. Each add reads the whole file, appends the record and rewrites the
 * file, holding the instance's lock throughout. Read errors are passed up from LoadAllInternal to
 * the public methods, which swallow them.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Optimizer.Services;

public class HistoryService
{
    /// <summary>
    /// Resolves to %APPDATA%\Optimizer\history.
    /// </summary>
    private static readonly string HistoryDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
        "Optimizer", "history");
        
    private static readonly string HistoryFile = Path.Combine(HistoryDir, "history.json");

    /// <summary>
    /// Only serializes calls made through the same HistoryService instance.
    /// </summary>
    private readonly object _lock = new();

    public HistoryService()
    {
        try
        {
            if (!Directory.Exists(HistoryDir))
                Directory.CreateDirectory(HistoryDir);
        }
        catch { }
    }

    /// <summary>
    /// Read-append-rewrite: the cost of each call grows with the history size. Any failure,
    /// including an unreadable file, leaves the file unchanged.
    /// </summary>
    public void AddRecord(HistoryRecord record)
    {
        try
        {
            lock (_lock)
            {
                var records = LoadAllInternal();
                records.Add(record);
                var json = JsonSerializer.Serialize(records, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(HistoryFile, json);
            }
        }
        catch { }
    }

    public List<HistoryRecord> GetAll()
    {
        try
        {
            lock (_lock)
            {
                return LoadAllInternal();
            }
        }
        catch
        {
            return new List<HistoryRecord>();
        }
    }

    private List<HistoryRecord> LoadAllInternal()
    {
        try
        {
            if (!File.Exists(HistoryFile))
                return new List<HistoryRecord>();

            var json = File.ReadAllText(HistoryFile);
            // A file that holds the JSON literal null deserializes to null and is treated as
            // empty.
            return JsonSerializer.Deserialize<List<HistoryRecord>>(json) ?? new List<HistoryRecord>();
        }
        catch
        {
            // A file that can't be read reaches the callers' catch: GetAll shows an empty
            // list, and AddRecord writes nothing rather than replace the stored history.
            throw;
        }
    }
    
    /// <summary>
    /// Scans from the end, so it returns the most recently appended record whose Category is
    /// exactly "Optimization" (case-sensitive), or null if there is none.
    /// </summary>
    public DateTime? GetLastOptimizationTime()
    {
        var records = GetAll();
        for (int i = records.Count - 1; i >= 0; i--)
        {
            if (records[i].Category == "Optimization")
            {
                return records[i].Timestamp;
            }
        }
        return null;
    }
}

public class HistoryRecord
{
    /// <summary>
    /// Local time, set when the record is created unless deserialization overwrites it.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string Category { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string Result { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
    
    public string InternalCode { get; set; } = string.Empty;
    public double DurationSeconds { get; set; } = 0;
    public long SpaceFreedBytes { get; set; } = 0;
}
