/*
 * Wraps a service reply as an outcome plus status and code text; the access variant adds access
 * details and a nonce flag.
 */
namespace ElreRo.Desktop.TcuImmo;

public class TcuImmoReply
{
    public TcuImmoReply(TcuImmoOutcome outcome, string? status = null, string? code = null)
    {
        Outcome = outcome;
        // Status is kept only for an Ok outcome and is empty otherwise; a null code becomes empty.
        Status = outcome == TcuImmoOutcome.Ok ? status ?? string.Empty : string.Empty;
        Code = code ?? string.Empty;
    }

    public TcuImmoOutcome Outcome { get; }

    public string Status { get; }

    public string Code { get; }

    /// <summary>
    /// Set after construction from within the assembly, so it reads 0 until then.
    /// </summary>
    public int HttpStatus { get; internal set; }

    public override string ToString() => GetType().Name + "(" + Outcome + (Status.Length > 0 ? ", " + Status : string.Empty) + (Code.Length > 0 ? ", " + Code : string.Empty) + ")";
}

public sealed class TcuImmoAccessReply : TcuImmoReply
{
    public TcuImmoAccessReply(TcuImmoOutcome outcome, string? status = null, string? code = null, TcuImmoAccess? access = null, bool hasNonce = false)
        : base(outcome, status, code)
    {
        Access = access;
        HasNonce = outcome == TcuImmoOutcome.Ok && hasNonce;
    }

    public TcuImmoAccess? Access { get; }

    public bool HasNonce { get; }

    /// <summary>
    /// Requires Ok, a status of exactly "allowed" (case-sensitive) and a nonce; Access being null
    /// does not affect it.
    /// </summary>
    public bool IsAllowed => Outcome == TcuImmoOutcome.Ok && Status == "allowed" && HasNonce;
}
