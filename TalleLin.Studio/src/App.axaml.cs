/*
 * Starts the desktop application. It loads settings synchronously and applies the language and
 * skin, then either opens the main window at once for a file named on the command line or plays a
 * splash first. ApplyTheme rewrites the Skin.* brushes and the Fluent accent colours in the
 * application resources, so it can be called again at runtime to repaint everything. Two static
 * fields carry state between startup and OS activation: _pendingFile holds a file until the main
 * window opens, and _main, once set, lets later activations open files directly.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using TalleLin.Studio.Services;
using TalleLin.Studio.ViewModels;
using TalleLin.Studio.Views;
using TalleLin.Tools;
using System;

namespace TalleLin.Studio;

public sealed class App : Application
{
    // A file handed over by the OS - passed as an argument or sent later through activation.
    private static string? _pendingFile;
    /// <summary>
    /// Set only by ShowMainWindow; while it is null, activated files are parked in _pendingFile
    /// instead.
    /// </summary>
    private static MainWindowViewModel? _main;

    /// <summary>
    /// Switches the whole application between the light and dark skin. Re-maps every brush
    /// resource so components bound to a Skin.* resource repaint instantly.
    /// </summary>
    public static void ApplyTheme(string theme)
    {
        var app = Current;
        // Without a current Application there are no resources to update, so the call does
        // nothing.
        if (app is null) return;

        var skin = Skin.For(theme);
        // Selects the Fluent light or dark variant; the Skin.* brushes set below are layered over
        // it.
        app.RequestedThemeVariant = skin.IsDark ? ThemeVariant.Dark : ThemeVariant.Light;

        Icons.UseDarkBackground(skin.IsDark);

        var resources = app.Resources;
        resources["Skin.Window"] = Brush(skin.Window);
        resources["Skin.Panel"] = Brush(skin.Panel);
        resources["Skin.Header"] = Brush(skin.Header);
        resources["Skin.Toolbar"] = Brush(skin.Toolbar);
        resources["Skin.Border"] = Brush(skin.Border);
        resources["Skin.Status"] = Brush(skin.Status);
        resources["Skin.StatusText"] = Brush(skin.StatusText);
        resources["Skin.Accent"] = Brush(skin.Accent);
        resources["Skin.BackdropOpacity"] = skin.IsDark ? 0.50 : 0.38;

        var accent = Avalonia.Media.Color.Parse(skin.Accent);
        // The Fluent theme colours accent controls from SystemAccentColor and its three lighter
        // and three darker steps, so all seven are rebuilt from the skin accent.
        resources["SystemAccentColor"] = accent;
        resources["SystemAccentColorLight1"] = Mix(accent, Avalonia.Media.Colors.White, 0.20);
        resources["SystemAccentColorLight2"] = Mix(accent, Avalonia.Media.Colors.White, 0.40);
        resources["SystemAccentColorLight3"] = Mix(accent, Avalonia.Media.Colors.White, 0.60);
        resources["SystemAccentColorDark1"] = Mix(accent, Avalonia.Media.Colors.Black, 0.20);
        resources["SystemAccentColorDark2"] = Mix(accent, Avalonia.Media.Colors.Black, 0.40);
        resources["SystemAccentColorDark3"] = Mix(accent, Avalonia.Media.Colors.Black, 0.60);
    }

    private static Avalonia.Media.SolidColorBrush Brush(string color)
        => new(Avalonia.Media.Color.Parse(color));

    /// <summary>
    /// Blends each channel linearly and truncates to byte: R=0 mixed with white at 0.20 gives
    /// 0+(255-0)*0.20=51. Amount 0 returns the colour unchanged and 1 returns the other colour; the
    /// result is always opaque because alpha is not blended.
    /// </summary>
    private static Avalonia.Media.Color Mix(Avalonia.Media.Color color, Avalonia.Media.Color with, double amount)
        => Avalonia.Media.Color.FromRgb(
            (byte)(color.R + (with.R - color.R) * amount),
            (byte)(color.G + (with.G - color.G) * amount),
            (byte)(color.B + (with.B - color.B) * amount));

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Keeps the splash screen up while the settings load and the theme is applied, then
    /// swaps it for the main window once the intro has finished playing.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Synchronous, no await: the settings are applied on the UI thread before the
            // first window is shown.
            var settings = StudioSettings.Load();

            // Language before theme: the chosen skin's accent is applied last.
            UiLanguage.Apply(settings.Language);
            ApplyTheme(settings.Theme);

            // The OS can hand files to the running application.
            if (TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime activatable)
                activatable.Activated += OnActivated;

            // Only the first argument is ever considered.
            var startupFile = StartupFile(desktop.Args);
            if (startupFile is not null)
            {
                // The window replaces the splash directly: no intro, the file appears straight away.
                _pendingFile = startupFile;
                ShowMainWindow(desktop, settings);
            }
            else
            {
                var splash = new SplashWindow();
                desktop.MainWindow = splash;
                splash.Opened += async (_, _) =>
                {
                    // ConfigureAwait(true) resumes on the UI thread, where the main window can be
                    // created.
                    await splash.PlayAsync().ConfigureAwait(true);
                    ShowMainWindow(desktop, settings);
                    // The main window is already desktop.MainWindow before the splash closes, so a
                    // window stays open throughout the switch.
                    splash.Close();
                };
            }
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// First command-line argument that names an existing file - what the OS hands over when a
    /// file is opened with this application.
    /// </summary>
    internal static string? StartupFile(string[] args)
    {
        // A null or empty argument list, or a blank first argument, means there is no file.
        if (args is null || args.Length == 0 || string.IsNullOrWhiteSpace(args[0]))
            return null;
        try
        {
            // Relative paths resolve against the current working directory; a path that names no
            // existing file yields null, as does a malformed path that throws one of the listed
            // exceptions.
            var full = System.IO.Path.GetFullPath(args[0]);
            return System.IO.File.Exists(full) ? full : null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or System.IO.IOException)
        { return null; }
    }

    /// <summary>
    /// Opens a file the OS hands to the running application; before the main window exists
    /// the file is kept until it opens.
    /// </summary>
    private static async void OnActivated(object? sender, ActivatedEventArgs e)
    {
        // Only the first handed file is used, and only if it has a local file-system path.
        if (e is FileActivatedEventArgs { Files: { Count: > 0 } files }
            && files[0].TryGetLocalPath() is { } path)
        {
            if (_main is null)
                _pendingFile = path;
            else
                await _main.OpenPathAsync(path).ConfigureAwait(true);
        }
    }

    private static void ShowMainWindow(IClassicDesktopStyleApplicationLifetime desktop,
        StudioSettings settings)
    {
        var window = new MainWindow();
        var viewModel = new MainWindowViewModel(new DialogService(window), settings);
        window.DataContext = viewModel;
        desktop.MainWindow = window;
        // The view model is disposed when the desktop lifetime exits.
        desktop.Exit += (_, _) => viewModel.Dispose();

        // Set before the window opens, so an activation from this point on opens its file directly
        // rather than waiting in _pendingFile.
        _main = viewModel;
        window.Opened += async (_, _) =>
        {
            // A file handed over before the main window existed is opened now.
            if (_pendingFile is { } path)
            {
                // Cleared before the await so the same file is not opened twice.
                _pendingFile = null;
                await viewModel.OpenPathAsync(path).ConfigureAwait(true);
            }
            // The update check starts only after any pending file has been opened.
            await viewModel.CheckForUpdatesAsync().ConfigureAwait(true);
        };

        window.Show();
    }
}
