/*
 * Decides whether the app is being used over a remote connection and drives the close sequence
 * that follows. RemoteSessionWatch polls an IRemoteSessionProbe every three seconds through an
 * IGuardTimer and maps each reading to a RemoteSessionKind with RemoteSessionRules. It latches the
 * first non-None result, stops the timer and raises Blocked once. CloseCountdown then counts whole
 * seconds down to Elapsed, and RemoteBlockTexts supplies the wording for each kind and for the
 * remaining time.
 */
using System;
using ElreRo.Desktop.Views;

namespace ElreRo.Desktop.Guard;

/// <summary>
/// Local describes an ordinary console session, which Evaluate maps to None.
/// </summary>
public readonly record struct RemoteSessionFacts(
    bool RemoteSessionMetric,
    int ClientProtocol,
    bool RemoteControlMetric,
    bool IncomingAnyDesk = false)
{
    public const int ProtocolUnknown = -1;
    public const int ProtocolConsole = 0;
    public const int ProtocolLegacy = 1;
    public const int ProtocolRdp = 2;

    public static RemoteSessionFacts Local => new(false, ProtocolConsole, false, false);
}

public static class RemoteSessionRules
{
    /// <summary>
    /// Checks run in priority order: remote control, then the remote-session metric, then any
    /// protocol above console, then incoming AnyDesk. So facts (false, 2, false, true) give
    /// RemoteSession, not IncomingAnyDesk, and ProtocolUnknown (-1) does not count as remote.
    /// </summary>
    public static RemoteSessionKind Evaluate(RemoteSessionFacts facts)
    {
        if (facts.RemoteControlMetric)
            return RemoteSessionKind.RemoteControl;
        if (facts.RemoteSessionMetric)
            return RemoteSessionKind.RemoteSession;
        if (facts.ClientProtocol > RemoteSessionFacts.ProtocolConsole)
            return RemoteSessionKind.RemoteSession;
        if (facts.IncomingAnyDesk)
            return RemoteSessionKind.IncomingAnyDesk;
        return RemoteSessionKind.None;
    }
}

public sealed class RemoteSessionWatch : IDisposable
{
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(3);

    private readonly IRemoteSessionProbe _probe;
    private readonly IGuardTimer _timer;
    private bool _disposed;

    public RemoteSessionWatch(IRemoteSessionProbe probe, IGuardTimer timer)
    {
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(timer);
        _probe = probe;
        _timer = timer;
    }

    public RemoteSessionKind Found { get; private set; } = RemoteSessionKind.None;

    public event EventHandler<RemoteSessionKind>? Blocked;

    public void Start()
    {
        // An immediate check lets a session that is already remote raise Blocked without waiting
        // one interval, and then no timer is started.
        if (CheckNow())
            return;

        if (_disposed)
            return;

        _timer.Start(Interval, () => CheckNow());
    }

    public bool CheckNow()
    {
        // Found latches: once set, later calls return true without probing or raising Blocked
        // again.
        if (Found != RemoteSessionKind.None)
            return true;
        if (_disposed)
            return false;

        RemoteSessionKind kind;
        try
        {
            // A throwing probe counts as no finding for this tick, and polling continues.
            kind = RemoteSessionRules.Evaluate(_probe.Read());
        }
        catch (Exception)
        {
            return false;
        }

        if (kind == RemoteSessionKind.None)
            return false;

        Found = kind;
        // Polling stops before Blocked is raised.
        _timer.Stop();
        Blocked?.Invoke(this, kind);
        return true;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _timer.Stop();
        _timer.Dispose();
    }
}

public sealed class CloseCountdown : IDisposable
{
    public static readonly TimeSpan Step = TimeSpan.FromSeconds(1);

    private readonly IGuardTimer _timer;
    private bool _elapsed;

    public CloseCountdown(int seconds, IGuardTimer timer)
    {
        ArgumentNullException.ThrowIfNull(timer);
        // Zero is allowed and makes Start finish at once.
        if (seconds < 0)
            throw new ArgumentOutOfRangeException(nameof(seconds));

        _timer = timer;
        SecondsLeft = seconds;
    }

    public int SecondsLeft { get; private set; }

    public event EventHandler? Changed;
    public event EventHandler? Elapsed;

    public void Start()
    {
        if (_elapsed)
            return;

        if (SecondsLeft == 0)
        {
            Finish();
            return;
        }

        // Each tick removes one second and Elapsed fires on the tick that reaches zero, so 3 gives
        // Changed at 2, 1 and 0, then Elapsed.
        _timer.Start(Step, Tick);
    }

    public void CloseNow()
    {
        if (_elapsed)
            return;

        // Jumps to zero and raises Changed so listeners see the final value before Elapsed.
        SecondsLeft = 0;
        Changed?.Invoke(this, EventArgs.Empty);
        Finish();
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Dispose();
    }

    private void Tick()
    {
        if (_elapsed)
            return;

        // Math.Max keeps the count from going below zero.
        SecondsLeft = Math.Max(0, SecondsLeft - 1);
        Changed?.Invoke(this, EventArgs.Empty);
        if (SecondsLeft == 0)
            Finish();
    }

    private void Finish()
    {
        // _elapsed makes Finish run once, whether reached from Tick, Start or CloseNow.
        if (_elapsed)
            return;

        _elapsed = true;
        _timer.Stop();
        Elapsed?.Invoke(this, EventArgs.Empty);
    }
}

public static class RemoteBlockTexts
{
    public const string Title = "Remote session detected";

    public const string RemoteSession =
        "ELRERO does not run in a Remote Desktop session. " +
        "Open it directly on the PC, without a remote connection.";

    public const string RemoteControl =
        "This Windows session is being watched or controlled from another computer. " +
        "ELRERO does not run while the session is shared.";

    public const string IncomingAnyDesk =
        "Someone is connected to this PC with AnyDesk. " +
        "ELRERO does not run while this PC is controlled from another computer. " +
        "End the AnyDesk session, then open the app again.";

    public const string StaysSignedIn =
        "You stay signed in: open the app again directly on the PC.";

    public const string CloseNow = "Close now";

    /// <summary>
    /// Every kind other than RemoteControl and IncomingAnyDesk, None included, gets the Remote
    /// Desktop text.
    /// </summary>
    public static string Message(RemoteSessionKind kind) => kind switch
    {
        RemoteSessionKind.RemoteControl => RemoteControl,
        RemoteSessionKind.IncomingAnyDesk => IncomingAnyDesk,
        _ => RemoteSession,
    };

    /// <summary>
    /// For example 5 gives "The app closes in 5 s.", while zero or a negative value gives
    /// "Closing...".
    /// </summary>
    public static string Countdown(int secondsLeft) =>
        secondsLeft > 0 ? $"The app closes in {secondsLeft} s." : "Closing...";
}
