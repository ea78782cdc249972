/*
 * The borderless window shown while the Studio starts: the logo and name fade in, stay a moment,
 * and PlayAsync then returns so App can put the main window in its place.
 */
using Avalonia.Controls;

namespace TalleLin.Studio.Views;

public sealed partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
    }

    /// <summary>Plays the intro: a fade-in of the logo, then a short hold.</summary>
    public async Task PlayAsync()
    {
        // The opacity transition in the markup turns this into the fade.
        Intro.Opacity = 1;
        await Task.Delay(TimeSpan.FromSeconds(1.6)).ConfigureAwait(true);
    }
}
