namespace Optimizer.Tests;

/// <summary>Keeps a file's content aside (deleting it when asked) and puts it back on Dispose.</summary>
internal sealed class SavedFile : IDisposable
{
    private readonly string _path;
    private readonly byte[]? _content;

    public SavedFile(string path, bool delete = false)
    {
        _path = path;
        _content = File.Exists(path) ? File.ReadAllBytes(path) : null;
        if (delete && _content is not null) File.Delete(path);
    }

    public static string AppData(params string[] parts) =>
        Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Optimizer", .. parts]);

    public void Dispose()
    {
        if (_content is null) { if (File.Exists(_path)) File.Delete(_path); }
        else File.WriteAllBytes(_path, _content);
    }
}
