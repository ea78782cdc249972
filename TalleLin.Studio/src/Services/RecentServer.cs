namespace TalleLin.Studio.Services;

/// <summary>A server connection used recently.</summary>
public sealed record RecentServer(string Engine, string ConnectionString);
