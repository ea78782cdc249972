/*
 * Keeps a window's size and minimum size within the working area of the primary screen, so a
 * dialog laid out for a large monitor still opens whole on a small one.
 */
using Avalonia.Controls;

namespace TalleLin.Studio.Views;

public static class WindowFit
{
    /// <summary>Clamps Width, Height, MinWidth and MinHeight to the screen's working area.</summary>
    public static void FitToScreen(Window window)
    {
        if (window.Screens.Primary is not { } screen)
            return;

        // The working area is in device pixels; window sizes are in device-independent ones.
        var area = screen.WorkingArea.Size.ToSize(screen.Scaling);
        window.MinWidth = Math.Min(window.MinWidth, area.Width);
        window.MinHeight = Math.Min(window.MinHeight, area.Height);
        // An unset (NaN) size stays unset: the window sizes to its content.
        if (window.Width > area.Width)
            window.Width = area.Width;
        if (window.Height > area.Height)
            window.Height = area.Height;
    }
}
