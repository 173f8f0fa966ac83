// The company site's stand-in: builds the web app and dispatches `/index.php?route=...` to the route handlers.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElreRo.Site;

public static class SiteApp
{
    public const string DefaultUrl = "http://127.0.0.1:5080";

    /// <summary>The route handlers, by the value of <c>route</c>.</summary>
    private static readonly Dictionary<string, Func<HttpContext, SiteStore, Task<IResult>>> Routes = new(StringComparer.Ordinal)
    {
        ["api/client/auth/login"] = AuthRoutes.LoginAsync,
        ["api/client/auth/me"] = AuthRoutes.MeAsync,
        ["api/client/auth/logout"] = AuthRoutes.LogoutAsync,
        ["api/client/intel/search"] = IntelRoutes.SearchAsync,
        ["api/client/intel/balance"] = IntelRoutes.BalanceAsync,
        ["api/client/ecu_photo/get"] = IntelRoutes.PhotoAsync,
        ["api/client/universal_immo_decoder/catalog"] = DecoderRoutes.CatalogAsync,
        ["api/client/pin_immo/catalog"] = PinImmoRoutes.CatalogAsync,
        ["api/client/pin_immo/analyze"] = PinImmoRoutes.AnalyzeAsync,
        ["api/client/tcu_immo/form_options"] = TcuRoutes.FormOptionsAsync,
        ["api/client/tcu_immo/units_catalog"] = TcuRoutes.UnitsCatalogAsync,
        ["api/client/tcu_immo/access"] = TcuRoutes.AccessAsync,
        ["api/client/tcu_immo/preflight"] = TcuRoutes.PreflightAsync,
        ["api/client/tcu_immo/action"] = TcuRoutes.ActionAsync,
        ["api/client/tcu_immo/dispatch"] = TcuRoutes.DispatchAsync,
        ["api/client/tcu_immo/status"] = TcuRoutes.StatusAsync,
        ["api/client/tcu_immo/download"] = TcuRoutes.DownloadAsync,
    };

    /// <summary>
    /// Builds the site over the data files in <paramref name="dataFolder"/> (default: data/ beside the program).
    /// <c>--urls</c> in <paramref name="args"/> changes the address.
    /// </summary>
    public static WebApplication Create(string[] args, string? dataFolder = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Logging.ClearProviders();
        if (builder.Configuration["urls"] is null)
            builder.WebHost.UseUrls(DefaultUrl);

        var store = new SiteStore(dataFolder ?? Path.Combine(AppContext.BaseDirectory, "data"));
        builder.Services.AddSingleton(store);
        // Absent, not null: the client's readers tell a missing member from a broken one.
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull);

        var app = builder.Build();
        app.MapMethods("/index.php", new[] { "GET", "POST" }, async (HttpContext context, SiteStore site) =>
        {
            var route = context.Request.Query["route"].ToString();
            return Routes.TryGetValue(route, out var handler)
                ? await handler(context, site)
                : Error(StatusCodes.Status404NotFound, "not_found", "Unknown route.");
        });
        return app;
    }

    /// <summary>The store of a built site, for a test's own calls (such as giving a user tokens).</summary>
    public static SiteStore Store(WebApplication app) => app.Services.GetRequiredService<SiteStore>();

    public static IResult Ok(object data) => Results.Json(new { ok = true, data });

    public static IResult Error(int status, string code, string message)
        => Results.Json(new { ok = false, error = new { code, message } }, statusCode: status);

    /// <summary>The request's JSON body, or null when it is missing or not an object.</summary>
    public static async Task<JsonElement?> ReadJsonAsync(HttpRequest request)
    {
        try
        {
            var document = await JsonDocument.ParseAsync(request.Body);
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
