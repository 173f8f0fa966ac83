using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using ElreRo.Desktop.Guard;

namespace ElreRo.Desktop.Views;

/// <summary>
/// Reads the real session state from Windows. Each switch is read separately so
/// a failure to read one cannot suppress the others.
/// </summary>
public sealed class SystemRemoteSessionProbe : IRemoteSessionProbe
{
    // From winuser.h.
    private const int SmRemoteSession = 0x1000;
    /// <summary>
    /// Each metric counts as on when the call returns any nonzero value.
    /// </summary>
    private const int SmRemoteControl = 0x2001;

    // From wtsapi32.h: WTS_INFO_CLASS.WTSClientProtocolType, and the sentinel
    // that means "this session" rather than an explicit session id.
    private const int WtsClientProtocolType = 16;
    /// <summary>
    /// The session sentinel is passed together with the zero server handle, which selects the local
    /// server.
    /// </summary>
    private const uint WtsCurrentSession = 0xFFFFFFFF;

    private readonly Func<string, IReadOnlyList<ProcessEntry>> _processes;

    public SystemRemoteSessionProbe()
        : this(SystemProcessList.Read)
    {
    }

    /// <param name="processes">
    /// Lists the processes with a given image name. The injected form is what
    /// keeps the AnyDesk input unit-tested without a real AnyDesk.
    /// </param>
    public SystemRemoteSessionProbe(Func<string, IReadOnlyList<ProcessEntry>> processes)
    {
        ArgumentNullException.ThrowIfNull(processes);
        _processes = processes;
    }

    /// <summary>
    /// Four independent reads. Each one catches its own failure, so one faulting switch cannot mask
    /// another.
    /// </summary>
    public RemoteSessionFacts Read() => new(
        RemoteSessionMetric: Metric(SmRemoteSession),
        ClientProtocol: ClientProtocol(),
        RemoteControlMetric: Metric(SmRemoteControl),
        IncomingAnyDesk: IncomingAnyDesk());

    /// <summary>
    /// Raw Win32 - no UI thread needed.
    /// https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-getsystemmetrics
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    /// <summary>
    /// Raw WTSAPI (wtsapi32.dll) for the session protocol.
    /// https://learn.microsoft.com/en-gb/windows/win32/api/wtsapi32/nf-wtsapi32-wtsquerysessioninformationw
    /// </summary>
    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(
        nint hServer,
        uint sessionId,
        int wtsInfoClass,
        out nint ppBuffer,
        out uint pBytesReturned);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint pMemory);

    /// <summary>
    /// Reads WTSQuerySessionInformationW(WTS_CURRENT_SERVER_HANDLE, WTS_CURRENT_SESSION,
    /// WTSClientProtocolType, ...). The buffer is a USHORT. Any failure reads as -1.
    /// </summary>
    private static int ClientProtocol()
    {
        try
        {
            if (!WTSQuerySessionInformation(
                    nint.Zero,
                    WtsCurrentSession,
                    WtsClientProtocolType,
                    out var buffer,
                    out var returned))
            {
                return -1;
            }

            try
            {
                // A missing buffer, or one shorter than two bytes, is not a protocol value. It
                // reads as -1, which no USHORT (0..65535) can produce.
                return buffer == nint.Zero || returned < sizeof(ushort)
                    ? -1
                    : (ushort)Marshal.ReadInt16(buffer);
            }
            finally
            {
                // Freed on every path once the query succeeded, including when the value is
                // rejected.
                if (buffer != nint.Zero)
                {
                    WTSFreeMemory(buffer);
                }
            }
        }
        catch (Exception)
        {
            return -1;
        }
    }

    /// <summary>
    /// Every failure here is "not open" rather than an escape: a faulted probe
    /// must never become a false block with no AnyDesk in sight.
    /// </summary>
    private bool IncomingAnyDesk()
    {
        try
        {
            int session;
            // Disposed at once; only the session id is needed from it.
            using (var current = Process.GetCurrentProcess())
            {
                session = current.SessionId;
            }

            // The current session id goes to the rule together with the listed processes.
            return IncomingAnyDeskRule.IsOpen(_processes("AnyDesk.exe"), session);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool Metric(int index)
    {
        try
        {
            return GetSystemMetrics(index) != 0;
        }
        catch (Exception)
        {
            // A missing or failing switch must read as off, never as on.
            return false;
        }
    }
}

/// <summary>
/// Dispatcher implementation of the guard timer, ticking at Normal priority.
/// </summary>
public sealed class DispatcherGuardTimer : IGuardTimer
{
    private readonly Dispatcher _dispatcher;
    private DispatcherTimer? _timer;

    public DispatcherGuardTimer(Dispatcher dispatcher)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        _dispatcher = dispatcher;
    }

    public void Start(TimeSpan interval, Action tick)
    {
        ArgumentNullException.ThrowIfNull(tick);
        // Any earlier timer is stopped first, so calling Start twice never leaves two timers
        // ticking.
        Stop();

        // Bound to the given dispatcher, so ticks run on that dispatcher's thread.
        var timer = new DispatcherTimer(DispatcherPriority.Normal, _dispatcher) { Interval = interval };
        timer.Tick += (_, _) => tick();
        _timer = timer;
        timer.Start();
    }

    public void Stop()
    {
        _timer?.Stop();
        // Cleared so that Stop and Dispose can be called any number of times.
        _timer = null;
    }

    public void Dispose() => Stop();
}
