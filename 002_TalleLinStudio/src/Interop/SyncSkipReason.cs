namespace TalleLin.Studio.Interop;

/// <summary>Why a sync left a table alone; None when it was synced.</summary>
public enum SyncSkipReason
{
    None,
    NoPrimaryKey,
    MissingOnServer,
    KeyColumnMissingOnServer,
}
