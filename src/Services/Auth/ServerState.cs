namespace ElreRo.Desktop.Services.Auth;

/// <summary>
/// The server's knowledge about a token after a logout attempt. <see cref="Confirmed"/> means the server accepted the
/// revocation; <see cref="Unconfirmed"/> means a request was attempted but no
/// affirmative answer was received; <see cref="NotAttempted"/> means no request
/// was made because of the stated precondition.
/// </summary>
/// <remarks>
/// The real number of server interactions is never exposed in user wording.
/// </remarks>
/// <param name="Kind">Knowledge kind.</param>
/// <param name="Reason">Failure category when unconfirmed.</param>
/// <param name="NotAttempted">Precondition when no request was made.</param>
public readonly record struct ServerState(
    ServerStateKind Kind, FailureCategory Reason, NotAttemptedReason NotAttempted)
{
    /// <summary>Gets the server-confirmed state.</summary>
    public static ServerState Confirmed => new(ServerStateKind.Confirmed, FailureCategory.None, NotAttemptedReason.None);

    /// <summary>Gets an unconfirmed state for a given failure category.</summary>
    /// <param name="reason">Failure category.</param>
    public static ServerState Unconfirmed(FailureCategory reason) =>
        new(ServerStateKind.Unconfirmed, reason, NotAttemptedReason.None);

    /// <summary>Gets a not-attempted state for a given precondition.</summary>
    /// <param name="reason">Precondition.</param>
    public static ServerState NotAttemptedFor(NotAttemptedReason reason) =>
        new(ServerStateKind.NotAttempted, FailureCategory.None, reason);
}
