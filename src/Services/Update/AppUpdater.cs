using System;
using System.Threading;
using System.Threading.Tasks;

namespace ElreRo.Desktop.Services.Update;

/// <summary>
/// Checks the company site for a new version when the app opens and, when it finds one,
/// downloads it in the background so it will be ready the next time the employee restarts.
///
/// <para>
/// The check never throws to its caller: no network, a busy server, a corrupt download or an
/// install that is not a packaged one all end in a status, and the employee keeps working.
/// It never installs while the window is open, which is why the result is only "ready".
/// </para>
/// </summary>
public sealed class AppUpdater
{
    /// <summary>A ceiling on the check and the download.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(10);

    private readonly IUpdateClient _client;
    private readonly TimeSpan _timeout;
    /// <summary>
    /// 0 until the first RunOnceAsync call, then 1 for good.
    /// </summary>
    private int _started;

    public AppUpdater(IUpdateClient client, TimeSpan? timeout = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        // A null, zero or negative timeout falls back to DefaultTimeout, ten minutes.
        _timeout = timeout is { } configured && configured > TimeSpan.Zero
            ? configured
            : DefaultTimeout;
    }

    /// <summary>Where the check got to.</summary>
    public UpdateStatus Status { get; private set; }

    /// <summary>The version waiting to be installed, or the empty string.</summary>
    public string NewVersion { get; private set; } = string.Empty;

    public string StatusText => Status == UpdateStatus.ReadyOnRestart
        ? UpdateTexts.ReadyOnRestart(NewVersion)
        : string.Empty;

    /// <summary>Raised each time <see cref="Status"/> is set.</summary>
    public event EventHandler? StatusChanged;

    /// <summary>Performs the check at most once, however many times it is called.</summary>
    public async Task RunOnceAsync(CancellationToken cancellationToken = default)
    {
        // Atomic, so of two concurrent callers only one runs. The other returns at once, even
        // before the first has finished.
        if (Interlocked.Exchange(ref _started, 1) == 1)
        {
            return;
        }

        // Asked before anything else, in its own guard: a client that cannot say is treated as
        // one that is not installed.
        bool installed;
        try
        {
            installed = _client.IsInstalled;
        }
        catch
        {
            installed = false;
        }
        if (!installed)
        {
            Set(UpdateStatus.NotInstalled);
            return;
        }

        Set(UpdateStatus.Checking);

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One deadline covers both the check and the download together.
        limit.CancelAfter(_timeout);

        try
        {
            // After this await, Set and StatusChanged may run off the UI thread, so listeners must
            // marshal to the window themselves.
            var version = await _client.CheckAndDownloadAsync(limit.Token)
                .ConfigureAwait(false);

            if (string.IsNullOrWhiteSpace(version))
            {
                Set(UpdateStatus.UpToDate);
                return;
            }

            // Cleaning can leave an empty string. StatusText then shows the note without a version
            // number.
            NewVersion = UpdateTexts.CleanVersion(version);
            Set(UpdateStatus.ReadyOnRestart);
        }
        catch
        {
            // Unreachable, slow, or a bad file: the employee keeps working on this version and
            // will be offered the same update the next time they open the app.
            Set(UpdateStatus.Failed);
        }
    }

    private void Set(UpdateStatus status)
    {
        Status = status;
        // A failing listener must not break the check.
        try { StatusChanged?.Invoke(this, EventArgs.Empty); } catch { }
    }
}

/// <summary>The words the update check reports.</summary>
public static class UpdateTexts
{
    /// <summary>The title of the policy link.</summary>
    public const string PrivacyPolicy = "Privacy Policy";

    /// <summary>"Version 1.4.0", or nothing while the version is not known yet.</summary>
    public static string VersionLine(string version) =>
        string.IsNullOrWhiteSpace(version) ? string.Empty : "Version " + CleanVersion(version);

    /// <summary>The note once an update is waiting for the next start.</summary>
    public static string ReadyOnRestart(string? version) =>
        string.IsNullOrWhiteSpace(version)
            ? "Update ready: restart the app to apply it."
            : "Update " + CleanVersion(version) + " ready: restart the app to apply it.";

    /// <summary>
    /// A version that is safe to show: digits, letters, dot, dash and plus, nothing else, and at
    /// most 32 characters.
    /// </summary>
    public static string CleanVersion(string? version)
    {
        if (string.IsNullOrEmpty(version))
        {
            return string.Empty;
        }
        var buffer = new System.Text.StringBuilder(32);
        foreach (var ch in version)
        {
            // Stops at 32 kept characters. Dropped characters do not count toward the limit:
            // "1.4.0 (beta)" becomes "1.4.0beta".
            if (buffer.Length == 32)
            {
                break;
            }
            var safe = (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z')
                       || ch == '.' || ch == '-' || ch == '+';
            if (safe)
            {
                buffer.Append(ch);
            }
        }
        return buffer.ToString();
    }
}
