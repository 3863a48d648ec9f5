namespace Optimizer.Services;

public sealed record ExternalApp(string Name, string Category, string WingetId, string Site);
