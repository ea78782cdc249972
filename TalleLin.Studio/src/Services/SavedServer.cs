namespace TalleLin.Studio.Services;

/// <summary>A server connection saved under a name.</summary>
public sealed record SavedServer(string Name, string Engine, string ConnectionString);
