using Avalonia;
using Avalonia.Headless;
using TalleLin.Studio.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]

namespace TalleLin.Studio.Tests;

/// <summary>The Studio's App on the headless platform, drawn with Skia; settings go to a temporary folder.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("TALLELIN_STUDIO_HOME", Directory.CreateTempSubdirectory("tallelin-studio-").FullName);
        return AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}
