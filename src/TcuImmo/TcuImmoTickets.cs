/*
 * Holds preflight and retry tickets and the result of an access check. Tickets are created only
 * through TryCreate, which returns null unless the text matches a fixed format. Their ToString
 * returns only the type name, so printing a ticket shows neither its id nor its token.
 */
using System.Text.RegularExpressions;

namespace ElreRo.Desktop.TcuImmo;

public sealed class TcuImmoTicket
{
    /// <summary>
    /// "PF-", 14 digits, "-", then 12 uppercase hex digits.
    /// </summary>
    private static readonly Regex IdPattern = new("^PF-[0-9]{14}-[0-9A-F]{12}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Exactly 48 lowercase hex digits; uppercase is rejected.
    /// </summary>
    private static readonly Regex TokenPattern = new("^[0-9a-f]{48}$", RegexOptions.CultureInvariant);

    private TcuImmoTicket(string id, string token)
    {
        PreflightId = id;
        PreflightToken = token;
    }

    public string PreflightId { get; }

    public string PreflightToken { get; }

    public static TcuImmoTicket? TryCreate(string? id, string? token)
    {
        return id is not null && token is not null && IdPattern.IsMatch(id) && TokenPattern.IsMatch(token)
            ? new TcuImmoTicket(id, token)
            : null;
    }

    public override string ToString() => "TcuImmoTicket";
}

public sealed class TcuImmoRetryTicket
{
    /// <summary>
    /// 1 to 2048 letters, digits, underscores or hyphens, then a dot, then 64 lowercase hex digits.
    /// </summary>
    private static readonly Regex Pattern = new("^[A-Za-z0-9_-]{1,2048}\\.[a-f0-9]{64}$", RegexOptions.CultureInvariant);

    private TcuImmoRetryTicket(string value) => Value = value;

    public string Value { get; }

    public static TcuImmoRetryTicket? TryCreate(string? value)
    {
        return value is not null && Pattern.IsMatch(value) ? new TcuImmoRetryTicket(value) : null;
    }

    public override string ToString() => "TcuImmoRetryTicket";
}

public sealed record TcuImmoChip(string Text, TcuImmoChipTone Tone);

public sealed class TcuImmoAccess
{
    /// <summary>
    /// A null code, path or list is replaced with an empty value, so only BillingTokens can be
    /// null.
    /// </summary>
    public TcuImmoAccess(bool allowed, string code, string accessPath, double? billingTokens, IReadOnlyList<TcuImmoChip> checks, IReadOnlyList<string> allowedActions)
    {
        Allowed = allowed;
        Code = code ?? string.Empty;
        AccessPath = accessPath ?? string.Empty;
        BillingTokens = billingTokens;
        Checks = checks ?? Array.Empty<TcuImmoChip>();
        AllowedActions = allowedActions ?? Array.Empty<string>();
    }

    public bool Allowed { get; }

    public string Code { get; }

    public string AccessPath { get; }

    public double? BillingTokens { get; }

    public IReadOnlyList<TcuImmoChip> Checks { get; }

    public IReadOnlyList<string> AllowedActions { get; }

    /// <summary>
    /// Shared empty result with Allowed false and no checks or actions.
    /// </summary>
    public static readonly TcuImmoAccess None = new(false, string.Empty, string.Empty, null, Array.Empty<TcuImmoChip>(), Array.Empty<string>());
}
