using System.Windows;

namespace ElreRo.Desktop.Views;

/// <summary>
/// The placement a window should take in the screen area it is about to occupy.
///
/// Plain data, so the arithmetic can be tested without a live window.
/// </summary>
public readonly record struct WindowPlacement(
    double Left,
    double Top,
    double Width,
    double Height,
    double MinWidth,
    double MinHeight,
    bool Maximized);

/// <summary>
/// Fits the main window to the screen area it is opened on, so that on a
/// small, high-DPI or remote display its toolbar and footer stay reachable.
///
/// A pure function over the rectangle rather than the window, so the
/// arithmetic is tested without constructing a Window. It works in the
/// window's own units, and the caller must hand in area and preferred size in
/// the same coordinate space.
/// </summary>
public static class WindowFit
{
    /// <param name="workArea">
    /// Usable screen area, in the window's own coordinate space - excluding
    /// the taskbar and other app bars. Empty means the caller has no real
    /// answer, so nothing is returned and the window keeps its own sizing.
    /// </param>
    /// <param name="preferred">The size the window would like.</param>
    /// <param name="minimum">The floor the window is allowed.</param>
    /// <returns>
    /// The placement to apply, or null when the inputs cannot support one.
    /// </returns>
    public static WindowPlacement? Fit(Rect workArea, Size preferred, Size minimum)
    {
        // Null rather than a guess. An empty, NaN or infinite value anywhere leaves the window as
        // it is.
        if (!IsUsable(workArea) || !IsUsable(preferred) || !IsUsableMinimum(minimum))
        {
            return null;
        }

        // The window must never be larger than the screen. The floor follows
        // the screen down too: it exists to stop the content from breaking,
        // not to push the window off its own monitor.
        var minWidth = Math.Min(minimum.Width, workArea.Width);
        var minHeight = Math.Min(minimum.Height, workArea.Height);

        // Grow to the floor, then cap at the area.
        var width = Math.Min(Math.Max(preferred.Width, minWidth), workArea.Width);
        // Example: in a 1280x720 area, preferred 1400x900 with minimum 800x600 gives 1280x720. In
        // a 1920x1080 area, preferred 600x400 gives 800x600.
        var height = Math.Min(Math.Max(preferred.Height, minHeight), workArea.Height);

        // Centred by hand in the given area rather than with
        // WindowStartupLocation.CenterScreen. Floor rather than round, so the
        // window is never placed off the leading edge by half a unit.
        var left = workArea.Left + Math.Floor((workArea.Width - width) / 2);
        // Example: area left 0, width 1280 and window width 1000 give left 140. A width of 1001
        // gives floor(139.5) = 139.
        var top = workArea.Top + Math.Floor((workArea.Height - height) / 2);

        // If the preferred size does not fit in either direction, the window
        // opens maximized so its caption and controls stay reachable.
        var clipped = preferred.Width > workArea.Width || preferred.Height > workArea.Height;

        // Maximized follows the preferred size, not the capped one. A window raised only to its
        // floor therefore never maximizes.
        return new WindowPlacement(left, top, width, height, minWidth, minHeight, clipped);
    }

    /// <summary>The one place this unit touches a live window.</summary>
    public static bool Apply(Window window, Rect workArea)
    {
        ArgumentNullException.ThrowIfNull(window);

        // Width and Height are NaN for an auto-sized window; no placement then
        // comes back and the window keeps its own sizing.
        var placement = Fit(
            workArea,
            new Size(window.Width, window.Height),
            new Size(window.MinWidth, window.MinHeight));

        if (placement is not { } fit)
        {
            return false;
        }

        // Floors first, so the size set below is not clamped by the old ones.
        window.MinWidth = fit.MinWidth;
        // Both floors are at most the area, so the capped size below never falls under them.
        window.MinHeight = fit.MinHeight;

        // Manual, set before Left/Top so the position below is used as given.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = fit.Left;
        window.Top = fit.Top;
        window.Width = fit.Width;
        window.Height = fit.Height;
        // Normal is set explicitly, so a previously maximized window is restored when the new size
        // fits.
        window.WindowState = fit.Maximized ? WindowState.Maximized : WindowState.Normal;

        return true;
    }

    private static bool IsUsable(Rect area) =>
        !area.IsEmpty && IsFinite(area.Left) && IsFinite(area.Top) && IsUsable(area.Size);

    private static bool IsUsable(Size size) =>
        !size.IsEmpty && IsFinite(size.Width) && IsFinite(size.Height)
        && size.Width > 0 && size.Height > 0;

    // Unlike the area and the preferred size, a zero minimum is a legal floor.
    private static bool IsUsableMinimum(Size size) =>
        !size.IsEmpty && IsFinite(size.Width) && IsFinite(size.Height);

    private static bool IsFinite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);
}
