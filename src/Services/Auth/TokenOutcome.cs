namespace ElreRo.Desktop.Services.Auth;

/// <summary>
/// The measured outcome for one source - the pair of two independent facts: what the process verified about its own local state, and what
/// the server reported about the token.
/// </summary>
/// <param name="Label">Bounded token label.</param>
/// <param name="Local">Process-verified local state.</param>
/// <param name="Server">Server knowledge state.</param>
public sealed record TokenOutcome(TokenLabel Label, LocalTokenState Local, ServerState Server);
