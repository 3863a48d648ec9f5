namespace Optimizer.Services;

public sealed record BackupEntry(string Name, DateTime Date, long Size, string Path);
