// The company site's stand-in: the PIN/IMMO catalogue from data/pinimmo.json, and an analysis that checks the
// upload against the unit's rules and the user's access, then answers what it finds in the files.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElreRo.Site;

public static class PinImmoRoutes
{
    /// <summary>A VIN: 17 characters without I, O and Q, standing on its own (no capital or digit either side).</summary>
    private static readonly Regex Vin = new("(?<![A-Z0-9])[A-HJ-NPR-Z0-9]{17}(?![A-Z0-9])", RegexOptions.CultureInvariant);

    public static Task<IResult> CatalogAsync(HttpContext context, SiteStore site)
    {
        if (site.Authenticate(context.Request, out _) is null) return Task.FromResult(AuthRoutes.Unauthorized());
        return Task.FromResult(SiteApp.Ok(site.Load<JsonElement>("pinimmo.json")));
    }

    public static async Task<IResult> AnalyzeAsync(HttpContext context, SiteStore site)
    {
        var user = site.Authenticate(context.Request, out _);
        if (user is null) return AuthRoutes.Unauthorized();
        if (!context.Request.HasFormContentType) return Refused(StatusCodes.Status400BadRequest, "invalid_input", "Send the form.");
        var form = await context.Request.ReadFormAsync();

        var catalog = site.Load<JsonElement>("pinimmo.json");
        // As the catalogue offers it: an enabled brand, a profile that lists it and a unit open to it.
        var brand = form["brand"].ToString();
        var enabled = catalog.GetProperty("brands").EnumerateArray()
            .Any(b => b.GetProperty("key").GetString() == brand && b.GetProperty("enabled").GetBoolean());
        var unit = catalog.GetProperty("profiles").EnumerateArray()
            .Where(p => p.GetProperty("key").GetString() == form["profile"].ToString() && Lists(p, brand))
            .SelectMany(p => p.GetProperty("units").EnumerateArray())
            .FirstOrDefault(u => u.GetProperty("key").GetString() == form["unit"].ToString()
                && (u.GetProperty("brands").GetArrayLength() == 0 || Lists(u, brand)));
        var operation = form["operation"].ToString();
        if (!enabled || unit.ValueKind != JsonValueKind.Object
            || !unit.GetProperty("operations").EnumerateArray().Any(o => o.GetProperty("value").GetString() == operation && o.GetProperty("runs").GetBoolean())
            || !unit.GetProperty("policies").TryGetProperty(operation, out var policy))
            return Refused(StatusCodes.Status422UnprocessableEntity, "invalid_selection", "This unit and operation cannot be analyzed.");

        // Every file against its rule, as the client checks it before sending.
        var files = new List<(string Label, IFormFile File)>();
        foreach (var rule in unit.GetProperty("files").EnumerateArray())
        {
            var label = rule.GetProperty("label").GetString()!;
            var file = form.Files.GetFile(rule.GetProperty("key").GetString()!);
            if (file is null)
            {
                // A rule with "required_for" is required for the operations it lists only.
                var required = rule.TryGetProperty("required_for", out var scoped)
                    ? scoped.EnumerateArray().Any(o => o.GetString() == operation)
                    : rule.GetProperty("required").GetBoolean();
                if (required) return Refused(StatusCodes.Status422UnprocessableEntity, "missing_file", label + " is required.");
                continue;
            }
            var extensions = rule.GetProperty("extensions").EnumerateArray().Select(e => e.GetString()!).ToList();
            if (extensions.Count > 0 && !extensions.Contains(Path.GetExtension(file.FileName), StringComparer.OrdinalIgnoreCase))
                return Refused(StatusCodes.Status422UnprocessableEntity, "bad_file", label + " has the wrong file type.");
            // A rule without "max_bytes" has no size limit.
            if (file.Length == 0 || rule.TryGetProperty("max_bytes", out var max) && file.Length > max.GetInt64())
                return Refused(StatusCodes.Status422UnprocessableEntity, "bad_file", label + " has the wrong size.");
            files.Add((label, file));
        }

        // Access: billing answers unpaid, so a token-consuming operation needs tokens a test gave the user.
        var consumes = policy.GetProperty("consumes_token").GetBoolean();
        var limit = policy.GetProperty("daily_limit").GetInt32();
        var day = string.Join("|", user.Email, form["profile"], form["unit"], operation, DateTime.UtcNow.ToString("yyyy-MM-dd"));
        var today = site.DailyRuns.GetOrAdd(day, 0);
        if (today >= limit)
            return Refused(StatusCodes.Status429TooManyRequests, "daily_limit", "The daily limit of this operation is reached.", Access(site, user, "daily_limit", limit, today));
        if (consumes && !site.TrySpend(user, 1))
            return Refused(StatusCodes.Status402PaymentRequired, "no_tokens", "This analysis uses 1 token. Buy a token pack on the site.", Access(site, user, "no_tokens", limit, today));
        today = site.DailyRuns.AddOrUpdate(day, 1, (_, n) => n + 1);

        var unitRows = new List<object> { new { label = "Unit", value = unit.GetProperty("title").GetString() } };
        var immo = new List<object>();
        foreach (var (label, file) in files)
        {
            using var stream = new MemoryStream();
            await file.CopyToAsync(stream);
            var bytes = stream.ToArray();
            unitRows.Add(new { label = label + " size", value = bytes.Length + " bytes" });
            unitRows.Add(new { label = label + " SHA-256", value = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() });
            if (Vin.Match(Encoding.ASCII.GetString(bytes)) is { Success: true } vin && immo.Count == 0)
                immo.Add(new { label = "VIN", value = vin.Value });
        }
        return Results.Json(new
        {
            ok = true,
            data = new { unit = unitRows, immo, note = "Computed from the uploaded files." },
            access = Access(site, user, "allowed", limit, today),
        });
    }

    private static bool Lists(JsonElement entry, string brand)
        => entry.GetProperty("brands").EnumerateArray().Any(b => b.GetString() == brand);

    private static object Access(SiteStore site, SiteUser user, string state, int limit, int used) => new
    {
        state,
        summary = state switch
        {
            "allowed" => "Access granted for this analysis.",
            "no_tokens" => "No tokens left on this account.",
            _ => "The daily limit is reached.",
        },
        chips = new[] { "Tokens: " + site.Balance(user), "Today: " + used + " of " + limit },
    };

    private static IResult Refused(int status, string code, string message, object? access = null)
        => Results.Json(new { ok = false, error = new { code, message }, access }, statusCode: status);
}
