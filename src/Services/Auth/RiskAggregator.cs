namespace ElreRo.Desktop.Services.Auth;

/// <summary>
/// A set of independent boolean flags; several may be true at once and each is
/// evaluated independently (there is no "at most one" rule).
/// </summary>
/// <param name="LocalDataRemains">Local logout data remains.</param>
/// <param name="ServerSessionMayRemainValid">A server session may still be valid.</param>
/// <param name="ResidualSessionRisk">An unconfirmed server session combined with unprotected local data.</param>
public readonly record struct TokenFlags(
    bool LocalDataRemains,
    bool ServerSessionMayRemainValid,
    bool ResidualSessionRisk);

/// <summary>
/// Per-token flags plus an aggregate, mirroring the closed set of logout risks.
/// </summary>
/// <param name="PerToken">Flags per token, boundary then desktop order.</param>
/// <param name="Overall">Logical OR across all tokens.</param>
public sealed record RiskReport(
    IReadOnlyList<TokenFlags> PerToken,
    TokenFlags Overall);

/// <summary>
/// Per-token outcomes paired with their risk report - the aggregate answer.
/// </summary>
/// <param name="Tokens">Per-token outcomes.</param>
/// <param name="Risk">Per-token and overall risk flags.</param>
public sealed record CompensationReport(
    IReadOnlyList<TokenOutcome> Tokens,
    RiskReport Risk);

/// <summary>
/// Pure risk aggregation over measured per-token outcomes. All
/// inputs are the two independent facts; nothing here re-derives a
/// verification result.
/// </summary>
public static class RiskAggregator
{
    /// <summary>Evaluates the three independent risk flags for one token.</summary>
    /// <param name="token">Measured per-token outcome.</param>
    /// <returns>The token's flags.</returns>
    public static TokenFlags Evaluate(TokenOutcome token)
    {
        // ProtectedByMarker counts as remaining local data but not as unprotected. So a
        // marker-protected token can raise the first flag without ever raising the residual flag.
        LocalTokenState local = token.Local;
        ServerState server = token.Server;

        // Local logout data remains (marker or the data itself).
        bool localDataRemains =
            local == LocalTokenState.ProtectedByMarker
            || local == LocalTokenState.Unprotected
            || local == LocalTokenState.NotPerformed
            || local == LocalTokenState.Indeterminate;

        // A possibly-valid server session.
        bool serverSessionMayRemainValid =
            server.Kind == ServerStateKind.Unconfirmed
            || (server.Kind == ServerStateKind.NotAttempted
                && server.NotAttempted == NotAttemptedReason.TokenUnknown);

        // An unconfirmed session combined with unprotected local data.
        bool localStateUnprotected =
            local == LocalTokenState.Unprotected
            || local == LocalTokenState.NotPerformed
            || local == LocalTokenState.Indeterminate;
        // Residual risk needs both facts. Unprotected, not-performed or indeterminate local data
        // counts only while the server has not confirmed revocation. Both Unconfirmed and
        // NotAttempted qualify here, unlike the server flag above, which ignores NotAttempted
        // unless the token was unknown.
        bool residualSessionRisk = localStateUnprotected
                                   && server.Kind != ServerStateKind.Confirmed;

        // The three flags are independent. Any combination, including all true or all false, is a
        // valid result.
        return new TokenFlags(localDataRemains, serverSessionMayRemainValid, residualSessionRisk);
    }

    /// <summary>Aggregates per-token outcomes into report flags.</summary>
    /// <param name="tokens">Per-token measured outcomes.</param>
    /// <returns>Per-token flags and the overall OR.</returns>
    public static RiskReport Aggregate(IEnumerable<TokenOutcome> tokens)
    {
        // Flags are added in input order, so PerToken lines up index for index with the sequence
        // passed in. An empty sequence gives an empty list and an overall result of all false.
        List<TokenFlags> flags = [];
        bool any1 = false;
        bool any2 = false;
        bool any3 = false;
        foreach (TokenOutcome token in tokens)
        {
            TokenFlags f = Evaluate(token);
            flags.Add(f);
            // Each overall flag is ORed on its own, so several can be true at once. A token
            // setting one flag never clears or replaces another.
            any1 |= f.LocalDataRemains;
            any2 |= f.ServerSessionMayRemainValid;
            any3 |= f.ResidualSessionRisk;
        }

        return new RiskReport(flags, new TokenFlags(any1, any2, any3));
    }
}
