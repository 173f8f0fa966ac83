using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElreRo.Desktop.Services.Persistence;

/// <summary>
/// Persistent session vault: the auth-token session survives restarts. Revocation
/// markers are recorded and checked through the <see cref="IRevocationMarkerChannel"/>
/// channels (for example <see cref="FileMarkerChannel"/> and
/// <see cref="RegistryMarkerChannel"/>). The revocation marker is the primary carrier
/// and outlives the session file.
/// </summary>
public sealed class SessionVault
{
    /// <summary>
    /// Markers younger than 24 hours are kept; e.g. pruning at 12:00 removes those stamped before
    /// 12:00 the previous day.
    /// </summary>
    private static readonly TimeSpan MarkerRetention = TimeSpan.FromHours(24);

    private readonly ISessionFile _file;
    private readonly ISecretProtector _protector;
    private readonly IReadOnlyList<IRevocationMarkerChannel> _markers;
    private readonly Func<DateTimeOffset> _clock;
    private bool _processBlocked;

    public SessionVault(
        ISessionFile file,
        ISecretProtector protector,
        IReadOnlyList<IRevocationMarkerChannel> markers,
        Func<DateTimeOffset>? clock = null)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(protector);
        ArgumentNullException.ThrowIfNull(markers);
        // With no channel, a logout that cannot delete the file could never record revocation.
        if (markers.Count == 0)
        {
            throw new ArgumentException(
                "At least one revocation marker channel is required.", nameof(markers));
        }
        _file = file;
        _protector = protector;
        _markers = markers;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>True after a termination could not confirm removal of the session
    /// file: a process-local block preventing reload into authenticated state.
    /// Clears on a fresh Save.</summary>
    public bool IsProcessBlocked => _processBlocked;

    /// <summary>
    /// DPAPI-protect then atomically write the session. Storage failures are
    /// reported in the result rather than thrown.
    /// </summary>
    public StoreResult Save(string token, string firstName)
    {
        if (string.IsNullOrEmpty(token))
            throw new ArgumentException("Token is required.", nameof(token));
        byte[] cipher;
        try
        {
            byte[] plain = JsonSerializer.SerializeToUtf8Bytes(
                new SessionPayload(token, firstName));
            cipher = _protector.Protect(plain);
        }
        catch (Exception ex)
        {
            return StoreResult.Fail(Classify(ex), ex.GetType().Name);
        }

        try
        {
            _file.WriteAllBytesAtomic(cipher);
        }
        catch (Exception ex)
        {
            return StoreResult.Fail(Classify(ex), ex.GetType().Name);
        }

        // Cleared only after the write succeeds, so a failed save leaves an earlier block in
        // force.
        _processBlocked = false; // fresh, durably-stored session supersedes the block
        // Runs after a successful write only, so a failed save does no housekeeping.
        PruneMarkers();
        return StoreResult.Success;
    }

    /// <summary>
    /// Read → unprotect → classify. Revocation markers are
    /// always evaluated before any token is returned; findings are
    /// strictly negative-only (blocking). Never throws.
    /// </summary>
    public LoadResult Load()
    {
        // Checked before touching storage, so a blocked process never reads the file again.
        if (_processBlocked)
        {
            return LoadResult.Blocked();
        }
        byte[] cipher;
        try
        {
            cipher = _file.ReadAllBytes();
        }
        catch (FileNotFoundException)
        {
            return LoadResult.NoSession();
        }
        catch (DirectoryNotFoundException)
        {
            return LoadResult.NoSession();
        }
        catch (Exception ex)
        {
            return LoadResult.Failed(Classify(ex), ex.GetType().Name);
        }

        SessionPayload? payload;
        try
        {
            byte[] plain = _protector.Unprotect(cipher);
            payload = JsonSerializer.Deserialize<SessionPayload>(plain);
        }
        catch (JsonException ex)
        {
            // Only JSON errors map to Corrupt; a failed unprotect is classified by its exception,
            // usually Crypto.
            return LoadResult.Failed(StorageFailure.Corrupt, ex.GetType().Name);
        }
        catch (Exception ex)
        {
            return LoadResult.Failed(Classify(ex), ex.GetType().Name);
        }

        if (payload == null || string.IsNullOrEmpty(payload.Token))
        {
            return LoadResult.Failed(StorageFailure.Corrupt);
        }

        string tokenHash = HashToken(payload.Token);
        // Evaluated after decrypting because the marker key is the hash of the stored token.
        var read = EvaluateMarkers(tokenHash);
        switch (read)
        {
            case MarkerReadState.Found:
                // Marker wins; best-effort removal of the stale file.
                DeleteFile();
                return LoadResult.Blocked();
            case MarkerReadState.Unavailable:
                // Fail closed: if any channel cannot be read, the session is not handed out.
                return LoadResult.Failed(StorageFailure.MarkerUnavailable);
            default:
                return LoadResult.Loaded(payload.Token, payload.FirstName);
        }
    }

    /// <summary>
    /// Immediate deletion with a confirmed-absent postcondition. Confirmed
    /// absent (including a file already gone) is a success; an existing file
    /// that cannot be removed is a failure with its cause; an unknown state
    /// is Unverifiable. Never throws. Markers are never deleted here,
    /// so a marker keeps protecting.
    /// </summary>
    public DeleteResult DeleteFile()
    {
        ProbeState pre;
        try
        {
            pre = _file.Probe();
        }
        catch (Exception ex)
        {
            return new DeleteResult(DeleteStatus.Failed, StorageFailure.Unverifiable,
                ex.GetType().Name);
        }
        // Absent on the first probe is success without a delete attempt.
        if (pre == ProbeState.Absent)
        {
            return new DeleteResult(DeleteStatus.AlreadyAbsent);
        }

        Exception? deleteError = null;
        try
        {
            _file.Delete();
        }
        catch (Exception ex)
        {
            deleteError = ex; // error detail for that outcome's ErrorType
        }

        ProbeState post;
        try
        {
            // The second probe, not the delete call, decides the result, so a throwing delete that
            // still removed the file counts as Verified.
            post = _file.Probe();
        }
        catch (Exception ex)
        {
            return new DeleteResult(DeleteStatus.Failed, StorageFailure.Unverifiable,
                ex.GetType().Name);
        }
        switch (post)
        {
            case ProbeState.Absent:
                return new DeleteResult(DeleteStatus.Verified);
            case ProbeState.Present when deleteError != null:
                return new DeleteResult(
                    DeleteStatus.Failed, Classify(deleteError), deleteError.GetType().Name);
            case ProbeState.Present:
                return new DeleteResult(DeleteStatus.Failed, StorageFailure.StillExists);
            default: // ProbeState.Unknown
                return new DeleteResult(DeleteStatus.Failed, StorageFailure.Unverifiable,
                    deleteError?.GetType().Name);
        }
    }

    /// <summary>
    /// Logout + revocation termination. Every marker channel
    /// is attempted independently; successful channels persist and any
    /// single failure does not skip another. No DPAPI and no secret
    /// material involved.
    /// </summary>
    public LocalTerminationResult Terminate(string token)
    {
        if (string.IsNullOrEmpty(token))
            throw new ArgumentException("Token is required.", nameof(token));
        string tokenHash = HashToken(token); // hash only, never raw token
        DateTimeOffset now = _clock();

        int markerCount = 0;
        foreach (var channel in _markers) // every channel, independent
        {
            try
            {
                // Each channel runs in its own try so one failing or throwing never skips the
                // next.
                if (channel.TryAdd(tokenHash, now))
                {
                    markerCount++;
                }
            }
            catch (Exception)
            {
                // Defensive: an unexpected throw counts as not recorded.
            }
        }

        // Markers are written before the delete so a crash in between still leaves revocation
        // recorded.
        DeleteResult deleteResult = DeleteFile();
        PruneMarkers();

        // Confirmed-absent delete is the full revoke (no block needed); otherwise
        // a marker is the required safety floor; no marker means neither
        // invariant is independently satisfied → fail-closed process block.
        LocalTerminationOutcome outcome;
        if (deleteResult.IsConfirmedAbsent)
        {
            outcome = LocalTerminationOutcome.CompleteLocalRevocation;
        }
        else if (markerCount > 0)
        {
            outcome = LocalTerminationOutcome.LocalLogoutWithRecordedRevocationMarker;
        }
        else
        {
            outcome = LocalTerminationOutcome.LocalLogoutWithTerminationRecordingFailure;
        }

        if (outcome != LocalTerminationOutcome.CompleteLocalRevocation)
        {
            // Also set when a marker was recorded, so this process stays blocked even if markers
            // later become unreadable.
            _processBlocked = true;
        }
        return new LocalTerminationResult(outcome, deleteResult, markerCount, _markers.Count);
    }

    private MarkerReadState EvaluateMarkers(string tokenHash)
    {
        // Found from any channel ends the scan at once; Unavailable only wins when no channel
        // found a marker.
        bool anyUnavailable = false;
        foreach (var channel in _markers)
        {
            MarkerReadState state;
            try
            {
                state = channel.Contains(tokenHash);
            }
            catch (Exception)
            {
                state = MarkerReadState.Unavailable;
            }
            if (state == MarkerReadState.Found)
            {
                return MarkerReadState.Found; // marker always wins
            }
            if (state == MarkerReadState.Unavailable)
            {
                anyUnavailable = true;
            }
        }
        return anyUnavailable ? MarkerReadState.Unavailable : MarkerReadState.NotFound;
    }

    private void PruneMarkers()
    {
        // Uses the injected clock so tests control which markers expire.
        DateTimeOffset cutoff = _clock() - MarkerRetention;
        foreach (var channel in _markers)
        {
            try
            {
                channel.Prune(cutoff);
            }
            catch (Exception)
            {
                // Pruning is best-effort housekeeping only.
            }
        }
    }

    private static string HashToken(string token)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(token);
        // Markers hold only the SHA-256 hash, as 64 lowercase hex characters, never the token.
        byte[] digest = SHA256.HashData(bytes);
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    /// <summary>
    /// Order matters: specific types come before IOException, since several derive from it.
    /// </summary>
    private static StorageFailure Classify(Exception ex) => ex switch
    {
        CryptographicException => StorageFailure.Crypto,
        UnauthorizedAccessException or SecurityException => StorageFailure.AccessDenied,
        IOException => StorageFailure.Io,
        _ => StorageFailure.Unexpected,
    };

    internal sealed record SessionPayload(string Token, string FirstName);
}
