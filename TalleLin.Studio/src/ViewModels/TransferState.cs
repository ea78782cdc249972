/*
 * Where a server move shown by the transfer animation stands.
 */
namespace TalleLin.Studio.ViewModels;

public enum TransferState
{
    Idle,
    Running,
    Failed,
    Cancelled,
    Done,
}
