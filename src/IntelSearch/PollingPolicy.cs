using System;
using System.Threading;
using System.Threading.Tasks;

namespace ElreRo.Desktop.IntelSearch;

/// <summary>
/// Pauses between two polls of one search.
/// <para>
/// This is a seam rather than a direct <c>Task.Delay</c> call so that the polling loop can
/// run in tests without really waiting, and so a UI thread never blocks on the timer. The
/// real implementation is <see cref="TaskPollDelay"/>.
/// </para>
/// </summary>
public interface IPollDelay
{
    /// <summary>Wait for <paramref name="interval"/>, or for cancellation first.</summary>
    Task DelayAsync(TimeSpan interval, CancellationToken cancellationToken);
}

/// <summary>Production pause, built on <see cref="Task.Delay(TimeSpan, CancellationToken)"/>.</summary>
public sealed class TaskPollDelay : IPollDelay
{
    /// <inheritdoc />
    public Task DelayAsync(TimeSpan interval, CancellationToken cancellationToken) => Task.Delay(interval, cancellationToken);
}

/// <summary>
/// How often a search is asked for its status, and when to stop asking.
/// <para>
/// Pure numbers and no timers: the polling loop asks this type how long to wait and the
/// delay does the waiting. Every member is validated here, so a negative value never
/// reaches <see cref="Task.Delay(TimeSpan)"/>.
/// </para>
/// </summary>
/// <param name="initialInterval">Pause before the first status question; must be positive.</param>
/// <param name="maxInterval">Longest pause allowed, after backoff has been applied; at least <paramref name="initialInterval"/>.</param>
/// <param name="backoff">Multiplier applied to each successive pause; at least 1 (no slowdown).</param>
/// <param name="maxWait">Overall time allowed before giving up; at least <paramref name="initialInterval"/>.</param>
/// <param name="maxTransientErrors">How many transient errors are tolerated, from 0 to 20.</param>
public sealed class PollingPolicy
{
    public PollingPolicy(TimeSpan initialInterval, TimeSpan maxInterval, double backoff, TimeSpan maxWait, int maxTransientErrors)
    {
        if (initialInterval <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(initialInterval));
        if (maxInterval < initialInterval)
            throw new ArgumentOutOfRangeException(nameof(maxInterval));
        // NaN slips past a plain < comparison, so it is rejected on its own; infinity would make
        // every pause after the first hit the ceiling.
        if (double.IsNaN(backoff) || double.IsInfinity(backoff) || backoff < 1)
            throw new ArgumentOutOfRangeException(nameof(backoff));
        if (maxWait < initialInterval)
            throw new ArgumentOutOfRangeException(nameof(maxWait));
        // The range is checked here, so zero means the first transient error already ends the
        // search.
        if (maxTransientErrors < 0 || maxTransientErrors > 20)
            throw new ArgumentOutOfRangeException(nameof(maxTransientErrors));

        InitialInterval = initialInterval;
        MaxInterval = maxInterval;
        Backoff = backoff;
        MaxWait = maxWait;
        MaxTransientErrors = maxTransientErrors;
    }

    /// <summary>Pause before the first poll.</summary>
    public TimeSpan InitialInterval { get; }

    /// <summary>Longest pause; later pauses never grow past this.</summary>
    public TimeSpan MaxInterval { get; }

    /// <summary>Multiplier applied to each successive pause, at least 1.</summary>
    public double Backoff { get; }

    /// <summary>Overall wall-clock budget before giving up.</summary>
    public TimeSpan MaxWait { get; }

    /// <summary>Transient errors tolerated before the search fails.</summary>
    public int MaxTransientErrors { get; }

    /// <summary>
    /// Pause before polling number <paramref name="pollIndex"/> (0 is the first). Grows by
    /// <see cref="Backoff"/> each step and never exceeds <see cref="MaxInterval"/>. A value
    /// large enough to overflow or become infinite is treated as the ceiling too, so a long
    /// backoff chain can never throw.
    /// </summary>
    public TimeSpan IntervalFor(int pollIndex)
    {
        if (pollIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(pollIndex));

        // The exponent is capped at 60 so that a very large poll index cannot make the power grow
        // without bound. Math.Pow never throws, and any overflow is caught by the ceiling check
        // below.
        var factor = Math.Pow(Backoff, Math.Min(pollIndex, 60));
        var ticks = InitialInterval.Ticks * factor;
        // The check uses >= on a double, so both Infinity and values past long.MaxValue return
        // MaxInterval before the cast to long. For Provisional: 2 s, 3 s, 4.5 s, 6.75 s, then 8 s
        // from then on.
        if (ticks >= MaxInterval.Ticks)
            return MaxInterval;
        // The cast truncates fractions of a tick, so the result is never longer than the exact
        // product.
        return TimeSpan.FromTicks((long)ticks);
    }

    /// <summary>
    /// Provisional schedule: start at 2 seconds, grow by half each time up to 8 seconds,
    /// and give up after 90 seconds or three transient errors.
    /// </summary>
    public static PollingPolicy Provisional { get; } = new PollingPolicy(
        initialInterval: TimeSpan.FromSeconds(2),
        maxInterval: TimeSpan.FromSeconds(8),
        backoff: 1.5,
        maxWait: TimeSpan.FromSeconds(90),
        maxTransientErrors: 3);

    /// <summary>Quick schedule for the offline demo, which is not really waiting on anything.</summary>
    public static PollingPolicy Demo { get; } = new PollingPolicy(
        initialInterval: TimeSpan.FromMilliseconds(700),
        maxInterval: TimeSpan.FromMilliseconds(700),
        backoff: 1,
        maxWait: TimeSpan.FromSeconds(30),
        maxTransientErrors: 1);
}
