namespace TalleLin.Studio.Services;

/// <summary>One row of `sqlite_stat1` — TalleLin's only view onto index usage.</summary>
public sealed record IndexStatistic(string Table, string Index, string Stat);
