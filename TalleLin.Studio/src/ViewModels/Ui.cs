using Avalonia.Threading;

namespace TalleLin.Studio.ViewModels;

/// <summary>UI-thread dispatch used by view models that work on background threads.</summary>
public static class Ui
{
    /// <summary>
    /// Runs an action on the UI thread, at the priority awaits resume at there, so a posted update
    /// is never overtaken by the code that awaited the work posting it.
    /// </summary>
    public static Action<Action> Post { get; set; } = action => Dispatcher.UIThread.Post(action, DispatcherPriority.Normal);
}
