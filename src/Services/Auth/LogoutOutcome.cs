namespace ElreRo.Desktop.Services.Auth;

/// <summary>
/// The complete result of a logout: per-token outcomes, the risk report, whether
/// the post-boundary session was preserved, and the notices to show.
/// </summary>
/// <param name="Tokens">Per-token outcomes.</param>
/// <param name="Risk">Per-token and overall risk flags.</param>
/// <param name="PostBoundarySessionPreserved">Whether the post-boundary session was preserved.</param>
/// <param name="Notices">Notices for the user.</param>
public sealed record LogoutOutcome(
    IReadOnlyList<TokenOutcome> Tokens,
    RiskReport Risk,
    bool PostBoundarySessionPreserved,
    IReadOnlyList<Notice> Notices);
