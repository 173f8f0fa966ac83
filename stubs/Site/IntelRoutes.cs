// The company site's stand-in: IntelSearch, the token balance and the ECU photo, answered in the shapes the
// desktop's IntelSearchReplyReader and HttpEcuPhotoSource read, from data/ecus.json and data/photos/.
using System.Text;

namespace ElreRo.Site;

public sealed record EcuSoftware(string Sw, string? Photo, bool OriginalFile);

public sealed record EcuRecord(
    string Brand, string? CarType, string? EcuType, string? EcuController, string? Manufacturer, string? EcuFamily,
    string? EcuModel, string? ManufacturerRef, string? PartNumber, string? Hw, List<EcuSoftware> Software, List<string> CarTypes);

public static class IntelRoutes
{
    /// <summary>Free searches a member without tokens has in any 24 hours.</summary>
    public const int FreeLimit = 5;

    /// <summary>Software versions a free member sees of one ECU; the rest are locked.</summary>
    public const int FreeSoftwareShown = 2;

    public const string Offer = "starter";

    private static readonly TimeSpan Window = TimeSpan.FromHours(24);

    public static Task<IResult> SearchAsync(HttpContext context, SiteStore site)
    {
        var user = site.Authenticate(context.Request, out _);
        if (user is null) return Task.FromResult(AuthRoutes.Unauthorized());

        var query = Normalize(context.Request.Query["q"].ToString());
        // A refused query is no search, so it spends nothing.
        if (query.Length < 4) return Task.FromResult(NotFound("reference_too_short"));
        if (query.Contains('*')) return Task.FromResult(NotFound("wildcard_not_supported_yet"));

        var tokens = site.Balance(user);
        // A member without tokens spends one free search per request, while any are left.
        var (used, resetsIn, allowed) = FreeQuota(site, user, spend: tokens == 0);
        if (!allowed)
        {
            return Task.FromResult(Results.Json(new { error = "free_limit_reached", access = Access(tokens, used, resetsIn) },
                statusCode: StatusCodes.Status402PaymentRequired));
        }

        var ecus = site.Load<List<EcuRecord>>("ecus.json");
        foreach (var ecu in ecus)
        {
            var sw = ecu.Software.FirstOrDefault(s => Normalize(s.Sw) == query);
            var type = Normalize(ecu.Hw) == query ? "hw" : Normalize(ecu.PartNumber) == query ? "pn" : sw is not null ? "sw" : null;
            if (type is null) continue;

            var shown = tokens > 0 ? ecu.Software : ecu.Software.Take(FreeSoftwareShown).ToList();
            return Task.FromResult(Results.Json(new
            {
                status = "ok",
                outcome = new { found = true },
                query = new { normalized = query, type_detected = type },
                confidence = "very_high",
                ecu = new
                {
                    brand = ecu.Brand, ecu_cartype = ecu.CarType, ecu_type = ecu.EcuType, ecu_controller = ecu.EcuController,
                    manufacturer = ecu.Manufacturer, ecu_family = ecu.EcuFamily, ecu_model = ecu.EcuModel,
                    ecu_manufactur_ref = ecu.ManufacturerRef, car_types = ecu.CarTypes,
                },
                references = new { part_number = ecu.PartNumber, hw = ecu.Hw, sw = sw?.Sw },
                intel = new { hw_distribution = shown.Select(s => new { sw = s.Sw, photo = s.Photo, original_file = s.OriginalFile }) },
                access = Access(tokens, used, resetsIn, ecu.Software.Count, shown.Count),
            }));
        }

        // A family answers with its models, a model with its ECUs (one node per manufacturer reference).
        var family = ecus.Where(e => Normalize(e.EcuFamily) == query).ToList();
        if (family.Count > 0)
        {
            var models = family.Select(e => e.EcuModel).OfType<string>().Distinct().ToList();
            return Task.FromResult(Results.Json(new
            {
                status = "ok",
                outcome = new { found = true },
                result_type = "family_root",
                query = new { normalized = query, type_detected = "family" },
                confidence = "very_high",
                title = family[0].EcuFamily,
                count = models.Count,
                nodes = models.Select(m => new { label = m, family = family[0].EcuFamily }),
                access = Access(tokens, used, resetsIn),
            }));
        }

        var model = ecus.Where(e => Normalize(e.EcuModel) == query).ToList();
        if (model.Count > 0)
        {
            return Task.FromResult(Results.Json(new
            {
                status = "ok",
                outcome = new { found = true },
                result_type = "ecu_model",
                query = new { normalized = query, type_detected = "model" },
                confidence = "very_high",
                title = model[0].EcuModel,
                nodes = model.GroupBy(e => e.ManufacturerRef).Select(node =>
                {
                    var pns = node.Select(e => e.PartNumber).OfType<string>().Distinct().ToList();
                    var hws = node.Select(e => e.Hw).OfType<string>().Distinct().ToList();
                    var sws = node.SelectMany(e => e.Software).Select(s => s.Sw).Distinct().ToList();
                    var shown = tokens > 0 ? sws : sws.Take(FreeSoftwareShown);
                    return new
                    {
                        manufacturer_ref = node.Key, label = node.Key, manufacturer = node.First().Manufacturer,
                        part_numbers = string.Join(",", pns), pn_count = pns.Count,
                        hw_versions = string.Join(",", hws), hw_count = hws.Count,
                        sw_versions = string.Join(",", shown), sw_count = sws.Count,
                    };
                }),
                access = Access(tokens, used, resetsIn),
            }));
        }
        return Task.FromResult(NotFound("reference_not_in_database"));
    }

    public static Task<IResult> BalanceAsync(HttpContext context, SiteStore site)
    {
        var user = site.Authenticate(context.Request, out _);
        if (user is null) return Task.FromResult(AuthRoutes.Unauthorized());
        var tokens = site.Balance(user);
        var (used, resetsIn, _) = FreeQuota(site, user, spend: false);
        return Task.FromResult(Results.Json(new { access = Access(tokens, used, resetsIn) }));
    }

    public static async Task<IResult> PhotoAsync(HttpContext context, SiteStore site)
    {
        var user = site.Authenticate(context.Request, out _);
        if (user is null) return AuthRoutes.Unauthorized();
        var id = context.Request.Query["id"].ToString();
        var path = Path.Combine(site.DataFolder, "photos", id + ".png");
        if (id.Length == 0 || !id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_') || !File.Exists(path))
            return Results.NotFound();
        // Photos are part of the paid packages.
        if (site.Balance(user) == 0) return Results.StatusCode(StatusCodes.Status403Forbidden);
        return Results.Bytes(await File.ReadAllBytesAsync(path), "image/png");
    }

    /// <summary>
    /// The free searches used in the last 24 hours and the seconds until the oldest comes back;
    /// with <paramref name="spend"/>, one more is used when any is left.
    /// </summary>
    private static (int Used, int ResetsIn, bool Allowed) FreeQuota(SiteStore site, SiteUser user, bool spend)
    {
        var history = site.FreeSearches.GetOrAdd(user.Email, _ => new List<DateTimeOffset>());
        lock (history)
        {
            var now = DateTimeOffset.UtcNow;
            history.RemoveAll(t => now - t >= Window);
            var resetsIn = history.Count == 0 ? 0 : (int)Math.Ceiling((history[0] + Window - now).TotalSeconds);
            var allowed = !spend || history.Count < FreeLimit;
            if (spend && allowed) history.Add(now);
            return (history.Count, resetsIn, allowed);
        }
    }

    /// <summary>The access block: full with tokens, else free with the quota of the last 24 hours.</summary>
    private static object Access(int tokens, int used, int resetsIn, int? swTotal = null, int? swShown = null)
        => tokens > 0
            ? new { tier = "full", tokens, sw_total = swTotal, sw_shown = swShown }
            : new
            {
                tier = "free", tokens, sw_total = swTotal, sw_shown = swShown, offer = Offer,
                free_limit = FreeLimit, free_left = Math.Max(0, FreeLimit - used), free_resets_in = resetsIn,
            };

    private static IResult NotFound(string reason)
        => Results.Json(new { status = "ok", outcome = new { found = false, reason } });

    /// <summary>As the desktop sends a reference: upper case, without spaces, '/' and '_'.</summary>
    private static string Normalize(string? text)
    {
        var kept = new StringBuilder();
        foreach (var c in text ?? "")
        {
            if (!char.IsWhiteSpace(c) && c != '/' && c != '_') kept.Append(char.ToUpperInvariant(c));
        }
        return kept.ToString();
    }
}
