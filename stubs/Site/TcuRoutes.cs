// The company site's stand-in: the TCU / IMMO routes, answered in the shapes the desktop's TcuImmoCatalogReader and
// TcuImmoReplyReader read. The catalogue comes from data/tcu_form.json and data/tcu_units.json; access follows the
// user's token balance (0 unless a test gave tokens); the preflight measures each uploaded file; the job's result is
// taken from the uploaded files. A dump's unit is told by its size against each unit's "eeprom_bytes" (a stand-in
// data field) and by whether a VIN is found in it.
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElreRo.Site;

public static class TcuRoutes
{
    private static readonly Regex Vin = new("[A-HJ-NPR-Z0-9]{17}", RegexOptions.CultureInvariant);

    private sealed class Preflight
    {
        public required string Id;
        public required string Token;
        public required string Email;
        public required string Unit;
        public required string Operation;
        public required Dictionary<string, byte[]> Files;
        public required Dictionary<string, string> Fields;
        public required int Attempt;
        public required string DetectedUnit;
        public required Dictionary<string, (string State, double Confidence, string? Family, string? Code)> Detections;
        public string? JobUid;
        public string State = "ready";
        public string Code = "TCU_PREFLIGHT_READY";
        public bool Dispatched;
        public object? Result;
        public byte[]? Artifact;
        public bool Failed;
    }

    private static readonly ConditionalWeakTable<SiteStore, ConcurrentDictionary<string, Preflight>> Preflights = new();
    private static readonly ConditionalWeakTable<SiteStore, ConcurrentDictionary<string, bool>> Nonces = new();

    public static Task<IResult> FormOptionsAsync(HttpContext context, SiteStore site) => Catalog(context, site, "tcu_form.json");

    public static Task<IResult> UnitsCatalogAsync(HttpContext context, SiteStore site) => Catalog(context, site, "tcu_units.json");

    public static async Task<IResult> AccessAsync(HttpContext context, SiteStore site)
    {
        var user = site.Authenticate(context.Request, out var token);
        if (user is null) return Reply(401, new { code = "TCU_CLIENT_UNAUTHORIZED" });
        var form = await context.Request.ReadFormAsync();
        if (Unit(site, form["unit_key"]) is not { } unit || unit.GetProperty("profile_key").GetString() != form["profile_key"])
            return Reply(422, new { status = "denied", code = "TCU_UNIT_NOT_FOUND" });
        if (!unit.GetProperty("token_policy").TryGetProperty(form["operation"].ToString(), out var policy))
            return Reply(422, new { status = "denied", code = "TCU_OPERATION_NOT_SUPPORTED" });
        var cost = policy.GetProperty("tokens").GetDouble();
        var balance = site.Balance(user);
        var tokens = new { status = balance >= cost ? "PASS" : "INSUFFICIENT", available = balance, required = cost };
        if (balance < cost)
        {
            return Reply(200, new
            {
                status = "denied",
                code = "INSUFFICIENT_TOKENS",
                access = new { decision = "DENY", code = "INSUFFICIENT_TOKENS", checks = new { login = "PASS", tokens }, allowed_actions = new[] { "purchase_tokens" } },
            });
        }
        // The nonce stays here: the preflight of the same choice needs it.
        Nonces.GetOrCreateValue(site)[token + "|" + Context(form)] = true;
        return Reply(200, new
        {
            status = "allowed",
            code = "ACCESS_ALLOWED",
            access_nonce = Hex(16),
            access = new
            {
                decision = "ALLOW", code = "ACCESS_ALLOWED", access_path = "TOKEN", billing = new { type = "token", amount = cost },
                checks = new { login = "PASS", tokens }, allowed_actions = Array.Empty<string>(),
            },
        });
    }

    public static async Task<IResult> PreflightAsync(HttpContext context, SiteStore site)
    {
        var user = site.Authenticate(context.Request, out var token);
        if (user is null) return Reply(401, new { code = "TCU_CLIENT_UNAUTHORIZED" });
        var form = await context.Request.ReadFormAsync();
        if (!Nonces.GetOrCreateValue(site).ContainsKey(token + "|" + Context(form)))
            return Reply(409, new { status = "blocked", code = "ACCESS_NONCE_REQUIRED" });
        var unit = Unit(site, form["unit_key"])!.Value;
        var operation = form["operation"].ToString();

        var attempt = 0;
        if (form.TryGetValue("retry_ticket", out var retry))
        {
            var parent = Preflights.GetOrCreateValue(site).Values.FirstOrDefault(p => RetryTicket(p) == retry.ToString());
            if (parent is null || !parent.Failed || parent.Attempt >= 2) return Reply(409, new { status = "blocked", code = "TCU_RETRY_TICKET_INVALID" });
            attempt = parent.Attempt + 1;
        }

        var files = new Dictionary<string, byte[]>();
        var fields = new Dictionary<string, string>();
        var unitFields = unit.GetProperty("fields").EnumerateArray().ToList();
        foreach (var field in unitFields)
        {
            var key = field.GetProperty("key").GetString()!;
            var narrowed = field.TryGetProperty("required_for", out var list);
            var required = (field.TryGetProperty("required", out var r) && r.GetBoolean())
                || (narrowed && list.EnumerateArray().Any(o => o.GetString() == operation));
            // A field narrowed to other operations is not part of this workflow.
            if (narrowed && !required)
            {
                if (form.Files.GetFile(key) is not null || form.ContainsKey(key)) return Reply(422, new { status = "blocked", code = "TCU_INVALID_FILE_ROLE" });
                continue;
            }
            if (field.GetProperty("type").GetString() == "file")
            {
                if (form.Files.GetFile(key) is { } file)
                {
                    using var stream = new MemoryStream();
                    await file.CopyToAsync(stream);
                    files[key] = stream.ToArray();
                }
                else if (required) return Reply(422, new { status = "blocked", code = "TCU_REQUIRED_FILE_MISSING" });
            }
            else if (form[key].ToString() is { Length: > 0 } value) fields[key] = value;
            else if (required) return Reply(422, new { status = "blocked", code = "TCU_REQUIRED_FIELD_MISSING" });
        }
        if (form.Files.Any(f => !unitFields.Any(u => u.GetProperty("key").GetString() == f.Name)))
            return Reply(422, new { status = "blocked", code = "TCU_INVALID_FILE_ROLE" });
        if (files.Values.Any(f => f.Length == 0)) return Reply(422, new { status = "blocked", code = "TCU_FILE_EMPTY" });
        // The clone writes the source's VIN into the target, which must hold one.
        if (operation == "clone_transfer" && files.GetValueOrDefault("target_eeprom") is { Length: < 17 })
            return Reply(422, new { status = "blocked", code = "TCU_FILE_UNSUPPORTED" });

        var units = site.Load<JsonElement>("tcu_units.json").GetProperty("units");
        var preflight = new Preflight
        {
            Id = "PF-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Hex(6).ToUpperInvariant(),
            Token = Hex(24), Email = user.Email, Unit = form["unit_key"].ToString(), Operation = operation,
            Files = files, Fields = fields, Attempt = attempt,
            DetectedUnit = files.Values.Select(f => Detect(units, f, form["unit_key"].ToString())).FirstOrDefault(k => k is not null) ?? "",
            Detections = files.ToDictionary(f => f.Key, f => Detection(units, f.Value, form["unit_key"].ToString())),
        };
        // A dump that is blank (all 00 or all FF), of no unit's size or of another unit's: the user may still
        // continue after a warning.
        var issue = preflight.Detections.Values.Select(d => d.Code).FirstOrDefault(c => c is not null);
        if (issue is not null)
        {
            preflight.State = "review";
            preflight.Code = issue;
        }
        Preflights.GetOrCreateValue(site)[preflight.Id] = preflight;
        return Reply(200, Decision(preflight, form["profile_key"].ToString()));
    }

    public static async Task<IResult> ActionAsync(HttpContext context, SiteStore site)
    {
        var (preflight, refusal, form) = await Find(context, site);
        if (preflight is null) return refusal!;
        var unit = Unit(site, preflight.Unit)!.Value;
        switch (form!["action"].ToString())
        {
            case "continue_anyway" when preflight.State == "review":
                preflight.State = "ready";
                preflight.Code = "TCU_PREFLIGHT_READY_WITH_OVERRIDE";
                return Reply(200, Decision(preflight, unit.GetProperty("profile_key").GetString()!));
            case "cancel" when !preflight.Dispatched:
                preflight.State = "cancelled";
                return Reply(200, new { status = "cancelled", code = "TCU_PREFLIGHT_CANCELLED" });
            default:
                return Reply(409, new { status = "blocked", code = "PREFLIGHT_ACTION_NOT_ALLOWED" });
        }
    }

    public static async Task<IResult> DispatchAsync(HttpContext context, SiteStore site)
    {
        var (preflight, refusal, _) = await Find(context, site);
        if (preflight is null) return refusal!;
        if (preflight.State != "ready" || preflight.Dispatched) return Reply(409, new { status = "blocked", code = "TCU_PREFLIGHT_NOT_READY" });
        var cost = (int)Unit(site, preflight.Unit)!.Value.GetProperty("token_policy").GetProperty(preflight.Operation).GetProperty("tokens").GetDouble();
        if (!site.TrySpend(site.FindByEmail(preflight.Email)!, cost)) return Reply(402, new { status = "denied", code = "INSUFFICIENT_TOKENS" });
        preflight.Dispatched = true;
        preflight.JobUid = Hex(8);
        Run(preflight);
        return Reply(200, new
        {
            ok = true, status = "dispatched", code = "TCU_JOB_DISPATCHED", job_uid = preflight.JobUid, dispatch_state = "confirmed",
            dispatch_key = Hex(8), operation_ref = "TCU-" + preflight.Id[3..],
        });
    }

    public static async Task<IResult> StatusAsync(HttpContext context, SiteStore site)
    {
        var (preflight, refusal, _) = await Find(context, site);
        if (preflight is null) return refusal!;
        var worker = !preflight.Dispatched ? "waiting" : preflight.Failed ? "failed" : "done";
        return Reply(200, new
        {
            status = worker,
            code = preflight.Failed ? "TCU_FILE_IDENTITY_UNVERIFIED" : "TCU_JOB_DISPATCHED",
            preflight = new
            {
                operation = preflight.Operation, dispatch_state = preflight.Dispatched ? "confirmed" : "none",
                job_uid = preflight.JobUid, worker_status = worker, state = preflight.State,
            },
            worker_result = preflight.Failed ? null : preflight.Result,
            retry = preflight.Failed
                ? new { allowed = preflight.Attempt < 2, ticket = RetryTicket(preflight), remaining = 2 - preflight.Attempt, code = preflight.Attempt < 2 ? null : "TCU_RETRY_LIMIT_REACHED" }
                : null,
        });
    }

    public static async Task<IResult> DownloadAsync(HttpContext context, SiteStore site)
    {
        var (preflight, refusal, form) = await Find(context, site);
        if (preflight is null) return refusal!;
        return preflight.Artifact is { } bytes && form!["role"] == "modified_eeprom"
            ? Results.Bytes(bytes, "application/octet-stream")
            : Reply(404, new { status = "blocked", code = "TCU_RESULT_ARTIFACT_NOT_AVAILABLE" });
    }

    /// <summary>
    /// The job: the VIN found in the EEPROM; edit writes the new VIN in its place, clone writes the
    /// source's VIN into the target. A dump without a VIN fails, with a retry.
    /// </summary>
    private static void Run(Preflight preflight)
    {
        var source = preflight.Files.GetValueOrDefault(preflight.Operation == "clone_transfer" ? "source_eeprom" : "eeprom") ?? Array.Empty<byte>();
        var vin = Vin.Match(Encoding.ASCII.GetString(source));
        if (!vin.Success)
        {
            preflight.Failed = true;
            return;
        }
        var shownVin = vin.Value;
        byte[]? artifact = null;
        if (preflight.Operation == "edit_immo_data")
        {
            artifact = source.ToArray();
            shownVin = preflight.Fields["new_vin"];
            Encoding.ASCII.GetBytes(shownVin).CopyTo(artifact, vin.Index);
        }
        else if (preflight.Operation == "clone_transfer")
        {
            artifact = preflight.Files["target_eeprom"].ToArray();
            var at = Vin.Match(Encoding.ASCII.GetString(artifact)) is { Success: true } found ? found.Index : 0;
            Encoding.ASCII.GetBytes(shownVin).CopyTo(artifact, Math.Min(at, Math.Max(0, artifact.Length - 17)));
        }
        preflight.Artifact = artifact;
        preflight.Result = new
        {
            unit = new { unit_key = preflight.Unit, eeprom_size = source.Length, sha256 = Convert.ToHexString(SHA256.HashData(source)).ToLowerInvariant() },
            immo = new { vin = shownVin },
            artifact = artifact is null ? null : new { role = "modified_eeprom", size = artifact.Length, sha256 = Convert.ToHexString(SHA256.HashData(artifact)).ToLowerInvariant() },
        };
    }

    /// <summary>The unit whose EEPROM has this dump's size, the chosen one first; null when none has.</summary>
    private static string? Detect(JsonElement units, byte[] dump, string chosen)
    {
        var sized = units.EnumerateObject()
            .Where(u => u.Value.TryGetProperty("eeprom_bytes", out var size) && size.GetInt32() == dump.Length).Select(u => u.Name).ToList();
        return sized.Contains(chosen) ? chosen : sized.FirstOrDefault();
    }

    /// <summary>What the dump shows: its state and confidence, the family of the unit it looks like, and the code of what needs review.</summary>
    private static (string State, double Confidence, string? Family, string? Code) Detection(JsonElement units, byte[] dump, string chosen)
    {
        if (dump.All(b => b == 0x00) || dump.All(b => b == 0xFF)) return ("BLANK", 0.1, null, "TCU_FILE_INVALID_OR_BLANK");
        var detected = Detect(units, dump, chosen);
        if (detected is null) return ("UNSUPPORTED", 0, null, "TCU_FILE_UNSUPPORTED");
        var unit = units.GetProperty(detected);
        var family = unit.TryGetProperty("identity_config", out var identity) ? identity.GetProperty("family").GetString() : unit.GetProperty("target").GetString();
        if (detected != chosen) return ("MISMATCH", 0.8, family, "TCU_FILE_UNIT_MISMATCH");
        // The right size with a VIN in it is the unit; without one, only its size says so.
        return Vin.IsMatch(Encoding.ASCII.GetString(dump)) ? ("IDENTIFIED", 0.95, family, null) : ("PROBABLE", 0.6, family, null);
    }

    private static object Decision(Preflight preflight, string profileKey)
    {
        var ready = preflight.State == "ready";
        return new
        {
            status = preflight.State,
            code = preflight.Code,
            preflight_id = preflight.Id,
            preflight_token = preflight.Token,
            decision = new
            {
                state = preflight.State,
                detected_unit_key = preflight.DetectedUnit,
                files = preflight.Files.ToDictionary(f => f.Key, f =>
                {
                    var (state, confidence, family, code) = preflight.Detections[f.Key];
                    return (object)new
                    {
                        file = new { size = f.Value.Length, sha256 = Convert.ToHexString(SHA256.HashData(f.Value)).ToLowerInvariant() },
                        detection = new { state, top = new { family, confidence } },
                        role_validation = new { state = code is null ? "PASS" : "WARN" },
                    };
                }),
                allowed_actions = ready ? new[] { "continue", "cancel" } : new[] { "continue_anyway", "cancel" },
            },
            request = new { profile_key = profileKey, unit_key = preflight.Unit, operation = preflight.Operation },
        };
    }

    private static async Task<(Preflight?, IResult?, IFormCollection?)> Find(HttpContext context, SiteStore site)
    {
        var user = site.Authenticate(context.Request, out _);
        if (user is null) return (null, Reply(401, new { code = "TCU_CLIENT_UNAUTHORIZED" }), null);
        var form = await context.Request.ReadFormAsync();
        return Preflights.GetOrCreateValue(site).TryGetValue(form["preflight_id"].ToString(), out var preflight)
               && preflight.Token == form["preflight_token"] && preflight.Email == user.Email
            ? (preflight, null, form)
            : (null, Reply(404, new { status = "blocked", code = "PREFLIGHT_NOT_FOUND_OR_EXPIRED" }), form);
    }

    private static Task<IResult> Catalog(HttpContext context, SiteStore site, string file)
        => Task.FromResult(site.Authenticate(context.Request, out _) is null
            ? Reply(401, new { code = "TCU_CLIENT_UNAUTHORIZED" })
            : Results.Json(site.Load<JsonElement>(file)));

    private static JsonElement? Unit(SiteStore site, string? key)
        => key is not null && site.Load<JsonElement>("tcu_units.json").GetProperty("units").TryGetProperty(key, out var unit) ? unit : null;

    private static string Context(IFormCollection form) => form["profile_key"] + "|" + form["unit_key"] + "|" + form["operation"];

    private static string RetryTicket(Preflight preflight)
        => Convert.ToBase64String(Encoding.ASCII.GetBytes(preflight.Id)).TrimEnd('=').Replace('+', '-').Replace('/', '_')
           + "." + Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(preflight.Id + preflight.Token))).ToLowerInvariant();

    private static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    private static IResult Reply(int status, object body) => Results.Json(body, statusCode: status);
}
