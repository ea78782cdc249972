/*
 * Where a server run stands with one table.
 */
namespace TalleLin.Studio.ViewModels;

public enum ServerStepState
{
    Waiting,
    Running,
    Done,
    Failed,
}
