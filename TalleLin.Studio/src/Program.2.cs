/*
 * Entry point that configures Avalonia with platform detection, the Inter font and trace logging,
 * then runs the app under the classic desktop lifetime with the process arguments.
 */
using System;
using Avalonia;

namespace TalleLin.Studio;

class Program
{
    #region " public methods "

    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    #endregion
}
