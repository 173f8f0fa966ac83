namespace ElreRo.Desktop.Services.Auth;

/// <summary>
/// What the process verified about its own local copy of a token after a logout, as <see cref="RiskAggregator"/> reads it.
/// </summary>
public enum LocalTokenState
{
    /// <summary>The local data is confirmed gone.</summary>
    Removed,

    /// <summary>The data may remain, but a revocation marker blocks its reuse.</summary>
    ProtectedByMarker,

    /// <summary>The data remains with nothing blocking its reuse.</summary>
    Unprotected,

    /// <summary>The local step did not run.</summary>
    NotPerformed,

    /// <summary>The local state could not be determined.</summary>
    Indeterminate,
}

/// <summary>The kind of knowledge the server gave about a token.</summary>
public enum ServerStateKind
{
    Confirmed,
    Unconfirmed,
    NotAttempted,
}

/// <summary>Why a server revocation stayed unconfirmed; <see cref="None"/> when it did not.</summary>
public enum FailureCategory
{
    None,
}

/// <summary>Why no revocation request was made; <see cref="None"/> when one was.</summary>
public enum NotAttemptedReason
{
    None,

    /// <summary>The token itself was not known, so a server session may remain.</summary>
    TokenUnknown,
}

/// <summary>The bounded label of a token, in the boundary-then-desktop order of a report.</summary>
public enum TokenLabel
{
    Boundary,
    Desktop,
}

/// <summary>A line of text shown to the user after a logout.</summary>
public sealed record Notice(string Text);
