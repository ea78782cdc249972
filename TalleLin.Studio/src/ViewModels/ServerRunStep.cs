/*
 * One table's line in the database server window's run list: its name, its state, and the mark,
 * text and style flags the state gives it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TalleLin.Studio.Resources;

namespace TalleLin.Studio.ViewModels;

public sealed partial class ServerRunStep(string name) : ObservableObject
{
    public string Name { get; } = name;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Mark), nameof(Detail), nameof(IsRunning), nameof(IsDone), nameof(IsFailed))]
    public partial ServerStepState State { get; set; }

    public string Mark => State switch { ServerStepState.Running => "●", ServerStepState.Done => "✓", ServerStepState.Failed => "✗", _ => "○" };

    public string Detail => State switch { ServerStepState.Running => Strings.DbServerStepRunning, ServerStepState.Done => Strings.DbServerStepDone, ServerStepState.Failed => Strings.DbServerStepFailed, _ => Strings.DbServerStepPending };

    public bool IsRunning => State == ServerStepState.Running;

    public bool IsDone => State == ServerStepState.Done;

    public bool IsFailed => State == ServerStepState.Failed;
}
