/*
 * Turns the JSON body of each TCU immo route reply into a typed reply record. Each Read method
 * parses the text with TcuJs.ParseObject and returns BadReply when that gives null. Otherwise it
 * runs Gate on the HTTP status and body code, and reads the body fields only when Gate finds no
 * refusal. The field helpers keep a value only if it matches a fixed pattern or is printable ASCII
 * within a length cap, and put empty text or null in its place otherwise. Every reply goes through
 * Stamp, which records the HTTP status on it.
 */
using System.Text.RegularExpressions;

namespace ElreRo.Desktop.TcuImmo;

/// <summary>
/// TCU immo reply readers.
/// The route gate comes first (401 sign-in, 403 not-open, 503 a route-off code),
/// else the body is read field by field: fields are copied by key and a malformed
/// field is rejected, not coerced.
/// </summary>
public static class TcuImmoReplyReader
{
    /// <summary>The 503 codes that mean the route is off.</summary>
    public static readonly IReadOnlyList<string> RouteOffCodes =
        [
            "TCU_CLIENT_OFF",
            "TCU_CLIENT_NOT_INSTALLED",
            "TCU_CLIENT_CONFIG_INVALID",
        ];

    /// <summary>The operations a status reply may name.</summary>
    public static readonly IReadOnlyList<string> ResultOperations =
        ["get_immo_data", "edit_immo_data", "clone_transfer"];

    /// <summary>
    /// AccessOf builds at most this many chips from the checks object, and keys after that are
    /// ignored.
    /// </summary>
    public const int MaxChecks = 16;
    /// <summary>
    /// A chip label longer than this is dropped, not shortened, because Printable returns null for
    /// it.
    /// </summary>
    public const int MaxChipLength = 120;
    /// <summary>
    /// Gate reports NotOpen only when this code comes with a 403.
    /// </summary>
    public const string NotOpenCode = "TCU_CLIENT_NOT_OPEN";

    public static TcuImmoAccessReply ReadAccess(int status, string json)
    {
        var root = TcuJs.ParseObject(json);
        // With no parsed object there is no code to test, so the gate is skipped and the reply is
        // BadReply with every field empty.
        if (root is null) { return Stamp(new TcuImmoAccessReply(TcuImmoOutcome.BadReply, null, null, null, false), status); }

        // On a refusal only the body code is kept, and the rest of the body is not read.
        if (Gate(status, root) is { } refusal)
        {
            return Stamp(new TcuImmoAccessReply(refusal, null, Code(root), null, false), status);
        }

        // The opened flag is true when access_nonce is truthy, and the nonce itself is not stored
        // in the reply.
        var opened = TcuJs.Truthy(root.Get("access_nonce"));
        return Stamp(new TcuImmoAccessReply(TcuImmoOutcome.Ok, StatusOf(root), Code(root),
            AccessOf(root), opened), status);
    }

    public static TcuImmoPreflightReply ReadPreflight(int status, string json)
    {
        var root = TcuJs.ParseObject(json);
        if (root is null) { return Stamp(new TcuImmoPreflightReply(TcuImmoOutcome.BadReply, null, null, null, null, null, null), status); }

        if (Gate(status, root) is { } refusal)
        {
            return Stamp(new TcuImmoPreflightReply(refusal, null, Code(root), null, null, null, null), status);
        }

        // The ticket is taken from the server's preflight id and token, never built here.
        var ticket = TcuImmoTicket.TryCreate(
            root.Get("preflight_id") as string, root.Get("preflight_token") as string);

        // The decision and access are null when their fields are not objects, and the request is
        // null as well when its keys fail KeyPattern.
        return Stamp(new TcuImmoPreflightReply(TcuImmoOutcome.Ok, StatusOf(root), Code(root), ticket,
            DecisionOf(root.Get("decision")), AccessOf(root), RequestOf(root.Get("request"))),
            status);
    }

    public static TcuImmoDispatchReply ReadDispatch(int status, string json)
    {
        var root = TcuJs.ParseObject(json);
        if (root is null) { return Stamp(new TcuImmoDispatchReply(TcuImmoOutcome.BadReply, null, null, false, null, null, null), status); }

        if (Gate(status, root) is { } refusal)
        {
            return Stamp(new TcuImmoDispatchReply(refusal, null, Code(root), false, null, null, null), status);
        }

        // `ok` in the body decides nothing; the HTTP status does.
        return Stamp(new TcuImmoDispatchReply(
            TcuImmoOutcome.Ok, StatusOf(root), Code(root),
            TcuJs.Truthy(root.Get("job_uid")),
            TruthyText(root.Get("dispatch_state")),
            root.Get("dispatch_key") as string,
            Printable(root.Get("operation_ref") as string, 160)), status);
    }

    public static TcuImmoStatusReply ReadStatus(int status, string json)
    {
        var root = TcuJs.ParseObject(json);
        if (root is null) { return Stamp(new TcuImmoStatusReply(TcuImmoOutcome.BadReply, null, null, false, null, false, null, null, null, null, null), status); }

        if (Gate(status, root) is { } refusal)
        {
            return Stamp(new TcuImmoStatusReply(refusal, null, Code(root), false, null, false, null, null, null, null, null), status);
        }

        // A falsy preflight is treated as absent, and the has-preflight flag is true only when it
        // is an object.
        var preflight = TcuJs.Truthy(root.Get("preflight")) ? root.Get("preflight") : null;
        var operation = TcuJs.Get(preflight, "operation") as string;
        // The comparison is ordinal, so "Clone_Transfer" is not found and the operation becomes
        // empty text, while "clone_transfer" is kept.
        var operationText = operation is not null && ResultOperations.Contains(
            TcuJs.TrimJs(operation), StringComparer.Ordinal)
            ? TcuJs.TrimJs(operation) : string.Empty;

        // A worker_result that is not an object gives a null result rather than an empty one.
        var result = root.Get("worker_result") as TcuJsObject;

        return Stamp(new TcuImmoStatusReply(TcuImmoOutcome.Ok, StatusOf(root), Code(root),
            preflight is TcuJsObject,
            TruthyText(TcuJs.Get(preflight, "dispatch_state")),
            TcuJs.Truthy(TcuJs.Get(preflight, "job_uid")),
            operationText,
            TruthyText(TcuJs.Get(preflight, "worker_status")),
            TruthyText(TcuJs.Get(preflight, "state")),
            result is not null ? new TcuImmoWorkerResult(result) : null,
            RetryOf(root.Get("retry"))), status);
    }

    public static TcuImmoDownloadReply ReadDownloadError(int status, string json)
    {
        var root = TcuJs.ParseObject(json);
        if (root is null) { return Stamp(new TcuImmoDownloadReply(TcuImmoOutcome.BadReply, null, null, null), status); }

        if (Gate(status, root) is { } refusal)
        {
            return Stamp(new TcuImmoDownloadReply(refusal, null, Code(root), null), status);
        }

        // Only the status and code are read from an error body, so the last field is always null.
        return Stamp(new TcuImmoDownloadReply(TcuImmoOutcome.Ok, StatusOf(root), Code(root), null), status);
    }

    /// <summary>
    /// Returns null when access is missing or not an object.
    /// </summary>
    private static TcuImmoAccess AccessOf(TcuJsObject root)
    {
        if (root.Get("access") is not TcuJsObject access)
        {
            return null;
        }

        // Only the exact string "ALLOW" grants access, so "allow" or a true boolean counts as not
        // allowed.
        var allowed = access.Get("decision") as string == "ALLOW";
        var code = Code(access);
        // safeAccessPath(): an unexpected path is left empty.
        var accessPath = access.Get("access_path") as string;
        // The path must be one uppercase letter followed by up to 31 uppercase letters or
        // underscores, else it is left empty.
        var pathText = accessPath is not null && AccessPathPattern.IsMatch(accessPath)
            ? accessPath : string.Empty;

        var billing = access.Get("billing");
        // The amount is set only for token billing, where a falsy amount counts as 0, and any
        // other billing type gives null.
        double? amount = TcuJs.Get(billing, "type") as string == "token"
            ? TcuJs.ToNumber(TcuJs.Truthy(TcuJs.Get(billing, "amount"))
                ? TcuJs.Get(billing, "amount") : 0d)
            : null;

        // An object-valued check is an entitlement, two numbers rather than a count.
        var chips = new List<TcuImmoChip>();
        // Chips follow key order, and a label that Printable rejects is skipped without using up
        // one of the MaxChecks slots.
        if (access.Get("checks") is TcuJsObject checks)
        {
            foreach (var key in checks.Keys)
            {
                if (chips.Count >= MaxChecks) { break; }

                var checkValue = checks.Get(key);
                // Underscores in the key become spaces, so key "vin_ready" with value "PASS" gives
                // the label "vin ready: PASS".
                var label = Printable($"{key.Replace('_', ' ')}: {CheckText(checkValue)}", MaxChipLength);
                if (label is not null)
                {
                    chips.Add(new(label, ToneOf(checkValue)));
                }
            }
        }

        var actions = new List<string>();
        // Actions that fail ActionPattern are dropped, and a repeat keeps only its first position.
        if (access.Get("allowed_actions") is List<object?> listedActions)
        {
            foreach (var item in listedActions)
            {
                if (item is string action && ActionPattern.IsMatch(action) && !actions.Contains(action))
                {
                    actions.Add(action);
                }
            }
        }

        return new TcuImmoAccess(allowed, code, pathText, amount, chips, actions);
    }

    /// <summary>
    /// safeCheckText(): a readiness check shows its status with available/required, an
    /// entitlement its status with used/limit ("unlimited" for a zero limit); a missing
    /// count is a zero, not a dash. Any other object shows its status, else "INFO";
    /// a plain value shows as text, or "-" when absent.
    /// </summary>
    internal static string CheckText(object? value)
    {
        if (TcuJs.Truthy(value) && value is TcuJsObject entitlement)
        {
            var state = TextOr(entitlement.Get("status"), "-");
            // The available/required form wins over limit, so {status:"PASS", available:2,
            // required:3} gives "PASS (2/3)".
            if (entitlement.Has("available") || entitlement.Has("required"))
            {
                return state + " (" + CountText(entitlement.Get("available")) + "/"
                    + CountText(entitlement.Get("required")) + ")";
            }
            if (entitlement.Has("limit"))
            {
                var limit = entitlement.Get("limit");
                // A falsy limit counts as 0 and shows as unlimited, while {status:"ACTIVE",
                // used:4, limit:10} gives "ACTIVE (4/10)".
                var unlimited = TcuJs.ToNumber(TcuJs.Truthy(limit) ? limit : 0d) == 0;
                return state + " (" + CountText(entitlement.Get("used")) + "/"
                    + (unlimited ? "unlimited" : TcuJs.String(limit)) + ")";
            }
            return TextOr(entitlement.Get("status"), "INFO");
        }

        // A list value shows "INFO" rather than its contents.
        return TcuJs.Truthy(value) && value is TcuJsObject or List<object?>
            ? "INFO"
            : value is null || TcuJs.IsUndefined(value) ? "-" : TcuJs.String(value);
    }

    /// <summary>chipTone(): the palette already carries these three tones.</summary>
    internal static TcuImmoChipTone ToneOf(object? value)
    {
        // An object or list takes its status field, or "INFO" when that is falsy, and a null or
        // undefined value gives empty text, which maps to Neutral.
        var status = value is TcuJsObject or List<object?>
            ? TcuJs.Truthy(TcuJs.Get(value, "status")) ? TcuJs.String(TcuJs.Get(value, "status")) : "INFO"
            : value is null || TcuJs.IsUndefined(value) ? string.Empty : TcuJs.String(value);

        // Matching is done on the upper-cased text, so "pass" also maps to Pass, and any unknown
        // status is Neutral.
        return status.ToUpperInvariant() switch
        {
            "PASS" or "ACTIVE" or "NOT_REQUIRED" => TcuImmoChipTone.Pass,
            "INSUFFICIENT" or "SOURCE_UNAVAILABLE" or "EXPIRED" or "EXHAUSTED" => TcuImmoChipTone.Warn,
            "FAIL" or "REQUIRED" or "DISABLED" => TcuImmoChipTone.Fail,
            _ => TcuImmoChipTone.Neutral,
        };
    }

    /// <summary>
    /// Returns null when the decision is not an object, and otherwise keeps the whole object
    /// together with its filtered action list.
    /// </summary>
    private static TcuImmoDecision DecisionOf(object? value)
    {
        if (value is not TcuJsObject decision)
        {
            return null;
        }

        var actions = new List<string>();
        if (decision.Get("allowed_actions") is List<object?> listed)
        {
            foreach (var item in listed)
            {
                if (item is string action && ActionPattern.IsMatch(action) && !actions.Contains(action))
                {
                    actions.Add(action);
                }
            }
        }

        return new TcuImmoDecision(decision, actions);
    }

    /// <summary>
    /// The keys the server echoes for the request it checked: <c>profile_key</c> and
    /// <c>unit_key</c> are required, <c>operation</c> is optional.
    /// </summary>
    private static TcuImmoRequestKeys RequestOf(object? value)
    {
        if (value is not TcuJsObject request)
        {
            return null;
        }

        // Both keys must be strings, and a missing operation becomes empty text rather than null.
        if (request.Get("profile_key") is not string profile || request.Get("unit_key") is not string unit)
        {
            return null;
        }

        // A key with an unexpected shape is dropped, not repaired.
        return KeyPattern.IsMatch(profile) && KeyPattern.IsMatch(unit)
            ? new TcuImmoRequestKeys(profile, unit,
                request.Get("operation") is string op && KeyPattern.IsMatch(op) ? op : string.Empty)
            : null;
    }

    /// <summary>
    /// safeRetry(): <c>ticket</c> is the retry credential, <c>remaining</c>
    /// the attempts left on it.
    /// </summary>
    private static TcuImmoRetry RetryOf(object? value)
    {
        // A falsy retry value gives the shared None value rather than a new record.
        if (!TcuJs.Truthy(value))
        {
            return TcuImmoRetry.None;
        }

        // Only a real boolean true allows a retry, so the string "true" does not.
        var allowed = TcuJs.Get(value, "allowed") is bool flag && flag;
        var ticket = TcuJs.Get(value, "ticket") is string token
            ? TcuImmoRetryTicket.TryCreate(token) : null;
        var remainingValue = TcuJs.Get(value, "remaining");
        var remaining = TcuJs.ToNumber(TcuJs.Truthy(remainingValue) ? remainingValue : 0d);
        var code = TcuJs.Get(value, "code") is string reason && CodePattern.IsMatch(reason) ? reason : string.Empty;

        // A NaN count is shown as 0 attempts left.
        return new TcuImmoRetry(allowed, ticket, double.IsNaN(remaining) ? 0 : remaining, code);
    }

    /// <summary>
    /// The route gate, used by every reader: 401 is a sign-in problem, 403 with the
    /// not-open code is "not open", and 503 with a known route-off code is "route off".
    /// </summary>
    private static TcuImmoOutcome? Gate(int status, TcuJsObject root)
    {
        var code = Code(root);
        // A 401 wins whatever the code is. Any other status, including a 403 or 503 with another
        // code, returns null, so the reader goes on with an Ok outcome.
        if (status == 401) { return TcuImmoOutcome.SignInRequired; }
        if (status == 403 && code == NotOpenCode) { return TcuImmoOutcome.NotOpen; }
        if (status == 503 && RouteOffCodes.Contains(code, StringComparer.Ordinal))
        {
            return TcuImmoOutcome.RouteOff;
        }

        return null;
    }

    /// <summary>
    /// The status must be lower snake case of 1 to 40 characters, else it is empty.
    /// </summary>
    private static string StatusOf(TcuJsObject root) =>
        root.Get("status") is string status && StatusPattern.IsMatch(status) ? status : string.Empty;

    /// <summary>
    /// The code must be upper snake case of 2 to 96 characters, so "E" becomes empty while "OK" is
    /// kept.
    /// </summary>
    private static string Code(TcuJsObject parent) =>
        parent.Get("code") is string code && CodePattern.IsMatch(code) ? code : string.Empty;

    /// <summary>
    /// A truthy value as printable ASCII text of at most 64 characters, else empty.
    /// </summary>
    private static string TruthyText(object? value)
        => !TcuJs.Truthy(value) ? string.Empty : Printable(TcuJs.String(value), 64) ?? string.Empty;

    /// <summary>
    /// Any falsy value, such as 0 or empty text, gives the fallback.
    /// </summary>
    internal static string TextOr(object? value, string fallback) =>
        !TcuJs.Truthy(value) ? fallback : TcuJs.String(value);

    /// <summary>
    /// A falsy count, whether missing, null or 0, shows as "0".
    /// </summary>
    internal static string CountText(object? value) =>
        !TcuJs.Truthy(value) ? "0" : TcuJs.String(value);

    /// <summary>
    /// Returns null for empty text, text longer than max, or any character outside space to tilde.
    /// For example, 121 characters with a max of 120 gives null, not a cut-down string.
    /// </summary>
    internal static string? Printable(string value, int max) =>
        string.IsNullOrEmpty(value) || value.Length > max ||
        value.Any(static character => character is < ' ' or > '~') ? null : value;

    /// <summary>
    /// All the patterns are anchored at both ends, so the whole value must match and not just a
    /// part of it.
    /// </summary>
    private static readonly Regex CodePattern = new(@"^[A-Z][A-Z0-9_]{1,95}$", RegexOptions.CultureInvariant);
    private static readonly Regex StatusPattern = new(@"^[a-z][a-z0-9_]{0,39}$", RegexOptions.CultureInvariant);
    private static readonly Regex AccessPathPattern = new(@"^[A-Z][A-Z_]{0,31}$", RegexOptions.CultureInvariant);
    private static readonly Regex ActionPattern = new(@"^[a-z][a-z0-9_]{0,63}$", RegexOptions.CultureInvariant);
    private static readonly Regex KeyPattern = new(@"^[A-Za-z0-9][A-Za-z0-9_.-]{0,95}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Sets the status on the given reply and returns that same instance, which lets each reader
    /// build and stamp a reply in one expression.
    /// </summary>
    private static T Stamp<T>(T reply, int status) where T : TcuImmoReply
    {
        reply.HttpStatus = status;
        return reply;
    }
}
