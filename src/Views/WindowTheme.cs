using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace ElreRo.Desktop.Views;

/// <summary>
/// What DwmSetWindowAttribute accepted, for tests and diagnostics.
///
/// Each call is best-effort and failing is never an error, so each attribute
/// is reported on its own.
/// </summary>
public readonly record struct TitleBarOutcome(bool DarkMode, bool CaptionColor, bool TextColor);

/// <summary>
/// Gives the main window a dark title bar in the shell's colours, switched on
/// by an attached property rather than code behind.
/// </summary>
public static class WindowTheme
{
    /// <summary>
    /// Used whenever the window background is not a solid colour brush.
    /// </summary>
    private static readonly Color FallbackCaption = Color.FromRgb(0x0B, 0x0B, 0x0D);
    /// <summary>
    /// Used whenever no TextColor resource resolves to a Color.
    /// </summary>
    private static readonly Color FallbackText = Color.FromRgb(0xF4, 0xF4, 0xEF);

    // DWMWA is a platform enum. The 19 value is what shipped before 20H1
    // documented 20.
    //
    // https://learn.microsoft.com/en-us/windows/win32/api/dwmapi/ne-dwmapi-dwmwindowattribute
    private const int UseImmersiveDarkModeBefore20H1 = 19;
    /// <summary>
    /// Tried first. The older value is sent only when this one is refused.
    /// </summary>
    private const int UseImmersiveDarkMode = 20;
    private const int CaptionColorAttribute = 35;
    private const int TextColorAttribute = 36;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        nint windowHandle, int attribute, ref int value, int valueSize);

    public static readonly DependencyProperty DarkTitleBarProperty =
        DependencyProperty.RegisterAttached(
            "DarkTitleBar",
            typeof(bool),
            typeof(WindowTheme),
            new PropertyMetadata(false, OnDarkTitleBarChanged));

    public static bool GetDarkTitleBar(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (bool)element.GetValue(DarkTitleBarProperty);
    }

    public static void SetDarkTitleBar(DependencyObject element, bool value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(DarkTitleBarProperty, value);
    }

    /// <summary>
    /// COLORREF is BGR with red in the low byte.
    /// </summary>
    public static int ToColorRef(Color color) => color.R | (color.G << 8) | (color.B << 16);

    /// <summary>
    /// Taken from Window.Background rather than a literal so the caption cannot
    /// drift from it by hand.
    /// </summary>
    public static Color CaptionColorOf(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        return window.Background is SolidColorBrush brush
            ? brush.Color
            : FallbackCaption;
    }

    public static Color TextColorOf(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // A brush stored under the same key is not a Color and falls back too.
        return window.TryFindResource("TextColor") is Color color ? color : FallbackText;
    }

    /// <param name="windowHandle">The HWND. Zero is a no-op outcome.</param>
    public static TitleBarOutcome Apply(nint windowHandle, Color caption, Color text)
    {
        if (windowHandle == nint.Zero)
        {
            // All three flags false: nothing was attempted.
            return default;
        }

        // Dark mode keeps the min/max/close buttons visible against the dark
        // caption. Like the caption itself this only takes effect where the
        // attribute is supported.
        var dark = SetAttribute(windowHandle, UseImmersiveDarkMode, 1)
                || SetAttribute(windowHandle, UseImmersiveDarkModeBefore20H1, 1);

        // Caption and text are set whether or not dark mode was accepted. Example: caption
        // 0B,0B,0D (R,G,B) goes out as COLORREF 0x0D0B0B.
        var captionSet = SetAttribute(windowHandle, CaptionColorAttribute, ToColorRef(caption));
        var textSet = SetAttribute(windowHandle, TextColorAttribute, ToColorRef(text));

        return new TitleBarOutcome(dark, captionSet, textSet);
    }

    private static void OnDarkTitleBarChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        // Turning the property false later does not restore the system title bar.
        if (element is not Window window || e.NewValue is not true)
        {
            return;
        }

        try
        {
            // Zero means the window is not created yet.
            var handle = new WindowInteropHelper(window).Handle;
            if (handle != nint.Zero)
            {
                ApplyTo(window);
                return;
            }

            // No handle until the window is created; apply once it is.
            EventHandler? onCreated = null;
            onCreated = (_, _) =>
            {
                // Removed first, so the colours are applied once per subscription.
                window.SourceInitialized -= onCreated;
                ApplyTo(window);
            };
            window.SourceInitialized += onCreated;
        }
        catch (Exception)
        {
            // Cosmetic. Failing leaves the system title bar.
        }
    }

    private static void ApplyTo(Window window)
    {
        try
        {
            // The handle is read again here because it exists only once the source is initialized.
            _ = Apply(
                new WindowInteropHelper(window).Handle,
                CaptionColorOf(window),
                TextColorOf(window));
        }
        catch (Exception)
        {
        }
    }

    private static bool SetAttribute(nint windowHandle, int attribute, int value)
    {
        try
        {
            // The result is an HRESULT. Only zero (S_OK) counts as accepted; every other code
            // reads as refused.
            return DwmSetWindowAttribute(windowHandle, attribute, ref value, sizeof(int)) == 0;
        }
        catch (DllNotFoundException)
        {
            // Not Windows.
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            // A dwmapi without this entry point. Losing it has to cost the app nothing.
            return false;
        }
    }
}
