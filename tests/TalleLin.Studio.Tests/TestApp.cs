using Avalonia;
using Avalonia.Headless;
using TalleLin.Studio.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
// Tests set process-wide variables (TALLELIN_STUDIO_HOME, PATH, TALLELIN_UPDATE_URL): one class at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TalleLin.Studio.Tests;

/// <summary>The Studio's App on the headless platform, drawn with Skia; settings go to a temporary folder.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        var home = Directory.CreateTempSubdirectory("tallelin-studio-").FullName;
        Environment.SetEnvironmentVariable("TALLELIN_STUDIO_HOME", home);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(home, true);
        return AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}
