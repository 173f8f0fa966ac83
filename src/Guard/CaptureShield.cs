/*
 * Lets XAML or code mark a WPF Window so Windows keeps its contents out of screen captures, and
 * records which level of protection the OS accepted. Setting the IsOn attached property runs
 * OnIsOnChanged. That handler applies display affinity at once, or, when the window has no native
 * handle yet, waits for SourceInitialized and applies it there. Apply writes the outcome into the
 * read-only Protection property, so callers read GetProtection rather than asking the OS, while
 * CurrentAffinity reads the live value directly.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ElreRo.Desktop.Guard;

public static class CaptureShield
{
    /// <summary>
    /// Display-affinity values passed to SetWindowDisplayAffinity; Protect tries
    /// WdaExcludeFromCapture first and falls back to WdaMonitor.
    /// </summary>
    public const uint WdaNone = 0x0;
    public const uint WdaMonitor = 0x1;
    public const uint WdaExcludeFromCapture = 0x11;

    public static readonly DependencyProperty IsOnProperty =
        DependencyProperty.RegisterAttached(
            "IsOn",
            typeof(bool),
            typeof(CaptureShield),
            new PropertyMetadata(false, OnIsOnChanged));

    /// <summary>
    /// The key is private so only Apply can write Protection; outside code sees the public
    /// ProtectionProperty as read-only.
    /// </summary>
    private static readonly DependencyPropertyKey ProtectionPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly(
            "Protection",
            typeof(CaptureProtection),
            typeof(CaptureShield),
            new PropertyMetadata(CaptureProtection.None));

    public static readonly DependencyProperty ProtectionProperty = ProtectionPropertyKey.DependencyProperty;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(nint hWnd, uint dwAffinity);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowDisplayAffinity(nint hWnd, out uint pdwAffinity);

    public static bool GetIsOn(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (bool)element.GetValue(IsOnProperty);
    }

    public static void SetIsOn(DependencyObject element, bool value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(IsOnProperty, value);
    }

    public static CaptureProtection GetProtection(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (CaptureProtection)element.GetValue(ProtectionProperty);
    }

    /// <summary>
    /// Returns the strongest level the OS accepted, exclusion first and then monitor; a zero
    /// handle, two refused calls or a thrown interop error all yield None rather than an exception.
    /// </summary>
    public static CaptureProtection Protect(nint handle)
    {
        if (handle == IntPtr.Zero)
            return CaptureProtection.None;

        try
        {
            if (SetWindowDisplayAffinity(handle, WdaExcludeFromCapture))
                return CaptureProtection.ExcludeFromCapture;

            if (SetWindowDisplayAffinity(handle, WdaMonitor))
                return CaptureProtection.Monitor;
        }
        catch (Exception)
        {
        }

        return CaptureProtection.None;
    }

    public static uint CurrentAffinity(nint handle)
    {
        if (handle == IntPtr.Zero)
            return WdaNone;

        try
        {
            return GetWindowDisplayAffinity(handle, out var affinity) ? affinity : WdaNone;
        }
        catch (Exception)
        {
            return WdaNone;
        }
    }

    private static void OnIsOnChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not Window window)
            return;

        // Detaching first keeps repeated toggles before the handle exists from stacking handlers;
        // removing a handler that was never added does nothing.
        window.SourceInitialized -= OnSourceInitialized;

        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero)
        {
            // Only turning on needs the deferred path; turning off with no handle leaves
            // Protection at its default None.
            if ((bool)e.NewValue)
                window.SourceInitialized += OnSourceInitialized;
            return;
        }

        Apply(window, handle, (bool)e.NewValue);
    }

    private static void OnSourceInitialized(object? sender, EventArgs e)
    {
        if (sender is not Window window)
            return;

        // One-shot subscription, so later SourceInitialized events on the same window do not
        // reapply.
        window.SourceInitialized -= OnSourceInitialized;

        // Checks IsOn again at the moment the event fires, so a window that is no longer switched
        // on is not protected.
        if (!GetIsOn(window))
            return;

        var handle = new WindowInteropHelper(window).Handle;

        Apply(window, handle, true);
    }

    private static void Apply(Window window, nint handle, bool on)
    {
        if (on)
        {
            window.SetValue(ProtectionPropertyKey, Protect(handle));
        }
        else
        {
            try
            {
                // A failed reset is ignored and Protection is still reported as None.
                SetWindowDisplayAffinity(handle, WdaNone);
            }
            catch (Exception)
            {
            }

            window.SetValue(ProtectionPropertyKey, CaptureProtection.None);
        }
    }
}
