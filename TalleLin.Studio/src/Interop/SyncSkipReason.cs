/*
 * Says why DatabaseSync left a table alone, for its per-table result.
 */
namespace TalleLin.Studio.Interop;

/// <summary>Why a sync left a table alone; None when it was synced.</summary>
public enum SyncSkipReason
{
    None,
    NoPrimaryKey,
    MissingOnServer,
    KeyColumnMissingOnServer,
}
