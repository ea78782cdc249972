namespace TalleLin.Studio.Interop;

/// <summary>How a transfer lands.</summary>
public sealed record TransferOptions(bool CreateTable = true, bool Truncate = false, int BatchSize = 5000);
