using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;

namespace ElreRo.Desktop.Services.Update;

/// <summary>
/// The Velopack implementation of <see cref="IUpdateClient"/>, reading the company's own hosting.
///
/// <para>
/// Velopack downloads a release and lets the app replace its own files the next time it starts.
/// </para>
///
/// <para>
/// <b>A redirect is refused, not followed.</b> The feed is hosted by the company, so nothing is
/// gained by sending the connection anywhere else. A refused 30x is a clean failure.
/// </para>
/// </summary>
public sealed class VelopackUpdateClient : IUpdateClient
{
    private readonly UpdateManager? _manager;

    /// <param name="feedUrl">
    /// Must pass <see cref="AppLinks.IsAllowedFeed"/>: an https folder on the company site.
    /// </param>
    public VelopackUpdateClient(string feedUrl)
    {
        // Validated before any Velopack object is built, so a bad URL throws rather than quietly
        // disabling updates.
        if (!AppLinks.IsAllowedFeed(feedUrl))
        {
            throw new ArgumentException(
                "The update feed must be an HTTPS folder on the company site.",
                nameof(feedUrl));
        }

        try
        {
            var source = new SimpleWebSource(
                feedUrl,
                new NoRedirectDownloader());
            // Downgrades refused: an older release is never installed over this one.
            _manager = new UpdateManager(source, new UpdateOptions { AllowVersionDowngrade = false });
        }
        catch
        {
            // When the app is not an installed build (running from source, a portable copy, a
            // damaged install) this client cannot release, so the updater is off rather than
            // failing.
            _manager = null;
        }
    }

    public bool IsInstalled => _manager?.IsInstalled == true;

    public string CurrentVersion => _manager?.CurrentVersion?.ToString() ?? string.Empty;

    public async Task<string?> CheckAndDownloadAsync(CancellationToken cancellationToken)
    {
        // When there is no manager or no installed build, the client reports no update instead of
        // failing.
        if (_manager is null || !_manager.IsInstalled)
        {
            return null;
        }

        // A release downloaded earlier and never applied: the employee still needs to be told
        // one is waiting, and it needs no second download.
        var pending = _manager.UpdatePendingRestart;
        // Returned before any network call, so a pending release is reported even when offline.
        if (pending is not null)
        {
            return pending.Version?.ToString();
        }

        var info = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
        if (info is null)
        {
            return null; // Already current.
        }

        // CheckForUpdatesAsync is not given the token, so cancellation is only observed from this
        // point on and during the download.
        cancellationToken.ThrowIfCancellationRequested();
        await _manager.DownloadUpdatesAsync(info, cancelToken: cancellationToken).ConfigureAwait(false);
        // The version string may be null here. AppUpdater then treats the result as up to date.
        return info.TargetFullRelease.Version?.ToString();
    }

    /// <summary>
    /// Velopack's downloads with redirects switched off: a 30x is not "the file", it is "go
    /// somewhere else".
    /// </summary>
    private sealed class NoRedirectDownloader : HttpClientFileDownloader
    {
        protected override HttpClientHandler CreateHttpClientHandler()
        {
            var handler = base.CreateHttpClientHandler();
            // A 30x then comes back as the response itself, not as the redirected file.
            handler.AllowAutoRedirect = false;
            return handler;
        }
    }
}
