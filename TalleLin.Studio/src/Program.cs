/*
 * Entry point that builds the Avalonia app and runs it with the desktop lifetime.
 */
using Avalonia;
using System;

namespace TalleLin.Studio;

internal static class Program
{
    /// <summary>
    /// Runs the UI thread as single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
