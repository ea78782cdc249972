namespace TalleLin.Studio.Interop;

/// <summary>What a synchronization does to the server, and which of its tables it lends itself to.</summary>
/// <param name="Insert">Add the rows only Dravonix has.</param>
/// <param name="Update">Make the rows both databases have equal.</param>
/// <param name="Delete">Remove the rows only the server has; off unless asked for.</param>
/// <param name="CreateMissingTables">Create the tables only Dravonix has before comparing them.</param>
/// <param name="DryRun">Plan and report, writing nothing.</param>
/// <param name="Tables">What to synchronize; absent, every table.</param>
/// <param name="Resume">Where a run stopped, when this one goes on with it; absent, the run starts from zero.</param>
public sealed record DatabaseSyncOptions(
    bool Insert = true,
    bool Update = true,
    bool Delete = false,
    bool CreateMissingTables = true,
    bool DryRun = false,
    IReadOnlyCollection<string>? Tables = null,
    SyncResume? Resume = null);
