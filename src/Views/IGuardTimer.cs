using System;

namespace ElreRo.Desktop.Views;

/// <summary>
/// A timer that calls back at a fixed interval until stopped.
/// </summary>
public interface IGuardTimer : IDisposable
{
    /// <summary>
    /// Tick runs at each interval until Stop is called or the timer is disposed.
    /// </summary>
    void Start(TimeSpan interval, Action tick);

    void Stop();
}
