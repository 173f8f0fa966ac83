using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using ElreRo.Desktop.Guard;

namespace ElreRo.Desktop.Views;

/// <summary>
/// Blocks the app behind the remote-access screen whenever an active remote
/// session, remote control, or an incoming AnyDesk attempt is detected.
///
/// One switch acts per window: a window that sets it is wired up once, when the
/// switch turns on, and never unwired, so the guard outlives any single page.
///
/// When blocked, owned windows are closed, the window's content is replaced by
/// the countdown screen, and the window closes once the countdown runs out.
/// </summary>
public static class RemoteSessionLock
{
    /// <summary>
    /// Seconds the operator has to notice the warning and close the session
    /// before the app shuts itself down.
    /// </summary>
    public const int CloseDelaySeconds = 10;

    // WM_WTSSESSION_CHANGE.
    private const int WmWtsSessionChange = 0x02B1;

    // NOTIFY_FOR_THIS_SESSION: only changes to this session are reported.
    private const int NotifyForThisSession = 0;

    /// <summary>
    /// Only a change to true on a Window acts. Setting it false later leaves the guard wired, and
    /// setting it on any other element is ignored.
    /// </summary>
    public static readonly DependencyProperty IsOnProperty =
        DependencyProperty.RegisterAttached(
            "IsOn",
            typeof(bool),
            typeof(RemoteSessionLock),
            new PropertyMetadata(false, OnIsOnChanged));

    /// <summary>
    /// Private, so only Attach creates the per-window state. Its presence is what marks a window as
    /// already wired.
    /// </summary>
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached(
            "State",
            typeof(LockState),
            typeof(RemoteSessionLock));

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

    /// <summary>What the window's watcher has seen, for tests.</summary>
    public static RemoteSessionKind GetFound(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // A window that was never attached reports None, so it reads as not blocked.
        return window.GetValue(StateProperty) is LockState state
            ? state.Watch.Found
            : RemoteSessionKind.None;
    }

    public static bool IsBlocked(Window window) => GetFound(window) != RemoteSessionKind.None;

    /// <summary>
    /// Whether the window subscribed to session-change messages, for tests.
    /// </summary>
    public static bool IsListeningForSessionChanges(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        return window.GetValue(StateProperty) is LockState state && state.Listening;
    }

    /// <param name="probe">Reads the remote-access switches.</param>
    /// <param name="timers">Creates a timer; called once per timer the window needs.</param>
    public static void Attach(
        Window window,
        IRemoteSessionProbe probe,
        Func<IGuardTimer> timers)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(timers);

        // Idempotent: a window wired up twice would double-close and double-count.
        if (window.GetValue(StateProperty) is LockState)
        {
            return;
        }

        // Stored before Begin, so an Attach re-entered during Begin finds the state and returns.
        var state = new LockState(window, probe, timers);
        window.SetValue(StateProperty, state);
        state.Begin();
    }

    private static void OnIsOnChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is not Window window || e.NewValue is not true)
        {
            return;
        }

        Attach(
            window,
            new SystemRemoteSessionProbe(),
            () => new DispatcherGuardTimer(window.Dispatcher));
    }

    // Per-window state. Each window gets its own timers from the factory.
    private sealed class LockState
    {
        private readonly Window _window;
        private readonly Func<IGuardTimer> _timers;
        private CloseCountdown? _countdown;
        private HwndSource? _source;
        private nint _handle;
        private bool _registered;
        private bool _closed;

        public LockState(Window window, IRemoteSessionProbe probe, Func<IGuardTimer> timers)
        {
            _window = window;
            _timers = timers;
            // The watcher takes the first timer from the factory. Each block later takes another
            // one for its countdown.
            Watch = new RemoteSessionWatch(probe, timers());
        }

        public RemoteSessionWatch Watch { get; }

        public bool Listening => _registered;

        public void Begin()
        {
            // Subscribed before the handle check, so a window that already has a handle starts
            // watching at once.
            Watch.Blocked += OnBlocked;
            _window.Closed += OnClosed;

            // Zero means the HWND is not created yet. The hook and session registration must then
            // wait for SourceInitialized.
            var handle = new WindowInteropHelper(_window).Handle;
            if (handle != nint.Zero)
            {
                OnHandle();
                return;
            }

            _window.SourceInitialized += OnSourceInitialized;
        }

        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            // Unsubscribed first, so a second SourceInitialized cannot hook and register twice.
            _window.SourceInitialized -= OnSourceInitialized;
            OnHandle();
        }

        private void OnHandle()
        {
            // Kept so OnClosed unregisters the same handle that was registered here.
            _handle = new WindowInteropHelper(_window).Handle;
            try
            {
                _source = HwndSource.FromHwnd(_handle);
                _source?.AddHook(Hook);
                _registered = WTSRegisterSessionNotification(_handle, NotifyForThisSession);
            }
            catch (Exception)
            {
                // Polling alone still notices; the message is an acceleration,
                // not the mechanism, so failing to register is not fatal.
            }
            // Outside the try, so polling starts even when hooking or registration throws.
            Watch.Start();
        }

        private nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            if (msg != WmWtsSessionChange)
            {
                return nint.Zero;
            }

            // Left unhandled; the session change only triggers an immediate re-check.
            _window.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Send,
                new Action(() => Watch.CheckNow()));
            return nint.Zero;
        }

        private void OnBlocked(object? sender, RemoteSessionKind kind)
        {
            // A block raised after the window closed must not build a countdown or replace the
            // content.
            if (_closed)
            {
                return;
            }

            // Close the owned windows first. The content is about to be replaced,
            // but leaving them alive would leave their timers and subscriptions
            // running behind the warning.
            foreach (var owned in _window.OwnedWindows.OfType<Window>().ToList())
            {
                try
                {
                    owned.Close();
                }
                catch (InvalidOperationException)
                {
                    // Closing an owned window can fail while it is being shut
                    // down for another reason; closing this window is what
                    // actually ends the app.
                }
            }

            // A fresh timer from the factory, counting down CloseDelaySeconds.
            var countdown = new CloseCountdown(CloseDelaySeconds, _timers());
            _countdown = countdown;
            _window.Content = new RemoteBlockedView(kind, countdown);
            // Subscribed before Start, so an elapse raised at once still closes the window.
            countdown.Elapsed += (_, _) => CloseWindow();
            countdown.Start();
        }

        private void CloseWindow()
        {
            if (_closed)
            {
                return;
            }
            try
            {
                _window.Close();
            }
            catch (InvalidOperationException)
            {
                // Already closing - the countdown firing late against a window
                // that another path has just shut is not an error.
            }
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            // Set first, so a block or countdown arriving during teardown does nothing.
            _closed = true;
            _window.Closed -= OnClosed;
            // Also unhooked here: a window closed before its handle existed
            // must not register for session messages afterwards.
            _window.SourceInitialized -= OnSourceInitialized;

            // Nothing keeps polling or counting after the window is gone.
            Watch.Dispose();
            _countdown?.Dispose();

            try
            {
                _source?.RemoveHook(Hook);
                if (_registered)
                {
                    WTSUnRegisterSessionNotification(_handle);
                }
            }
            catch (Exception)
            {
                // Teardown against an already-destroyed handle is expected;
                // nothing left to release.
            }
            // Cleared even when unregistration threw, so Listening reports false after close.
            _registered = false;
        }
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSRegisterSessionNotification(nint hWnd, int dwFlags);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSUnRegisterSessionNotification(nint hWnd);
}
